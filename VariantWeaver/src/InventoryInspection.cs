/*
 * Builds read-only views of what a player carries: a text report, an editable snapshot with a
 * reference for each stack, and a flat item list for travel checks. Each entry point reads the
 * main inventory's raw item list. It then uses reflection to ask optional mods for extra equipment
 * and quick slots and for backpack inventories, and merges the results, removing duplicate stacks
 * by reference. Errors inside a mod integration are logged and turned into notes instead of being
 * thrown. Capture prints those notes, while ReadTravelInventory throws if any note was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

/// <summary>Read-only rendering of every stored stack and character-specific wallet balance Valheim reports.</summary>
internal static class InventoryInspection
{
    /// <summary>
    /// Result of ReadTravelInventory. The inventories list starts with the main inventory and then
    /// holds each backpack in discovery order. backpackCarriers is filled only when carrier mapping
    /// is requested, and it maps a non-teleportable item to the single known inventory that the
    /// backpack API reports for it.
    /// </summary>
    internal sealed class TravelSnapshot
    {
        internal readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        internal readonly List<Inventory> inventories = new List<Inventory>();
        internal readonly Dictionary<ItemDrop.ItemData, Inventory> backpackCarriers = new Dictionary<ItemDrop.ItemData, Inventory>();
    }

    /// <summary>
    /// Private item list of an Inventory. It is null if the field does not exist, in which case
    /// Items falls back to GetAllItems. The backpack walks also write through it to build temporary
    /// inventories.
    /// </summary>
    private static readonly FieldInfo itemsField = AccessTools.Field(typeof(Inventory), "m_inventory");
    /// <summary>
    /// Parallel to equipmentNames: the field at index i is labelled with the name at index i, and
    /// both arrays hold 11 entries.
    /// </summary>
    private static readonly string[] equipmentFields =
    {
        "m_rightItem", "m_leftItem", "m_helmetItem", "m_chestItem", "m_legItem",
        "m_shoulderItem", "m_utilityItem", "m_trinketItem", "m_ammoItem",
        "m_hiddenRightItem", "m_hiddenLeftItem"
    };
    private static readonly string[] equipmentNames =
    {
        "Right hand", "Left hand", "Helmet", "Chest", "Legs", "Cape",
        "Utility", "Trinket", "Ammo", "Sheathed right hand", "Sheathed left hand"
    };
    /// <summary>
    /// Capture throws instead of returning a report longer than this many characters.
    /// </summary>
    public const int MaxLength = 200_000;

    /// <summary>
    /// Labels follow a fixed priority: extra-slot mod labels first, then the Humanoid equipment
    /// fields, but only for items not yet labelled, and finally any item flagged equipped. Write
    /// skips stacks already in seen, so each stack appears only in the first section it qualifies
    /// for, in the order main inventory, equipment, quick slots, backpacks.
    /// </summary>
    public static string Capture(Player player)
    {
        Inventory inventory = player.GetInventory();
        List<ItemDrop.ItemData> items = Items(inventory);
        Dictionary<ItemDrop.ItemData, (string Category, string Place)> slots = new Dictionary<ItemDrop.ItemData, (string, string)>();
        List<string> notes = new List<string>();
        ReadExtraSlots(player, inventory, items, slots, notes);
        for (int i = 0; i < equipmentFields.Length; i++)
        {
            // AccessTools.Field yields null when the game type lacks the field, and the
            // null-conditional skips that slot.
            if (AccessTools.Field(typeof(Humanoid), equipmentFields[i])?.GetValue(player) is ItemDrop.ItemData item &&
                !slots.ContainsKey(item)) slots[item] = ("Equipment", equipmentNames[i]);
        }
        // Catches items flagged equipped that none of the listed fields hold.
        foreach (ItemDrop.ItemData item in items.Where(itemData => itemData.m_equipped && !slots.ContainsKey(itemData)))
            slots[item] = ("Equipment", "Equipped");

        StringBuilder text = new StringBuilder();
        HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
        text.AppendLine("Inventory: " + Clean(player.GetPlayerName()));
        // Drops nulls and stacks already printed, then sorts by grid row and then by column. The
        // header carries the stack count and is followed by "Empty" when nothing is left. For
        // example, a stack at grid (3,0) in the main section prints as "Row 1, slot 4".
        void Write(string title, IEnumerable<ItemDrop.ItemData> source, Func<ItemDrop.ItemData, string> location)
        {
            List<ItemDrop.ItemData> entries = source.Where(item => item != null && !seen.Contains(item))
                .Distinct()
                .OrderBy(item => item.m_gridPos.y)
                .ThenBy(item => item.m_gridPos.x)
                .ToList();
            text.AppendLine().AppendLine(Clean(title) + " (" + entries.Count + " stacks)");
            if (entries.Count == 0) text.AppendLine("Empty");
            foreach (ItemDrop.ItemData item in entries)
            {
                seen.Add(item);
                // Unity's object truth test treats a missing or destroyed prefab as absent, which
                // leaves an empty prefab name.
                string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
                string name = Localized(item.m_shared?.m_name ?? prefab);
                text.Append("  ").Append(Clean(location(item))).Append(": ").Append(name).Append(" × ").Append(item.m_stack);
                // The prefab name is added in brackets only when it exists and differs from the
                // localized display name.
                if (prefab != "" && prefab != name) text.Append(" [").Append(Clean(prefab)).Append(']');
                text.Append(" · quality ").Append(item.m_quality);
                if (item.m_equipped) text.Append(" · equipped");
                text.AppendLine();
            }
        }

        Write("Main inventory", items.Where(item => !slots.ContainsKey(item)), item => "Row " + (item.m_gridPos.y + 1) + ", slot " + (item.m_gridPos.x + 1));
        Write("Equipment", slots.Where(slot => slot.Value.Category == "Equipment").Select(slot => slot.Key), item => slots[item].Place);
        Write("Quick slots", slots.Where(slot => slot.Value.Category == "Quick slots").Select(slot => slot.Key), item => slots[item].Place);
        // Slot items are added to the grid items because an item held in a slot may not be in the
        // grid list, and the backpack API needs to see it in order to find its bag.
        List<ItemDrop.ItemData> backpackCarriers = items.Concat(slots.Keys).Distinct().ToList();
        foreach ((string place, Inventory bag) in Backpacks(inventory, backpackCarriers, notes))
            Write(place, Items(bag), item => "Row " + (item.m_gridPos.y + 1) + ", slot " + (item.m_gridPos.x + 1));
        // The wallet section appears only when the CurrencyPocket plugin is loaded. Its coins are
        // not stacks and are not counted in seen.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Azumatt.CurrencyPocket"))
        {
            try
            {
                if (CurrencyPocketBridge.Available)
                    text.AppendLine().AppendLine("Wallet (CurrencyPocket)").AppendLine("Coins × " + CurrencyPocketBridge.Balance());
                else notes.Add("CurrencyPocket balance is unavailable.");
            }
            catch (Exception ex)
            {
                notes.Add("CurrencyPocket balance is unavailable.");
                Warn("CurrencyPocket", ex);
            }
        }
        foreach (string note in notes) text.AppendLine().AppendLine(note);
        // seen holds each distinct stack written by any section, so this count matches the lines
        // printed.
        text.AppendLine().AppendLine(seen.Count + " item stacks shown. Wallet coins are listed separately.");
        // The check runs after the whole report is built, so an oversized inventory yields an
        // exception instead of truncated text.
        if (text.Length > MaxLength) throw new InvalidOperationException("This inventory is too large to display in one inspection.");
        return text.ToString();
    }

    /// <summary>
    /// Reads the private list directly when the field is known and otherwise uses GetAllItems. It
    /// returns a new list without null entries, so callers can filter it without touching the
    /// inventory.
    /// </summary>
    private static List<ItemDrop.ItemData> Items(Inventory inventory)
    {
        return (itemsField?.GetValue(inventory) as List<ItemDrop.ItemData> ?? inventory.GetAllItems())
            .Where(i => i != null).ToList();
    }

    /// <summary>
    /// Returns null when the plugin is not loaded, has no instance, or its assembly lacks the named
    /// type.
    /// </summary>
    private static Type Api(string guid, string type)
    {
        return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance
            ? info.Instance.GetType().Assembly.GetType(type) : null;
    }
    /// <summary>
    /// Returns null for a null value or a missing property, which lets callers chain lookups on mod
    /// objects of unknown shape.
    /// </summary>
    private static object Property(object value, string name) { return value?.GetType().GetProperty(name)?.GetValue(value); }

    /// <summary>
    /// Fills slots from up to three AzuEPI sources. Slot snapshots are matched to carried items by
    /// grid position and may overwrite earlier labels. Slot getter functions label only items that
    /// are not yet labelled. The quick-slot list is used only when no snapshot sequence was
    /// returned. On any exception the labels gathered so far stay in place and a note is added.
    /// </summary>
    private static void ReadExtraSlots(Player player, Inventory inventory, List<ItemDrop.ItemData> items,
        Dictionary<ItemDrop.ItemData, (string Category, string Place)> slots, List<string> notes)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Azumatt.AzuExtendedPlayerInventory")) return;
        try
        {
            Type api = Api("Azumatt.AzuExtendedPlayerInventory", "AzuEPI.API") ??
                Api("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory.API");
            if (api == null) throw new InvalidOperationException("Slot API unavailable.");
            System.Collections.IEnumerable snapshots = api.GetMethod("GetAllSlotSnapshots", new[] { typeof(Inventory) })?.Invoke(null, new object[] { inventory }) as System.Collections.IEnumerable;
            if (snapshots != null)
                foreach (object value in snapshots)
                    if (Property(value, "GridPos") is Vector2i grid && Property(value, "Descriptor") is object descriptor &&
                        items.FirstOrDefault(i => i.m_gridPos == grid) is ItemDrop.ItemData item)
                    {
                        // A missing or non-bool IsQuickSlot counts as an equipment slot.
                        bool quick = Property(descriptor, "IsQuickSlot") is bool q && q;
                        slots[item] = (quick ? "Quick slots" : "Equipment",
                            Localized(Property(descriptor, "Name") as string ?? "Extra slot"));
                    }
            var snapshot = api.GetMethod("GetSlots", Type.EmptyTypes)?.Invoke(null, null);
            var names = Property(snapshot, "SlotNames") as string[];
            var funcs = Property(snapshot, "GetItemFuncs") as Func<Player, ItemDrop.ItemData>[];
            // Names are read by the same index as the getter functions, and a missing or
            // out-of-range name falls back to "Extra slot".
            if (funcs != null) for (int i = 0; i < funcs.Length; i++) if (funcs[i]?.Invoke(player) is ItemDrop.ItemData item && !slots.ContainsKey(item))
                slots[item] = ("Equipment", Localized(names != null && i < names.Length ? names[i] : "Extra slot"));
            // If the adapter cannot expose snapshots, fall back to its quick-slot list.
            if (!(snapshots != null) && api.GetMethod("GetQuickSlotsItems", Type.EmptyTypes)?.Invoke(null, null) is
                IEnumerable<ItemDrop.ItemData> quickSlots) foreach (ItemDrop.ItemData item in quickSlots.Where(i => i != null))
                    slots[item] = ("Quick slots", "Quick slot");
        }
        catch (Exception ex) { notes.Add("Some AzuEPI slot labels are unavailable; carried items are still listed."); Warn("AzuEPI", ex); }
    }

    /// <summary>
    /// Walks backpacks breadth first. visited is seeded with the main inventory so it is never
    /// listed as a bag. The equipped backpack comes first, then bags found among the carried items,
    /// then bags nested inside each bag found. Exceeding 64 bags throws, and the catch turns that
    /// into a note while returning the bags already found.
    /// </summary>
    private static List<(string Place, Inventory Inventory)> Backpacks(Inventory inventory, List<ItemDrop.ItemData> carried, List<string> notes)
    {
        List<(string, Inventory)> result = new List<(string, Inventory)>();
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.backpacks")) return result;
        void Add(string worn, Inventory bag, HashSet<Inventory> visited, Queue<Inventory> pending)
        {
            if (bag == null || !visited.Add(bag)) return;
            if (result.Count >= 64) throw new InvalidOperationException("Too many nested backpacks.");
            // Label example: an unequipped bag added when two bags are already listed becomes
            // "Backpack 3 — " followed by its localized name, because the count is read before the
            // add.
            result.Add(((worn ?? "Backpack " + (result.Count + 1)) + " — " + Localized(bag.GetName()), bag));
            pending.Enqueue(bag);
        }
        try
        {
            Type api = Api("org.bepinex.plugins.backpacks", "Backpacks.API");
            var method = api?.GetMethod("GetAllBackpackInventories", new[] { typeof(Inventory) });
            if (method == null) throw new InvalidOperationException("Backpack API unavailable.");
            HashSet<Inventory> visited = new HashSet<Inventory>{ inventory };
            Queue<Inventory> pending = new Queue<Inventory>();
            Inventory equipped = api.GetMethod("GetEquippedBackpackInventory", Type.EmptyTypes)?.Invoke(null, null) as Inventory;
            Add("Equipped backpack", equipped, visited, pending);
            // The 1×1 size does not limit the scan, because the item list is replaced with the
            // carried list so the API sees every carried stack. If the field was not found,
            // SetValue throws and the catch records a note.
            Inventory virtualCarried = new Inventory("WeaverEditor inspection", null, 1, 1);
            itemsField.SetValue(virtualCarried, carried);
            pending.Enqueue(virtualCarried);
            while (pending.Count > 0) if (method.Invoke(null, new object[]{pending.Dequeue()}) is IEnumerable<Inventory> nested)
                foreach (Inventory bag in nested) Add(ReferenceEquals(bag, equipped) ? "Equipped backpack" : null, bag, visited, pending);
        }
        catch (Exception ex) { notes.Add("Some backpack contents could not be read."); Warn("Backpacks", ex); }
        return result;
    }
    /// <summary>
    /// Returns the flattened items only, without mapping backpack carriers.
    /// </summary>
    internal static List<ItemDrop.ItemData> TravelItems(Player player) { return ReadTravelInventory(player, false).items; }
    /// <summary>
    /// Strict variant of the walk: any recorded note makes it throw, so a partial read never comes
    /// back as a complete list. Equipment slots here are keyed only to collect items, so the raw
    /// field name serves as the label. Backpack contents are appended after the carried items, and
    /// duplicates are removed at the end.
    /// </summary>
    internal static TravelSnapshot ReadTravelInventory(Player player, bool mapBackpackCarriers)
    {
        Inventory inventory = player.GetInventory() ?? throw new InvalidOperationException("Inventory unavailable.");
        TravelSnapshot result = new TravelSnapshot();
        result.inventories.Add(inventory);
        List<ItemDrop.ItemData> carried = Items(inventory);
        Dictionary<ItemDrop.ItemData, (string Category, string Place)> slots = new Dictionary<ItemDrop.ItemData, (string, string)>();
        List<string> notes = new List<string>();
        ReadExtraSlots(player, inventory, carried, slots, notes);
        // Unlike Capture this overwrites existing labels, which is harmless because only the keys
        // are used.
        foreach (string fieldName in equipmentFields)
            if (AccessTools.Field(typeof(Humanoid), fieldName)?.GetValue(player) is ItemDrop.ItemData worn)
                slots[worn] = ("Equipment", fieldName);
        List<ItemDrop.ItemData> items = carried.Concat(slots.Keys).Distinct().ToList();
        if (mapBackpackCarriers)
            AddEquippedBackpack(items, notes);
        foreach ((string place, Inventory backpack) in Backpacks(inventory, items, notes))
        {
            items.AddRange(Items(backpack));
            result.inventories.Add(backpack);
        }
        result.items.AddRange(items.Distinct());
        if (mapBackpackCarriers && result.inventories.Count > 1)
            MapBackpackCarriers(result, notes);
        // Notes from any integration, including slot reads, make the whole travel read fail.
        if (notes.Count != 0) throw new InvalidOperationException("Some carried inventories could not be checked.");
        return result;
    }

    /// <summary>
    /// Does nothing when the backpack plugin or its API type is absent. Otherwise it adds the
    /// equipped backpack item to the carried list if it is not already there.
    /// </summary>
    private static void AddEquippedBackpack(List<ItemDrop.ItemData> carried, List<string> notes)
    {
        Type api = Api("org.bepinex.plugins.backpacks", "Backpacks.API");
        if (api == null) return;
        try
        {
            MethodInfo equipped = api.GetMethod("GetEquippedBackpack", Type.EmptyTypes);
            if (equipped == null) throw new InvalidOperationException("Equipped backpack API unavailable.");
            if (equipped.Invoke(null, null) is ItemDrop.ItemData item && !carried.Contains(item)) carried.Add(item);
        }
        catch (Exception ex) { notes.Add("The equipped backpack could not be checked."); Warn("Backpacks", ex); }
    }

    /// <summary>
    /// Puts each non-teleportable item alone into a probe inventory and asks the API which backpack
    /// inventories it provides. Zero results means the item carries nothing. A single known
    /// inventory is recorded as that item's carrier. An unknown inventory, a null entry, or a
    /// second result throws, which becomes a note and then makes ReadTravelInventory throw.
    /// </summary>
    private static void MapBackpackCarriers(TravelSnapshot result, List<string> notes)
    {
        try
        {
            Type api = Api("org.bepinex.plugins.backpacks", "Backpacks.API");
            MethodInfo method = api?.GetMethod("GetAllBackpackInventories", new[] { typeof(Inventory) });
            if (method == null || itemsField == null) throw new InvalidOperationException("Backpack contents API unavailable.");
            HashSet<Inventory> known = new HashSet<Inventory>(result.inventories);
            Inventory probe = new Inventory("WeaverEditor travel check", null, 1, 1);
            List<ItemDrop.ItemData> probeItems = new List<ItemDrop.ItemData>();
            itemsField.SetValue(probe, probeItems);
            foreach (ItemDrop.ItemData item in result.items)
            {
                if (item?.m_shared == null || item.m_shared.m_teleportable) continue;
                probeItems.Clear();
                probeItems.Add(item);
                if (!(method.Invoke(null, new object[] { probe }) is IEnumerable<Inventory> inventories))
                    throw new InvalidOperationException("Backpack contents unavailable.");
                Inventory owner = null;
                foreach (Inventory inventory in inventories)
                {
                    if (inventory == null || !known.Contains(inventory) || owner != null) throw new InvalidOperationException("Backpack contents changed during the check.");
                    owner = inventory;
                }
                // Items were made distinct before mapping, so a key is never added twice.
                if (owner != null) result.backpackCarriers.Add(item, owner);
            }
        }
        catch (Exception ex) { notes.Add("Some backpack carriers could not be checked."); Warn("Backpacks", ex); }
    }
    /// <summary>
    /// Flattens line breaks and tabs so each entry stays on one report line. Null becomes an empty
    /// string.
    /// </summary>
    private static string Clean(string value) { return (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '); }
    /// <summary>
    /// Without a Localization instance the raw token is kept, and null becomes an empty string.
    /// </summary>
    private static string Localized(string value) { return Clean(Localization.instance != null ? Localization.instance.Localize(value ?? "") : value); }
    /// <summary>
    /// GetBaseException reports the innermost error, because reflection Invoke wraps exceptions
    /// thrown by the mod.
    /// </summary>
    private static void Warn(string integration, Exception ex) { Plugin.Instance?.LogWarning(integration + " inventory inspection: " + ex.GetBaseException().Message); }

    /// <summary>
    /// Lets a later edit find the exact stack: the inventory that owns it, the stack object, and
    /// the fingerprint of its content when it was captured.
    /// </summary>
    internal sealed class ItemReference
    {
        internal Inventory inventory;
        internal ItemDrop.ItemData item;
        internal string fingerprint;
    }
    /// <summary>
    /// The report text comes from Capture, while entries are built from a separate read of slots
    /// and backpacks. Each stack receives a new id. Only stacks with an owning inventory, a prefab
    /// and a positive amount are marked removable, carry a copy, and get a reference. A stack found
    /// only in a slot and not in the grid list has no owner, so it is listed but not editable.
    /// </summary>
    internal static InventorySnapshot CaptureSnapshot(Player player, string id, out Dictionary<string, ItemReference> references)
    {
        InventorySnapshot report = new InventorySnapshot { id = id, character = player.GetPlayerID(), text = Capture(player) };
        Dictionary<string, ItemReference> captured = references = new Dictionary<string, ItemReference>();
        Inventory inventory = player.GetInventory();
        List<ItemDrop.ItemData> carried = Items(inventory);
        Dictionary<ItemDrop.ItemData, (string Category, string Place)> slots = new Dictionary<ItemDrop.ItemData, (string, string)>();
        List<string> notes = new List<string>();
        ReadExtraSlots(player, inventory, carried, slots, notes);
        for (int i = 0; i < equipmentFields.Length; i++)
            if (AccessTools.Field(typeof(Humanoid), equipmentFields[i])?.GetValue(player) is ItemDrop.ItemData item && !slots.ContainsKey(item))
                slots[item] = ("Equipment", equipmentNames[i]);
        HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
        void Add(ItemDrop.ItemData item, string location, Inventory owner)
        {
            if (item == null || !seen.Add(item)) return;
            // Exceeding 2048 entries aborts the whole snapshot instead of returning a partial
            // list.
            if (report.entries.Count >= 2048) throw new InvalidOperationException("This inventory has too many stacks to edit in one inspection.");
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            // An item without a prefab gets an empty fingerprint and is never editable.
            string fingerprint = prefab == "" ? "" : ItemFingerprint(item);
            bool editable = owner != null && prefab != "" && item.m_stack > 0;
            string identifier = VariantWeaver.Core.Id.New();
            report.entries.Add(new InventoryEntry { id = identifier, prefab = Short(prefab, 256), name = Short(Localized(item.m_shared?.m_name ?? prefab), 256), location = Short(Clean(location), 512),
                amount = item.m_stack, quality = item.m_quality, fingerprint = fingerprint, canRemove = editable, copy = editable ? AdminItemCopy.Capture(item) : null });
            if (editable) captured.Add(identifier, new ItemReference { inventory = owner, item = item, fingerprint = fingerprint });
        }
        // The location reads like "Equipment · Helmet" for a slot item or "Main inventory · Row 2,
        // slot 1" for a grid stack.
        foreach (ItemDrop.ItemData item in carried.Concat(slots.Keys).Distinct().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            Add(item, slots.TryGetValue(item, out var slot) ? slot.Category + " · " + slot.Place : "Main inventory · " + ItemSlot(item), carried.Contains(item) ? inventory : null);
        foreach ((string place, Inventory bag) in Backpacks(inventory, carried.Concat(slots.Keys).Distinct().ToList(), notes))
            foreach (ItemDrop.ItemData item in Items(bag).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                Add(item, place + " · " + ItemSlot(item), bag);
        return report;
    }

    /// <summary>
    /// The fast path checks the main inventory. Otherwise the backpack walk is repeated and the
    /// stack must still sit in the same bag object. Notes are discarded, so a failed integration
    /// simply yields false.
    /// </summary>
    internal static bool IsCarried(Player player, ItemReference reference)
    {
        Inventory inventory = player.GetInventory();
        if (ReferenceEquals(reference.inventory, inventory) && Items(inventory).Contains(reference.item)) return true;
        List<ItemDrop.ItemData> carried = Items(inventory);
        Dictionary<ItemDrop.ItemData, (string, string)> slots = new Dictionary<ItemDrop.ItemData, (string, string)>();
        List<string> notes = new List<string>();
        ReadExtraSlots(player, inventory, carried, slots, notes);
        foreach ((string place, Inventory bag) in Backpacks(inventory, carried.Concat(slots.Keys).Distinct().ToList(), notes))
            if (ReferenceEquals(bag, reference.inventory) && Items(bag).Contains(reference.item)) return true;
        return false;
    }

    /// <summary>
    /// Captures the item as a vendor item, serializes it to JSON, and digests the text, so stacks
    /// with identical captured data share a fingerprint.
    /// </summary>
    internal static string ItemFingerprint(ItemDrop.ItemData item)
    {
        VariantWeaver.Core.VendorItem capturedItem = VendorInventory.Capture(item, 0);
        VariantWeaver.Core.VendorItem neutral = capturedItem;
        neutral.customData = neutral.customData.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value);
        return VendorInventory.Digest(Transport.Json(capturedItem, false));
    }

    /// <summary>
    /// Grid coordinates are zero-based and shown one-based, so (0,1) prints as "Row 2, slot 1".
    /// </summary>
    private static string ItemSlot(ItemDrop.ItemData item) { return "Row " + (item.m_gridPos.y + 1) + ", slot " + (item.m_gridPos.x + 1); }
    /// <summary>
    /// Null becomes an empty string. For example, a 300-character string with a maximum of 256
    /// keeps its first 256 characters.
    /// </summary>
    private static string Short(string text, int maximum) { return (text ?? "").Substring(0, Math.Min(text?.Length ?? 0, maximum)); }
}
