/*
 * Harmony postfixes on ZInput's button, key, mouse-button and radial-tap queries return false, and
 * on its mouse-delta and stick queries return a zero vector, while the plugin UI reports
 * BlocksInput. Otherwise each result passes through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

[HarmonyPatch]
internal static class MenuButtonInput
{
    /// <summary>
    /// Matching by name alone patches every declared overload of each listed method.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => new[] { "GetButton", "GetButtonDown", "GetButtonUp", "GetKey", "GetKeyDown", "GetKeyUp", "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp", "GetRadialTap", "GetRadialMultiTap" }.Contains(m.Name));

    /// <summary>
    /// Priority.Last runs this after higher-priority postfixes, so they cannot restore a cleared
    /// value.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        Plugin plugin = Plugin.Instance;
        if (plugin != null && plugin.UI.BlocksInput) __result = false;
    }
}

[HarmonyPatch]
internal static class MenuLookInput
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => new[] { "GetMouseDelta", "GetJoyLeftStick", "GetJoyRightStick" }.Contains(m.Name));

    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ref Vector2 __result)
    {
        Plugin plugin = Plugin.Instance;
        if (plugin != null && plugin.UI.BlocksInput) __result = Vector2.zero;
    }
}
