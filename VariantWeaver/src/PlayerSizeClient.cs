/*
 * Keeps each player's size multiplier on the client and applies it by attaching a PlayerScaleLease
 * to player transforms. Server packets arrive through Receive: a roster replaces the whole size
 * table, an apply request scales the local player at once and is answered with a result packet,
 * and a settled packet confirms or rolls back that pending change. Tick runs at most every 0.2
 * seconds unless forced; it gives live players (and a costume body that controls a creature)
 * leases for non-unit scales, then restores and destroys leases no longer wanted. The Harmony
 * patches below read those leases to scale height, radius, top point, gravity and jump impulses.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class PlayerSizeClient
{
    /// <summary>
    /// Roster table keyed by the character's ZDOID; each entry also carries the character id so a
    /// reused object id cannot hand a size to the wrong character.
    /// </summary>
    private static readonly Dictionary<ZDOID, PlayerSizeEntry> sizes = new();
    /// <summary>
    /// One lease per scaled transform; the Unity object can be destroyed while its entry stays, so
    /// each lookup also checks the lease itself.
    /// </summary>
    private static readonly Dictionary<Transform, PlayerScaleLease> leases = new();
    /// <summary>
    /// Apply requests already accepted, keyed by request id, so a resent request with identical
    /// json and token gets the stored response again instead of being applied twice.
    /// </summary>
    private static readonly Dictionary<string, (string Request, Packet Response)> receipts = new();
    /// <summary>
    /// The local player's accepted but unsettled change; pendingToken must match the settled packet
    /// before it is confirmed or rolled back.
    /// </summary>
    private static PlayerSizeAction? pending;
    private static string pendingToken = "";
    /// <summary>
    /// Starts at -1 so any first roster is accepted; later rosters with a lower revision are
    /// dropped, while an equal revision is taken again.
    /// </summary>
    private static long revision = -1;
    /// <summary>
    /// Value of plugin.Now before which an unforced Tick returns at once; setting it to 0 makes the
    /// next Tick run.
    /// </summary>
    private static double nextTick;
    private static readonly HashSet<Transform> desired = new();

    /// <summary>
    /// Compared with the world field of rosters and requests; empty when no network instance
    /// exists.
    /// </summary>
    private static string World => ZNet.instance ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// The local player sees its pending scale before the server settles it; every other player
    /// uses the roster, and a missing entry or one for a different character id gives 1.
    /// </summary>
    internal static float Multiplier(Player? player)
    {
        if (!player) return 1f;
        // Show the owner their pending size immediately.
        if (player == Player.m_localPlayer && pending?.character == player.GetPlayerID()) return pending.scale;
        return sizes.TryGetValue(player.GetZDOID(), out PlayerSizeEntry entry) && entry.character == player.GetPlayerID() ? entry.scale : 1f;
    }

    /// <summary>
    /// Returns the first roster entry with this peer id in dictionary order, or 1 when none
    /// matches.
    /// </summary>
    internal static float ForPeer(long peer) => sizes.Values.FirstOrDefault(entry => entry.peer == peer)?.scale ?? 1f;

    /// <summary>
    /// Returns true when the packet's op belongs to player sizing, even if its content was
    /// rejected.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet packet)
    {
        if (packet.op == "playerSizeRoster")
        {
            // A roster longer than 131072 characters is consumed without being parsed.
            if (packet.json != null && packet.json.Length <= 131072)
                try { ReceiveRoster(Transport.Parse<PlayerSizeRoster>(packet.json)); } catch (Exception exception) { plugin.LogWarning("Player sizes: " + exception.GetBaseException().Message); }
            return true;
        }
        if (packet.op == "playerSizeSettled")
        {
            // Settled packets that do not match both the pending id and its token are ignored.
            if (pending != null && packet.id == pending.id && packet.token == pendingToken)
            {
                // A refused change puts the local transform back to the scale it had before the
                // request.
                if (!packet.flag && Player.m_localPlayer) Apply(Player.m_localPlayer.transform, pending.previous);
                // An accepted change is copied into the player's own roster entry, if one exists,
                // so the size does not drop back to the old roster value once pending is cleared.
                if (packet.flag && Player.m_localPlayer && sizes.TryGetValue(Player.m_localPlayer.GetZDOID(), out PlayerSizeEntry own)) own.scale = pending.scale;
                pending = null;
                pendingToken = "";
                // Forces the next Tick so leases match the table without pending.
                nextTick = 0;
            }
            return true;
        }
        if (packet.op != "playerSizeApply") return false;
        // The reply echoes id and token; flag stays false and text carries the error unless every
        // check below passes.
        Packet result = new() { op = "playerSizeResult", id = packet.id, token = packet.token };
        try
        {
            // Id and token must both parse as 32-digit GUIDs in "N" format, and the request json
            // may hold at most 4096 characters.
            if (!Guid.TryParseExact(packet.id, "N", out _) || !Guid.TryParseExact(packet.token, "N", out _) || packet.json == null || packet.json.Length > 4096)
                throw new InvalidOperationException("The player size request is invalid.");
            // A repeated id only replays the stored reply; any change in the request json or token
            // counts as a different request and is refused.
            if (receipts.TryGetValue(packet.id, out (string Request, Packet Response) receipt))
            {
                if (receipt.Request != packet.json || receipt.Response.token != packet.token) throw new InvalidOperationException("The player size request changed.");
                plugin.Net.Request(receipt.Response);
                return true;
            }
            PlayerSizeAction request = Transport.Parse<PlayerSizeAction>(packet.json);
            Player? player = Player.m_localPlayer;
            // The request must name this world and the current local character, use valid scales,
            // and expire between now and 40 seconds ahead.
            if (!player || request == null || request.id != packet.id || request.world != World || request.character != player.GetPlayerID() || !PlayerSizeRules.Valid(request.scale) || !PlayerSizeRules.Valid(request.previous) || double.IsNaN(request.expires) || double.IsInfinity(request.expires) || request.expires < plugin.Now || request.expires > plugin.Now + 40)
                throw new InvalidOperationException("This size request expired or belongs to another character.");
            // Caps stored receipts at 4096; Reset clears them.
            if (receipts.Count >= 4096) throw new InvalidOperationException("Reconnect before accepting more player size changes.");
            pending = request;
            pendingToken = packet.token;
            // The scale is applied before the server settles, and the forced Tick at once brings a
            // controlled costume body and stale leases in line.
            Apply(player.transform, request.scale);
            Tick(plugin, true);
            result.value = request.scale;
            result.flag = true;
            // Only successful replies are stored, so a request that failed is checked again from
            // scratch when it is resent.
            receipts[packet.id] = (packet.json, result);
        }
        catch (Exception exception) { result.text = exception.GetBaseException().Message; }
        plugin.Net.Request(result);
        return true;
    }

    internal static bool ReceiveRoster(PlayerSizeRoster roster)
    {
        // Invalid or older rosters leave the current table untouched; at most 512 players are
        // accepted.
        if (roster == null || roster.world != World || roster.revision < revision || roster.players == null || roster.players.Length > 512) return false;
        // Entries are collected into a separate dictionary first, so one bad or duplicate entry
        // rejects the whole roster without clearing the current sizes.
        Dictionary<ZDOID, PlayerSizeEntry> next = new();
        foreach (PlayerSizeEntry entry in roster.players)
        {
            if (entry == null || entry.characterObject == 0 || entry.character == 0 || !PlayerSizeRules.Valid(entry.scale)) return false;
            ZDOID id = new(entry.characterOwner, entry.characterObject);
            if (next.ContainsKey(id)) return false;
            next.Add(id, entry);
        }
        sizes.Clear();
        foreach (KeyValuePair<ZDOID, PlayerSizeEntry> entry in next) sizes.Add(entry.Key, entry.Value);
        revision = roster.revision;
        // Forces the next Tick so new sizes show at once.
        nextTick = 0;
        return true;
    }

    internal static void Tick(Plugin plugin, bool force = false)
    {
        if (!force && plugin.Now < nextTick) return;
        nextTick = plugin.Now + 0.2;
        // A pending change is dropped once it expires, the local player is gone, or the world or
        // character differs; it is rolled back only if that same character is still the local
        // player.
        if (pending != null && (pending.expires < plugin.Now || !Player.m_localPlayer || pending.world != World || pending.character != Player.m_localPlayer.GetPlayerID()))
        {
            if (Player.m_localPlayer && pending.character == Player.m_localPlayer.GetPlayerID()) Apply(Player.m_localPlayer.transform, pending.previous);
            pending = null;
            pendingToken = "";
        }
        // desired collects every transform scaled in this pass; any lease not in it is removed
        // below.
        desired.Clear();
        foreach (Player player in Player.GetAllPlayers())
            if (player)
            {
                float scale = Multiplier(player);
                if (scale != 1f)
                {
                    Apply(player.transform, scale);
                    desired.Add(player.transform);
                    CostumeState? costume = CostumeClient.ForCharacter(player);
                    // A costume body gets the same scale only when the costume controls a
                    // creature.
                    GameObject? body = costume != null && costume.costume.controlCreature ? CostumeBody.FindRoot(costume) : null;
                    if (body)
                    {
                        Apply(body.transform, scale);
                        desired.Add(body.transform);
                    }
                }
            }
        // Iterates a copy because entries are removed from leases inside the loop.
        foreach (KeyValuePair<Transform, PlayerScaleLease> pair in leases.ToArray())
            if (!pair.Key || !desired.Contains(pair.Key))
            {
                if (pair.Value) { pair.Value.Restore(); UnityEngine.Object.Destroy(pair.Value); }
                leases.Remove(pair.Key);
            }
    }

    /// <summary>
    /// Scale 1 removes the transform's lease and restores it; an invalid scale is ignored and
    /// leaves any existing lease as it is.
    /// </summary>
    private static void Apply(Transform root, float scale)
    {
        if (!root || !PlayerSizeRules.Valid(scale)) return;
        if (scale == 1f)
        {
            if (leases.TryGetValue(root, out PlayerScaleLease? current))
            {
                if (current) { current.Restore(); UnityEngine.Object.Destroy(current); }
                leases.Remove(root);
            }
            return;
        }
        // Adds a new component when there is no entry or the stored lease was destroyed.
        if (!leases.TryGetValue(root, out PlayerScaleLease? lease) || !lease) leases[root] = lease = root.gameObject.AddComponent<PlayerScaleLease>();
        lease.Set(scale);
    }

    internal static bool TryLease(Player? player, out PlayerScaleLease? lease) => TryLease(player ? player.transform : null, out lease);
    /// <summary>
    /// False when the transform is gone, has no entry, or its lease was destroyed.
    /// </summary>
    internal static bool TryLease(Transform? root, out PlayerScaleLease? lease) { lease = null; return root && leases.TryGetValue(root, out lease) && lease; }
    internal static bool TryScale(Character? character, out float scale) => TryScale(character ? character.transform : null, out scale);
    /// <summary>
    /// Returns true only for a live lease with a valid scale other than 1; scale is 1 when there is
    /// no live lease.
    /// </summary>
    internal static bool TryScale(Transform? root, out float scale)
    {
        scale = 1f;
        if (!root || !leases.TryGetValue(root, out PlayerScaleLease? lease) || !lease) return false;
        scale = lease.Multiplier;
        return scale != 1f && PlayerSizeRules.Valid(scale);
    }

    /// <summary>
    /// Restores every live lease to its baseline before forgetting all state, so no scaled
    /// transform is left behind.
    /// </summary>
    internal static void Reset()
    {
        foreach (PlayerScaleLease lease in leases.Values) if (lease) { lease.Restore(); UnityEngine.Object.Destroy(lease); }
        leases.Clear();
        sizes.Clear();
        receipts.Clear();
        desired.Clear();
        pending = null;
        pendingToken = "";
        revision = -1;
        nextTick = 0;
    }
}

/// <summary>
/// The high execution order makes LateUpdate run after scripts with default order, so the scale is
/// rewritten after they may have changed it.
/// </summary>
[DefaultExecutionOrder(11000)]
internal sealed class PlayerScaleLease : MonoBehaviour
{
    /// <summary>
    /// baseline is the unscaled localScale; applied is the value this component last wrote.
    /// </summary>
    private Vector3 baseline;
    private Vector3 applied;
    private bool captured;
    private ZSyncTransform? nativeSync;
    private bool previousSyncScale;
    private Character? character;
    internal float Multiplier { get; private set; } = 1f;
    internal CapsuleCollider? Collider { get; private set; }
    internal Rigidbody? Body { get; private set; }
    internal ZNetView? View { get; private set; }
    /// <summary>
    /// The first call captures the components and the native scale-sync flag; walking velocity is
    /// rebased from the old multiplier to the new one before it is stored.
    /// </summary>
    internal void Set(float multiplier)
    {
        if (!captured)
        {
            baseline = transform.localScale;
            nativeSync = GetComponent<ZSyncTransform>();
            Collider = GetComponent<CapsuleCollider>();
            Body = GetComponent<Rigidbody>();
            View = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            previousSyncScale = nativeSync && nativeSync.m_syncScale;
            captured = true;
            applied = baseline;
        }
        PlayerSizeLocomotion.RebaseWalkingVelocity(character, Multiplier, multiplier);
        Multiplier = multiplier;
        Apply();
    }
    private void Apply()
    {
        if (!captured) return;
        // Native scale sync is switched off while the lease is active so it does not overwrite the
        // scaled size.
        if (nativeSync) nativeSync.m_syncScale = false;
        // A localScale that differs from the last written value by more than 0.001 was set
        // elsewhere and becomes the new baseline; with baseline 1 and multiplier 1.5 we write 1.5,
        // and if something sets 2 the next write is 3.
        if ((transform.localScale - applied).sqrMagnitude > 0.000001f) baseline = transform.localScale;
        applied = baseline * Multiplier;
        transform.localScale = applied;
    }
    private void LateUpdate() => Apply();
    internal void Restore()
    {
        if (!captured) return;
        PlayerSizeLocomotion.RebaseWalkingVelocity(character, Multiplier, 1f);
        // The baseline is put back only if the scale is still what was written, so a value set
        // elsewhere is kept.
        if ((transform.localScale - applied).sqrMagnitude < 0.000001f) transform.localScale = baseline;
        // Sync is restored to its captured setting only if it is still off.
        if (nativeSync && !nativeSync.m_syncScale) nativeSync.m_syncScale = previousSyncScale;
        captured = false;
        Multiplier = 1f;
    }
    /// <summary>
    /// Disabling or destroying the component restores the transform, so leases are undone even
    /// without a Restore call.
    /// </summary>
    private void OnDisable() => Restore();
    private void OnDestroy() => Restore();
}

[HarmonyPatch(typeof(Character), "GetHeight")]
internal static class PlayerSizeHeight
{
    /// <summary>
    /// A player's height is multiplied by its lease multiplier.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result) { if (__instance is Player player && PlayerSizeClient.TryLease(player, out PlayerScaleLease? lease)) __result *= lease!.Multiplier; }
}

[HarmonyPatch(typeof(Character), "GetRadius")]
internal static class PlayerSizeRadius
{
    /// <summary>
    /// A player's radius is multiplied by its lease multiplier.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result) { if (__instance is Player player && PlayerSizeClient.TryLease(player, out PlayerScaleLease? lease)) __result *= lease!.Multiplier; }
}

[HarmonyPatch(typeof(Character), "GetTopPoint")]
internal static class PlayerSizeTopPoint
{
    private static void Postfix(Character __instance, ref Vector3 __result)
    {
        // The top point is taken from the top of the capsule in local space; TransformPoint
        // applies the current scale.
        if (__instance is Player player && PlayerSizeClient.TryLease(player, out PlayerScaleLease? lease) && lease!.Collider) __result = player.transform.TransformPoint(lease.Collider.center + Vector3.up * lease.Collider.height * 0.5f);
    }
}

/// <summary>
/// Gravity and jump scaling run only while all three flags are true; the Jump transpiler below sets
/// JumpReady.
/// </summary>
internal static class PlayerSizeDynamics
{
    internal static bool JumpReady;
    internal static bool LandingReady;
    internal static bool GroundLimitReady;
    internal static bool Ready => JumpReady && LandingReady && GroundLimitReady;

    /// <summary>
    /// Succeeds only for an owned, live, gravity-driven, non-kinematic body with a valid non-unit
    /// scale that is not flying, swimming, attached, riding or in the intro.
    /// </summary>
    internal static bool TryScale(Character? character, out Rigidbody? body, out float scale)
    {
        body = null;
        scale = 1f;
        if (!Ready || !character || !PlayerSizeClient.TryLease(character.transform, out PlayerScaleLease? lease) || lease!.Multiplier == 1f || !PlayerSizeRules.Valid(lease.Multiplier)) return false;
        Rigidbody? candidate = lease.Body;
        ZNetView? view = lease.View;
        if (!candidate || candidate!.isKinematic || !candidate.useGravity || !view || !view.IsValid() || !view.IsOwner() || character.IsDead() || character.InIntro() || character.IsDebugFlying() || character.IsFlying() || character.IsSwimming() || character.IsAttached() || character.IsRiding()) return false;
        body = candidate;
        scale = lease.Multiplier;
        return true;
    }

    internal static float JumpImpulse(float value, Character character) => TryScale(character, out _, out float scale) ? PlayerSizeMotionRules.ScaledJumpImpulse(value, scale) : value;
    internal static float FallHeight(float value, Character character) => TryScale(character, out _, out float scale) ? PlayerSizeMotionRules.RelativeFallHeight(value, scale) : value;

    /// <summary>
    /// True when any active SE_Stats effect has a positive, finite maximum fall speed.
    /// </summary>
    internal static bool HasNativeFallLimit(Character character)
    {
        SEMan? effects = character.GetSEMan();
        if (effects == null) return false;
        System.Collections.Generic.List<StatusEffect> active = effects.GetStatusEffects();
        for (int i = 0; i < active.Count; i++)
            if (active[i] is SE_Stats stats && stats.m_maxMaxFallSpeed > 0 && !float.IsInfinity(stats.m_maxMaxFallSpeed)) return true;
        return false;
    }
}

[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class PlayerSizeGravity
{
    /// <summary>
    /// Adds gravity times (scale - 1) as acceleration, making total gravity scale times normal:
    /// scale 2 adds one more full gravity, scale 0.5 pushes up with half of it.
    /// </summary>
    private static void Postfix(Character __instance, bool __runOriginal)
    {
        // Skipped when the original method did not run, the body sleeps, or the character stands
        // on a ship.
        if (!__runOriginal || !PlayerSizeDynamics.TryScale(__instance, out Rigidbody? body, out float scale) || body!.IsSleeping() || __instance.GetStandingOnShip() != null) return;
        Vector3 force = Physics.gravity * (scale - 1f);
        // For a larger player falling under a fall-speed limit, the extra downward pull is dropped
        // so it does not add to the fall.
        if (scale > 1f && force.y < 0f && body.linearVelocity.y < 0f && PlayerSizeDynamics.HasNativeFallLimit(__instance)) force.y = 0f;
        if (force.sqrMagnitude > 0f) body.AddForce(force, ForceMode.Acceleration);
    }
}

[HarmonyPatch(typeof(Character), "Jump")]
internal static class PlayerSizeJump
{
    private static readonly System.Reflection.FieldInfo jumpForce = AccessTools.Field(typeof(Character), nameof(Character.m_jumpForce));
    private static readonly System.Reflection.FieldInfo forwardForce = AccessTools.Field(typeof(Character), nameof(Character.m_jumpForceForward));
    private static readonly System.Reflection.MethodInfo scaleImpulse = AccessTools.Method(typeof(PlayerSizeDynamics), nameof(PlayerSizeDynamics.JumpImpulse))!;

    [HarmonyPriority(Priority.Last)]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // JumpReady stays false, disabling all dynamics scaling, unless the method has exactly one
        // load of each jump force field.
        PlayerSizeDynamics.JumpReady = false;
        System.Collections.Generic.List<CodeInstruction> code = new(instructions);
        int upward = 0;
        int forward = 0;
        foreach (CodeInstruction instruction in code)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, jumpForce)) upward++;
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, forwardForce)) forward++;
        }
        if (upward != 1 || forward != 1)
        {
            Plugin.Instance?.LogWarning("Player size: jump and fall scaling is unavailable because the native jump changed.");
            return code;
        }
        // Walks backwards so insertions do not shift the instructions still to visit; after each
        // field load it pushes this and calls JumpImpulse(value, this), leaving the scaled value
        // on the stack.
        for (int i = code.Count - 1; i >= 0; i--)
            if (code[i].opcode == System.Reflection.Emit.OpCodes.Ldfld && code[i].operand is System.Reflection.FieldInfo field && (ReferenceEquals(field, jumpForce) || ReferenceEquals(field, forwardForce)))
                code.InsertRange(i + 1, new[] { new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0), new CodeInstruction(System.Reflection.Emit.OpCodes.Call, scaleImpulse) });
        PlayerSizeDynamics.JumpReady = true;
        return code;
    }
}

[HarmonyPatch(typeof(Character), "OnAutoJump")]
internal static class PlayerSizeAutoJump
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Character __instance, ref float upVel, ref float forwardVel)
    {
        // Auto-jump velocities are scaled by the same rule as manual jumps.
        if (!PlayerSizeDynamics.TryScale(__instance, out _, out float scale)) return;
        upVel = PlayerSizeMotionRules.ScaledJumpImpulse(upVel, scale);
        forwardVel = PlayerSizeMotionRules.ScaledJumpImpulse(forwardVel, scale);
    }
}
