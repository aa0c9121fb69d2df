/*
 * Rewrites Character.UpdateGroundContact so the landing fall height passes through
 * PlayerSizeDynamics.FallHeight. The transpiler needs one exact shape: a load of m_maxAirAltitude
 * six instructions before a Mathf.Max(float, float) call, a Sub right before that call, and a
 * store to local 0 right after it. When that shape occurs exactly once, it splices in the call and
 * sets LandingReady. Otherwise it warns and returns the method unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

[HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
internal static class PlayerSizeFallDistance
{
    private static readonly MethodInfo maximum =
        AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), [typeof(float), typeof(float)]);

    private static readonly MethodInfo relativeHeight =
        AccessTools.Method(typeof(PlayerSizeDynamics), nameof(PlayerSizeDynamics.FallHeight));

    private static readonly FieldInfo altitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        PlayerSizeDynamics.LandingReady = false;
        List<CodeInstruction> code = new(instructions);
        int match = -1;
        for (int index = 6; index + 1 < code.Count; index++)
            if (code[index].Calls(maximum) && code[index - 1].opcode == OpCodes.Sub &&
                code[index - 6].opcode == OpCodes.Ldfld && Equals(code[index - 6].operand, altitude) &&
                code[index + 1].opcode == OpCodes.Stloc_0)
            {
                // A second match makes the site ambiguous, so the search gives up instead of
                // patching either one.
                if (match >= 0)
                {
                    match = -1;
                    break;
                }

                match = index;
            }

        if (match < 0)
        {
            Plugin.Instance?.LogWarning("Player size: jump and fall scaling is unavailable because the native landing changed.");
            return code;
        }

        // The inserted code sits between Max and the store. The stack then holds the Max result
        // and this Character, and FallHeight's return value becomes local 0.
        code.InsertRange(match + 1, [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, relativeHeight)
        ]);
        PlayerSizeDynamics.LandingReady = true;
        return code;
    }
}
