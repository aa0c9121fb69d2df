/*
 * Implements three server-side admin features. First, it confirms or times out skill level changes
 * that a client must acknowledge, keeping a short-lived undo record per target. Second, it lets an
 * admin spectate another online player by pointing the viewer peer's reference position at that
 * player. Third, it runs a time-budgeted build recovery pipeline that captures, archives and later
 * reconciles player structures. State is held in shared dictionaries (skillChanges,
 * skillInspections, skillUndoRecords, spectateSessions, spectateStartRates) and in the single
 * buildOperation. Periodic Tick methods expire and revalidate entries, and the Close and Clear
 * methods wipe everything.
 */
using Splatform;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VariantWeaver.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace VariantWeaver;

public sealed partial class Server
{
    /// <summary>
    /// Handles the client's reply to a requested skill change. The reply is ignored unless its id
    /// names a still-pending change, its token equals the server token issued for that change, and
    /// the inspection it came from is still current for this peer.
    /// </summary>
    private void FinishSkillChange(long peer, Packet packet)
    {
        if (!skillChanges.TryGetValue(packet.id, out var request) || !request.pending || packet.token != request.serverToken ||
            !CurrentSkillInspection(peer, request.inspection))
            return;
        // Pending is cleared before validation, so this reply finalizes the change even if it
        // fails, and any duplicate reply with the same id returns at the guard above.
        request.pending = false;
        // The client's reported level must match this locally computed level within 0.0001. For
        // example, expected 15 accepts 15.00005 but rejects 15.001.
        var expected = SkillLevelRules.Resolve(request.action.previousLevel, request.action.operation, request.action.amount);
        AdminSkillMutationReceipt receipt = null;
        try
        {
            // Receipts over 4096 characters are not parsed, and a parse exception is swallowed;
            // either way receipt stays null, which marks the change as an error below.
            if (packet.json != null && packet.json.Length <= 4096)
                receipt = Transport.Parse<AdminSkillMutationReceipt>(packet.json);
        }
        catch (Exception)
        {
        }
        // An undo must report experience restored to the recorded value, while a normal change
        // must report an after-experience of exactly 0.
        var restoreExperience = request.action.undo ? request.action.restoreExperience : 0f;
        request.error = !packet.flag || !SkillLevelRules.ValidLevel(packet.value) || Math.Abs(packet.value - expected) > 0.0001 || receipt == null ||
            receipt.beforeExperience != request.action.previousExperience || receipt.afterExperience != restoreExperience;
        // On success the result reads like "Swords: 12.5 → 20." using at most two decimals and
        // invariant culture. On error the client's own text is used, cut to 500 characters.
        request.result = request.error
            ? Limit(packet.text, 500)
            : request.skillName + ": " + request.action.previousLevel.ToString("0.##", CultureInfo.InvariantCulture) + " → " +
              packet.value.ToString("0.##", CultureInfo.InvariantCulture) + ".";
        if (request.error && string.IsNullOrWhiteSpace(request.result))
            request.result = "The client could not confirm the skill change. Refresh and check the saved level.";
        var target = request.inspection.targetIdentity;
        if (!request.error)
        {
            // Every confirmed change, undo included, drops the target's existing undo record. Only
            // a non-undo change creates a new one, so an undo cannot itself be undone. New records
            // stop being added once 256 are held.
            skillUndoRecords.Remove(target);
            if (!request.action.undo && skillUndoRecords.Count < 256)
                skillUndoRecords[target] = new SkillUndoRecord
                {
                    id = request.action.id,
                    actor = request.inspection.requesterIdentity,
                    target = target,
                    character = request.action.character,
                    skill = request.action.skill,
                    name = request.skillName,
                    definition = request.action.definition,
                    beforeLevel = request.action.previousLevel,
                    beforeExperience = request.action.previousExperience,
                    afterLevel = (float)expected,
                    afterExperience = restoreExperience,
                    expires = Now + 600
                };
        }
        // Both successful and failed outcomes are written to the audit record with the target's
        // identity and known name.
        Record(request.inspection.requesterIdentity, request.action.undo ? "Undo player skill" : "Player skill " + request.action.operation,
            target + " · " + request.result, target, KnownPlayerName(target));
        // Every inspection of this target peer is discarded, because its snapshot still holds the
        // pre-change levels and must not be used for further edits or undo.
        foreach (var key in skillInspections.Where(entry => entry.Value.target == peer).Select(entry => entry.Key).ToArray())
            skillInspections.Remove(key);
        // The requester is notified and sent a fresh inspection only if the same identity still
        // holds that peer and is still allowed to inspect.
        if (request.inspection.requesterIdentity == Identity(request.inspection.requester) &&
            SkillLevelRules.CanInspect(Owner(request.inspection.requester), Can(request.inspection.requester, "players.view"), p.Policy.AllowInspect))
        {
            SkillNotice(request.inspection.requester, peer, request.requestToken, request.result, request.error);
            RequestSkillInspection(request.inspection.requester, peer);
        }
    }

