/*
 * Tracks a combat cooldown that blocks WeaverEditor travel. Harmony patches on incoming and
 * outgoing damage and on targeting notifications call into CombatTravel, which marks players as in
 * combat, and a throttled Tick also scans alerted AI for active threats. A local clock and a
 * server-supplied timer are kept apart, and Remaining follows whichever ends later. Both reset
 * when the local player object changes or dies. Local marks are applied directly on a server host,
 * or reported to the server at most once per second from a client.
 */
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

/// <summary>
/// Both damage hooks are prefixes, so the hit is judged before the original damage method runs.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
static class CombatIncomingHit { static void Prefix(Character __instance, HitData hit) => CombatTravel.Hit(__instance, hit); }
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
static class CombatOutgoingHit { static void Prefix(Character __instance, HitData hit) => CombatTravel.Hit(__instance, hit); }
/// <summary>
/// Targeting counts as combat only when it is both sensed and alerted.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnTargeted))]
static class CombatTargeted { static void Postfix(Player __instance, bool sensed, bool alerted) { if (sensed && alerted) CombatTravel.Mark(__instance); } }
[HarmonyPatch(typeof(Player), nameof(Player.RPC_OnTargeted))]
static class CombatTargetReceived { static void Postfix(Player __instance, bool sensed, bool alerted) { if (sensed && alerted) CombatTravel.Mark(__instance); } }
static class CombatTravel {
    /// <summary>
    /// Cooldown length in seconds, and also the upper bound for server-supplied timers.
    /// </summary>
    internal const double RecoverySeconds = 20;
    const float MaximumTargetRange = 100f;
    static double localUntil, serverUntil, nextReport, nextScan;
    static Player trackedPlayer;
    /// <summary>
    /// Time until the later of the two timers ends, never negative. For example, local ending at
    /// 105, server at 112 and now at 100 gives 12.
    /// </summary>
    internal static double Remaining {
        get { RefreshPlayer(); return System.Math.Max(0, System.Math.Max(localUntil, serverUntil) - (Plugin.Instance?.Now ?? 0)); }
    }
    internal static string BlockReason => Remaining <= 0 ? "" : Message(Remaining);
    internal static string Message(double seconds) =>
        ActionMessages.Text("Combat", "You can't use WeaverEditor travel in combat. "
                                      + "Try again in {seconds} seconds.",
            ("seconds", System.Math.Ceiling(seconds).ToString("0")));
    /// <summary>
    /// Zeroes every timer and forgets the tracked player.
    /// </summary>
    internal static void Reset() { nextScan = nextReport = serverUntil = localUntil = 0; trackedPlayer = null; }
    static void RefreshPlayer() {
        var current = Player.m_localPlayer;
        // The comparison is by reference, so a replaced player object counts as a new session.
        if (!ReferenceEquals(current, trackedPlayer) || (current && current.IsDead()))
            // A new session or death abandons the local clock and acknowledged server timer.
            nextReport = serverUntil = localUntil = 0;
        trackedPlayer = current;
    }
    /// <summary>
    /// Ignores NaN or infinite input and a missing or dead player. Other values are clamped to
    /// 0..20, so 35 becomes 20 and -4 becomes 0.
    /// </summary>
    internal static void Receive(double seconds) {
        RefreshPlayer();
        var plugin = Plugin.Instance;
        if (plugin && trackedPlayer && !trackedPlayer.IsDead() && !double.IsNaN(seconds) &&
            !double.IsInfinity(seconds))
            serverUntil = plugin.Now + System.Math.Max(0, System.Math.Min(RecoverySeconds,
                seconds));
    }
    /// <summary>
    /// Dead or missing players are ignored. A server host marks itself with id 0, while a server
    /// marks a remote player through the ready peer whose character id matches.
    /// </summary>
    internal static void Mark(Player player) {
        RefreshPlayer();
        var plugin = Plugin.Instance;
        if (!plugin || !player || player.IsDead()) return;
        if (player == Player.m_localPlayer) {
            localUntil = plugin.Now + RecoverySeconds;
            if (plugin.IsServer) plugin.Server.MarkCombat(0);
            else if (plugin.Now >= nextReport) {
                nextReport = plugin.Now + 1; plugin.Net.Request(new() { op = "combat" });
            }
        } else if (plugin.IsServer && ZNet.instance) {
            var peer = ZNet.instance.GetPeers().Find(candidate => candidate.IsReady() &&
                candidate.m_characterID == player.GetZDOID());
            if (peer != null) plugin.Server.MarkCombat(peer.m_uid);
        }
    }
    /// <summary>
    /// Skips dead victims, empty or zero-damage hits, self hits and hits where neither side is a
    /// player. Between two players it counts only when the hit ignores PvP or the victim has PvP
    /// on. Other pairs must be enemies, or a player hitting an untamed AI creature. Both sides are
    /// then marked, and a non-player side becomes null, which Mark ignores.
    /// </summary>
    internal static void Hit(Character victim, HitData hit) {
        if (!victim || victim.IsDead() || hit == null || hit.GetTotalDamage() <= 0) return;
        Character attacker = hit.GetAttacker();
        if (!attacker || attacker == victim || (!victim.IsPlayer() && !attacker.IsPlayer())) return;
        if (victim.IsPlayer() && attacker.IsPlayer()) {
            if (!hit.m_ignorePVP && !victim.IsPVPEnabled()) return;
        } else if (!BaseAI.IsEnemy(victim, attacker))
            if (!(attacker.IsPlayer() && victim.GetBaseAI() && !victim.IsTamed())) return;
        Mark(victim as Player); Mark(attacker as Player);
    }

    /// <summary>
    /// Requires an alerted, awake, living enemy AI within 100 units that can hear or see the
    /// target. Distances are compared squared, and NaN or infinite distances are rejected.
    /// </summary>
    internal static bool IsActiveThreat(BaseAI ai, Character target) {
        if (!ai || !ai.isActiveAndEnabled || !ai.IsAlerted() || !target || target.IsDead())
            return false;
        var source = ai.GetComponent<Character>();
        if (!source || source.IsDead() || ai.IsSleeping() || !ai.IsEnemy(target))
            return false;
        float distance = (source.transform.position - target.transform.position).sqrMagnitude;
        if (float.IsNaN(distance) || float.IsInfinity(distance)
                || distance > MaximumTargetRange * MaximumTargetRange)
            return false;
        return ai.CanHearTarget(target) || ai.CanSeeTarget(target);
    }

    internal static void ObserveTargets() {
        RefreshPlayer();
        foreach (var brain in BaseAI.GetAllInstances()) {
            if (!brain || !brain.isActiveAndEnabled || !brain.IsAlerted()) continue;
            Character target = brain.GetTargetCreature();
            // The target is either a player or a body from which CostumeBody.Owner resolves an
            // owning player.
            Player owner = target as Player ?? CostumeBody.Owner(target);
            if (owner && !owner.IsDead() && IsActiveThreat(brain, target)) Mark(owner);
        }
    }
    /// <summary>
    /// Scans run at most once per second of plugin time.
    /// </summary>
    internal static void Tick() {
        RefreshPlayer();
        var plugin = Plugin.Instance;
        if (!plugin || plugin.Now < nextScan) return;
        nextScan = plugin.Now + 1;
        ObserveTargets();
    }
}
