/*
 * Scales walking for characters that TryScale reports a size for, but only on the owning client.
 * Around Character.UpdateWalking, the prefix multiplies the speed and acceleration fields by the
 * scale and records the character in a thread-static context. The finalizer restores any fields it
 * finds unchanged and puts the earlier context back. While the context is set, the transpiled
 * grounded vertical limit is multiplied by the scale. Forward and sideways animation speeds sent
 * through ZSyncAnimation.SetFloat are divided by it. RebaseWalkingVelocity converts the commanded
 * and body velocities when the scale changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
internal static class PlayerSizeLocomotion
{
    private static readonly AccessTools.FieldRef<Character, Vector3> currentVelocity =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

    /// <summary>
    /// In the default context Scale is 0, which means no scaled walk is running on this thread.
    /// </summary>
    private struct WalkingContext
    {
        internal Character? Character;
        internal ZSyncAnimation? Animation;
        internal float Scale;
    }

    /// <summary>
    /// The scope keeps both the original and the applied values so Restore can tell whether a field
    /// was changed during the call.
    /// </summary>
    private readonly struct WalkingScope
    {
        internal Character Character { get; }
        internal WalkingContext Previous { get; }
        internal float Scale { get; }
        private readonly float speed;
        private readonly float walk;
        private readonly float run;
        private readonly float crouch;
        private readonly float acceleration;
        private readonly float appliedSpeed;
        private readonly float appliedWalk;
        private readonly float appliedRun;
        private readonly float appliedCrouch;
        private readonly float appliedAcceleration;

        internal WalkingScope(Character character, float scale, WalkingContext previous)
        {
            Character = character; Previous = previous; Scale = scale;
            speed = character.m_speed; walk = character.m_walkSpeed; run = character.m_runSpeed;
            crouch = character.m_crouchSpeed; acceleration = character.m_acceleration;
            character.m_speed = speed * scale; character.m_walkSpeed = walk * scale;
            character.m_runSpeed = run * scale; character.m_crouchSpeed = crouch * scale;
            character.m_acceleration = acceleration * scale;
            appliedSpeed = character.m_speed; appliedWalk = character.m_walkSpeed;
            appliedRun = character.m_runSpeed; appliedCrouch = character.m_crouchSpeed;
            appliedAcceleration = character.m_acceleration;
        }

        /// <summary>
        /// Every product is checked before anything is written, so no field is left holding NaN or
        /// infinity.
        /// </summary>
        internal static bool CanScale(Character character, float scale) =>
            Finite(character.m_speed * scale) && Finite(character.m_walkSpeed * scale) &&
            Finite(character.m_runSpeed * scale) && Finite(character.m_crouchSpeed * scale) &&
            Finite(character.m_acceleration * scale);

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        internal void Restore()
        {
            if (!Character) return;
            RestoreField(ref Character.m_speed, speed, appliedSpeed);
            RestoreField(ref Character.m_walkSpeed, walk, appliedWalk);
            RestoreField(ref Character.m_runSpeed, run, appliedRun);
            RestoreField(ref Character.m_crouchSpeed, crouch, appliedCrouch);
            RestoreField(ref Character.m_acceleration, acceleration, appliedAcceleration);
        }

        private static void RestoreField(ref float value, float original, float applied)
        {
            // A field that other code changed during the walk keeps its newer value.
            if (value == applied) value = original;
        }
    }

    private static readonly int forwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int sidewaysSpeed = Animator.StringToHash("sideway_speed");
    [ThreadStatic]
    private static WalkingContext current;

    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        PlayerSizeDynamics.GroundLimitReady = false;
        List<CodeInstruction> code = new(instructions);
        MethodInfo minimum = AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), [typeof(float), typeof(float)]);
        int match = -1;
        // Searches for the constant 3 loaded right before Mathf.Min(float, float), and it must
        // occur exactly once. The inserted ldarg.0 and call pass that 3 and this Character to
        // GroundedVerticalLimit, whose result then reaches Min.
        for (int index = 0; index + 1 < code.Count; index++)
            if (code[index].opcode == OpCodes.Ldc_R4 && code[index].operand is float limit && limit == 3 &&
                code[index + 1].Calls(minimum))
            {
                if (match >= 0)
                {
                    match = -1;
                    break;
                }

                match = index;
            }

        if (match < 0)
        {
            Plugin.Instance?.LogWarning("Player size: jump and fall scaling is unavailable because the native grounded limit changed.");
            return code;
        }

        code.InsertRange(match + 1, [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerSizeLocomotion), nameof(GroundedVerticalLimit)))
        ]);
        PlayerSizeDynamics.GroundLimitReady = true;
        return code;
    }

    /// <summary>
    /// The limit is scaled only while this same character's walk is scaled and Ready holds. For
    /// example, 3 becomes 6 at scale 2. The check !(Scale &gt; 0) also rejects NaN.
    /// </summary>
    private static float GroundedVerticalLimit(float value, Character character) =>
        !PlayerSizeDynamics.Ready || current.Character != character || !(current.Scale > 0) ? value : value * current.Scale;

    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Character __instance, out WalkingScope __state)
    {
        __state = default;
        if (!__instance || !PlayerSizeClient.TryScale(__instance, out float scale) ||
            current.Character == __instance || __instance.IsAttached() || __instance.IsRiding()) return;
        // Nested controllers call UpdateWalking as Character; never calculate the same body twice.
        ZNetView? view = __instance.GetComponent<ZNetView>();
        // Only the owner of a valid ZNetView changes its fields, and only when every scaled value
        // stays finite.
        if (!view || !view!.IsValid() || !view!.IsOwner() || !WalkingScope.CanScale(__instance, scale)) return;
        __state = new WalkingScope(__instance, scale, current);
        // The outer context is stored in the scope and put back by the finalizer, so contexts nest
        // like a stack.
        current = new WalkingContext { Character = __instance, Animation = __instance.GetZAnim(), Scale = scale };
    }

    private static Exception? Finalizer(WalkingScope __state, Exception? __exception)
    {
        // Scale 0 marks a default scope from a prefix that exited early; nothing was changed, so
        // neither the fields nor the context are touched.
        if (__state.Scale == 0) return __exception;
        __state.Restore();
        current = __state.Previous;
        return __exception;
    }

    internal static void RebaseWalkingVelocity(Character character, float previousScale, float nextScale)
    {
        if (!character || !PlayerSizeRules.Valid(previousScale) || !PlayerSizeRules.Valid(nextScale) ||
            previousScale == nextScale || character.IsDead() || character.InIntro() ||
            character.IsDebugFlying() || character.IsFlying() || character.IsSwimming() ||
            character.IsAttached() || character.IsRiding()) return;
        // Ground velocity is a speed; vertical position belongs to the settled ground baseline.
        ZNetView? view = character.GetComponent<ZNetView>();
        Rigidbody? body = character.GetComponent<Rigidbody>();
        if (!view || !view!.IsValid() || !view!.IsOwner() || !body || body!.isKinematic) return;
        Vector3 command = currentVelocity(character);
        Vector3 physics = body!.linearVelocity;
        // TryRebaseWalking does the conversion on the core Vec type. If it returns false, both
        // velocities stay as they are.
        if (!PlayerSizeMotionRules.TryRebaseWalking(Plugin.Data(command), Plugin.Data(physics),
            previousScale, nextScale, out Vec movement, out Vec inertia)) return;
        // currentVelocity is a field ref to m_currentVel, so this assignment writes the private
        // field directly.
        currentVelocity(character) = Plugin.Unity(movement);
        body!.linearVelocity = Plugin.Unity(inertia);
    }

    internal static void NormalizeAnimation(ZSyncAnimation animation, int parameter, ref float value)
    {
        if (current.Scale == 0 || current.Animation != animation ||
            (parameter != forwardSpeed && parameter != sidewaysSpeed)) return;
        // For example, a forward speed of 8 at scale 2 is sent as 4.
        value /= current.Scale;
    }
}

/// <summary>
/// This patches the (int, float) overload; __0 is the parameter hash and __1 the value, which ref
/// lets the prefix change before it is sent.
/// </summary>
[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), [typeof(int), typeof(float)])]
internal static class PlayerSizeWalkingAnimation
{
    private static void Prefix(ZSyncAnimation __instance, int __0, ref float __1) =>
        PlayerSizeLocomotion.NormalizeAnimation(__instance, __0, ref __1);
}
