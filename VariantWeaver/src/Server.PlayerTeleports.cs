/*
 * Runs three server-side features on the host: player size changes, player-to-player teleport
 * requests, and prop hunt arena rules and boards. Pending size changes live in playerSizeChanges
 * until SettlePlayerSize removes them and answers the graph run or admin who started them. Each
 * settlement also forces a fresh size roster, which is broadcast at most every 3 time units
 * otherwise. Teleport requests live in playerTeleportRequests until they are approved or passed to
 * FinishPlayerTeleport, guarded by per-sender cooldowns and short quiet periods per target. Tick
 * methods sweep stale entries, while the Close/Clear methods reset every collection when the world
 * ends.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// A pending change stays valid only while everything captured when it started still holds. A
    /// false result makes TickPlayerSizes settle it as a failure.
    /// </summary>
    private bool CurrentSizeChange(SizeChange change)
    {
        // Graph-started changes need the same run still parked at the same wait step. Admin
        // changes need the actor to pass Owner, be the host (peer 0) or still connected, and keep
        // the identity recorded at request time.
        var actorCurrent = change.origin != SizeOrigin.Admin
            ? CurrentPlayerSizeRun(change.graphRun) && change.graphRun.waiting == change.graphWaiting
            : Owner(change.actor) && (change.actor == 0 || connected.Contains(change.actor)) && change.actorIdentity == Identity(change.actor);
        // The checks are joined with &&, so later lookups such as TryCombatCharacter run only when
        // the earlier ones pass. For example, a target who reconnects gets a new avatar ZDOID, so
        // avatar != targetAvatar and the change goes stale.
        var targetCurrent = change.action.expires >= Now &&
                            change.action.world == PlayerSizeWorld &&
                            actorCurrent &&
                            change.targetIdentity == Identity(change.target) &&
                            ProfileCharacter(change.target) == change.action.character &&
                            (change.target == 0 || connected.Contains(change.target)) &&
                            TryCombatCharacter(change.target, out _, out var avatar) &&
                            avatar == change.targetAvatar;
        return targetCurrent && CurrentSizeZone(change);
    }

    /// <summary>
    /// The Remove call guards the method, so each change settles at most once and later calls
    /// return at once. Zeroing nextPlayerSizes makes the next TickPlayerSizes publish a fresh
    /// roster.
    /// </summary>
    private void SettlePlayerSize(SizeChange change, bool success, string message)
    {
        if (!playerSizeChanges.Remove(change.action.id)) return;
        nextPlayerSizes = 0;
        Packet result = null;
        if (change.origin == SizeOrigin.Admin)
        {
            // On failure the reported value falls back to the previous base scale, so the admin
            // sees the size that was kept.
            result = new Packet
            {
                op = "playerSizeStatus", peer = change.target, token = change.requestToken,
                a = success ? "done" : "error", text = message,
                value = success ? change.requestedScale : change.previousBase
            };
            // The receipt is keyed by actor identity and request token and held until Now + 600.
            // TickPlayerSizes deletes receipts once that time passes.
            playerSizeReceipts[change.actorIdentity + ":" + change.requestToken] =
                (result, Now + 600, change.target, change.requestedScale);
        }
        // The target is told only if it still has the same identity, so a new player on a reused
        // peer id gets nothing.
        if (change.targetIdentity == Identity(change.target))
            ReplyPlayerSize(change.target, new Packet { op = "playerSizeSettled", id = change.action.id, token = change.serverToken, flag = success });
        // Graph-started changes resume their run instead of replying to an actor. The return keeps
        // them from reaching the admin reply at the end.
        if (change.origin != SizeOrigin.Admin)
        {
            if (CurrentPlayerSizeRun(change.graphRun) && change.graphRun.waiting == change.graphWaiting)
            {
                // On failure the message is traced against the run's current node before the run
                // completes with success = false.
                if (!success) Trace(change.graphRun, change.graphRun.graph.Find(change.graphRun.node), message);
                Engine.Complete(change.graphRun.id, change.graphRun.peer, success, -1);
            }
            return;
        }
        // result is only non-null for admin changes, which are the only ones that reach this line.
        if (change.actorIdentity == Identity(change.actor)) ReplyPlayerSize(change.actor, result);
    }
    /// <summary>
    /// Send failures are logged rather than thrown, so SettlePlayerSize always finishes notifying
    /// the other side.
    /// </summary>
    private void ReplyPlayerSize(long peer, Packet packet)
    {
        try { p.Net.Reply(peer, packet); }
        catch (Exception e) { p.LogWarning("Player size confirmation: " + e.GetBaseException().Message); }
    }
    /// <summary>
    /// Unlike ReplyPlayerSize, this has no catch, so a failed send reaches the caller.
    /// </summary>
    private void PlayerSizeNotice(long peer, long target, string token, string state, string text) =>
        p.Net.Reply(peer, new Packet { op = "playerSizeStatus", peer = target, token = token, a = state, text = text });

    /// <summary>
    /// Zone state is refreshed before validity is checked, because CurrentSizeChange depends on
    /// CurrentSizeZone.
    /// </summary>
    private void TickPlayerSizes()
    {
        RefreshPlayerSizeZones(false);
        foreach (var key in playerSizeReceipts.Where(pair => pair.Value.expires < Now).Select(pair => pair.Key).ToArray())
            playerSizeReceipts.Remove(key);
        // The values are copied with ToArray because SettlePlayerSize removes entries while the
        // loop runs.
        foreach (var change in playerSizeChanges.Values.ToArray())
            if (!CurrentSizeChange(change))
                SettlePlayerSize(change, false, "The size change was not confirmed. The previous size was kept.");
        if (Now >= nextPlayerSizes) PublishPlayerSizes();
    }
    /// <summary>
    /// Builds one roster, applies it locally through PlayerSizeClient, then sends the same JSON to
    /// each connected remote peer. The revision rises by one on every publish.
    /// </summary>
    private void PublishPlayerSizes(long joiningPeer = long.MinValue)
    {
        RefreshPlayerSizeZones(true);
        var players = new List<PlayerSizeEntry>();
        // At most 512 people are listed.
        foreach (var person in People().Take(512))
        {
            // The host (peer 0) skips the connection check. Other peers must be in connected.
            if (person.peer != 0 && !connected.Contains(person.peer)) continue;
            // The host's avatar comes from the local Player and remote avatars from the ZNet peer.
            // A missing peer yields ZDOID.None, and that entry is skipped.
            var avatar = person.peer == 0 && Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZNet.instance.GetPeer(person.peer)?.m_characterID ?? ZDOID.None;
            var character = ProfileCharacter(person.peer);
            if (avatar == ZDOID.None || character == 0) continue;
            players.Add(new PlayerSizeEntry
            {
                peer = person.peer, characterOwner = avatar.UserID, characterObject = avatar.ID,
                character = character, scale = EffectivePlayerSize(person.identity)
            });
        }

        var snapshot = new PlayerSizeRoster
        {
            world = PlayerSizeWorld, revision = ++playerSizeRevision,
            players = players.ToArray()
        };
        var json = Transport.Json(snapshot, false);
        PlayerSizeClient.ReceiveRoster(snapshot);
        // Publishing resets the timer, so with no settlements the roster goes out roughly every 3
        // time units.
        nextPlayerSizes = Now + 3;
        foreach (var peer in connected)
            if (peer != 0) p.Net.Reply(peer, new Packet { op = "playerSizeRoster", json = json });
        // A joiner may receive the negotiated packet before its client listener
        // exists. Sending this version again makes the first join deterministic.
        if (joiningPeer != long.MinValue && joiningPeer != 0 && !connected.Contains(joiningPeer))
            p.Net.Reply(joiningPeer, new Packet { op = "playerSizeRoster", json = json });
    }
    /// <summary>
    /// The world UID, formatted with the invariant culture, is what CurrentSizeChange compares a
    /// change's world against.
    /// </summary>
    private static string PlayerSizeWorld =>
        ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The identity-to-scale cache is rebuilt when the World object, its players list reference, or
    /// that list's count differs from the last build. Scales that PlayerSizeRules.Saved maps to 1
    /// are not stored, so unknown identities also read as 1.
    /// </summary>
    private float SavedPlayerSize(string identity)
    {
        if (!ReferenceEquals(playerSizeWorldSource, World) ||
            !ReferenceEquals(playerSizeRecordSource, World.players) ||
            playerSizeRecordCount != World.players.Count)
        {
            savedPlayerSizes.Clear();
            foreach (var record in World.players)
            {
                // Records that are null or have no identity are skipped.
                if (record is null || string.IsNullOrEmpty(record.identity)) continue;
                var saved = PlayerSizeRules.Saved(record.adminScale);
                if (saved == 1) savedPlayerSizes.Remove(record.identity);
                else savedPlayerSizes[record.identity] = saved;
            }
            playerSizeWorldSource = World;
            playerSizeRecordSource = World.players;
            playerSizeRecordCount = World.players.Count;
        }
        return savedPlayerSizes.TryGetValue(identity, out var savedScale) ? savedScale : 1;
    }

    /// <summary>
    /// Pending changes are settled first so waiting graph runs and admins receive a failure before
    /// the collections are emptied.
    /// </summary>
    private void ClosePlayerSizes()
    {
        foreach (var change in playerSizeChanges.Values.ToArray())
            SettlePlayerSize(change, false, "The world closed before the size change was confirmed.");
        playerSizeChanges.Clear();
        playerSizeReceipts.Clear();
        playerSizeRates.Clear();
        savedPlayerSizes.Clear();
        ClearPlayerSizeZones();
        // Clearing the source references forces SavedPlayerSize to rebuild its cache on the next
        // call.
        playerSizeWorldSource = null;
        playerSizeRecordSource = null;
        playerSizeRecordCount = 0;
        nextPlayerSizes = 0;
        playerSizeRevision = 0;
    }

    /// <summary>
    /// With bring set, the target travels to the sender; otherwise the sender travels to the
    /// target. Errors thrown before a request exists become a notice to the sender. Once prepared
    /// is set, FinishPlayerTeleport withdraws the request instead.
    /// </summary>
    private void RequestPlayerTeleport(long sender, Packet request, bool bring)
    {
        PlayerTeleportRequest prepared = null;
        try
        {
            Demand(sender, "players.teleport");
            var people = People();
            var requester = people.Find(x => x.peer == sender) ??
                throw new InvalidOperationException("Your player is not ready.");
            Person target;
            if (request.a == "name")
            {
                if (string.IsNullOrWhiteSpace(request.text))
                    throw new InvalidOperationException("Usage: /tp <player name>");
                // Resolve returns an index into the list of names: -2 means several names match,
                // and other negative values mean no match.
                var matched = PlayerTargetNames.Resolve([.. people.Select(x => x.name)], request.text);
                if (matched == -2)
                    throw new InvalidOperationException("More than one player matches. Use the full name or select them in F8 > Players.");
                if (matched < 0)
                    throw new InvalidOperationException("No online player matches that name.");
                target = people[matched];
            }
            else
                target = people.Find(x => x.peer == request.peer) ??
                    throw new InvalidOperationException("That player has left the server.");
            if (target.peer == sender)
                throw new InvalidOperationException("Choose another player.");
            // This checks the destination's position: the requester's when bringing, the target's
            // when visiting.
            if (!(bring ? requester : target).position.Finite)
                throw new InvalidOperationException("That player's position is not ready.");
            // Travel requirements are checked for whoever will move.
            RequireSafeTravel(bring ? target.peer : sender);
            // Both session identities are captured here so later steps can detect a player leaving
            // or switching character.
            var requestedTraveller = ReturnIdentity(sender);
            var requestedDestination = ReturnIdentity(target.peer);
            // The admin debug path skips approval. It first cancels any pending request that
            // involves either player, so those requests cannot complete after the instant move.
            if (CanUseAdminDebugBypass(sender))
            {
                var travellerSession = bring ? requestedDestination : requestedTraveller;
                if (returnTrips.Busy(travellerSession))
                    throw new InvalidOperationException("Your previous WeaverEditor teleport is still finishing.");
                foreach (var toCancel in playerTeleportRequests.Values.Where(value =>
                             value.requester == sender || value.target == sender ||
                             value.requester == target.peer || value.target == target.peer).ToArray())
                    FinishPlayerTeleport(toCancel, "Teleport request cancelled by admin debug travel.");
                DebugPlayerTeleport(sender, target.peer, bring, requestedTraveller, requestedDestination);
                return;
            }
            // Each player may be part of only one pending request, whether as requester or as
            // target.
            if (playerTeleportRequests.Values.Any(r => r.requester == sender || r.target == sender))
                throw new InvalidOperationException("You already have a pending teleport request. Wait for it to be answered or expire.");
            if (playerTeleportRequests.Values.Any(r => r.requester == target.peer || r.target == target.peer))
                throw new InvalidOperationException("That player already has a pending teleport request. Try again shortly.");
            // The cooldown is keyed by the sender's session even when bringing. For example, 12.3
            // remaining gives "Wait 13 seconds".
            if (playerTeleportCooldowns.TryGetValue(requestedTraveller, out var ownCooldown) && ownCooldown > Now)
                throw new InvalidOperationException("Wait " + Math.Ceiling(ownCooldown - Now) + " seconds before sending another teleport request.");
            if (playerTeleportQuietUntil.TryGetValue(requestedDestination, out var quiet) && quiet > Now)
                throw new InvalidOperationException("That player just answered a request. Try again shortly.");
            // No more than 128 requests can be pending at once.
            if (playerTeleportRequests.Count >= 128)
                throw new InvalidOperationException("Too many teleport requests. Try again shortly.");

            // The target's reply must echo both id and token. ReplyPlayerTeleport also rejects any
            // value that is not 32 characters long.
            prepared = new PlayerTeleportRequest
            {
                id = Id.New(), token = Id.New(), requester = sender, target = target.peer,
                requesterSession = requestedTraveller, targetSession = requestedDestination,
                requesterName = TeleportName(requester.name), targetName = TeleportName(target.name),
                expires = Now + PlayerTeleportLifetime, bring = bring
            };
            playerTeleportRequests.Add(prepared.id, prepared);
            // The cooldown starts when the request is sent, not when it is answered, so a denial
            // does not reset it.
            playerTeleportCooldowns[requestedTraveller] = Now + PlayerTeleportCooldown;
            TeleportNotice(sender, "Teleport request sent to " + prepared.targetName + ". Waiting for approval (30 seconds).");
            p.Net.Reply(target.peer, new Packet
            {
                op = "teleportRequest", id = prepared.id, token = prepared.token,
                text = prepared.requesterName, a = bring ? "bring" : "visit",
                value = prepared.expires, number = (int)PlayerTeleportLifetime
            });
        }
        catch (Exception exception)
        {
            // A failure after the request is stored, such as a failed send to the target,
            // withdraws the request with a generic message, and the cooldown set above stays.
            if (prepared != null) FinishPlayerTeleport(prepared, "The teleport request could not be delivered.");
            else TeleportNotice(sender, exception.Message);
        }
    }

    /// <summary>
    /// Everything is rechecked against the identities captured by the caller, because permission,
    /// debug mode or the players may have changed in between.
    /// </summary>
    private void DebugPlayerTeleport(
        long requester, long target, bool bring,
        string requesterSession, string targetSession)
    {
        Demand(requester, "players.teleport");
        if (!CanUseAdminDebugBypass(requester) ||
            !TeleportSessionMatches(requester, requesterSession) ||
            !TeleportSessionMatches(target, targetSession))
            throw new InvalidOperationException("The players or admin debug mode changed. Try again.");
        var people = People();
        var traveller0 = people.Find(person => person.peer == requester) ??
            throw new InvalidOperationException("Your player is not ready.");
        var destination0 = people.Find(person => person.peer == target) ??
            throw new InvalidOperationException("That player has left the server.");
        // When bringing, the roles swap: the target moves to the requester.
        var travelPerson = bring ? destination0 : traveller0;
        var destination = bring ? traveller0 : destination0;
        if (!destination.position.Finite)
            throw new InvalidOperationException("The destination player's position is not ready.");
        RequireSafeTravel(travelPerson.peer);
        TeleportNotice(requester, "Admin debug travel. Checking travel requirements.");
        TeleportNotice(target, bring
            ? TeleportName(traveller0.name) + " is bringing you to their location."
            : TeleportName(traveller0.name) + " is travelling to your location.");
        // The move is sent as a "Teleport" effect to the travelling peer, aimed at the
        // destination's current position.
        SendEffect(travelPerson.peer,
            new Packet { a = "Teleport", position = destination.position },
            requester, "", null, false);
        try
        {
            // Audit failures are only logged; the teleport has already been sent.
            Record(Identity(requester),
                bring ? "Bring player (debug mode)" : "Teleport to player (debug mode)",
                TeleportName(destination0.name), "", "");
        }
        catch (Exception e) { p.LogWarning("Teleport audit: " + e.Message); }
    }

    /// <summary>
    /// Malformed ids or tokens, unknown requests, replies from anyone but the target, and token
    /// mismatches are all ignored silently, without touching the request.
    /// </summary>
    private void ReplyPlayerTeleport(long peer, Packet response)
    {
        if (response.id == null || response.id.Length != 32 ||
            response.token == null || response.token.Length != 32 ||
            !playerTeleportRequests.TryGetValue(response.id, out var request) ||
            request.target != peer || request.token != response.token)
            return;
        // Expiry is checked before the answer is read, so an acceptance arriving late is still
        // treated as expired.
        if (Now >= request.expires)
        {
            FinishPlayerTeleport(request, "Teleport request expired. Nobody was teleported.");
            return;
        }
        if (!TeleportSessionMatches(request.requester, request.requesterSession) ||
            !TeleportSessionMatches(request.target, request.targetSession))
        {
            FinishPlayerTeleport(request, "Teleport request cancelled because a player left or changed character.");
            return;
        }
        if (!response.flag)
        {
            // Busy (1) and accepted-too-late (2) are gameplay states, not a
            // user said no; the ordinary request cooldown still applies.
            var denied = response.number == 1
                ? request.targetName + " cannot answer a teleport request right now."
                : response.number == 2
                ? "Teleport request expired. Nobody was teleported."
                : request.targetName + " denied the teleport request.";
            FinishPlayerTeleport(request, denied);
            return;
        }

        try
        {
            // The requester's permission is checked again at approval time, since it may have been
            // revoked while the prompt was open.
            Demand(request.requester, "players.teleport");
            var people = People();
            var traveller0 = people.Find(x => x.peer == request.Traveler) ??
                throw new InvalidOperationException("The travelling player is unavailable.");
            var destination0 = people.Find(x => x.peer == request.Destination) ??
                throw new InvalidOperationException("The destination player is unavailable.");
            if (!destination0.position.Finite)
                throw new InvalidOperationException("The destination player's position is not ready.");
            RequireSafeTravel(traveller0.peer);
            // The request is removed and the quiet period set here instead of in
            // FinishPlayerTeleport, so each side gets its own acceptance notice.
            playerTeleportRequests.Remove(request.id);
            playerTeleportQuietUntil[request.targetSession] = Now + 5;
            CloseTeleportPrompt(request, "Teleport approved.");
            TeleportNotice(request.requester,
                request.targetName + " accepted. Checking travel requirements.");
            TeleportNotice(request.target, request.bring
                ? "You accepted. Checking your travel requirements."
                : "You accepted. Checking " + request.requesterName + "'s travel requirements.");
            SendEffect(traveller0.peer,
                new Packet { a = "Teleport", position = destination0.position },
                request.requester, "", null, false);
        }
        catch (Exception e)
        {
            // If the request was already removed above, the removal in FinishPlayerTeleport does
            // nothing, but both players are still told why.
            FinishPlayerTeleport(request, "Teleport cancelled: " + e.Message);
            return;
        }
        try
        {
            // The audit entry is written only after the teleport effect was sent.
            Record(Identity(request.requester),
                request.bring ? "Bring player (approved)" : "Teleport to player (approved)",
                request.targetName, "", "");
        }
        catch (Exception e) { p.LogWarning("Teleport audit: " + e.Message); }
    }

    /// <summary>
    /// A player matches only while present in People with the same return identity. An
    /// InvalidOperationException while reading it counts as a mismatch; other exceptions propagate.
    /// </summary>
    private bool TeleportSessionMatches(long peer, string session)
    {
        try
        {
            return People().Any(person => person.peer == peer) &&
                   ReturnIdentity(peer) == session;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Removes the request, starts a 5-unit quiet period on the target's session, and closes the
    /// prompt. The message goes only to players whose session is unchanged.
    /// </summary>
    private void FinishPlayerTeleport(PlayerTeleportRequest request, string message)
    {
        playerTeleportRequests.Remove(request.id);
        playerTeleportQuietUntil[request.targetSession] = Now + 5;
        CloseTeleportPrompt(request, message);
        if (TeleportSessionMatches(request.requester, request.requesterSession))
            TeleportNotice(request.requester, message);
        if (TeleportSessionMatches(request.target, request.targetSession))
            TeleportNotice(request.target, message);
    }
    private void CloseTeleportPrompt(PlayerTeleportRequest request, string message)
    {
        // The prompt is closed only for the same target session, so a player who rejoined does not
        // get a close packet for a request they never saw.
        if (!TeleportSessionMatches(request.target, request.targetSession)) return;
        try
        {
            p.Net.Reply(request.target, new Packet
            {
                op = "teleportRequestClosed", id = request.id, token = request.token, text = message
            });
        }
        catch (Exception e) { p.LogWarning("Teleport prompt close: " + e.Message); }
    }
    private void TeleportNotice(long peer, string message)
    {
        try { p.Net.Reply(peer, new Packet { op = "notice", text = message }); }
        catch (Exception e) { p.LogWarning("Teleport notice: " + e.Message); }
    }

    /// <summary>
    /// Removes control characters, keeps the first 100 characters, then trims, so "\tBob \n"
    /// becomes "Bob". An empty result becomes "A Viking".
    /// </summary>
    private static string TeleportName(string name)
    {
        var safe = new string((name ?? "").Where(c => !char.IsControl(c)).Take(100).ToArray()).Trim();
        return safe.Length == 0 ? "A Viking" : safe;
    }

    private void TickPlayerTeleports()
    {
        foreach (var request in playerTeleportRequests.Values.ToArray())
        {
            // A lost session is checked before expiry so the message gives the more specific
            // reason.
            if (!TeleportSessionMatches(request.requester, request.requesterSession) ||
                !TeleportSessionMatches(request.target, request.targetSession))
                FinishPlayerTeleport(request, "Teleport request cancelled because a player left or changed character.");
            else if (Now >= request.expires)
                FinishPlayerTeleport(request, "Teleport request expired. Nobody was teleported.");
        }
        // Cooldown and quiet entries are pruned once their time is at or before Now.
        foreach (var stale in playerTeleportCooldowns.Where(x => x.Value <= Now).Select(x => x.Key).ToArray())
            playerTeleportCooldowns.Remove(stale);
        foreach (var stale in playerTeleportQuietUntil.Where(x => x.Value <= Now).Select(x => x.Key).ToArray())
            playerTeleportQuietUntil.Remove(stale);
    }

    /// <summary>
    /// Unlike ClosePlayerSizes, no notices or prompt closes are sent here.
    /// </summary>
    private void ClearPlayerTeleports()
    {
        playerTeleportRequests.Clear();
        playerTeleportCooldowns.Clear();
        playerTeleportQuietUntil.Clear();
    }

    /// <summary>
    /// Only enabled events with a running round and an enabled zone are included. Sorting by
    /// eventId keeps the JSON stable, so it can be compared with the last publish.
    /// </summary>
    private void PublishPropHuntArenaRules()
    {
        var rules = new List<PropHuntArenaRules>();
        foreach (var settings in World.propHunts)
            if (settings.enabled && propHuntRounds.TryGetValue(settings.id, out var round) && round.Running &&
                World.zones.Find(value => value.id == settings.zone && value.enabled) is { } arena)
            {
                var effective = EffectivePropHuntSettings(settings);
                rules.Add(new PropHuntArenaRules
                {
                    eventId = settings.id, roundId = round.id, shape = arena.shape,
                    position = arena.position, size = arena.size, yaw = arena.yaw,
                    hideMinimap = effective.hideMinimap, hideMap = effective.hideMap,
                    noStamina = effective.noStamina, keepEnemiesOut = effective.keepEnemiesOut,
                    protectArena = effective.protectArena,
                    propMovementMultiplier = effective.propMovementMultiplier,
                    boundary = effective.boundary.Copy()
                });
            }

        var snapshot = new PropHuntArenaSnapshot
        {
            world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
            arenas = [.. rules.OrderBy(value => value.eventId)]
        };
        var json = Transport.Json(snapshot, false);
        // An unchanged snapshot is skipped when it has no arenas, or when it is not yet time to
        // refresh. Identical non-empty rules therefore go out at most every 3 time units, while a
        // changed snapshot is always sent.
        if (json == lastPropHuntArenaRules && (rules.Count == 0 || Now < nextPropHuntArenaRules)) return;
        lastPropHuntArenaRules = json;
        nextPropHuntArenaRules = Now + 3;
        // Apply the new rules here immediately, before replicating them to others.
        PropHuntArenaProtection.Apply(snapshot);
        foreach (var peer in connected)
            if (peer != 0) p.Net.Reply(peer, new Packet { op = "propHuntArenaRules", json = json });
    }

    /// <summary>
    /// An empty lastPropHuntArenaRules marks that nothing has been published, which
    /// SendPropHuntArenaRules relies on.
    /// </summary>
    private void ClearPropHuntArenaRules()
    {
        lastPropHuntArenaRules = "";
        nextPropHuntArenaRules = 0;
        PropHuntArenaProtection.Reset();
    }

    private void SendPropHuntArenaRules(long peer)
    {
        // If nothing was published, publishing now always sets the cached JSON, because the empty
        // marker never equals a serialized snapshot.
        if (lastPropHuntArenaRules == "") PublishPropHuntArenaRules();
        if (lastPropHuntArenaRules != "") p.Net.Reply(peer, new Packet
        {
            op = "propHuntArenaRules", json = lastPropHuntArenaRules
        });
    }

    /// <summary>
    /// Saves an arena event together with its own zone, after the permission, revision, size and
    /// draft checks. World changes are rolled back from a JSON snapshot if they throw.
    /// </summary>
    private void SavePropHuntArena(long peer, Packet request)
    {
        DemandPropHuntAdmin(peer);
        Demand(peer, "zones.edit");
        CheckRevision(request);
        // The JSON is limited to 32768 characters.
        if (request.json == null || request.json.Length > 32_768)
            throw new InvalidOperationException("That arena is too large to save.");
        var draft = Transport.Parse<PropHuntArenaDraft>(request.json);
        var error = PropHuntArena.Check(draft);
        if (error != "") throw new InvalidOperationException(error);
        var existing = World.propHunts.Find(value => value.id == draft.settings.id);
        var areaZone = World.zones.Find(value => value.id == draft.zone.id);
        // The 200-zone limit applies only when the save would add a new zone.
        if (areaZone == null && World.zones.Count >= 200)
            throw new InvalidOperationException("Zone limit is 200.");
        // A new event needs a zone id not already in use, and no more than 32 events may exist. An
        // existing event must keep its arenaZone, and that zone must exist. For example, a new
        // event pointing at an existing zone id is rejected.
        if ((existing == null && (World.propHunts.Count >= 32 || areaZone != null)) ||
            (existing != null && (existing.arenaZone != draft.zone.id || areaZone == null)))
            throw new InvalidOperationException("Use an arena's own zone when moving it together.");
        if (propHuntRounds.TryGetValue(draft.settings.id, out var activeRound) && activeRound.Running)
        {
            throw new InvalidOperationException("Stop the round before moving its arena.");
        }
        // Moving an existing zone changes only its placement; its other
        // settings are kept from the world.
        if (areaZone != null)
        {
            // The zone is copied through a JSON round trip so the world's own zone object stays
            // untouched until validation passes.
            areaZone = Transport.Parse<Zone>(Transport.Json(areaZone, false));
            areaZone.position = draft.zone.position;
            areaZone.yaw = draft.zone.yaw;
            areaZone.size = draft.zone.size;
            draft.zone = areaZone;
        }
        else
        {
            // A new zone takes only its id, name, shape and placement from the client; any other
            // fields the client sent are dropped.
            draft.zone = new Zone
            {
                id = draft.zone.id, name = draft.zone.name, shape = draft.zone.shape,
                position = draft.zone.position, size = draft.zone.size, yaw = draft.zone.yaw
            };
        }
        ValidateZone(draft.zone);

        // Validate the rules against the world as it will exist after saving,
        // but keep a restorable copy in case any side effect below fails.
        var committed = new WorldData { zones = [.. World.zones], graphs = World.graphs };
        // committed.zones is a separate list, so these RemoveAll and Add calls do not touch
        // World.zones.
        committed.zones.RemoveAll(value => value.id == draft.zone.id);
        committed.zones.Add(draft.zone);
        error = PropHuntRules.Check(draft.settings, committed);
        if (error != "") throw new InvalidOperationException(error);
        // Every prop prefab must resolve and pass CostumeModel's check.
        foreach (var prefab in draft.settings.props)
        {
            error = CostumeModel.CheckPrefab(CostumeModel.FindPrefab(prefab));
            if (error != "") throw new InvalidOperationException(error);
        }
        // Preserve the shared board across rule edits. Never trust a client
        // supplied ZDO reference.
        draft.settings.zdoUser = existing?.zdoUser ?? 0;
        draft.settings.zdoId = existing?.zdoId ?? 0;
        // The rollback restores World only while saveGeneration still holds the value read here.
        var before = Transport.Json(World, false);
        var generation = saveGeneration;
        try
        {
            World.zones.RemoveAll(value => value.id == draft.zone.id);
            World.zones.Add(draft.zone);
            World.propHunts.RemoveAll(value => value.id == draft.settings.id);
            World.propHunts.Add(draft.settings);
            // This drops the occupants entry for the saved zone's id.
            occupants.Remove(draft.zone.id);
            Changed(peer, "Save prop hunt arena", draft.settings.name);
        }
        catch
        {
            if (generation == saveGeneration) World = Transport.Parse<WorldData>(before);
            throw;
        }
        // The board is synced only after the save has committed, outside the rollback.
        SyncPropHuntBoard(draft.settings);
    }

    /// <summary>
    /// Collects every board object in the world. The first board for each enabled event with
    /// showBoard is kept and its ZDO id recorded; orphaned and duplicate boards are destroyed.
    /// Every event is then synced.
    /// </summary>
    private void ReconcilePropHuntBoards()
    {
        World.propHunts ??= [];
        World.propHuntScores ??= [];
        propHuntBoards.Clear();
        var existing = new List<ZDO>();
        var cursor = 0;
        // The iterative lookup keeps adding to existing and advancing cursor until it returns
        // true, so the empty loop body is intended.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VW_PropHuntBoard", existing, ref cursor))
        {
        }
        foreach (var board in existing)
        {
            var eventId = board.GetString("vw_propHunt", "");
            var configured = World.propHunts.Find(value => value.id == eventId && value.enabled && value.showBoard);
            // A board whose event has no matching settings, or is a second board for the same
            // event, is destroyed.
            if (configured == null || propHuntBoards.ContainsKey(eventId)) DestroyPortalObject(board);
            else
            {
                propHuntBoards[eventId] = board;
                configured.zdoUser = board.m_uid.UserID;
                configured.zdoId = board.m_uid.ID;
            }
        }
        foreach (var settings in World.propHunts) SyncPropHuntBoard(settings);
    }
}