    /// <summary>
    /// Sends a status line to the admin; a null token becomes empty, and b carries "pending" only
    /// for interim notices.
    /// </summary>
    private void SkillNotice(long requester, long target, string token, string message, bool error, bool pending = false) =>
        p.Net.Reply(requester, new Packet { op = "skillAdminStatus", peer = target, token = token ?? "", text = message, flag = error, b = pending ? "pending" : "" });

    /// <summary>
    /// Runs four sweeps per call: expired undo records, expired inspections, unconfirmed changes
    /// past their deadline, and finished changes past forgetAfter. Each sweep enumerates a ToArray
    /// copy so entries can be removed inside the loop.
    /// </summary>
    private void TickAdminSkills()
    {
        foreach (var key in skillUndoRecords.Where(entry => entry.Value.expires < Now).Select(entry => entry.Key).ToArray())
            skillUndoRecords.Remove(key);
        foreach (var expired in skillInspections.Where(entry => entry.Value.expires < Now).ToArray())
        {
            // A timeout notice is sent only when no snapshot ever arrived; inspections that did
            // get a reply expire silently.
            if (expired.Value.snapshot is null)
                SkillNotice(expired.Value.requester, expired.Value.target, "", "The player did not reply. Refresh the skills list.", true);
            skillInspections.Remove(expired.Key);
        }
        // Timed-out changes are marked failed but kept, so a late reply finds pending false and is
        // ignored. The last sweep removes them once forgetAfter passes.
        foreach (var request in skillChanges.Values.Where(change => change.pending && change.action.expires < Now).ToArray())
        {
            request.pending = false;
            request.error = true;
            request.result = "The skill change was not confirmed. Refresh and check its level before retrying.";
            SkillNotice(request.inspection.requester, request.inspection.target, request.requestToken, request.result, true);
            Record(request.inspection.requesterIdentity, "Player skill reply missing", request.result, request.inspection.targetIdentity,
                KnownPlayerName(request.inspection.targetIdentity));
        }
        foreach (var finished in skillChanges.Where(entry => !entry.Value.pending && entry.Value.forgetAfter < Now).ToArray())
        {
            skillChanges.Remove(finished.Key);
            // The request-id index is keyed as requester identity, a colon, then the request
            // token, matching the entry being forgotten.
            skillRequestIds.Remove(finished.Value.inspection.requesterIdentity + ":" + finished.Value.requestToken);
        }
    }

    /// <summary>
    /// Wipes all skill-admin state, including usedSkillRequestIds and rate entries that the
    /// periodic tick never prunes.
    /// </summary>
    private void CloseAdminSkills()
    {
        skillInspections.Clear();
        skillChanges.Clear();
        skillRequestIds.Clear();
        usedSkillRequestIds.Clear();
        skillRates.Clear();
        skillUndoRecords.Clear();
    }

    /// <summary>
    /// Adds an undo offer to a fresh snapshot only for the same actor and character while the
    /// record is unexpired. The live entry must still equal the post-change definition, level and
    /// experience exactly (float equality), so any later experience gain hides the offer.
    /// </summary>
    private void PopulateSkillUndo(SkillInspection inspection)
    {
        if (!skillUndoRecords.TryGetValue(inspection.targetIdentity, out var undo) || undo.actor != inspection.requesterIdentity ||
            undo.character != inspection.character || undo.expires < Now)
            return;
        var entry = inspection.snapshot.entries.Find(value => value.skill == undo.skill);
        if (entry is null || entry.definition != undo.definition || entry.level != undo.afterLevel || entry.experience != undo.afterExperience) return;
        inspection.snapshot.undoId = undo.id;
        inspection.snapshot.undoExpires = undo.expires;
        inspection.snapshot.undoDescription = undo.name + ": restore level " + undo.beforeLevel.ToString("0.##", CultureInfo.InvariantCulture) + " and its previous experience.";
    }

