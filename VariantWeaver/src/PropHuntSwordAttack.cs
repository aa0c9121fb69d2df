/*
 * Replaces the melee attack for the event sword, while other weapons run the original attack
 * unchanged. For the sword, the original never runs. A swing that is not allowed, or an admin test
 * swing, does nothing. Otherwise the attack origin and direction come from the game's melee
 * direction method. A fan of sphere casts then finds the nearest disguised prop player that is not
 * behind solid geometry, and that hit is sent as a tag.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class PropHuntSwordAttack
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly System.Reflection.MethodInfo Direction =
        AccessTools.Method(typeof(Attack), "GetMeleeAttackDir");
    /// <summary>
    /// Shared cast buffer. If a cast fills all 128 slots, DirectHit gives up and returns null.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[128];

    /// <summary>
    /// Priority.First runs this prefix before other prefixes, so they never see a sword swing that
    /// it cancels.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Attack __instance)
    {
        ItemDrop.ItemData item = Weapon(__instance);
        if (!PropHuntSwordItems.IsSword(item))
        {
            return true;
        }

        Player player = Character(__instance) as Player;
        if (!player ||
            !PropHuntSwordItems.CanSwing(player, item))
        {
            return false;
        }

        if (PropHuntSwordItems.CanTest(player, item))
        {
            return false;
        }

        // The two out parameters are read back from the arguments array after Invoke.
        object[] arguments = [null, Vector3.zero];
        Direction.Invoke(__instance, arguments);
        Transform origin = arguments[0] as Transform;
        if (!origin)
        {
            return false;
        }

        Vector3 point;
        Player target = DirectHit(__instance, player, origin.position,
            (Vector3)arguments[1], out point);
        if (target)
        {
            PropHuntSwordItems.Hit(player, item, target, point);
        }
        return false;
    }

    internal static Player DirectHit(
        Attack attack,
        Player player,
        Vector3 originJoint,
        Vector3 direction,
        out Vector3 point)
    {
        point = Vector3.zero;
        // The origin is raised by the attack height and shifted sideways by the attack offset. The
        // swing direction is stored in the player's local space, so each yaw can be applied around
        // the player's up axis.
        Vector3 origin = originJoint + Vector3.up * attack.m_attackHeight +
                         player.transform.right * attack.m_attackOffset;
        Vector3 localDirection = player.transform.InverseTransformDirection(direction);
        int solidMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "terrain",
            "character",
            "character_net",
            "character_ghost",
            "hitbox",
            "character_noenv",
            "vehicle");
        float radius = Mathf.Max(0.01f, attack.m_attackRayWidth);
        // Candidates are other living players within 3.25 m; the squared distance is compared with
        // 10.5625. Each must wear a costume from the current event that is not admin-only and does
        // not control a creature.
        var props = Player.GetAllPlayers()
            .Where(target => target && target != player && !target.IsDead() &&
                (target.transform.position - player.transform.position).sqrMagnitude <= 3.25f * 3.25f)
            .Select(target => (player: target, state: CostumeClient.ForCharacter(target)))
            .Where(target => target.state?.source == "propHunt:" +
                PropHuntClient.View.eventId &&
                !target.state.adminOnly && !target.state.costume.controlCreature)
            .ToArray();
        Player result = null;
        float best = float.PositiveInfinity;
        // The half-arc is clamped to 45 degrees. With the sword's 70 degrees this gives 35, so yaw
        // runs -35, -31, … 33: 18 rays, since 37 exceeds 35.
        float half = Mathf.Clamp(attack.m_attackAngle / 2f, 0f, 45f);
        for (float yaw = -half;
            yaw <= half;
            yaw += 4f)
        {
            Vector3 ray = player.transform.TransformDirection(
                Quaternion.Euler(0f, -yaw, 0f) * localDirection);
            float solidDistance = 2.4f;
            int solidCount = Physics.SphereCastNonAlloc(
                origin,
                radius,
                ray,
                Hits,
                Mathf.Min(attack.m_attackRange, 2.4f) - radius,
                solidMask,
                QueryTriggerInteraction.Ignore);
            if (solidCount == Hits.Length)
            {
                return null;
            }
            // The nearest hit that belongs neither to the swinger nor to a candidate prop caps how
            // far a prop can be struck on this ray. Non-prop players also block.
            for (int index = 0; index < solidCount; index++)
            {
                RaycastHit hit = Hits[index];
                Player target = hit.collider.GetComponentInParent<Player>();
                if (target != player && props.All(prop => prop.player != target))
                {
                    solidDistance = Mathf.Min(solidDistance, hit.distance);
                }
            }
            foreach (var target in props)
            {
                // Each prop's scaled costume shape is tested against this ray up to the cap. The
                // smallest distance over all rays picks the target and the reported point.
                if (PropHuntContact.StrikeScaled(
                    target.state.costume,
                    target.player.transform.position,
                    target.player.transform.rotation,
                    PlayerSizeClient.Multiplier(target.player),
                    new Ray(origin, ray),
                    radius,
                    Mathf.Min(solidDistance, attack.m_attackRange),
                    out float distance,
                    out Vector3 hitPoint) && distance < best)
                {
                    best = distance;
                    point = hitPoint;
                    result = target.player;
                }
            }
        }
        return result;
    }
}
