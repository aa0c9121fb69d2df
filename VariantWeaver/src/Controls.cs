/*
 * Harmony postfixes that force input results to false. The Hide button is blocked on the frame the
 * prop reroll shortcut fires. Player and PlayerController input are blocked while PropHuntClient
 * reports that the local seeker is being held.
 */
using HarmonyLib;

namespace VariantWeaver;

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
internal static class PropHuntRerollInput {
    private static void Postfix(string __0, ref bool __result) {
        // This drops that frame's Hide press, so the R press handled in PropHuntClient.Tick only
        // triggers the reroll.
        if (__0 == "Hide" && PropHuntClient.RerollShortcutActive) __result = false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class PropHuntSeekerInput {
    /// <summary>
    /// Priority.Last runs this postfix after the other postfixes, so none of them can turn the
    /// result back to true.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result) {
        if (PropHuntClient.HoldingSeeker) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class PropHuntSeekerController {
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result) {
        if (PropHuntClient.HoldingSeeker) __result = false;
    }
}
