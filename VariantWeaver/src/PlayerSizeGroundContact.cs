/*
 * Changes the ground-contact test in Character.OnCollisionStay by redirecting its
 * CapsuleCollider.radius and center reads to Radius and Center. When TryScale fails, these return
 * the raw values. Otherwise they express the values in world scale from the collider transform.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

[HarmonyPatch(typeof(Character), nameof(Character.OnCollisionStay))]
internal static class PlayerSizeGroundContact
{
    private static readonly MethodInfo radiusGetter =
        AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.radius));

    private static readonly MethodInfo centerGetter =
        AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.center));

    private static readonly MethodInfo contactRadius =
        AccessTools.Method(typeof(PlayerSizeGroundContact), nameof(Radius));

    private static readonly MethodInfo contactCenter =
        AccessTools.Method(typeof(PlayerSizeGroundContact), nameof(Center));

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Only the collider's contact predicate changes; its transform, geometry, and writes do not.
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(radiusGetter))
            {
                // The getter's receiver becomes the single argument of a static call, so the stack
                // is consumed the same way.
                instruction.opcode = OpCodes.Call;
                instruction.operand = contactRadius;
            }
            else if (instruction.Calls(centerGetter))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = contactCenter;
            }

            yield return instruction;
        }
    }

    internal static float Radius(CapsuleCollider collider)
    {
        float radius = collider.radius;
        if (!PlayerSizeClient.TryScale(collider.transform, out _)) return radius;
        Vector3 scale = collider.transform.lossyScale;
        // direction 0, 1 or 2 is the X, Y or Z axis. The radius spans the other two axes and uses
        // the larger of their scales. For example, a Y capsule with radius 0.5 and lossyScale (2,
        // 3, 1.5) gives 1.
        float around = collider.direction switch
        {
            0 => Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)),
            2 => Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)),
            _ => Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z))
        };
        return radius * around;
    }

    internal static Vector3 Center(CapsuleCollider collider)
    {
        Vector3 center = collider.center;
        return !PlayerSizeClient.TryScale(collider.transform, out _)
            ? center
            : collider.transform.TransformVector(center);
    }
}
