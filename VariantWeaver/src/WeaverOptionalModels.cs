/*
 * Gives one item prefab a replacement model and icon, but only when a specific other plugin is
 * registered with BepInEx's chainloader and the game renders graphics on a non-dedicated instance.
 * Harmony postfixes on ObjectDB Awake and CopyOtherDB pass each database to Registered, and
 * postfixes on ItemDrop Awake and Start refresh individual instances. Tick retries at most once
 * per second until Apply finds the model child on the current database's prefab, which is when the
 * prefab is marked done.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VariantWeaver;

internal static class WeaverOptionalModels
{
    const string SeaOffering = "Dova_SeaOffering";
    /// <summary>
    /// The prefab that already has the model; together with database, the ObjectDB it came from, it
    /// lets Tick stop while both still match.
    /// </summary>
    static GameObject? applied;
    static ObjectDB? database;
    static float nextCheck;

    internal static void Tick()
    {
        if (!Available || !ObjectDB.instance || (database == ObjectDB.instance && applied))
            return;
        if (Time.unscaledTime < nextCheck)
            return;
        nextCheck = Time.unscaledTime + 1;
        Apply(ObjectDB.instance.GetItemPrefab(SeaOffering));
    }

    static bool Available => Chainloader.PluginInfos.ContainsKey("Dova.OdinHatesLitter")
        && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null
        && (!ZNet.instance || !ZNet.instance.IsDedicated());

    internal static void Registered(ObjectDB value)
    {
        if (Available && value)
            Apply(value.GetItemPrefab(SeaOffering));
    }

    /// <summary>
    /// Ignores other prefabs and the one already applied. The model is replaced only if its child
    /// is missing, and the icon array becomes a single icon when one loads.
    /// </summary>
    internal static void Apply(GameObject? prefab)
    {
        if (!Available || !prefab || prefab!.name != SeaOffering || prefab == applied)
            return;
        var drop = prefab.GetComponent<ItemDrop>();
        if (!drop)
            return;
        if (!HasModel(prefab))
            WeaverModelAssets.ReplaceItem(prefab, "sea_offering");
        var icon = WeaverModelAssets.Icon("sea_offering");
        if (icon)
            drop.m_itemData.m_shared.m_icons = [icon];
        if (HasModel(prefab))
        {
            applied = prefab;
            database = ObjectDB.instance;
        }
    }

    /// <summary>
    /// Matches both the prefab name and its "(Clone)" instance name. The database prefab is
    /// re-applied before this instance gets its model and icon.
    /// </summary>
    internal static void Refresh(ItemDrop? drop)
    {
        if (!Available || !drop || !IsOffering(drop!.gameObject))
            return;
        Registered(ObjectDB.instance);
        if (!HasModel(drop.gameObject))
            WeaverModelAssets.ReplaceItem(drop.gameObject, "sea_offering");
        var icon = WeaverModelAssets.Icon("sea_offering");
        if (icon && drop.m_itemData?.m_shared != null)
            drop.m_itemData.m_shared.m_icons = [icon];
    }

    static bool IsOffering(GameObject value) => value.name == SeaOffering || value.name == SeaOffering + "(Clone)";
    /// <summary>
    /// The model child is accepted either under "attach" or directly under the root.
    /// </summary>
    static bool HasModel(GameObject value) => value.transform.Find("attach/Weaver model sea_offering") || value.transform.Find("Weaver model sea_offering");
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class OptionalModelDatabaseAwake
{
    /// <summary>
    /// Priority.Last runs this postfix after other postfixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.Last)] static void Postfix(ObjectDB __instance) => WeaverOptionalModels.Registered(__instance);
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class OptionalModelDatabaseCopy
{
    [HarmonyPriority(Priority.Last)] static void Postfix(ObjectDB __instance) => WeaverOptionalModels.Registered(__instance);
}

[HarmonyPatch]
internal static class OptionalModelItemLifecycle
{
    /// <summary>
    /// Yields only the lifecycle methods that ItemDrop actually declares, so a missing one is
    /// skipped rather than patched.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "Awake", "Start" })
        {
            var method = AccessTools.Method(typeof(ItemDrop), name);
            if (method != null)
                yield return method;
        }
    }
    [HarmonyPriority(Priority.Last)] static void Postfix(ItemDrop __instance) => WeaverOptionalModels.Refresh(__instance);
}
