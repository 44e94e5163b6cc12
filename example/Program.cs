// A host example: plays the game's part with the stand-ins in stubs/. It builds a world with a ship
// under sail, loads the plug-in as BepInEx does and runs frames, printing what happens.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Trawlheim;
using UnityEngine;

// Builds one world by hand and drives it with 100 frames of 0.1 s: singletons and a local player,
// a ship moving at 4 units a second with a child Hold carrying a container and a network view,
// five loose drops, then the plug-in. Each frame prints only what changed.
ZNetScene.instance = new ZNetScene();
InventoryGui.instance = new InventoryGui();
// The hold's owner prints as this ID once the plug-in has claimed it.
ZDOMan.m_sessionID = 7001;

Player player = new GameObject("Player").AddComponent<Player>();
player.m_playerID = 1;
Player.m_localPlayer = player;

GameObject ship = new GameObject("Karve");
ship.transform.position = new Vector3(20, 0, 0);
ship.AddComponent<Ship>();
ship.AddComponent<Rigidbody>().linearVelocity = new Vector3(4, 0, 0);
GameObject hold = new GameObject("Hold");
hold.transform.parent = ship.transform;
Container container = hold.AddComponent<Container>();
ZNetView holdView = hold.AddComponent<ZNetView>();

ItemDrop.ItemData.SharedData Kind(string name, ItemDrop.ItemData.ItemType type) =>
    new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = 20 };
var perch = Kind("$item_perch", ItemDrop.ItemData.ItemType.Fish);
var pike = Kind("$item_pike", ItemDrop.ItemData.ItemType.Fish);
var wood = Kind("$item_wood", ItemDrop.ItemData.ItemType.Material);
container.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = perch });
// With the hold open, each catch also refreshes InventoryGui's view, which is printed after that
// frame's RPCs.
InventoryGui.instance.m_currentContainer = container;

void Drop(string name, ItemDrop.ItemData.SharedData kind, float x, bool fish)
{
    GameObject drop = new GameObject(name);
    drop.transform.position = new Vector3(x, 0, 5);
    drop.AddComponent<ZNetView>();
    drop.AddComponent<ItemDrop>().m_itemData.m_shared = kind;
    drop.AddComponent<Collider>();
    if (fish) drop.AddComponent<Fish>();
}
// With the ship at x 20 and the default radius of 30, Perch A (about 7.1 away) and Perch B (about
// 11.2 away) come aboard on separate scans. The pike has no kind aboard, the driftwood is no fish
// and the far perch is about 70 away, so those three are what the last line lists.
Drop("Perch A", perch, 25, true);
Drop("Perch B", perch, 30, true);
Drop("Pike", pike, 15, true);
Drop("Driftwood", wood, 22, false);
Drop("Perch, far off", perch, 90, true);

new GameObject("BepInEx_Manager").AddComponent<TrawlheimPlugin>();
Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, TrawlheimPlugin.ModGUID + ".cfg"));

string Hold() => string.Join(", ", container.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack));
Console.WriteLine("Hold: " + Hold());
string before = Hold();
for (int frame = 1; frame <= 100; frame++)
{
    // Counts taken before the frame let the Skip calls print only what this frame added.
    int shown = player.m_shown.Count, sent = holdView.m_sent.Count;
    Engine.Frame(0.1f);
    string time = $"[{frame * 0.1f:0.0} s]";
    foreach (var message in player.m_shown.Skip(shown))
        Console.WriteLine($"{time} message ({message.type}): {message.text}");
    string now = Hold();
    if (now != before)
        Console.WriteLine($"{time} hold: {before = now}");
    foreach (var rpc in holdView.m_sent.Skip(sent))
        Console.WriteLine($"{time} RPC {rpc.method} to {(rpc.target == ZNetView.Everybody ? "everybody" : rpc.target)}, hold owner {holdView.GetZDO().GetOwner()}");
    if (holdView.m_sent.Count > sent)
        Console.WriteLine($"{time} window shows: {string.Join(", ", InventoryGui.instance.m_view)}");
}
Console.WriteLine("Left in the water: " + string.Join(", ", UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.gameObject.name)));
