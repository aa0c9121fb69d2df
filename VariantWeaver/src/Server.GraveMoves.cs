/*
 * Server-side recovery of death graves. Graves are found by round-robin batched scans kept per
 * peer, and saved recovery points are kept as a list in World. A move runs as a staged handoff
 * that undo also follows: StartGraveMove validates and freezes the grave, GravePrepared and
 * GraveOwned accept replies from the client that owns it, ClaimGrave takes server ownership, and
 * FinishGraveMove places the grave and commits. The steps share gravePendingMoves,
 * graveCompletedRequests, World and dirty; each persisted change snapshots that state and restores
 * it if Save throws. Owners' characters then get notices that are resent until acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Builds a snapshot of a grave ZDO for scans, move records and checks. When accounts is null
    /// the account is resolved per call through GraveRules; when a map is given, an owner missing
    /// from it yields "". spawnPoint falls back to the grave's own position, and hasSpawnPoint
    /// records whether one was really stored. includeLock is passed through to Busy.
    /// </summary>
    private GraveReference GraveReferenceFor(ZDO zdo, bool includeLock = true, Dictionary<long, string> accounts = null)
    {
        string account;
        return new GraveReference
        {
            zdoUser = zdo.m_uid.UserID, zdoId = zdo.m_uid.ID,
            nativeId = GraveRecoveryNative.Identity(zdo),
            ownerCharacter = zdo.GetLong(ZDOVars.s_owner), ownerName = Limit(zdo.GetString(ZDOVars.s_ownerName), 100),
            account = accounts == null ? GraveRules.ResolveAccount(World, zdo.GetLong(ZDOVars.s_owner))
                : accounts.TryGetValue(zdo.GetLong(ZDOVars.s_owner), out account) ? account : "",
            deathTicks = zdo.GetLong(ZDOVars.s_timeOfDeath), position = Plugin.Data(zdo.GetPosition()),
            spawnPoint = Plugin.Data(zdo.GetVec3(ZDOVars.s_spawnPoint, zdo.GetPosition())),
            hasSpawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, out _),
            itemCount = GraveRecoveryNative.ItemCount(zdo),
            busy = GraveRecoveryNative.Busy(zdo, includeLock)
        };
    }

    /// <summary>
    /// First drops scans that expired, whose peer now maps to a different identity, or whose peer
    /// lost the players.graves permission. Then, unless runNativeBatch is false, it advances one
    /// incomplete scan by a single native batch, so one call does bounded work.
    /// </summary>
    private void TickGraveScans(bool runNativeBatch = true)
    {
        // The snapshot is needed because entries are removed from graveScans inside the loop.
        foreach (GraveScan scan in graveScans.Values.ToArray())
        {
            if (scan.expires < Now || scan.identity != Identity(scan.peer) || !Can(scan.peer, "players.graves"))
            {
                graveScans.Remove(scan.token);
                // Only a peer still holding the identity that started the scan is told why it
                // ended, so a different identity on that peer learns nothing about it.
                if (scan.identity == Identity(scan.peer))
                    GraveStatus(scan.peer, scan.token, "", scan.expires < Now ? "The grave scan expired. Refresh before selecting another grave." : "Grave recovery permission changed. Refresh your menu.", true);
            }
        }
        if (!runNativeBatch) return;
        GraveScan[] active = graveScans.Values.Where((GraveScan value) => !value.complete).ToArray();
        if (active.Length == 0) return;
        // Round-robin over the scans still incomplete. With 3 active and nextGraveScan at 4,
        // active[1] is chosen and nextGraveScan becomes 2. The modulo keeps the cursor valid when
        // the active count changes between ticks.
        GraveScan scan2 = active[nextGraveScan % active.Length];
        nextGraveScan = (nextGraveScan + 1) % active.Length;
        List<ZDO> list = new List<ZDO>();
        // Fills the list with one batch and advances scan2.index by ref; the returned value is
        // treated as the scan being finished.
        bool flag = ZDOMan.instance.GetAllZDOsWithPrefabIterative(scan2.prefab, list, ref scan2.index);
        GraveScanBatch payload = new GraveScanBatch();
        foreach (ZDO item in list)
        {
            // Filters on the scan's prefab hash and skips ZDOs already recorded, so repeated
            // batches never send a grave twice.
            if (!GraveRecoveryNative.IsGrave(item, scan2.prefabHash) || scan2.rows.ContainsKey(item.m_uid)) continue;
            // Reaching GraveScanLimit ends the scan for good: it is marked truncated and complete,
            // and graves after the cap are not listed.
            if (scan2.rows.Count >= GraveScanLimit) { payload.truncated = true; flag = true; break; }
            // Uses the scan's prepared account map, so accounts are not resolved once per grave.
            GraveReference graveReference = GraveReferenceFor(item, true, scan2.accounts);
            scan2.rows.Add(item.m_uid, graveReference);
            payload.graves.Add(graveReference);
        }
        // scanned is the cumulative row count for the scan, not the size of this batch.
        payload.scanned = scan2.rows.Count;
        payload.complete = flag;
        scan2.complete = flag;
        // A finished scan stays selectable for 120 seconds from completion. After that the expiry
        // pass above removes it and StartGraveMove rejects selections from it.
        if (flag) scan2.expires = Now + 120.0;
        // The batch carries only the graves added in this call; the client accumulates them.
        p.Net.Reply(scan2.peer, new Packet
        {
            op = "graveScanBatch", token = scan2.token, json = Transport.Json(payload, false),
            text = payload.truncated ? "Showing the first 2000 graves. Recover a selected grave, then refresh." : ""
        });
    }

    /// <summary>
    /// Checks the players.graves permission, then sends all saved recovery points and the 100 most
    /// recent move records, newest first.
    /// </summary>
    private void GraveState(long peer)
    {
        Demand(peer, "players.graves");
        p.Net.Reply(peer, new Packet { op = "graveRecoveryState", json = Transport.Json(new GraveRecoveryState
        {
            points = World.graveRecoveryPoints,
            moves = World.graveMoves.OrderByDescending((GraveMoveRecord move) => move.movedAt).Take(100).ToList()
        }, false) });
    }

    /// <summary>
    /// Destination checks use the world radius reported by GraveRecoveryNative.
    /// </summary>
    private static void ValidateGraveDestination(Vec destination) =>
        GraveRules.ValidateDestination(destination, GraveRecoveryNative.WorldRadius());

    /// <summary>
    /// Adds a recovery point or replaces one with the same id. The JSON is capped at 4096
    /// characters. The id must be a 32-digit hex Guid ("N" format). The name may not contain
    /// control characters or angle brackets.
    /// </summary>
    private void SaveGravePoint(long peer, Packet request)
    {
        if (request.json == null || request.json.Length > 4096) throw new InvalidOperationException("Invalid recovery point.");
        GraveRecoveryPoint point = Transport.Parse<GraveRecoveryPoint>(request.json);
        GraveRules.ValidatePoint(point);
        if (!System.Guid.TryParseExact(point.id, "N", out _) || point.name.Any(char.IsControl) || point.name.Contains("<") || point.name.Contains(">"))
            throw new InvalidOperationException("Choose a plain recovery point name.");
        ValidateGraveDestination(point.position);
        // The limit of 100 applies only to new ids: with 100 points saved, resending an existing
        // id still succeeds as a replacement.
        if (!World.graveRecoveryPoints.Any((GraveRecoveryPoint existing) => existing.id == point.id) && World.graveRecoveryPoints.Count >= 100)
            throw new InvalidOperationException("Recovery point limit is 100.");
        // Copies of the points, the audit list and the dirty flag let a failed Record or Save
        // leave memory as it was before the request.
        List<GraveRecoveryPoint> priorPoints = World.graveRecoveryPoints.ToList();
        List<Audit> priorAudit = World.audit.ToList();
        bool priorDirty = dirty;
        try
        {
            // Remove-then-add acts as an upsert, so a replaced point moves to the end of the list.
            World.graveRecoveryPoints.RemoveAll((GraveRecoveryPoint existing) => existing.id == point.id);
            World.graveRecoveryPoints.Add(point);
            Record(Identity(peer), "Grave recovery point", point.name, "", "");
            Save();
        }
        catch { World.graveRecoveryPoints = priorPoints; World.audit = priorAudit; dirty = priorDirty; throw; }
        // The status reply comes first, then a full state refresh so the client's list matches
        // World.
        GraveStatus(peer, request.token, point.id, "Saved recovery point: " + point.name, false);
        GraveState(peer);
    }

    /// <summary>
    /// Removes the point before snapshotting the audit list. On failure the point is added back,
    /// which places it at the end of the list.
    /// </summary>
    private void DeleteGravePoint(long peer, Packet request)
    {
        GraveRecoveryPoint point = World.graveRecoveryPoints.Find((GraveRecoveryPoint value) => value.id == request.id) ?? throw new InvalidOperationException("This recovery point is unavailable.");
        World.graveRecoveryPoints.Remove(point);
        List<Audit> priorAudit = World.audit.ToList();
        bool priorDirty = dirty;
        try { Record(Identity(peer), "Delete grave recovery point", point.name, "", ""); Save(); }
        catch { World.graveRecoveryPoints.Add(point); World.audit = priorAudit; dirty = priorDirty; throw; }
        GraveStatus(peer, request.token, point.id, "Removed recovery point: " + point.name, false);
        GraveState(peer);
    }

    /// <summary>
    /// Validates a move or undo request and starts its handoff. The request token must be an
    /// "N"-format Guid, and actor plus token form the idempotency key. Any exception after the move
    /// is registered aborts it rather than leaving the grave frozen.
    /// </summary>
    private void StartGraveMove(long peer, Packet request, bool undo)
    {
        if (!Guid.TryParseExact(request.token, "N", out _)) throw new InvalidOperationException("Invalid grave recovery request.");
        string actor = Identity(peer);
        string completionKey = actor + ":" + request.token;
        // A request still in flight is matched by actor and request token, not by move id.
        GraveMove pending = gravePendingMoves.Values.FirstOrDefault((GraveMove move) => move.actor == actor && move.requestToken == request.token);
        // A repeated request gets a status reply rather than an error. The last argument marks
        // whether it is still pending.
        if (graveCompletedRequests.Contains(completionKey) || pending != null)
        {
            GraveStatus(peer, request.token, request.id,
                pending == null ? "That recovery request has already been handled." : "The selected grave recovery is still finishing.", false, pending != null);
            return;
        }
        // Caps at 16 concurrent moves and 16384 remembered completions. New moves are refused
        // until a pending one finishes.
        if (gravePendingMoves.Count >= 16 || graveCompletedRequests.Count >= 16384)
            throw new InvalidOperationException("Too many recoveries are pending. Wait before retrying.");
        GraveMoveRecord record = null;
        ZDO zdo;
        Vec target;
        Vec anchor;
        if (undo)
        {
            // Undo targets an existing history record and sends the grave back to the record's
            // from position and original spawn point.
            record = World.graveMoves.Find((GraveMoveRecord value) => value.id == request.id) ?? throw new InvalidOperationException("This grave move is unavailable.");
            zdo = ZDOMan.instance.GetZDO(new ZDOID(record.zdoUser, record.zdoId));
            if (!GraveRecoveryNative.IsGrave(zdo)) throw new InvalidOperationException("The original grave no longer exists. Undo cannot recreate it.");
            // CanUndo compares the record with the grave's current state and items hash; why
            // carries the refusal text.
            if (!GraveRules.CanUndo(record, GraveReferenceFor(zdo), GraveRecoveryNative.ItemsHash(zdo), Now, out string why))
                throw new InvalidOperationException(why);
            target = record.from;
            anchor = record.spawnPoint;
        }
        else
        {
            // A new move must name a grave from the caller's own unexpired scan. request.id is the
            // scan token and the JSON is the selected row.
            if (request.json == null || request.json.Length > 4096) throw new InvalidOperationException("Select one grave from a fresh scan.");
            GraveReference select = Transport.Parse<GraveReference>(request.json);
            if (select == null || !graveScans.TryGetValue(request.id, out GraveScan scan) || scan.peer != peer || scan.identity != actor || scan.expires < Now ||
                !scan.rows.TryGetValue(new ZDOID(select.zdoUser, select.zdoId), out GraveReference selected))
                throw new InvalidOperationException("The grave scan expired. Refresh and select the grave again.");
            zdo = ZDOMan.instance.GetZDO(new ZDOID(selected.zdoUser, selected.zdoId));
            // The live grave must still match the scanned row: same owner and death time, and
            // position within 8 units (squared distance 64). Spawn point presence must match, and
            // if present it must be within 0.1 units (squared 0.01).
            if (!GraveRecoveryNative.IsGrave(zdo) || zdo.GetLong(ZDOVars.s_owner) != selected.ownerCharacter ||
                zdo.GetLong(ZDOVars.s_timeOfDeath) != selected.deathTicks ||
                Plugin.Data(zdo.GetPosition()).DistanceSquared(selected.position) > 64 ||
                zdo.GetVec3(ZDOVars.s_spawnPoint, out Vector3 spawn) != selected.hasSpawnPoint ||
                selected.hasSpawnPoint && Plugin.Data(spawn).DistanceSquared(selected.spawnPoint) > .01)
                throw new InvalidOperationException("The selected grave moved or changed. Refresh before recovery.");
            // "here" uses the requester's current player position, "coordinates" uses the position
            // sent in the request, and "point" looks up a saved recovery point by request.b.
            if (request.a == "here")
            {
                Person player = People().Find((Person person) => person.peer == peer) ?? throw new InvalidOperationException("Your player is not ready.");
                target = player.position;
            }
            else if (request.a == "coordinates") target = request.position;
            else if (request.a == "point")
                target = (World.graveRecoveryPoints.Find((GraveRecoveryPoint point) => point.id == request.b) ?? throw new InvalidOperationException("The recovery point is unavailable.")).position;
            else throw new InvalidOperationException("Choose Here, coordinates or a saved recovery point.");
            // For a new move the spawn anchor is the destination itself, so the stored spawn point
            // moves with the grave.
            anchor = target;
        }
        ValidateGraveDestination(target);
        // A new move closer than 0.1 units to its current spot is refused. Undo skips this check.
        if (!undo && Plugin.Data(zdo.GetPosition()).DistanceSquared(target) < .01)
            throw new InvalidOperationException("The selected grave is already at that destination.");
        // Refuses graves that are busy (lock included) or already held by another pending move, so
        // one grave has at most one handoff.
        if (GraveRecoveryNative.Busy(zdo, true) || gravePendingMoves.Values.Any((GraveMove move) => move.zdo == zdo))
            throw new InvalidOperationException("The grave is open or another recovery is still finishing.");
        string itemsHash = GraveRecoveryNative.ItemsHash(zdo);
        // An empty items hash or zero items counts as not ready. The hash is later compared at
        // every stage to detect changed contents.
        if (itemsHash == "" || GraveRecoveryNative.ItemCount(zdo) == 0)
            throw new InvalidOperationException("The grave is empty or its inventory is not ready.");
        // The notice cap matters only for graves with an owner character, since FinishGraveMove
        // creates notices only for those.
        if (World.graveNotices.Count >= 2000 && zdo.GetLong(ZDOVars.s_owner) != 0)
            throw new InvalidOperationException("Pending recovery notices are full. Wait for players to collect their notices.");
        // The history cap applies to new moves only; undo updates an existing record.
        if (!undo && World.graveMoves.Count >= 2000) throw new InvalidOperationException("The saved grave move history is full.");
        GraveReference original = GraveReferenceFor(zdo);
        // Uses the spawn flag saved in the record for undo, and the grave's current flag for a new
        // move.
        DemandGraveAnchorSafety(undo ? record.hasSpawnPoint : original.hasSpawnPoint);
        // An empty native identity is allowed because a new one is generated for the record below;
        // a non-empty one must be an "N"-format Guid.
        if (original.nativeId != "" && !Guid.TryParseExact(original.nativeId, "N", out _))
            throw new InvalidOperationException("This grave has an invalid saved recovery identity.");
        if (!undo)
        {
            // The record takes the request token as its id and starts as "prepared". It is saved
            // before the handoff begins, so an interrupted move stays visible in history. If Save
            // throws it is taken back out.
            record = new GraveMoveRecord
            {
                id = request.token, zdoUser = original.zdoUser, zdoId = original.zdoId,
                nativeId = original.nativeId != "" ? original.nativeId : Id.New(),
                ownerCharacter = original.ownerCharacter, ownerName = original.ownerName,
                account = original.account, actor = actor, from = original.position, to = target,
                spawnPoint = original.spawnPoint, movedSpawnPoint = anchor, hasSpawnPoint = original.hasSpawnPoint,
                deathTicks = original.deathTicks, itemsHash = itemsHash, movedAt = Now, status = "prepared"
            };
            if (World.graveMoves.Any((GraveMoveRecord prior) => prior.id == record.id))
                throw new InvalidOperationException("That grave recovery was already recorded. Refresh the history.");
            World.graveMoves.Add(record);
            try { Save(); } catch { World.graveMoves.Remove(record); throw; }
        }
        // The move gets its own id and token, separate from the request token. The token both
        // freezes the grave and authenticates the owner's replies, and the move expires 20 seconds
        // from now.
        GraveMove move = new GraveMove
        {
            id = Id.New(), token = Id.New(), requestToken = request.token,
            requester = peer, actor = actor, sourceOwner = zdo.GetOwner(),
            zdo = zdo, record = record, original = original, target = target, anchor = anchor, itemsHash = itemsHash,
            undo = undo, expires = Now + 20, stage = "prepare"
        };
        // The handoff is remote only when the grave's current owner is a ready client, not the
        // server. Otherwise the server claims the grave directly.
        ZNetPeer sourcePeer = ZNet.instance.GetPeer(move.sourceOwner);
        move.remote = sourcePeer != null && sourcePeer.IsReady() && !sourcePeer.m_server;
        move.sourcePeer = move.remote ? sourcePeer.m_uid : 0;
        move.sourceIdentity = move.remote ? Identity(sourcePeer.m_uid) : "";
        // Registered before freezing, so an abort from this point on finds and releases it.
        gravePendingMoves.Add(move.id, move);
        try
        {
            // The freeze lasts five seconds past the move's own expiry.
            GraveRecoveryNative.Freeze(zdo, move.token, move.expires + 5);
            if (move.remote)
                p.Net.Reply(move.sourcePeer, new Packet { op = "graveMovePrepare", id = move.id, token = move.token, json = Transport.Json(GraveOwnership(move), false) });
            else ClaimGrave(move);
            GraveStatus(peer, request.token, record.id, "Securing the selected grave before recovery…", false, true);
        }
        catch (Exception exception) { AbortGraveMove(move, exception.GetBaseException().Message); }
    }

    /// <summary>
    /// Handoff message that identifies the world, the grave ZDO, the server owner, the ZDO's owner
    /// and data revisions, the items hash, the position and the expiry. The owning client and the
    /// server compare these values.
    /// </summary>
    private GraveOwnershipMessage GraveOwnership(GraveMove move) => new GraveOwnershipMessage
    {
        world = GraveRecoveryNative.WorldId(), zdoUser = move.zdo.m_uid.UserID, zdoId = move.zdo.m_uid.ID,
        serverOwner = ZNet.GetUID(), ownerRevision = move.zdo.OwnerRevision, dataRevision = move.zdo.DataRevision,
        itemsHash = move.itemsHash, position = Plugin.Data(move.zdo.GetPosition()), expires = move.expires
    };

    /// <summary>
    /// A reply counts only if it names a pending remote move, comes from the same peer and identity
    /// that owned the grave when the move started, carries the move token and arrives before
    /// expiry. request.id ?? "" keeps a missing id from being a null dictionary key.
    /// </summary>
    private bool GraveReplyMatches(long peer, Packet request, out GraveMove move) =>
        gravePendingMoves.TryGetValue(request.id ?? "", out move) && move.remote && move.sourcePeer == peer &&
        move.sourceIdentity == Identity(peer) && move.token == request.token && move.expires >= Now;

    /// <summary>
    /// Handles the owner's answer to graveMovePrepare. Replies that don't match or arrive at the
    /// wrong stage are ignored silently. A refusal aborts with the client's text limited to 300
    /// characters.
    /// </summary>
    private void GravePrepared(long peer, Packet request)
    {
        if (!GraveReplyMatches(peer, request, out GraveMove move) || move.stage != "prepare") return;
        if (!request.flag) { AbortGraveMove(move, Limit(request.text, 300)); return; }
        if (request.json == null || request.json.Length > 4096) { AbortGraveMove(move, "The grave owner returned an invalid handoff."); return; }
        GraveOwnershipMessage message = Transport.Parse<GraveOwnershipMessage>(request.json);
        // The handoff must echo the same world and ZDO, a finite position and the same items hash.
        // Any difference means the grave changed while the owner held it.
        if (message == null || message.world != GraveRecoveryNative.WorldId() || message.zdoUser != move.original.zdoUser || message.zdoId != move.original.zdoId ||
            !message.position.Finite || message.itemsHash != move.itemsHash)
        { AbortGraveMove(move, "The grave contents changed before ownership could be secured. Refresh and retry."); return; }
        // Stores the reported data revision and moves to "fresh", not ready for 0.25 seconds.
        move.revision = message.dataRevision;
        move.stage = "fresh";
        move.readyAt = Now + .25;
    }

    /// <summary>
    /// Re-checks the grave, then makes the server its network owner and clears its in-use flag. For
    /// new moves the record's from, spawn point and spawn flag are refreshed from the live grave
    /// and saved first, replacing the values taken when the move started.
    /// </summary>
    private void ClaimGrave(GraveMove move)
    {
        if (!GraveRecoveryNative.IsGrave(move.zdo) || GraveRecoveryNative.Busy(move.zdo, false) || GraveRecoveryNative.ItemsHash(move.zdo) != move.itemsHash)
            throw new InvalidOperationException("The selected grave changed before recovery. Refresh and retry.");
        if (!move.undo)
        {
            move.record.from = Plugin.Data(move.zdo.GetPosition());
            move.record.spawnPoint = Plugin.Data(move.zdo.GetVec3(ZDOVars.s_spawnPoint, move.zdo.GetPosition()));
            move.record.hasSpawnPoint = move.zdo.GetVec3(ZDOVars.s_spawnPoint, out _);
            Save();
        }
        move.zdo.SetOwner(ZNet.GetUID());
        move.zdo.Set(ZDOVars.s_inUse, 0);
        // A remote move waits for the owner's confirmation ("ownership"); a local one goes
        // straight to "settle". Either way it is held for 0.5 seconds.
        move.stage = move.remote ? "ownership" : "settle";
        move.readyAt = Now + .5;
        // Pushes the owner change to clients at once instead of waiting for normal sync.
        ZDOMan.instance.ForceSendZDO(move.zdo.m_uid);
        if (move.remote) p.Net.Reply(move.sourcePeer, new Packet { op = "graveMoveOwnership", id = move.id, token = move.token, json = Transport.Json(GraveOwnership(move), false) });
    }

    /// <summary>
    /// Accepts the owner's confirmation that it gave up the grave and moves the handoff to "settle"
    /// with a 0.5-second delay. A failure flag aborts the move.
    /// </summary>
    private void GraveOwned(long peer, Packet request)
    {
        if (!GraveReplyMatches(peer, request, out GraveMove move) || move.stage != "ownership") return;
        if (!request.flag) { AbortGraveMove(move, "The grave owner could not finish the network handoff."); return; }
        move.stage = "settle";
        move.readyAt = Now + .5;
    }

    /// <summary>
    /// Runs the last checks and commits the move. Permission and identity are checked again, the
    /// server must now own the grave, and owner, death time, idle state, items hash and native
    /// identity must all be unchanged. Undo also re-runs CanUndo, building the reference with
    /// includeLock false.
    /// </summary>
    private void FinishGraveMove(GraveMove move)
    {
        ZDO zdo = move.zdo;
        DemandGraveAnchorSafety(move.record.hasSpawnPoint);
        if (!Can(move.requester, "players.graves") || move.actor != Identity(move.requester))
            throw new InvalidOperationException("Recovery permission changed before the grave moved.");
        if (!GraveRecoveryNative.IsGrave(zdo) || zdo.GetOwner() != ZNet.GetUID() || zdo.GetLong(ZDOVars.s_owner) != move.original.ownerCharacter ||
            zdo.GetLong(ZDOVars.s_timeOfDeath) != move.original.deathTicks || GraveRecoveryNative.Busy(zdo, false) ||
            GraveRecoveryNative.ItemsHash(zdo) != move.itemsHash)
            throw new InvalidOperationException("The selected grave changed during recovery. Refresh and retry.");
        if (GraveRecoveryNative.Identity(zdo) != move.original.nativeId)
            throw new InvalidOperationException("The grave recovery identity changed during the handoff.");
        if (move.undo && !GraveRules.CanUndo(move.record, GraveReferenceFor(zdo, false), move.itemsHash, Now, out string why))
            throw new InvalidOperationException(why);
        // Position, spawn point and spawn flag are captured before anything is written, so the
        // catch block can put the grave back.
        Vec previous = Plugin.Data(zdo.GetPosition());
        Vec previousSpawn = Plugin.Data(zdo.GetVec3(ZDOVars.s_spawnPoint, zdo.GetPosition()));
        bool hadSpawn = zdo.GetVec3(ZDOVars.s_spawnPoint, out _);
        GraveRecoveryNotice notice = null;
        string previousStatus = move.record.status;
        List<Audit> priorAudit = World.audit.ToList();
        bool priorDirty = dirty;
        double previousMovedAt = move.record.movedAt;
        try
        {
            zdo.Set(GraveRecoveryNative.IdentityField, move.record.nativeId);
            // New moves always write the anchor as the spawn point; undo writes it only when the
            // grave had a spawn point originally.
            GraveRecoveryNative.Place(zdo, move.target, move.anchor, !move.undo || move.record.hasSpawnPoint);
            // Checked again after placement: the grave must not have changed contents during the
            // write.
            if (GraveRecoveryNative.ItemsHash(zdo) != move.itemsHash) throw new InvalidOperationException("Recovery stopped because the grave contents changed.");
            if (move.undo)
            {
                move.record.undoneAt = Now;
                move.record.undoActor = move.actor;
                move.record.status = "undone";
            }
            else
            {
                move.record.status = "moved";
                move.record.movedAt = Now;
            }
            // Notices go only to graves with an owner character. Ownerless graves get the audit
            // entry alone.
            if (move.record.ownerCharacter != 0)
            {
                notice = new GraveRecoveryNotice
                {
                    ownerCharacter = move.record.ownerCharacter, zdoUser = move.record.zdoUser, zdoId = move.record.zdoId,
                    from = previous, to = move.target, nativeId = move.record.nativeId, created = Now, undone = move.undo,
                    world = GraveRecoveryNative.WorldId()
                };
                World.graveNotices.Add(notice);
            }
            // The audit subject is the account when known, otherwise "character:" plus the owner
            // character number.
            string subject = move.record.account != "" ? move.record.account : "character:" + move.record.ownerCharacter.ToString();
            Record(move.actor, move.undo ? "Undo grave recovery" : "Recover grave", move.record.id + " · " + GraveCoordinates(previous) + " → " + GraveCoordinates(move.target), subject, move.record.ownerName);
            Save();
            // A grave that committed successfully is no longer excluded from notice delivery.
            unavailableGraveIdentities.Remove(move.record.nativeId);
        }
        catch
        {
            // Rollback restores position and spawn data and the record fields, the audit list and
            // dirty, then rethrows so the caller can abort.
            GraveRecoveryNative.Place(zdo, previous, previousSpawn, hadSpawn);
            move.record.status = previousStatus; move.record.movedAt = previousMovedAt;
            World.audit = priorAudit; dirty = priorDirty;
            // The notice is same-thread memory until Save succeeds. If a later
            // native step fails, remove it before releasing the guard so another
            // client cannot receive a notice for a grave that reverted.
            if (move.undo) { move.record.undoneAt = 0; move.record.undoActor = ""; }
            if (notice != null) World.graveNotices.Remove(notice);
            throw;
        }
        // If the reply cannot be queued after the durable success cutoff, retrying
        // would finish the same mutation again. Keep the completed record visible.
        graveCompletedRequests.Add(move.actor + ":" + move.requestToken);
        move.stage = "committed";
        ReleaseGraveMove(move);
        GraveStatus(move.requester, move.requestToken, move.record.id, move.undo ? "Returned the selected grave to its previous location." : "Recovered the selected grave.", false);
        GraveState(move.requester);
    }

    /// <summary>
    /// Ends a move that did not commit. A new move's record is marked "failed" and saved
    /// best-effort; a Save error is only logged. The completion key is also added, so retrying
    /// needs a new request token.
    /// </summary>
    private void AbortGraveMove(GraveMove move, string reason)
    {
        if (move.stage == "committed")
        {
            p.LogWarning("Grave recovery committed; reply could not be queued: " + reason);
            ReleaseGraveMove(move);
            return;
        }
        if (!move.undo) { move.record.status = "failed"; dirty = true; try { Save(); } catch (Exception exception) { p.LogWarning("Grave recovery record: " + exception.GetBaseException().Message); } }
        graveCompletedRequests.Add(move.actor + ":" + move.requestToken);
        ReleaseGraveMove(move);
        p.LogWarning("Grave recovery " + move.requestToken + " stopped: " + reason);
        GraveStatus(move.requester, move.requestToken, move.record.id, string.IsNullOrWhiteSpace(reason) ? "Grave recovery stopped. Refresh before retrying." : reason, true);
    }

    /// <summary>
    /// Drops the pending entry and lifts the freeze by ZDO id and move token. A remote owner is
    /// told best-effort, and a failed send is only logged. The ZDO is force-sent if it still
    /// exists, so clients see the released state.
    /// </summary>
    private void ReleaseGraveMove(GraveMove move)
    {
        gravePendingMoves.Remove(move.id);
        ZDOID key = new ZDOID(move.original.zdoUser, move.original.zdoId);
        GraveRecoveryNative.Release(key, move.token);
        if (move.remote)
        {
            try { p.Net.Reply(move.sourcePeer, new Packet { op = "graveMoveRelease", id = move.id, token = move.token }); }
            catch (Exception exception) { p.LogWarning("Grave handoff release: " + exception.GetBaseException().Message); }
        }
        if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(key) != null) ZDOMan.instance.ForceSendZDO(key);
    }

    /// <summary>
    /// Returns the in-game player ID for a peer, or 0 when it cannot be trusted. Peer 0 means the
    /// local host player. Other peers must be ready clients whose character ZDO is valid, is owned
    /// by that peer and uses the Player prefab.
    /// </summary>
    private long GraveNativeCharacter(long peer)
    {
        if (peer == 0) return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        ZNetPeer zp = ZNet.instance.GetPeer(peer);
        if (zp == null || !zp.IsReady() || zp.m_server) return 0;
        ZDO zdo = ZDOMan.instance.GetZDO(zp.m_characterID);
        if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != zp.m_uid || !ZNetScene.instance || zdo.GetPrefab() != "Player".GetStableHashCode())
            return 0;
        return zdo.GetLong(ZDOVars.s_playerID);
    }

    /// <summary>
    /// Deletes a notice once its owner acknowledges it. The ack must match the current delivery's
    /// peer, identity and token, and the peer must still be playing the character the notice was
    /// sent to; otherwise it is ignored. The delivery entry is dropped only after Save succeeds.
    /// </summary>
    private void GraveNoticeAck(long peer, Packet request)
    {
        if (!graveNoticeDeliveries.TryGetValue(request.id ?? "", out GraveNoticeDelivery delivery) || delivery.peer != peer ||
            delivery.identity != Identity(peer) || delivery.token != request.token || delivery.character == 0 || delivery.character != GraveNativeCharacter(peer)) return;
        GraveRecoveryNotice notice = World.graveNotices.Find((GraveRecoveryNotice value) =>
            value.id == request.id && value.ownerCharacter == delivery.character && value.world == GraveRecoveryNative.WorldId());
        if (notice == null) return;
        World.graveNotices.Remove(notice);
        try { Save(); } catch { World.graveNotices.Add(notice); throw; }
        graveNoticeDeliveries.Remove(request.id);
    }

    /// <summary>
    /// At most every 3 seconds, sends up to 5 notices per online character in this world, skipping
    /// graves whose identity is marked unavailable.
    /// </summary>
    private void TickGraveNotices()
    {
        if (World.graveNotices.Count == 0 || Now < nextGraveNotices) return;
        nextGraveNotices = Now + 3;
        // Notices are character ownership. A different character using the same
        // account can never open or collect a moved grave's recovery message.
        foreach (Person person in People())
        {
            long character = GraveNativeCharacter(person.peer);
            if (character == 0) continue;
            foreach (GraveRecoveryNotice notice in World.graveNotices.Where((GraveRecoveryNotice value) =>
                value.ownerCharacter == character && value.world == GraveRecoveryNative.WorldId() && !unavailableGraveIdentities.Contains(value.nativeId)).Take(5).ToArray())
            {
                // Skips a resend while the same peer and identity still have an unexpired
                // delivery. One sent at time 100 and not acknowledged goes out again on the first
                // tick after 115.
                if (graveNoticeDeliveries.TryGetValue(notice.id, out GraveNoticeDelivery delivery) && delivery.peer == person.peer &&
                    delivery.identity == person.identity && delivery.retryAt > Now) continue;
                GraveNoticeDelivery pending = new GraveNoticeDelivery
                {
                    peer = person.peer, character = character, identity = person.identity,
                    token = Id.New(), retryAt = Now + 15
                };
                // Overwrites any earlier delivery, so an ack carrying an older token no longer
                // matches.
                graveNoticeDeliveries[notice.id] = pending;
                p.Net.Reply(person.peer, new Packet { op = "graveRecoveryNotice", id = notice.id, token = pending.token, json = Transport.Json(notice, false) });
            }
        }
    }
}
}
