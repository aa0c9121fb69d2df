/*
 * Appends the key's label and a one-use note to the tooltip of any item carrying the key label,
 * across every instance GetTooltip overload that returns a string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VariantWeaver;

[HarmonyPatch]
internal static class KeyTooltip
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
            .Where(m => m.Name == "GetTooltip" && !m.IsStatic && m.ReturnType == typeof(string));
    private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
    {
        if (__instance.m_customData.TryGetValue(KeyItems.Label, out string target))
            __result += "\n\n<color=#E5BB67>For: " + target + "</color>\nPersonal key · one use";
    }
}