    /// <summary>
    /// Turns an undo request into a "set" change back to the recorded level. The ids must be
    /// 32-digit GUIDs in "N" format with no json. The same checks as the offer are repeated, plus a
    /// match on the undo id, so a request built from an older snapshot is refused.
    /// </summary>
    private void RequestSkillUndo(long peer, Packet packet)
    {
        if (!Guid.TryParseExact(packet.id, "N", out _) || !Guid.TryParseExact(packet.token, "N", out _) || !Guid.TryParseExact(packet.b, "N", out _) ||
            !string.IsNullOrEmpty(packet.json))
            throw new InvalidOperationException("Refresh and choose the recent skill change to undo.");
        if (!skillInspections.TryGetValue(packet.id, out var inspection) || inspection.snapshot is null || inspection.requester != peer ||
            inspection.requesterIdentity != Identity(peer) || !CurrentSkillInspection(packet.peer, inspection) ||
            !skillUndoRecords.TryGetValue(inspection.targetIdentity, out var undo) || undo.id != packet.b || undo.actor != Identity(peer) ||
            undo.character != inspection.character || undo.expires < Now)
            throw new InvalidOperationException("There is no recent confirmed skill change to undo. Refresh the skills list.");
        var entry = inspection.snapshot.entries.Find(value => value.skill == undo.skill);
        if (entry is null || entry.definition != undo.definition || entry.level != undo.afterLevel || entry.experience != undo.afterExperience)
            throw new InvalidOperationException("This skill changed after the admin edit. It cannot be safely undone.");
        // The undo record is passed as an extra argument to the ordinary change path; the
        // inspection id and token from the request are reused.
        RequestSkillChange(peer, new Packet { op = "skillAdminChange", id = packet.id, token = packet.token, peer = packet.peer, number = undo.skill, a = "set", value = undo.beforeLevel }, undo);
    }

    /// <summary>
    /// Returns false for any operation other than start or stop so the caller can route it
    /// elsewhere. Otherwise it always returns true, and any exception becomes a flagged
    /// spectateStopped reply.
    /// </summary>
    internal bool AdminSpectateRequest(long peer, Packet request)
    {
        if (request.op != "spectateStart" && request.op != "spectateStop") return false;
        try
        {
            if (request.op == "spectateStop")
            {
                // A stop only ends a session owned by the same identity whose token matches, so a
                // stop left over from an earlier session has no effect; no reply is sent when
                // nothing matches.
                if (spectateSessions.TryGetValue(peer, out var current) && current.identity == Identity(peer) && current.target.session == request.token)
                    EndAdminSpectate(current, "Spectating stopped.");
                return true;
            }
            Demand(peer, "players.spectate");
            if (!Guid.TryParseExact(request.token, "N", out _) || request.id == null || request.id.Length > 200)
                throw new InvalidOperationException("Invalid spectate request.");
            // Start attempts are spaced at least 0.5 apart per peer. The timestamp is stored
            // before the remaining checks, so failed attempts also count toward the spacing.
            if (spectateStartRates.TryGetValue(peer, out var last) && Now - last < 0.5)
                throw new InvalidOperationException("Wait a moment before selecting another player.");
            // At 64 tracked peers a new peer evicts the 16 oldest timestamps, keeping the table
            // bounded.
            if (spectateStartRates.Count >= 64 && !spectateStartRates.ContainsKey(peer))
                foreach (var stale in spectateStartRates.OrderBy(entry => entry.Value).Take(16).Select(entry => entry.Key).ToArray())
                    spectateStartRates.Remove(stale);
            spectateStartRates[peer] = Now;
            if (request.peer == peer)
                throw new InvalidOperationException("Select another online player to spectate.");
            // The viewer needs a live character as well, because its object id and player id are
            // pinned in the session and rechecked every tick.
            if (!TrySpectatePlayer(peer, out _, out _, out var viewerPlayerId, out var viewerZdo))
                throw new InvalidOperationException("Your player is not ready for spectating.");
            // The target peer must still map to the canonical form of the requested account, so a
            // peer number reused by another player fails here.
            if (!TrySpectatePlayer(request.peer, out var account, out var name, out var character, out var targetZdo) ||
                account != PlayerProfiles.CanonicalAccount(request.id))
                throw new InvalidOperationException("That player is no longer online under the selected account.");
            // At most 16 sessions exist at once; a viewer replacing its own session is not counted
            // against the limit.
            if (!spectateSessions.ContainsKey(peer) && spectateSessions.Count >= 16)
                throw new InvalidOperationException("Too many admins are spectating. Retry shortly.");
            // Snapshot of the target sent to the viewer; expires is pushed 20 ahead on each update
            // and gates both the reference lookup and the privacy check.
            var target = new SpectateTarget
            {
                session = request.token,
                world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
                account = account,
                name = name,
                peer = request.peer,
                character = character,
                zdoUser = targetZdo.m_uid.UserID,
                zdoId = targetZdo.m_uid.ID,
                position = Plugin.Data(targetZdo.GetPosition()),
                expires = Now + 20
            };
            if (!SpectateRules.ValidTarget(target, target.world))
                throw new InvalidOperationException("That player's native character is not ready.");
            var session = new SpectateSession
            {
                viewer = peer,
                identity = Identity(peer),
                target = target,
                viewerCharacter = viewerZdo.m_uid,
                viewerPlayerId = viewerPlayerId,
                nextUpdate = Now + 0.5
            };
            // A new start replaces this viewer's previous session outright. The reference position
            // is moved and privacy recomputed before the viewer is told.
            spectateSessions[peer] = session;
            UpdateSpectateReference(session);
            PrivacyChanged();
            p.Net.Reply(peer, new Packet { op = "spectateStart", token = target.session, json = Transport.Json(target, false) });
        }
        catch (Exception e)
        {
            // Only a session carrying this request's token is torn down. An older session with a
            // different token survives a failed start that threw before replacing it.
            if (spectateSessions.TryGetValue(peer, out var failed) && failed.target.session == request.token)
            {
                spectateSessions.Remove(peer);
                RestoreSpectateReference(failed);
                PrivacyChanged();
            }
            p.Net.Reply(peer, new Packet { op = "spectateStopped", token = request.token ?? "", flag = true, text = e.GetBaseException().Message });
        }
        return true;
    }

