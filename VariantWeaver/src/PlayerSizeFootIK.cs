/*
 * Scales foot IK distances by the character's size while CharacterAnimEvent.UpdateFootIK runs. The
 * prefix saves the previous scale and sets the current one. The transpiler routes every read of
 * m_footOffset, m_footStepHeight or m_stabalizeDistance through ScaleDistance. The finalizer
 * restores the saved scale even when the method throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace VariantWeaver;

[HarmonyPatch(typeof(CharacterAnimEvent), "UpdateFootIK")]
internal static class PlayerSizeFootIK
{
    private static readonly HashSet<FieldInfo> distances = DistanceFields();
    private static readonly MethodInfo scaleDistance =
        AccessTools.Method(typeof(PlayerSizeFootIK), nameof(ScaleDistance));
    /// <summary>
    /// This value is per thread, and the prefix/finalizer pair saves and restores it, so a nested
    /// call hands the outer scale back.
    /// </summary>
    [ThreadStatic] private static float currentScale;

    private static void Prefix(Character ___m_character, out float __state)
    {
        __state = currentScale;
        currentScale = PlayerSizeClient.TryScale(___m_character, out float scale) ? scale : 1;
    }

    private static System.Exception? Finalizer(float __state, System.Exception? __exception)
    {
        currentScale = __state;
        return __exception;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field &&
                distances.Contains(field)) yield return new CodeInstruction(OpCodes.Call, scaleDistance);
        }
    }

    /// <summary>
    /// A zero scale, the default before any prefix has run on this thread, counts as 1.
    /// </summary>
    internal static float ScaleDistance(float value) =>
        value * (currentScale == 0 ? 1 : currentScale);

    private static HashSet<FieldInfo> DistanceFields()
    {
        HashSet<FieldInfo> fields = [];
        foreach (string name in new[] { "m_footOffset", "m_footStepHeight", "m_stabalizeDistance" })
        {
            fields.Add(AccessTools.Field(typeof(CharacterAnimEvent), name));
            // Each name is looked up on both CharacterAnimEvent and Foot, so a field load from
            // either type matches.
            fields.Add(AccessTools.Field(typeof(CharacterAnimEvent.Foot), name));
        }

        return fields;
    }
}
