/*
 * Builds one hidden key item per key type by cloning the game's crypt key, registers the clones
 * with the object database and network scene, and gives, finds and consumes keys in an inventory.
 * Give writes a token, a binding and a label into each key's custom data. Find and Take match on
 * prefab name plus binding, and KeyTooltip shows the label. Register must run before Give, which
 * looks the prefab up in the object database.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class KeyItems
{
    public const string Token = "vw_key_token";
    public const string Binding = "vw_key_binding";
    public const string Label = "vw_key_label";
    private static readonly List<GameObject> prefabs = new();
    /// <summary>
    /// Inactive parent for the clones, so they never run as live scene objects; stays null when the
    /// crypt key is missing, so a later call retries.
    /// </summary>
    private static GameObject storage;

    public static void Register(ObjectDB db, ZNetScene scene = null)
    {
        if (!db) return;
        // Clones are built once; later calls only re-register the existing list.
        if (!storage)
        {
            prefabs.Clear();
            GameObject crypt = db.m_items.FirstOrDefault(p => p && p.name == "CryptKey");
            if (!crypt) return;
            storage = new("VariantWeaver.KeyPrefabs");
            storage.SetActive(false);
            Object.DontDestroyOnLoad(storage);
            for (int i = 0; i < WeaverKeys.Types.Length; i++)
            {
                string type = WeaverKeys.Types[i];
                GameObject prefab = Object.Instantiate(crypt, storage.transform, false);
                prefab.name = WeaverKeys.Prefab(type);
                var drop = prefab.GetComponent<ItemDrop>();
                // Item data and shared data are both copied, shared data shallowly, so renaming
                // the key leaves the crypt key unchanged.
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(drop.m_itemData.m_shared, null);
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_name = WeaverKeys.Name(type);
                shared.m_description = "A personal WeaverEditor key. Issued for one chest or quest and consumed when used.";
                shared.m_weight = 0f; shared.m_maxStackSize = 1; shared.m_questItem = false; shared.m_value = 0;
                string stableIcon = "key_" + type.ToLowerInvariant();
                Sprite icon = WeaverModelAssets.Icon(stableIcon);
                if (icon) shared.m_icons = new[] { icon };
                WeaverModelAssets.ReplaceItem(prefab, stableIcon);
                drop.m_itemData.m_dropPrefab = prefab;
                prefab.SetActive(true); prefabs.Add(prefab);
            }
        }
        bool changed = false;
        foreach (GameObject prefab in prefabs)
        {
            if (!db.m_items.Any(p => p && p.name == prefab.name)) { db.m_items.Add(prefab); changed = true; }
        }
        if (changed) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        if (!scene) return;
        var names = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        foreach (GameObject prefab in prefabs)
        {
            // Names the scene already resolves are skipped; the rest go into the stable-hash
            // lookup and the prefab list.
            if (scene.GetPrefab(prefab.name)) continue;
            names[prefab.name.GetStableHashCode()] = prefab;
            scene.m_prefabs.Add(prefab);
        }
    }

    /// <summary>
    /// Returns the token of the first key of this type and binding whose token is non-empty and, if
    /// allowed is given, in that set; an empty string means none, and an empty allowed set matches
    /// nothing.
    /// </summary>
    public static string Find(Inventory inventory, string type, string binding, IEnumerable<string> allowed = null)
    {
        HashSet<string> allowedTokens = allowed == null ? null : new HashSet<string>(allowed);
        return inventory.GetAllItems()
            .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == WeaverKeys.Prefab(type) &&
                i.m_customData.TryGetValue(Binding, out string value) && value == binding)
            .Select(i => i.m_customData.TryGetValue(Token, out string token) ? token : "")
            .FirstOrDefault(t => t != "" && (allowedTokens == null || allowedTokens.Contains(t))) ?? "";
    }

    public static void Give(Inventory inventory, KeyIssue issue)
    {
        ItemDrop prefab = ObjectDB.instance.GetItemPrefab(WeaverKeys.Prefab(issue.type))?.GetComponent<ItemDrop>();
        if (!prefab) throw new System.InvalidOperationException("WeaverEditor key item is unavailable.");
        // The clone gets its own custom-data dictionary, so token, binding and label belong to
        // this key only.
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_stack = 1;
        item.m_customData = new(item.m_customData) { { Token, issue.token }, { Binding, issue.binding }, { Label, issue.label } };
        if (!inventory.CanAddItem(item, 1) || !inventory.AddItem(item)) throw new System.InvalidOperationException("Make room in your inventory for the key.");
    }

    public static bool Take(Inventory inventory, string type, string binding, string token)
    {
        // An empty token always returns false; otherwise one key matching type, binding and token
        // is removed, and false means none matched.
        if (string.IsNullOrEmpty(token)) return false;
        ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i =>
            i.m_dropPrefab && i.m_dropPrefab.name == WeaverKeys.Prefab(type) &&
            i.m_customData.TryGetValue(Token, out string value) && value == token &&
            i.m_customData.TryGetValue(Binding, out string value2) && value2 == binding);
        return item != null && inventory.RemoveItem(item, 1);
    }
}