    /// <summary>
    /// For peer 0 it reads the local player, taking the account from the platform user id or, when
    /// that is empty, resolving it from the world identities. Other peers must be ready non-server
    /// peers, with the account taken from the socket host name. It succeeds only with a valid
    /// object, a non-empty account, a nonzero player id and a finite position.
    /// </summary>
    private bool TrySpectatePlayer(long peer, out string account, out string name, out long character, out ZDO zdo)
    {
        account = "";
        name = "";
        character = 0;
        zdo = null;
        if (!ZNet.instance || ZDOMan.instance is null) return false;
        if (peer == 0)
        {
            var player = Player.m_localPlayer;
            if (!player || player.IsDead()) return false;
            zdo = player.GetComponent<ZNetView>()?.GetZDO();
            var platformId = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? "";
            account = platformId != ""
                ? PlayerProfiles.CanonicalAccount(platformId)
                : PlayerProfiles.ResolveAccount(Identity(0), World.identities);
            name = Limit(player.GetPlayerName(), 100);
        }
        else
        {
            var netPeer = ZNet.instance.GetPeer(peer);
            if (netPeer is null || !netPeer.IsReady() || netPeer.m_server) return false;
            zdo = ZDOMan.instance.GetZDO(netPeer.m_characterID);
            account = PlayerProfiles.CanonicalAccount(netPeer.m_socket.GetHostName());
            name = Limit(netPeer.m_playerName, 100);
        }
        if (zdo is null || !zdo.IsValid() || string.IsNullOrEmpty(account)) return false;
        character = zdo.GetLong(ZDOVars.s_playerID, 0);
        return character != 0 && Plugin.Data(zdo.GetPosition()).Finite;
    }

