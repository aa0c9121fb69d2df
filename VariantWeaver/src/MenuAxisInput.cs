/*
 * Harmony gets the targets from TargetMethods and applies Postfix to every declared ZInput method
 * with one of the seven listed names, including any overloads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VariantWeaver;

// Zeroes scroll-wheel and gamepad axis reads while the editor panel blocks input.
[HarmonyPatch]
internal static class MenuAxisInput
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => new[]
        {
            "GetMouseScrollWheel", "GetJoyLeftStickX", "GetJoyLeftStickY", "GetJoyRightStickX",
            "GetJoyRightStickY", "GetJoyLTrigger", "GetJoyRTrigger"
        }.Contains(m.Name));

    /// <summary>
    /// Lowest priority runs this after other postfixes, so its zero is the value callers receive.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref float __result)
    {
        var plugin = Plugin.Instance;
        if (plugin is not null && plugin.UI.BlocksInput) __result = 0f;
    }
}
