/*
 * Moves fish floating near moving ships into each ship's container for the local player, one fish
 * per ship per scan. Awake binds the config entries, caches two non-public game methods through
 * reflection and applies Harmony patches. Update then adds up frame time and calls
 * VacuumFishToBoats once per configured interval. That scan filters ships, sweeps a sphere around
 * each one for fish drops, tags the chosen drop's ZDO, adds one unit to the container, syncs and
 * refreshes the container, shows a catch message through ShowCatchMessage and destroys the drop.
 * The static config entries and cached MethodInfo fields are set in Awake and only read
 * afterwards.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace Trawlheim
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class TrawlheimPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.zenvovex.trawlheim";
        public const string ModName = "Trawlheim";
        public const string ModVersion = "1.0.0";

        /// <summary>
        /// These config entries are read through .Value on every use, so a changed setting takes
        /// effect at the next frame or scan.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> modEnabled;
        private static BepInEx.Configuration.ConfigEntry<float> vacuumRadius;
        private static BepInEx.Configuration.ConfigEntry<float> updateInterval;
        private static BepInEx.Configuration.ConfigEntry<bool> enableVisualEffects;

        /// <summary>
        /// Seconds since the last scan. It is only reset when a scan fires.
        /// </summary>
        private float timer = 0f;

        /// <summary>
        /// Both fields stay null if the lookup in Awake finds no matching method. The scan checks
        /// for null and skips the access check or the UI refresh.
        /// </summary>
        private static MethodInfo containerCheckAccessMethod = null;
        private static MethodInfo inventoryGuiUpdateContainerMethod = null;

        // Messages shown to the local player when a fish is caught
        private static readonly string[] CatchMessages = new string[]
        {
            "Njord smiles upon your vessel, filling your nets with flashing fins!",
            "The sea-mother Ran yields a harvest of scales to your hold!",
            "A heavy catch thumps against the hull by Thor's mighty grip!",
            "Odin provides a bountiful haul of fresh fish!",
            "The ocean surrenders its slippery bounty to your nets!",
            "A glorious catch settles into your vessel's hold!",
            "Trawl nets drag true, securing a fine aquatic feast!",
            "The cold depths yield their prizes to the living!",
            "Nets strain tight with the ocean's scaled treasures!",
            "Your nets bite deep, pulling fresh fish from Aegir's domain!",
            "Njord's gentle breath guides a flurry of fins into your nets!",
            "The lord of the waves fills your holds with the sea's bounty!",
            "Aegir demands your nets stay full — fresh fish secured!",
            "Njord's bounty thumps heavily against your ship's floorboards!",
            "The brewer of the deep, Aegir, parts with his swimming prizes!",
            "A gift of fins from Njord settles into your boat!",
            "Aegir's cold halls surrender a marvelous catch!",
            "The god of ships smiles upon your nets this day!",
            "Njord guides the school directly into your trawl lines!",
            "A rich harvest of scales from Aegir's personal currents!",
            "Ran opens her webbed fingers, letting a catch slip into your nets!",
            "The sea-mother's nets share their scaled harvest with your own!",
            "You have robbed Ran's dark treasury of its swimming wealth!",
            "Ran's deep currents sweep a bountiful catch into your hold!",
            "The goddess of the depths permits you a fine feast of fish!",
            "Ran's cold grip loosens, surrendering a heavy haul of scales!",
            "A prize stolen directly from the sea-mother's cold embrace!",
            "The tides of Ran wash a fresh catch onto your deck!",
            "Before she pulls them deep, your net claims Ran's scaled prizes!",
            "The sea-queen's domain yields a magnificent aquatic harvest!",
            "By Thor's thunderous stride, the hull shakes with a heavy catch!",
            "Odin's gaze pierces the deep, revealing a bounty of fish!",
            "A haul so heavy it would test the mighty arms of Thor!",
            "The Allfather fills your thoughts with victory and your hold with fish!",
            "Thor blesses your strength as you drag a great catch aboard!",
            "The wisdom of the ravens guides your nets to a massive school!",
            "A thunderous thump in the hold signals Thor's approval!",
            "Odin's favor ensures your clan will feast on fresh fish tonight!",
            "By Mjolnir's echo, the nets pull true with flashing fins!",
            "The Allfather watches over the harvest of the shifting tides!",
            "The World Serpent stirs, sending a school of fish into your path!",
            "From the shadow of the great serpent, a prize is won!",
            "Jormungandr's wake drives a rich harvest into your nets!",
            "The deep waters churn, delivering a bounty of scaled treasures!",
            "A catch born from the turbulent currents of the Great Serpent!",
            "The roots of Yggdrasil reach deep, but your nets reach deeper!",
            "The ocean's ancient depths yield their wild, swimming prizes!",
            "A magnificent catch dragged straight from the primordial waves!",
            "The great sea-beasts part way for your splendid harvest!",
            "Nets plunge into the abyss and return heavy with life!",
            "A catch worthy of the high benches in the Great Hall!",
            "The Valkyries sing of a magnificent aquatic feast!",
            "Nets strain under the weight of a legendary catch!",
            "Fresh scales glisten on deck—a glorious day for the clan!",
            "Your vessel rides lower, laden with a magnificent haul of fish!",
            "The smoke of the hearth fires awaits this fine, scaled bounty!",
            "A bountiful catch settles in, ensuring a splendid feast!",
            "The spirits of the ancestors cheer for a heavy net!",
            "Freya blesses your voyage with a bountiful harvest of fins!",
            "Your net bites deep, claiming glory from the churning foam!"
        };
        /// <summary>
        /// The name is fully qualified because both System and UnityEngine are imported, and a bare
        /// Random would be ambiguous. One shared instance serves every catch message.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        private void Awake()
        {
            // Each Bind reads the value stored under this section and key in the plugin's config
            // file, or writes the given default if there is none.
            modEnabled = Config.Bind("General", "Enabled", true, "Enable or disable the mod.");
            vacuumRadius = Config.Bind("General", "VacuumRadius", 30.0f, "Radius around the boat to pull fish from.");
            updateInterval = Config.Bind("General", "UpdateInterval", 2.0f, "How many seconds between vacuum scans.");
            enableVisualEffects = Config.Bind("Visuals", "EnableFlashEffect", true, "Play a splash flash and text notification around the player when a fish is successfully added.");

            // Cache the non-public game methods used below
            containerCheckAccessMethod = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
            // The parameter type arrays select the overloads taking a long and a Player, which
            // match the arguments passed when these are invoked.
            inventoryGuiUpdateContainerMethod = AccessTools.Method(typeof(InventoryGui), "UpdateContainer", new Type[] { typeof(Player) });

            Harmony harmony = new Harmony(ModGUID);
            // PatchAll applies the Harmony patch classes found in this assembly under this
            // plugin's ID.
            harmony.PatchAll();
        }

        private void Update()
        {
            // No scanning happens while the mod is disabled or before a local player exists, and
            // the timer does not advance either.
            if (!modEnabled.Value || Player.m_localPlayer == null)
                return;

            timer += Time.deltaTime;
            if (timer >= updateInterval.Value)
            {
                // Any overshoot is dropped rather than carried over. With an interval of 2, frames
                // ending at 1.98 and 2.01 s fire one scan at 2.01, and the next scan needs another
                // full 2 s.
                timer = 0f;
                VacuumFishToBoats();
            }
        }

        private void VacuumFishToBoats()
        {
            // Both checks run again here because the scan uses ZNetScene.instance to destroy the
            // fish and the local player for access and distance.
            if (ZNetScene.instance == null || Player.m_localPlayer == null)
                return;

            // FindObjectsSortMode.None returns the ships in no particular order, so which ship
            // handles a fish first is not fixed.
            Ship[] allShips = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            if (allShips == null || allShips.Length == 0)
                return;

            // The local session ID is used below as the new owner of both the fish ZDO and the
            // container ZDO.
            long localSessionID = ZDOMan.GetSessionID();

            foreach (Ship ship in allShips)
            {
                if (ship == null || ship.gameObject == null)
                    continue;

                Rigidbody shipRb = ship.GetComponent<Rigidbody>();
                // Only moving ships trawl. A ship with no Rigidbody, or one drifting at 0.5 units
                // per second, is skipped.
                if (shipRb == null || shipRb.linearVelocity.magnitude < 1.0f)
                    continue;

                // This fixed 50-unit limit measures from the player to the ship, separately from
                // vacuumRadius. With the default radius of 30, a fish up to 80 units from the
                // player can still be pulled.
                if (Vector3.Distance(Player.m_localPlayer.transform.position, ship.transform.position) > 50.0f)
                    continue;

                // The first Container in the ship's hierarchy is used as its hold.
                Container shipContainer = ship.gameObject.GetComponentInChildren<Container>();
                if (shipContainer == null)
                    continue;

                // Skip containers the local player may not access
                if (containerCheckAccessMethod != null)
                {
                    // The player ID is boxed into the object array to match the long parameter.
                    // The invoke result is cast straight to bool.
                    if (!(bool)containerCheckAccessMethod.Invoke(shipContainer, new object[] { Player.m_localPlayer.GetPlayerID() }))
                        continue;
                }

                Inventory inventory = shipContainer.GetInventory();
                // This needs a wholly empty slot. A container with every slot used is skipped even
                // when an existing fish stack still has room.
                if (inventory == null || inventory.GetEmptySlots() <= 0)
                    continue;

                // No layer mask is passed, so the ship's own colliders, players and terrain are
                // returned too. They are filtered out below because they lack a valid fish drop.
                Collider[] hitColliders = Physics.OverlapSphere(ship.transform.position, vacuumRadius.Value);
                if (hitColliders == null || hitColliders.Length == 0)
                    continue;

                // A new set is made for each ship, so a fish already rejected for one ship is
                // considered again for the next.
                HashSet<GameObject> processedRoots = new HashSet<GameObject>();

                foreach (Collider hit in hitColliders)
                {
                    if (hit == null) continue;

                    // Several colliders can share one hierarchy. Working at the root level lets
                    // each object be checked once per ship.
                    GameObject rootObj = hit.transform.root.gameObject;
                    if (rootObj == null) continue;

                    if (processedRoots.Contains(rootObj))
                        continue;
                    processedRoots.Add(rootObj);

                    // rootObj has no parent, so this search only looks at the root object itself.
                    ZNetView rootNetView = rootObj.GetComponentInParent<ZNetView>();
                    if (rootNetView == null || !rootNetView.IsValid())
                        continue;

                    // Skip objects any client is already processing
                    if (rootNetView.GetZDO().GetBool("VacuumedProcessing", false))
                        continue;

                    bool isValidFish = false;
                    ItemDrop.ItemData itemData = null;

                    // Try safe extraction from the live Fish component
                    try
                    {
                        // The first path accepts any drop that carries a Fish component, whatever
                        // its name or item type.
                        Fish fishComponent = rootObj.GetComponentInParent<Fish>();
                        if (fishComponent != null)
                        {
                            ItemDrop fishDrop = rootObj.GetComponentInParent<ItemDrop>();
                            if (fishDrop != null && fishDrop.m_itemData != null)
                            {
                                itemData = fishDrop.m_itemData.Clone();
                                // The stack is forced to 1, so the capacity check and the add both
                                // deal with one unit, whatever the size of the drop's stack.
                                itemData.m_stack = 1;
                                isValidFish = true;
                            }
                        }

                        // Fallback for item drops without a Fish component
                        if (!isValidFish)
                        {
                            // This runs when there is no Fish component, or when the Fish object
                            // had no usable ItemDrop.
                            ItemDrop fishDrop = rootObj.GetComponentInParent<ItemDrop>();
                            if (fishDrop != null && fishDrop.m_itemData != null)
                            {
                                // The drop is accepted when its shared name starts with "Fish"
                                // (any case) or its item type is Fish.
                                if (fishDrop.m_itemData.m_shared.m_name.StartsWith("Fish", StringComparison.OrdinalIgnoreCase) ||
                                    fishDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
                                {
                                    itemData = fishDrop.m_itemData.Clone();
                                    itemData.m_stack = 1;
                                    isValidFish = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Treat any failure as not a fish
                        isValidFish = false;
                    }

                    // HaveItem requires the container to already hold an item with the same shared
                    // name. Only fish kinds already stocked in the hold are pulled, and a
                    // container with no fish in it never receives any.
                    if (!isValidFish || itemData == null || !inventory.HaveItem(itemData.m_shared.m_name) || !inventory.CanAddItem(itemData, itemData.m_stack))
                        continue;

                    // Take ownership of the fish
                    rootNetView.GetZDO().SetOwner(localSessionID);
                    // The tag is written right after claiming ownership. Other clients' scans read
                    // it in the VacuumedProcessing check above and skip this object.
                    rootNetView.GetZDO().Set("VacuumedProcessing", true); // Tag as processing to block parallel pulls

                    // When the add fails, the else branch clears the tag so a later scan can try
                    // this fish again.
                    if (inventory.AddItem(itemData))
                    {
                        // Sync the physical container state back to host and clients
                        ZNetView shipContainerView = shipContainer.GetComponent<ZNetView>();
                        if (shipContainerView != null && shipContainerView.IsValid())
                        {
                            // The local client takes ownership of the container's ZDO before
                            // broadcasting. ZNetView.Everybody sends the RPC named
                            // RPC_OnInventoryChanged to all peers.
                            shipContainerView.GetZDO().SetOwner(localSessionID);
                            shipContainerView.InvokeRPC(ZNetView.Everybody, "RPC_OnInventoryChanged", Array.Empty<object>());
                        }

                        // Refresh the open container UI
                        if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen() && inventoryGuiUpdateContainerMethod != null)
                        {
                            // The refresh only runs while some container is open. The local player
                            // is passed to match the cached UpdateContainer(Player) signature.
                            inventoryGuiUpdateContainerMethod.Invoke(InventoryGui.instance, new object[] { Player.m_localPlayer });
                        }

                        // Show a catch message to the local player
                        if (enableVisualEffects.Value)
                        {
                            // The catch message depends on the visuals setting, but the transfer
                            // itself happens either way.
                            ShowCatchMessage();
                        }

                        // Safely erase the original fish in the water
                        ZNetScene.instance.Destroy(rootNetView.gameObject);

                        // Break loop to process one fish per ship per scan
                        break;
                    }
                    else
                    {
                        // Adding failed, remove the transient tag
                        rootNetView.GetZDO().Set("VacuumedProcessing", false);
                    }
                }
            }
        }

        // Show a random catch message on the player's HUD
        private static void ShowCatchMessage()
        {
            // The method returns without showing anything if no local player exists.
            if (Player.m_localPlayer == null)
                return;

            // 1. Pick a random message
            int idx = random.Next(CatchMessages.Length);
            // Next(Length) returns a value from 0 to Length - 1, so every message can be picked
            // and the index never goes out of range.
            string msg = CatchMessages[idx];

            // 2. Send to the player's native notification area (Center)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
        }
    }
}