    /// <summary>
    /// Both viewer and target are revalidated on every tick, and either mismatch ends the session
    /// at once. Position updates are throttled to one per 0.5. ToArray is needed because ending a
    /// session removes it from the dictionary.
    /// </summary>
    internal void TickAdminSpectate()
    {
        if (spectateSessions.Count == 0) return;
        foreach (var session in spectateSessions.Values.ToArray())
        {
            if (!Can(session.viewer, "players.spectate") || session.identity != Identity(session.viewer) ||
                !TrySpectatePlayer(session.viewer, out _, out _, out var viewerPlayerId, out var viewerZdo) ||
                viewerZdo.m_uid != session.viewerCharacter || viewerPlayerId != session.viewerPlayerId)
            {
                EndAdminSpectate(session, "Spectating stopped because your permission or connection changed.");
                continue;
            }
            var target = session.target;
            if (!TrySpectatePlayer(target.peer, out var account, out var name, out var character, out var zdo) || account != target.account ||
                character != target.character || zdo.m_uid.UserID != target.zdoUser || zdo.m_uid.ID != target.zdoId)
            {
                EndAdminSpectate(session, "The spectated player disconnected or changed character.");
                continue;
            }
            if (Now < session.nextUpdate) continue;
            session.nextUpdate = Now + 0.5;
            target.name = name;
            target.position = Plugin.Data(zdo.GetPosition());
            target.expires = Now + 20;
            UpdateSpectateReference(session);
            p.Net.Reply(session.viewer, new Packet { op = "spectateUpdate", token = target.session, json = Transport.Json(target, false) });
        }
    }

    /// <summary>
    /// The session is removed before PrivacyChanged so the recomputed privacy no longer includes
    /// this viewer; only then is the viewer's reference restored and the viewer notified.
    /// </summary>
    private void EndAdminSpectate(SpectateSession session, string reason)
    {
        spectateSessions.Remove(session.viewer);
        RestoreSpectateReference(session);
        PrivacyChanged();
        p.Net.Reply(session.viewer, new Packet { op = "spectateStopped", token = session.target.session, text = reason });
    }

