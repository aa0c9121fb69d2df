/*
 * Makes a controlled costume body spend its wearer's stamina instead of its own. Wearer and
 * Regular decide whether a body or player falls under this rule: the state must exist, not be
 * admin-only, and have creature control enabled. Patches on Character redirect stamina checks and
 * use to the wearer and charge running and jumping, and the Attack patch recomputes attack cost
 * from the wearer's modifiers. Move and TakeOff serve the controller's flight handling.
 */
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

static class CreatureCostumeStamina
{
    internal static Player Wearer(Character body)
    {
        CostumeState state = CostumeBody.State(body);
        return state == null || state.adminOnly || !state.costume.controlCreature
            ? null
            : CostumeBody.Owner(body);
    }

    internal static bool Regular(Player player)
    {
        CostumeState state = CostumeClient.ForCharacter(player);
        return state != null && !state.adminOnly && state.costume.controlCreature;
    }

    internal static bool Move(Player player, Vector3 direction, float delta, bool running, bool flying)
    {
        // Returns true without charging for other players, or for grounded moves that are not
        // running or whose direction is under length 0.1; flight always charges.
        if (!player || !Regular(player) || !flying && (!running || direction.sqrMagnitude < .01f))
            return true;
        float skill = player.GetSkillFactor(Skills.SkillType.Run);
        // Run skill halves the drain at most: base 10 at skill 0.5 gives 7.5; equipment modifiers
        // then scale it, floored at 0.
        float drain = player.m_runStaminaDrain * Mathf.Lerp(1f, .5f, skill);
        drain *= Mathf.Max(0f, 1f - player.GetEquipmentMovementModifier()
                                  + player.GetEquipmentRunStaminaModifier());
        player.GetSEMan().ModifyRunStaminaDrain(drain, ref drain, direction, true);
        // delta is capped at 0.1 s so one long frame costs no more than that; the return value
        // reports whether any stamina remains.
        player.UseStamina(Mathf.Max(0f, drain) * Mathf.Clamp(delta, 0f, .1f) * Game.m_moveStaminaRate);
        return player.HaveStamina();
    }

    internal static bool TakeOff(Player player)
    {
        if (!Regular(player))
            return true;
        // Other players take off freely; otherwise the full jump cost must be available before it
        // is spent.
        float cost = JumpCost(player);
        if (!player.HaveStamina(cost))
            return false;
        player.UseStamina(cost);
        return true;
    }

    internal static float JumpCost(Player player)
    {
        float cost = player.m_jumpStaminaUsage
                     * Mathf.Max(0f, 1f - player.GetEquipmentMovementModifier()
                                        + player.GetEquipmentJumpStaminaModifier());
        player.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
        return Mathf.Max(0f, cost) * Game.m_moveStaminaRate;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.HaveStamina))]
static class CostumeBodyStaminaAvailable
{
    /// <summary>
    /// Answers from the wearer's stamina and skips the body's own check.
    /// </summary>
    static bool Prefix(Character __instance, float amount, ref bool __result)
    {
        Player wearer = CreatureCostumeStamina.Wearer(__instance);
        if (!wearer)
            return true;
        __result = wearer.HaveStamina(amount);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
static class CostumeBodyStaminaUse
{
    static bool Prefix(Character __instance, float stamina)
    {
        Player wearer = CreatureCostumeStamina.Wearer(__instance);
        if (!wearer)
            return true;
        wearer.UseStamina(stamina);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckRun))]
static class CostumeBodyRunningStamina
{
    /// <summary>
    /// Only charges when the original allowed running and the body is grounded; flight is charged
    /// in the controller's FixedUpdate.
    /// </summary>
    static void Postfix(Character __instance, Vector3 moveDir, float dt, ref bool __result)
    {
        Player wearer = CreatureCostumeStamina.Wearer(__instance);
        if (!wearer || !__result || __instance.IsFlying())
            return;
        __result = CreatureCostumeStamina.Move(wearer, moveDir, dt, true, false);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnJump))]
static class CostumeBodyJumpStamina
{
    /// <summary>
    /// Each jump of a worn body costs the wearer its jump stamina.
    /// </summary>
    static void Postfix(Character __instance)
    {
        Player wearer = CreatureCostumeStamina.Wearer(__instance);
        if (wearer)
            wearer.UseStamina(CreatureCostumeStamina.JumpCost(wearer));
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
static class CostumeBodyAttackStamina
{
    static void Postfix(Attack __instance, ref float __result)
    {
        Player wearer = CreatureCostumeStamina.Wearer(Character(__instance));
        if (!wearer)
            return;
        // The cost is floored at 10 before modifiers: a result of 4 with modifier -0.2 becomes 10
        // × 0.8 = 8.
        float cost = Mathf.Max(10f, __result)
                     * Mathf.Max(0f, 1f + wearer.GetEquipmentAttackStaminaModifier());
        wearer.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
        __result = Mathf.Max(0f, cost);
    }

    /// <summary>
    /// Reads the Attack's m_character field to find the attacking body.
    /// </summary>
    static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
}
