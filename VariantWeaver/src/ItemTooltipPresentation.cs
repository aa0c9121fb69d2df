/*
 * Strips the game's summoned-item warning from item tooltips when the server policy or the local
 * setting allows hiding it.
 */
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ItemTooltipPresentation
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        Plugin plugin = Plugin.Instance;
        // The tooltip is left alone unless the item is flagged as cheated and hiding is on:
        // clients read the synced policy view, the server its own policy, and the local setting
        // alone also enables it.
        if (plugin == null || Player.m_localPlayer == null || item == null || !item.m_cheated ||
            PlayerProfile.s_bypassCheatChecks || string.IsNullOrEmpty(__result) ||
            ((!plugin.IsServer && plugin.View.policy?.HideSummonedItemWarning != true) ||
            (plugin.IsServer && !plugin.Policy.HideSummonedItemWarning)) &&
            !plugin.HideSummonedItemWarning.Value)
        {
            return;
        }
        string warning = "\n<color=#808080><i>" +
            Localization.instance.Localize("$achievements_cheated_item_inventory") + "</i></color>";
        // Only an exact ordinal match of the rebuilt warning is removed, and only its first
        // occurrence.
        int index = __result.IndexOf(warning, System.StringComparison.Ordinal);
        if (index >= 0)
            __result = __result.Remove(index, warning.Length);
    }
}