    /// <summary>
    /// Puts the viewer's reference position back on its own character. If the peer or its character
    /// object is gone, the reference is left unchanged.
    /// </summary>
    private static void RestoreSpectateReference(SpectateSession session)
    {
        var peer = ZNet.instance ? ZNet.instance.GetPeer(session.viewer) : null;
        var character = peer is null ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character is not null && character.IsValid())
            peer.m_refPos = character.GetPosition();
    }

    /// <summary>
    /// Points the viewer peer's reference position at the target's last sampled position instead of
    /// its own character, and clears m_publicRefPos.
    /// </summary>
    private static void UpdateSpectateReference(SpectateSession session)
    {
        var peer = ZNet.instance ? ZNet.instance.GetPeer(session.viewer) : null;
        if (peer is null) return;
        peer.m_refPos = Plugin.Unity(session.target.position);
        peer.m_publicRefPos = false;
    }

    /// <summary>
    /// Fails once the target snapshot is more than 20 past its last update or its position is not
    /// finite, even if the tick has not yet ended the session.
    /// </summary>
    internal bool TryAdminSpectateReference(long viewer, out Vector3 position)
    {
        position = default;
        if (!spectateSessions.TryGetValue(viewer, out var session) || session.target.expires < Now || !session.target.position.Finite) return false;
        position = Plugin.Unity(session.target.position);
        return true;
    }

    /// <summary>
    /// Lazily yields one ghost entry per valid session's viewer character, so the result reflects
    /// the sessions present at enumeration time.
    /// </summary>
    private IEnumerable<AdminPrivacyState> ApprovedSpectatePrivacy()
    {
        foreach (var session in spectateSessions.Values)
            if (SpectatePrivacyValid(session))
                yield return new AdminPrivacyState { characterOwner = session.viewerCharacter.UserID, characterObject = session.viewerCharacter.ID, ghost = true };
    }

    private bool SpectateHidesCharacter(ZDOID character)
    {
        foreach (var session in spectateSessions.Values)
            if (session.viewerCharacter == character && SpectatePrivacyValid(session))
                return true;
        return false;
    }

    internal bool IsSpectatingCharacter(ZDOID character) => SpectateHidesCharacter(character);

    /// <summary>
    /// A session hides its viewer only while the target snapshot is unexpired and the viewer keeps
    /// the permission and identity. The viewer's character object must also still carry the
    /// recorded player id.
    /// </summary>
    private bool SpectatePrivacyValid(SpectateSession session)
    {
        if (session.target.expires < Now || !Can(session.viewer, "players.spectate") || session.identity != Identity(session.viewer)) return false;
        var zdo = ZDOMan.instance?.GetZDO(session.viewerCharacter);
        return zdo is not null && zdo.IsValid() && zdo.GetLong(ZDOVars.s_playerID, 0) == session.viewerPlayerId;
    }

    /// <summary>
    /// Restores every viewer's reference and then drops all sessions and rate entries; unlike
    /// EndAdminSpectate it sends no notices and does not call PrivacyChanged.
    /// </summary>
    internal void ClearAdminSpectate()
    {
        foreach (var session in spectateSessions.Values)
            RestoreSpectateReference(session);
        spectateSessions.Clear();
        spectateStartRates.Clear();
    }

    /// <summary>
    /// Reads the object dictionary from the object manager through BuildObjects. It throws before
    /// any change if that value is not a Dictionary&lt;ZDOID, ZDO&gt; or if BuildObjectCreation is
    /// unavailable.
    /// </summary>
    private BoundedDictionaryCursor<ZDOID, ZDO> NewBuildObjectCursor()
    {
        return BuildObjects?.GetValue(ZDOMan.instance) is not Dictionary<ZDOID, ZDO> objects || !BuildObjectCreation.Available
            ? throw new InvalidOperationException("The native build index is unavailable. No structures were changed.")
            : new BoundedDictionaryCursor<ZDOID, ZDO>(objects);
    }

    /// <summary>
    /// Reports a newly created object id to the cursor of every incomplete scan and to the active
    /// restore's presence cursor.
    /// </summary>
    internal void ObserveBuildObject(ZDO zdo)
    {
        if (zdo is null) return;
        foreach (var scan in buildScans.Values)
            if (!scan.complete) scan.objects.Added(zdo.m_uid);
        buildOperation?.presence?.objects?.Added(zdo.m_uid);
    }

    /// <summary>
    /// A preview matches only if id, prefab, creator, data revision, owner revision and exact float
    /// position are all unchanged since the preview was taken.
    /// </summary>
    private static bool SameBuildPreview(BuildPreviewPiece preview, ZDO zdo) =>
        zdo is not null && zdo.IsValid() && zdo.Persistent && zdo.m_uid == preview.id &&
        zdo.GetPrefab() == preview.prefab && zdo.GetLong(ZDOVars.s_creator, 0) == preview.creator &&
        zdo.DataRevision == preview.revision && zdo.OwnerRevision == preview.ownerRevision && zdo.GetPosition() is { x: var x, y: var y, z: var z } &&
        x == preview.position.x && y == preview.position.y && z == preview.position.z;

    /// <summary>
    /// Aborts and clears buildOperation if the world, actor identity, owner status or cleanup
    /// setting no longer hold. Otherwise it captures preview entries in slices bounded by the scan
    /// budget and 2 ms, resuming from prepareIndex on the next call.
    /// </summary>
    private void PrepareBuildRemoval(BuildOperation operation, Stopwatch clock)
    {
        if (operation.world != ZNet.instance.GetWorldUID().ToString() || operation.actor != Identity(operation.peer) || !Owner(operation.peer) ||
            !p.BuildCleanupEnabled.Value)
        {
            buildOperation = null;
            p.Net.Reply(operation.peer, new Packet { op = "buildRecoveryStatus", flag = true, text = "Build recovery stopped before any structures were changed." });
            return;
        }
        try
        {
            var inspected = 0;
            // With post-increment, a budget of 100 lets exactly 100 entries be inspected per call.
            while (operation.prepareIndex < operation.preview.Count && inspected++ < p.BuildScanBudget.Value && clock.Elapsed.TotalMilliseconds < 2)
            {
                var preview = operation.preview[operation.prepareIndex++];
                var zdo = ZDOMan.instance.GetZDO(preview.id);
                if (!IsPlayerBuild(zdo) || !SameBuildPreview(preview, zdo) || BuildBusy(zdo)) { operation.skipped++; continue; }
                var piece = CaptureBuild(zdo);
                // The preview is checked again after capture so the captured data belongs to the
                // previewed revision; anything edited in between is skipped.
                if (!SameBuildPreview(preview, zdo)) { operation.skipped++; continue; }
                // Estimates the archived size as base64 growth plus 512 overhead; a 3000-byte
                // piece adds 4512. Exceeding the limit in megabytes abandons the whole operation.
                operation.estimatedBytes += piece.data.Length * 4L / 3 + 512;
                if (operation.estimatedBytes > p.BuildBackupLimit.Value * 1024L * 1024L)
                    throw new InvalidOperationException("This restore point is too large. Select a smaller area first.");
                operation.archive.pieces.Add(piece);
            }
            if (operation.prepareIndex < operation.preview.Count)
            {
                // While entries remain, progress is sent to the requester at most once per unit of
                // Now.
                if (operation.nextReply <= Now) { operation.nextReply = Now + 1; ReplyBuildRecovery(operation.peer); }
                return;
            }
            operation.preview = null;
            operation.archive.summary.pieces = operation.archive.pieces.Count;
            operation.archive.summary.skipped = operation.skipped;
            if (operation.archive.pieces.Count == 0)
            {
                buildOperation = null;
                ReplyBuildRecovery(operation.peer, "All previewed structures changed or were in use. Nothing was removed.");
                return;
            }
            var file = BuildArchivePath(operation.archive.summary.id);
            var limit = p.BuildBackupLimit.Value * 1024 * 1024;
            // The archive is written on a worker thread; the reply tells the admin the restore
            // point is being saved before builds are removed.
            operation.write = Task.Run(() => WriteBuildArchive(file, operation.archive, limit));
            ReplyBuildRecovery(operation.peer, "Saving the restore point before removing builds.");
        }
        catch (Exception e)
        {
            buildOperation = null;
            p.LogWarning("Build preparation stopped: " + e.GetBaseException().Message);
            p.Net.Reply(operation.peer, new Packet { op = "buildRecoveryStatus", flag = true, text = ActionMessages.Denial(e.GetBaseException().Message, "build recovery") });
        }
    }

    /// <summary>
    /// Sends the world id and the server's UTC milliseconds, and only when running as the server.
    /// </summary>
    internal void SendBuildRecoveryClock(long peer)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        p.Net.Reply(peer, new Packet { op = "buildRecoveryClock", id = ZNet.instance.GetWorldUID().ToString(), value = BuildRecoverySupport.ServerUtcMilliseconds });
    }

    /// <summary>
    /// Builds a key such as "123:456:1.5:20:-3.25". The "R" format round-trips each float, so
    /// positions differing in the last bit get different keys.
    /// </summary>
    private static string BuildPositionKey(int prefab, long creator, Vec position) =>
        prefab.ToString(CultureInfo.InvariantCulture) + ":" + creator.ToString(CultureInfo.InvariantCulture) + ":" +
        position.x.ToString("R", CultureInfo.InvariantCulture) + ":" + position.y.ToString("R", CultureInfo.InvariantCulture) + ":" + position.z.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Starts a presence cursor over the current object dictionary and registers the archive's
    /// world and id with BuildRecoverySupport.
    /// </summary>
    private void BindBuildRestore(BuildOperation operation)
    {
        operation.presence = new BuildRestorePresence { objects = NewBuildObjectCursor() };
        BuildRecoverySupport.Begin(operation.archive.world, operation.archive.summary.id);
    }

    /// <summary>
    /// Resumable reconciliation that returns true only when complete, in three phases. It indexes
    /// archive pieces by position key, scans live objects for restore and source markers, then
    /// assigns unmarked live matches to pieces. The local p shadows the field, so settings are read
    /// through this.p.
    /// </summary>
    private bool TickBuildRestorePresence(BuildOperation operation, Stopwatch clock)
    {
        var p = operation.presence;
        if (p is null || p.complete) return true;
        p.objects.BeginBatch();
        var inspected = 0;
        var prefix = operation.archive.summary.id + ":";
        while (p.candidateIndex < operation.archive.pieces.Count && inspected++ < this.p.BuildScanBudget.Value && clock.Elapsed.TotalMilliseconds < 2)
        {
            var index = p.candidateIndex++;
            var piece = operation.archive.pieces[index];
            if (piece is null) continue;
            var key = BuildPositionKey(piece.prefab, piece.creator, piece.position);
            // A list of indices is kept per key because several archived pieces can share prefab,
            // creator and exact position.
            if (!p.candidates.TryGetValue(key, out var list)) p.candidates[key] = list = new();
            list.Add(index);
        }
        if (p.candidateIndex < operation.archive.pieces.Count) return false;
        while (inspected < this.p.BuildScanBudget.Value && clock.Elapsed.TotalMilliseconds < 2 && p.objects.TryNext(out var zdo))
        {
            inspected++;
            // The seen set prevents counting an object twice if the cursor yields it again.
            if (!IsPlayerBuild(zdo) || !p.seen.Add(zdo.m_uid)) continue;
            var marker = zdo.GetString(BuildRestoreMarker, "");
            // A restore marker such as "<archive id>:7" links this object to piece 7, provided the
            // index falls within the archive.
            if (marker.StartsWith(prefix, StringComparison.Ordinal) &&
                int.TryParse(marker[prefix.Length..], out var restored) && restored >= 0 && restored < operation.archive.pieces.Count)
                operation.restored[prefix + restored] = zdo;
            else
            {
                var sourceMarker = zdo.GetString(BuildSourceMarker, "");
                if (sourceMarker.StartsWith(prefix, StringComparison.Ordinal) &&
                    int.TryParse(sourceMarker[prefix.Length..], out var source) && source >= 0 && source < operation.archive.pieces.Count)
                {
                    var original = operation.archive.pieces[source];
                    if (zdo.GetPrefab() == original.prefab && zdo.GetLong(ZDOVars.s_creator, 0) == original.creator &&
                        zdo.GetPosition() is { x: var x, y: var y, z: var z } originalPosition &&
                        x == original.position.x && y == original.position.y && z == original.position.z)
                    {
                        // An object carrying its source marker, still at the original prefab,
                        // creator and exact position, marks that piece as present.
                        p.present.Add(source);
                        continue;
                    }
                }
                var k = BuildPositionKey(zdo.GetPrefab(), zdo.GetLong(ZDOVars.s_creator, 0), Plugin.Data(zdo.GetPosition()));
                if (p.candidates.TryGetValue(k, out var matches))
                {
                    p.originals.TryGetValue(k, out var loadedPresent);
                    // Unmarked objects are counted per key, capped at the number of archived
                    // pieces with that key.
                    if (loadedPresent < matches.Count)
                        p.originals[k] = loadedPresent + 1;
                }
            }
        }
        if (!p.objects.Complete) return false;
        // The inspected count carries over from the earlier phases, so one budget covers all work
        // in a single call.
        while (p.resolvePass < 2 && inspected++ < this.p.BuildScanBudget.Value && clock.Elapsed.TotalMilliseconds < 2)
        {
            if (p.resolveIndex >= operation.archive.pieces.Count) { p.resolveIndex = 0; p.resolvePass++; continue; }
            var index = p.resolveIndex++;
            var piece = operation.archive.pieces[index];
            // Pass 0 handles pieces not marked removed and pass 1 those marked removed. For
            // example, with two pieces sharing a key, only one of them removed, and one unmarked
            // live object, the non-removed piece claims it and the removed piece stays absent.
            if (piece is null || p.present.Contains(index) || operation.restored.ContainsKey(prefix + index) || piece.removed != (p.resolvePass == 1)) continue;
            var key = BuildPositionKey(piece.prefab, piece.creator, piece.position);
            if (p.originals.TryGetValue(key, out var present) && present > 0)
            {
                p.originals[key] = present - 1;
                p.present.Add(index);
            }
        }
        if (p.resolvePass < 2) return false;
        p.complete = true;
        return true;
    }

    /// <summary>
    /// Resets every build-recovery field; lastBuildScanPeer becomes long.MinValue rather than a
    /// real peer id.
    /// </summary>
    private void ClearBuildRecovery()
    {
        BuildRecoverySupport.Clear();
        buildOperation = null;
        buildScans.Clear();
        lastBuildScanPeer = long.MinValue;
        buildPrefabs.Clear();
        buildSummaries.Clear();
        buildSummaryRead = null;
        buildSummaryWorld = "";
        buildSummaryViewers.Clear();
    }

    /// <summary>
    /// Claims every operation starting with "buildRecovery", checks permission before dispatching,
    /// and returns any failure as a flagged status message.
    /// </summary>
    internal bool BuildRecoveryRequest(long peer, Packet request)
    {
        if (request.op is null || !request.op.StartsWith("buildRecovery", StringComparison.Ordinal)) return false;
        try
        {
            DemandBuildRecovery(peer);
            switch (request.op)
            {
                case "buildRecoveryScan":
                    StartBuildScan(peer, request);
                    break;
                case "buildRecoveryRemove":
                    StartBuildRemoval(peer, request);
                    break;
                case "buildRecoveryRestore":
                    StartBuildRestore(peer, request);
                    break;
                case "buildRecoveryState":
                    RefreshBuildSummaries();
                    ReplyBuildRecovery(peer);
                    break;
                default:
                    throw new InvalidOperationException("Unknown build recovery action.");
            }
        }
        catch (Exception e)
        {
            p.Net.Reply(peer, new Packet { op = "buildRecoveryStatus", flag = true, text = ActionMessages.Denial(e.GetBaseException().Message, "build recovery") });
        }
        return true;
    }
}
