// Stand-in for the game's Inventory and item holders (Container, ItemStand, ArmorStand, TombStone) (the real game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private const int Version = 106;
    public Action m_onChanged;
    protected string m_name;
    protected Sprite m_bkg;
    protected int m_width, m_height;
    protected List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, topFirst ? y : m_height - 1 - y) == null) return new Vector2i(x, topFirst ? y : m_height - 1 - y);
        return new Vector2i(-1, -1);
    }
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;
    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (Stacks(i, item)) free += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return free;
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData i in m_inventory)
            {
                if (left <= 0) break;
                if (!Stacks(i, item)) continue;
                int n = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
                if (n > 0) { i.m_stack += n; left -= n; }
            }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData add = first ? item : item.Clone();
            first = false;
            add.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            add.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(add);
            left -= add.m_stack;
        }
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount < 1 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null) { ItemDrop.ItemData add = item.Clone(); add.m_stack = amount; add.m_gridPos = new Vector2i(x, y); m_inventory.Add(add); Changed(); return true; }
        if (!Stacks(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
        at.m_stack += amount;
        Changed();
        return true;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool cheated, bool silent)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp; item.m_cheated = cheated; item.m_equipped = false;
        if (position.x >= 0 && position.y >= 0) return AddItem(item, item.m_stack, position.x, position.y) ? GetItemAt(position.x, position.y) : null;
        if (!AddItem(item)) return null;
        return m_inventory.Contains(item) ? item : m_inventory.FindLast(i => i.m_shared.m_name == item.m_shared.m_name);
    }
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    /// <summary>
    /// matchWorldLevel is ignored in this stub, so every stack with the name and quality counts;
    /// the game's CountItems uses that flag to compare each item's world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.TrueForAll(i => i.m_shared.m_teleportable);
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !fromInventory.ContainsItem(item)) return;
        if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || amount < 1 || amount > item.m_stack) return false;
        if (fromInventory == this && GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); Changed(); return true; }
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, item);
    }
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int before = CountItems(null);
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (ContainsItemByName(item.m_shared.m_name) && !item.m_equipped) MoveItemToThis(fromInventory, item);
        return CountItems(null) - before;
    }
    private void Changed(bool ignored = false, bool silent = false) => m_onChanged?.Invoke();
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos); pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? ""); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp);
        }
    }
    public void Load(ZPackage pkg)
    {
        // The stored version is read and thrown away, so every package is parsed in the one field
        // layout that Save writes; the game's Load branches on this version to read older layouts.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            Dictionary<string, string> custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = custom; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    protected Inventory m_inventory;
    protected float m_lastTakeAllTime;
    protected virtual void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);
    protected bool m_inUse;
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // In this stub, Interact calls the request handler directly with uid 0 rather than sending
        // an RPC to the object's owner, and a grant only sets m_inUse; in the game, a granted
        // request opens the container's inventory window.
        if (hold || !character) return false;
        RPC_RequestOpen(0L, character is Player p ? p.GetPlayerID() : 0L);
        return true;
    }
    private void RPC_RequestOpen(long uid, long playerID) => RPC_OpenResponse(uid, !m_inUse);
    private void RPC_OpenResponse(long uid, bool granted) => m_inUse = granted;
    private void RPC_RequestStack(long uid, long playerID) => RPC_StackResponse(uid, !m_inUse);
    private void RPC_StackResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true); }
    private void RPC_RequestTakeAll(long uid, long playerID) => RPC_TakeAllResponse(uid, !m_inUse);
    private void RPC_TakeAllResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) Player.m_localPlayer.GetInventory().MoveAll(m_inventory); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool TakeAll(Humanoid character)
    {
        if (!character) return false;
        m_lastTakeAllTime = Time.time;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }
}

public class ItemStand : MonoBehaviour
{
    protected ItemDrop.ItemData m_item;
    /// <summary>
    /// Any non-null item is accepted while the stand is empty; the game's ItemStand also checks the
    /// item against the stand's supported item types.
    /// </summary>
    private bool CanAttach(ItemDrop.ItemData item) => item != null && m_item == null;
}

public class ArmorStand : MonoBehaviour
{
    /// <summary>
    /// Any equipable item is accepted for every slot index; the game's ArmorStand checks the item
    /// against the types that the given slot supports.
    /// </summary>
    private bool CanAttach(int index, ItemDrop.ItemData item) => item != null && item.IsEquipable();
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    protected Container m_container;
    protected virtual void Awake() => m_container = GetComponent<Container>();
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => "$piece_tombstone";
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_container) return false;
        return m_container.TakeAll(character);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void UpdateDespawn() { if (m_container && m_container.GetInventory().NrOfItems() == 0 && true) UnityEngine.Object.Destroy(gameObject); }
}
