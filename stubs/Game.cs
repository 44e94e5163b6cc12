// Stand-ins for the game's types the plug-in calls, in the global namespace as the game has them.
// No network and no interface: ZNetView keeps the RPCs it sends, Player the messages it shows and
// InventoryGui its open container window's view, for the host to read.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    public readonly List<(MessageHud.MessageType type, string text)> m_shown = new List<(MessageHud.MessageType, string)>();

    public long GetPlayerID() => m_playerID;

    public void Message(MessageHud.MessageType type, string msg) => m_shown.Add((type, msg));
}

public class Ship : MonoBehaviour { }

public class Fish : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory(4, 2);
    /// <summary>A private container opens only for its owner.</summary>
    public bool m_private;
    public long m_owner;

    public Inventory GetInventory() => m_inventory;

    private bool CheckAccess(long playerID) => !m_private || playerID == m_owner;
}

public class Inventory
{
    private readonly int slots;
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public int GetEmptySlots() => slots - items.Count;

    private IEnumerable<ItemDrop.ItemData> StacksOf(string name) => items.Where(i => i.m_shared.m_name == name);

    public bool HaveItem(string name) => StacksOf(name).Any();

    /// <summary>Whether stack units fit onto stacks of the item's name and into empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack) =>
        StacksOf(item.m_shared.m_name).Sum(i => item.m_shared.m_maxStackSize - i.m_stack)
        + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack))
            return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in StacksOf(item.m_shared.m_name).ToList())
        {
            int moved = System.Math.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = System.Math.Min(left, item.m_shared.m_maxStackSize);
            items.Add(added);
            left -= added.m_stack;
        }
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Fish }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy that shares m_shared, as items of one kind do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class ZDO
{
    private long owner;
    private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool GetBool(string name, bool defaultValue = false) => bools.TryGetValue(name, out bool value) ? value : defaultValue;
    public void Set(string name, bool value) => bools[name] = value;
}

public static class ZDOMan
{
    /// <summary>This client's session ID, set by the host.</summary>
    public static long m_sessionID;

    public static long GetSessionID() => m_sessionID;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public ZDO m_zdo = new ZDO();
    public readonly List<(long target, string method)> m_sent = new List<(long, string)>();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void InvokeRPC(long target, string method, params object[] parameters) => m_sent.Add((target, method));
}

public class ZNetScene
{
    public static ZNetScene instance;

    public void Destroy(GameObject go) => go.Leave();
}

public class InventoryGui
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    /// <summary>What the open container window shows, as "name xN" per stack, as of its last refresh.</summary>
    public List<string> m_view = new List<string>();

    public bool IsContainerOpen() => m_currentContainer != null;

    private void UpdateContainer(Player player) =>
        m_view = m_currentContainer.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack).ToList();
}
