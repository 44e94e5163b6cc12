/*
 * Checks each rule of the plug-in's scan only through what it leaves behind: units in the hold,
 * whether a drop is still in the world, ZDO owners, the hold's RPCs, the window listing and player
 * messages. The constructor gives every test a fresh world, and each test calls Load after its own
 * setup and settings.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Trawlheim;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// Each test builds the world the example builds: a player, a ship under sail 10 units off whose
// hold holds one perch, loads the plug-in as BepInEx does and runs frames.
public class PluginTests
{
    const long Session = 7001;
    readonly GameObject ship;
    readonly Container hold;
    readonly ZNetView holdView;

    public PluginTests()
    {
        // The world is one static list that outlives a test instance, so whatever a previous test
        // left, its plug-in included, is destroyed first.
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            new ZNetScene().Destroy(t.gameObject);
        Paths.ConfigPath = Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Without a file, Load writes and uses the defaults.
        File.Delete(ConfigFile);
        ZNetScene.instance = new ZNetScene();
        InventoryGui.instance = new InventoryGui();
        ZDOMan.m_sessionID = Session;
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.m_playerID = 1;
        ship = new GameObject("Ship");
        ship.transform.position = new Vector3(10, 0, 0);
        ship.AddComponent<Ship>();
        ship.AddComponent<Rigidbody>().linearVelocity = new Vector3(3, 0, 0);
        GameObject holdObject = new GameObject("Hold");
        holdObject.transform.parent = ship.transform;
        hold = holdObject.AddComponent<Container>();
        holdView = holdObject.AddComponent<ZNetView>();
        // So Held starts at 1 and perch is the kind aboard, while a loose pike is left in a later
        // test.
        hold.GetInventory().AddItem(Item("$item_perch"));
    }

    static ItemDrop.ItemData Item(string name, ItemType type = ItemType.Fish, int stack = 1) =>
        new ItemDrop.ItemData { m_stack = stack, m_shared = { m_name = name, m_itemType = type, m_maxStackSize = 20 } };

    static GameObject Drop(string name = "$item_perch", ItemType type = ItemType.Fish, bool fish = true, float x = 20, int stack = 1)
    {
        GameObject drop = new GameObject(name);
        drop.transform.position = new Vector3(x, 0, 0);
        drop.AddComponent<ZNetView>();
        drop.AddComponent<ItemDrop>().m_itemData = Item(name, type, stack);
        drop.AddComponent<Collider>();
        if (fish) drop.AddComponent<Fish>();
        return drop;
    }

    static string ConfigFile => Path.Combine(Paths.ConfigPath, "com.zenvovex.trawlheim.cfg");

    // A restart: the plug-in loaded before is gone, and the new one reads the file.
    static void Load(string config = null)
    {
        foreach (TrawlheimPlugin loaded in UnityEngine.Object.FindObjectsByType<TrawlheimPlugin>(FindObjectsSortMode.None))
            ZNetScene.instance.Destroy(loaded.gameObject);
        // The file is written before AddComponent because the ConfigFile is read in the plug-in's
        // constructor.
        if (config != null) File.WriteAllText(ConfigFile, config);
        new GameObject("Manager").AddComponent<TrawlheimPlugin>();
    }

    /// <summary>
    /// Each GameObject gets a Transform when built, so a live Transform means its object is still
    /// in the world.
    /// </summary>
    static bool InWorld(GameObject o) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.gameObject == o);

    int Held => hold.GetInventory().GetAllItems().Sum(i => i.m_stack);

    [Fact]
    public void LoadWritesDefaultsAndUsesTheFile()
    {
        Load();
        string text = File.ReadAllText(ConfigFile);
        foreach (string line in new[] { "[General]", "Enabled = true", "VacuumRadius = 30", "UpdateInterval = 2", "[Visuals]", "EnableFlashEffect = true" })
            Assert.Contains(line, text);

        Load("[General]\nEnabled = false\n");
        GameObject fish = Drop();
        // One 10 s frame is far past the 2 s interval, so the fish staying shows that a disabled
        // plug-in takes nothing.
        Engine.Frame(10);
        Assert.True(InWorld(fish));
        Assert.Equal(1, Held);
    }

    [Fact]
    public void ScansEachIntervalOnlyWithALocalPlayer()
    {
        Load();
        Drop();
        // 1.5 s falls short of the 2 s interval, and the next 0.5 s reaches it.
        Engine.Frame(1.5f);
        Assert.Equal(1, Held);
        Engine.Frame(0.5f);
        Assert.Equal(2, Held);

        Drop();
        Player.m_localPlayer = null;
        Engine.Frame(5);
        Assert.Equal(2, Held);
    }

    [Fact]
    public void VacuumTakesAFishOfAKindAboard()
    {
        Load();
        GameObject fish = Drop();
        ZDO fishZdo = fish.GetComponent<ZNetView>().GetZDO();
        Engine.Frame(2);
        Assert.Equal(2, Held);
        Assert.False(InWorld(fish));
        // This session owns the fish's ZDO by the time the fish leaves the world.
        Assert.Equal(Session, fishZdo.GetOwner());

        // Another client has taken this one and is pulling it into its own hold.
        GameObject taken = Drop();
        taken.GetComponent<ZNetView>().GetZDO().SetOwner(8002);
        // Owned elsewhere and flagged as in progress, this fish is skipped even though it
        // qualifies otherwise.
        taken.GetComponent<ZNetView>().GetZDO().Set("VacuumedProcessing", true);
        Engine.Frame(2);
        Assert.Equal(2, Held);
        Assert.True(InWorld(taken));
    }

    [Fact]
    public void CatchSyncsTheHold()
    {
        InventoryGui.instance.m_currentContainer = hold;
        Load();
        Drop();
        Engine.Frame(2);
        Assert.Equal(Session, holdView.GetZDO().GetOwner());
        Assert.Equal((ZNetView.Everybody, "RPC_OnInventoryChanged"), Assert.Single(holdView.m_sent));
        // Two units in one listed stack: the catch merged into the perch already aboard.
        Assert.Equal(new[] { "$item_perch x2" }, InventoryGui.instance.m_view);
    }

    [Fact]
    public void CatchShowsAMessageUnlessFlashIsOff()
    {
        string[] messages = (string[])typeof(TrawlheimPlugin).GetField("CatchMessages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Load();
        Drop();
        Engine.Frame(2);
        var shown = Assert.Single(Player.m_localPlayer.m_shown);
        Assert.Equal(MessageHud.MessageType.Center, shown.type);
        Assert.Contains(shown.text, messages);

        Load("[Visuals]\nEnableFlashEffect = false\n");
        Drop();
        Engine.Frame(2);
        Assert.Equal(3, Held);
        // Held 3 shows the catch still happened; only the message is gone.
        Assert.Single(Player.m_localPlayer.m_shown);
    }

    [Theory]
    [InlineData("slow")]
    [InlineData("far")]
    [InlineData("private")]
    [InlineData("full")]
    public void ShipThatDoesNotQualifyTakesNothing(string why)
    {
        // That is about 0.71 a second (the square root of 0.5), against 3 in the tests that take
        // fish.
        if (why == "slow") ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(0.5f, 0, 0.5f);
        // The fish is still 5 units from the ship, so what fails is their distance of over 50 from
        // the player at the origin.
        if (why == "far") ship.transform.position = new Vector3(51, 0, 0);
        if (why == "private") { hold.m_private = true; hold.m_owner = 2; }
        if (why == "full")
            for (int i = 1; i < 8; i++) hold.GetInventory().AddItem(Item("$item_stone" + i, ItemType.Material));
        Load();
        GameObject fish = Drop(x: ship.transform.position.x + 5);
        Engine.Frame(2);
        Assert.True(InWorld(fish));
    }

    [Fact]
    public void LeavesOtherKindsNonFishAndFishBeyondTheRadius()
    {
        Load();
        // A fish kind not aboard, wood with neither a Fish component nor the Fish type, and a
        // perch 31 units from the ship at x 10, past the radius of 30.
        GameObject[] left = { Drop("$item_pike"), Drop("$item_wood", ItemType.Material, fish: false), Drop(x: 41) };
        Engine.Frame(2);
        Assert.All(left, o => Assert.True(InWorld(o)));
        Assert.Equal(1, Held);
    }

    [Theory]
    [InlineData("FISH_cooked", ItemType.Consumable)]
    [InlineData("$item_eel", ItemType.Fish)]
    public void TakesItemsWithoutFishComponentByNameOrType(string name, ItemType type)
    {
        // Held 3 counts the original perch, this item and the catch. Neither drop has a Fish
        // component, so the name or the Fish type is what qualifies it.
        hold.GetInventory().AddItem(Item(name, type));
        Load();
        Drop(name, type, fish: false);
        Engine.Frame(2);
        Assert.Equal(3, Held);
    }

    [Fact]
    public void TakesOneUnitOfOneFishPerShipPerScan()
    {
        Load();
        GameObject stacked = Drop(stack: 5), second = Drop(x: 25);
        Engine.Frame(2);
        Assert.Equal(2, Held);
        // Held rose by one, not by the drop's 5, and exactly one of the two drops has left the
        // world.
        Assert.NotEqual(InWorld(stacked), InWorld(second));
    }
}
