/*
 * Runs two server-side admin workflows, grave recovery and admin inventory changes, plus kit
 * rolling. On each grave tick on the server, TickGraveRecovery normalizes the rules and advances
 * bindings and scans. It then dispatches each pending grave move by its stage, and once bindings
 * are ready it checks saved move records against the live grave ZDOs and delivers notices. For
 * inventory, ForwardInventory stores a checked inspection snapshot, and ReceiveInventoryAdmin
 * turns a give or remove request into an effect packet sent to the target player.
 * FinishInventoryAdmin accepts that player's result, records it and asks for a fresh inspection.
 * The shared inventory dictionaries are pruned by TickInventoryAdmin and emptied by
 * CloseInventoryAdmin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VariantWeaver;

public sealed partial class Server : VariantWeaver.Core.IGraphHost, VariantWeaver.Core.IGraphCooldownBypass
{
	/// <summary>
	/// Runs once until ClearGraveRecoveryRuntime resets graveRecordsChecked. It compares the newest
	/// record for each grave against the live ZDO and corrects the record's status, marking the
	/// world dirty whenever it changes something.
	/// </summary>
	private void ReconcileGraveRecords()
	{
		if (graveRecordsChecked)
		{
			return;
		}
		graveRecordsChecked = true;
		// Failed and unavailable records are skipped. For each grave ID, the record with the
		// latest of movedAt or undoneAt wins: a record moved at 100 and undone at 150 beats one
		// moved at 120.
		foreach (VariantWeaver.Core.GraveMoveRecord? record in World.graveMoves.Where(record => record.status != "failed" && record.status != "unavailable").GroupBy(record => new ZDOID(record.zdoUser, record.zdoId)).Select(group => group.OrderByDescending(record => Math.Max(record.movedAt, record.undoneAt)).First()).ToArray())
		{
			ZDO? zdo = ZDOMan.instance.GetZDO(new ZDOID(record.zdoUser, record.zdoId));
			// Identity needs a grave ZDO whose owner, death time and native identity all match the
			// record, with a non-empty nativeId. When it is false, moved and original are false
			// too.
			bool identity = GraveRecoveryNative.IsGrave(zdo) && zdo.GetLong(ZDOVars.s_owner, 0) == record.ownerCharacter && zdo.GetLong(ZDOVars.s_timeOfDeath, 0) == record.deathTicks && record.nativeId != "" && GraveRecoveryNative.Identity(zdo) == record.nativeId;
			// The current anchor is the spawn point, falling back to the ZDO position when none is
			// set.
			VariantWeaver.Core.Vec current = identity ? Plugin.Data(zdo.GetVec3(ZDOVars.s_spawnPoint, zdo.GetPosition())) : new VariantWeaver.Core.Vec();
			bool hasSpawnPoint = identity && zdo.GetVec3(ZDOVars.s_spawnPoint, out Vector3 _);
			// A squared distance under 0.0001 means the spawn point sits within 0.01 units of the
			// recorded target.
			bool moved = identity && hasSpawnPoint && current.DistanceSquared(record.movedSpawnPoint) < 0.0001;
			// The presence of a spawn point must match the record. Without one, the position must
			// be within 8 units of from (8 squared is 64). With one, it must be within 0.01 units
			// of the saved original spawn point.
			bool original = identity && hasSpawnPoint == record.hasSpawnPoint && (!hasSpawnPoint ? Plugin.Data(zdo.GetPosition()).DistanceSquared(record.from) < 64 : current.DistanceSquared(record.spawnPoint) < 0.0001);
			// A prepared record becomes moved only when the grave sits at the target and its items
			// hash is unchanged; otherwise it becomes failed.
			if (record.status == "prepared")
			{
				record.status = moved && GraveRecoveryNative.ItemsHash(zdo) == record.itemsHash ? "moved" : "failed";
				if (record.status == "moved")
				{
					// An owner character of 0 gets no player notice, but the audit entry is still
					// written.
					if (record.ownerCharacter != 0L)
					{
						World.graveNotices.Add(new VariantWeaver.Core.GraveRecoveryNotice
						{
							ownerCharacter = record.ownerCharacter,
							zdoUser = record.zdoUser,
							zdoId = record.zdoId,
							from = record.from,
							to = record.to,
							nativeId = record.nativeId,
							created = Now,
							world = GraveRecoveryNative.WorldId()
						});
					}
					// The audit subject falls back to "character:" plus the owner ID when no
					// account was stored.
					Record("server", "Reconcile grave recovery", record.id, record.account != "" ? record.account : "character:" + record.ownerCharacter, record.ownerName);
				}
				dirty = true;
			}
			else if (record.status == "moved" && original && !moved)
			{
				// A moved record whose grave is back at its original anchor and no longer at the
				// target is demoted to failed, and its move notice is withdrawn.
				record.status = "failed";
				RemoveStaleGraveNotices(record, false);
				dirty = true;
			}
			else if (record.status == "undone" && moved && !original)
			{
				// An undone record whose grave is again at the moved anchor returns to moved,
				// clearing the undo fields and withdrawing the undo notice.
				record.status = "moved";
				record.undoneAt = 0;
				record.undoActor = "";
				RemoveStaleGraveNotices(record, true);
				dirty = true;
			}
		}
	}
	/// <summary>
	/// Matches notices by grave ID, owner and undone flag. An undo notice's destination is compared
	/// with the record's from, and a move notice's destination with its to, within 0.1 units.
	/// </summary>
	private void RemoveStaleGraveNotices(VariantWeaver.Core.GraveMoveRecord record, bool undo)
	{
		World.graveNotices.RemoveAll(notice => notice.zdoUser == record.zdoUser && notice.zdoId == record.zdoId && notice.ownerCharacter == record.ownerCharacter && notice.undone == undo && notice.to.DistanceSquared(undo ? record.from : record.to) < .01);
	}
	/// <summary>
	/// Does nothing unless the ZDO manager exists and this instance is the server. Reconciliation
	/// and notices wait until graveBindingsReady is set, and scans run only when TickGraveBindings
	/// did not defer reservations.
	/// </summary>
	internal void TickGraveRecovery()
	{
		if (ZDOMan.instance == null || !ZNet.instance || !ZNet.instance.IsServer())
		{
			return;
		}
		VariantWeaver.Core.GraveRules.Normalize(World);
		bool reservationsDeferred = TickGraveBindings();
		if (graveBindingsReady)
		{
			ReconcileGraveRecords();
		}
		TickGraveScans(!reservationsDeferred);
		// Iterating a copy lets the called handlers change gravePendingMoves without breaking the
		// loop.
		foreach (GraveMove move in gravePendingMoves.Values.ToArray())
		{
			try
			{
				// A move is aborted when it has expired or the grave is gone. A remote move is
				// also aborted when the source peer's identity no longer matches the one captured.
				if (move.expires < Now || !GraveRecoveryNative.IsGrave(move.zdo) || move.remote && move.sourceIdentity != Identity(move.sourcePeer))
				{
					AbortGraveMove(move, "The grave owner did not finish the handoff. Refresh before retrying.");
				}
				else if (move.stage == "fresh" && Now >= move.readyAt && move.zdo.DataRevision >= move.revision)
				{
					// A fresh move is claimed only after readyAt, once the ZDO's data revision has
					// reached the recorded one, and only while the network owner is unchanged.
					if (move.zdo.GetOwner() != move.sourceOwner)
					{
						throw new InvalidOperationException("The grave's network owner changed. Refresh and retry.");
					}
					ClaimGrave(move);
				}
				else if (move.stage == "settle" && Now >= move.readyAt)
				{
					FinishGraveMove(move);
				}
			}
			catch (Exception e)
			{
				// A failure aborts only this move, using the innermost exception message; the
				// other pending moves still run.
				AbortGraveMove(move, e.GetBaseException().Message);
			}
		}
		if (graveBindingsReady)
		{
			TickGraveNotices();
		}
		GraveRecoveryNative.Tick(Now);
	}
	/// <summary>
	/// The pending state travels in field a as "pending" or an empty string, and null token or id
	/// values are sent as empty strings.
	/// </summary>
	private void GraveStatus(long peer, string token, string id, string text, bool error = false, bool pending = false)
	{
		p.Net.Reply(peer, new Packet { op = "graveRecoveryStatus", token = token ?? "", id = id ?? "", text = text, flag = error, a = pending ? "pending" : "" });
	}
	private static void DemandGraveAnchorSafety(bool hasOriginalAnchor)
	{
		// A grave without a saved anchor can be recovered or undone only while no peer has a
		// connected socket.
		if (!hasOriginalAnchor && ZNet.instance.GetPeers().Any(value => value.m_socket?.IsConnected() ?? false))
		{
			throw new InvalidOperationException("This older grave has no saved anchor. Recovery and Undo require no remote players to be connected.");
		}
	}
	private static string GraveCoordinates(VariantWeaver.Core.Vec position)
	{
		// Uses invariant culture with up to two decimals, for example "(12.5, 30, -4.25)".
		return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", position.x, position.y, position.z);
	}
	/// <summary>
	/// Each pending move is released before the dictionaries are cleared. Resetting
	/// graveRecordsChecked makes the next tick reconcile the records again.
	/// </summary>
	internal void ClearGraveRecoveryRuntime()
	{
		foreach (GraveMove move in gravePendingMoves.Values.ToArray())
		{
			ReleaseGraveMove(move);
		}
		graveScans.Clear();
		gravePendingMoves.Clear();
		graveNoticeDeliveries.Clear();
		graveRequestRates.Clear();
		graveCompletedRequests.Clear();
		ClearGraveBindings();
		graveRecordsChecked = false;
		nextGraveNotices = 0;
		nextGraveScan = 0;
		GraveRecoveryNative.Reset();
	}
	/// <summary>
	/// A reply must match the stored request's target, token and expiry, or it is silently dropped.
	/// The request is removed before the permission check, so one reply can be used only once.
	/// </summary>
	private void ForwardInventory(long peer, Packet packet)
	{
		if (!inventoryRequests.TryGetValue(packet.id, out var request) || request.target != peer || request.token != packet.token || request.expires < Now)
		{
			return;
		}
		inventoryRequests.Remove(packet.id);
		if (!Can(request.requester, "players.inventory"))
		{
			return;
		}
		// Inspection text longer than 200000 characters is replaced by a short notice.
		string text = packet.text != null && packet.text.Length <= 200000 ? packet.text : "Inventory inspection exceeded the display limit. No items were displayed.";
		InventorySnapshot? snapshot = null;
		try
		{
			// A snapshot is kept only when JSON is present. Expired inspections are pruned first,
			// then at most 128 may be open, each living 90 seconds. Any failure logs a warning and
			// sends the text with empty JSON, so the requester can view the inventory but not edit
			// it.
			if (!string.IsNullOrEmpty(packet.json))
			{
				snapshot = ReadInventorySnapshot(peer, packet);
				TickInventoryAdmin();
				if (adminInspections.Count >= 128) throw new InvalidOperationException("Too many inventory inspections are open.");
				adminInspections[packet.id] = new AdminInspection { target = peer, requester = request.requester, targetIdentity = Identity(peer), requesterIdentity = Identity(request.requester), expires = Now + 90, snapshot = snapshot };
			}
		}
		catch (Exception e) { snapshot = null; p.LogWarning("Inventory editing: " + e.GetBaseException().Message); }
		// b is "admin" only for owners.
		p.Net.Reply(request.requester, new Packet { op = "inventory", a = "player", b = Owner(request.requester) ? "admin" : "", peer = peer, text = text, json = snapshot == null ? "" : Transport.Json(snapshot, false) });
	}
	/// <summary>
	/// Rejects JSON over 1 MiB, a mismatched ID, a character other than the peer's current one, and
	/// more than 2048 entries.
	/// </summary>
	private InventorySnapshot ReadInventorySnapshot(long peer, Packet packet)
	{
		if (packet.json.Length > 1048576) throw new InvalidOperationException("Inventory editing details are too large.");
		InventorySnapshot? snapshot = Transport.Parse<InventorySnapshot>(packet.json) ?? throw new InvalidOperationException("Inventory editing details are missing.");
		if (snapshot.id != packet.id || snapshot.character == 0 || snapshot.character != VendorCharacter(peer) || snapshot.entries == null || snapshot.entries.Count > 2048 || snapshot.text == null || snapshot.text.Length > 200000) throw new InvalidOperationException("Invalid inventory inspection details.");
		HashSet<string> seen = new HashSet<string>();
		foreach (InventoryEntry entry in snapshot.entries)
		{
			// Entry IDs must be 32-hex-digit GUIDs and unique. A removable entry also needs an
			// amount of at least 1, a prefab, and a 64-hex-digit fingerprint.
			if (entry == null || !Guid.TryParseExact(entry.id, "N", out _) || !seen.Add(entry.id) || entry.prefab == null || entry.prefab.Length > 256 || entry.name == null || entry.name.Length > 256 || entry.location == null || entry.location.Length > 512 || entry.amount < 0 || entry.quality < 0 || entry.fingerprint == null || entry.fingerprint.Length > 64 || entry.canRemove && (entry.amount < 1 || entry.prefab == "" || entry.fingerprint.Length != 64 || !entry.fingerprint.All(Uri.IsHexDigit))) throw new InvalidOperationException("Invalid inventory item details.");
			if (entry.copy != null)
			{
				if (entry.copy.note == null || entry.copy.note.Length > 1024) throw new InvalidOperationException("Invalid copied item description.");
				if (entry.copy.settings != null)
				{
					AdminItemRestoration.ValidateShape(entry.copy.settings);
					// Copied settings must match the entry's quality and carry empty source
					// fields, so a snapshot cannot supply its own source reference.
					if (entry.copy.settings.quality != entry.quality || entry.copy.settings.sourceSnapshot != "" || entry.copy.settings.sourceEntry != "" || entry.copy.settings.sourceFingerprint != "") throw new InvalidOperationException("Invalid copied item settings.");
				}
			}
		}
		return snapshot;
	}
	/// <summary>
	/// Result packets from a target go to FinishInventoryAdmin. Give and remove requests need owner
	/// status and the matching permissions. Any exception becomes an error notice to the sender.
	/// </summary>
	private void ReceiveInventoryAdmin(long peer, Packet packet)
	{
		try
		{
			if (packet.op == "inventoryAdminResult")
			{
				FinishInventoryAdmin(peer, packet);
				return;
			}
			if (packet.op != "inventoryAdminGive" && packet.op != "inventoryAdminRemove") throw new InvalidOperationException("Unknown inventory action.");
			if (!Owner(peer)) throw new InvalidOperationException("Only an admin can change a player's inventory.");
			Demand(peer, "players.inventory");
			if (!p.Policy.AllowInspect) throw new InvalidOperationException("Inspection is disabled by the server.");
			if (packet.op == "inventoryAdminGive") Demand(peer, "items.spawn");
			// The token must be a GUID in N format and the quantity from 1 to 1000. Remove
			// requests must carry empty JSON.
			if (!Guid.TryParseExact(packet.token, "N", out _) || packet.number < 1 || packet.number > 1000 || packet.id == null || packet.id.Length > 64 || packet.b == null || packet.b.Length > 256 || packet.json == null || packet.json.Length > 8192 || packet.op == "inventoryAdminRemove" && packet.json != "") throw new InvalidOperationException("Choose an item and a quantity between 1 and 1000.");
			string requester = Identity(peer);
			// The key ties a token to the requester's identity, and the fingerprint digests every
			// request field. Resending the same token with the same fields replays the stored
			// result, while different fields are refused.
			string key = requester + ":" + packet.token;
			string fingerprint = VendorInventory.Digest(packet.op + ":" + packet.peer + ":" + packet.id + ":" + packet.b + ":" + packet.number + ":" + packet.json);
			if (adminInventoryRequestIds.TryGetValue(key, out string existing) && adminInventoryActions.TryGetValue(existing, out AdminInventoryRequest action))
			{
				if (action.fingerprint != fingerprint) throw new InvalidOperationException("That inventory request was already used for another action.");
				InventoryAdminNotice(peer, action.target, packet.token, action.result, action.error);
				return;
			}
			// usedAdminInventoryIds is not pruned by TickInventoryAdmin, so a token whose action
			// has been forgotten is refused rather than run again.
			if (usedAdminInventoryIds.Contains(key)) throw new InvalidOperationException("That inventory action was already handled. Refresh before trying another action.");
			// Allows one request per 0.15 seconds per peer. The time is stored before the later
			// checks, so rejected requests also count.
			if (adminInventoryRates.TryGetValue(peer, out double lastTime) && Now - lastTime < .15) throw new InvalidOperationException("Please wait a moment before changing another item.");
			adminInventoryRates[peer] = Now;
			TickInventoryAdmin();
			Person target = People().Find(person => person.peer == packet.peer) ?? throw new InvalidOperationException("The player left the server.");
			if (packet.peer != 0 && !connected.Contains(packet.peer)) throw new InvalidOperationException("The player needs the same WeaverEditor build before their inventory can be changed.");
			long character = VendorCharacter(packet.peer);
			if (character == 0) throw new InvalidOperationException("The player's character is not ready.");
			// Only one pending action per target player is allowed at a time.
			if (adminInventoryActions.Values.Any(request => request.target == packet.peer && request.pending)) throw new InvalidOperationException("This player has an inventory change still finishing.");
			if (adminInventoryActions.Count >= 256 || usedAdminInventoryIds.Count >= 65536) throw new InvalidOperationException("The admin inventory action history is full. Wait or restart the server.");

			InventoryAdminAction effect = new InventoryAdminAction
			{
				id = VariantWeaver.Core.Id.New(),
				world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
				character = character,
				expires = Now + PlayerTeleportLifetime,
				operation = packet.op == "inventoryAdminGive" ? "give" : "remove",
				amount = packet.number,
				adminName = Limit(People().Find(person => person.peer == peer)?.name ?? "Admin", 128)
			};
			// AdminItemRestoration.Create runs before any state is stored, so an exception from it
			// ends the request with nothing recorded.
			if (effect.operation == "give")
			{
				if (!p.Catalog.HasItem(packet.b)) throw new InvalidOperationException("Choose an item installed on the server.");
				effect.prefab = packet.b;
				effect.item = AdminItemRestoration.Read(packet.json);
				ValidateCopiedAdminItem(peer, packet.peer, character, requester, target.identity, effect.prefab, effect.item);
				AdminItemRestoration.Create(effect.prefab, effect.item);
			}
			else
			{
				// Removal needs a live inspection made by this requester, for this target and
				// character, with identities unchanged; the amount may not exceed the inspected
				// stack.
				if (!adminInspections.TryGetValue(packet.id, out AdminInspection inspection) || inspection.expires < Now || inspection.requester != peer || inspection.requesterIdentity != requester || inspection.target != packet.peer || inspection.targetIdentity != target.identity || inspection.snapshot.character != character) throw new InvalidOperationException("That inventory inspection expired. Refresh before removing an item.");
				InventoryEntry? entry = inspection.snapshot.entries.Find(item => item.id == packet.b);
				if (entry == null || !entry.canRemove || packet.number > entry.amount) throw new InvalidOperationException("Choose an accessible item and an amount from the inspected stack.");
				// The effect names the exact inspected snapshot, entry and fingerprint it is
				// removing from.
				effect.snapshot = packet.id;
				effect.entry = entry.id;
				effect.fingerprint = entry.fingerprint;
				effect.prefab = entry.prefab;
			}
			AdminInventoryRequest request = new AdminInventoryRequest
			{
				target = packet.peer,
				requester = peer,
				targetIdentity = target.identity,
				requesterIdentity = requester,
				requestToken = packet.token,
				serverToken = VariantWeaver.Core.Id.New(),
				fingerprint = fingerprint,
				expires = Now + PlayerTeleportLifetime,
				forgetAfter = Now + 600,
				action = effect
			};
			// The action is stored under its effect ID, and the requester's key points to it so
			// that a replayed token finds it.
			adminInventoryActions[effect.id] = request;
			adminInventoryRequestIds[key] = effect.id;
			usedAdminInventoryIds.Add(key);
			// The server token sent here must come back with the result, or FinishInventoryAdmin
			// ignores it.
			p.Net.Reply(packet.peer, new Packet { op = "inventoryAdminEffect", id = effect.id, token = request.serverToken, json = Transport.Json(effect, false) });
		}
		catch (Exception e)
		{
			// The notice goes to the sender; packet.peer is echoed only as the reported target.
			InventoryAdminNotice(peer, packet.peer, packet.token, e.GetBaseException().Message, true);
			p.LogWarning("Admin inventory: " + e.GetBaseException().Message);
		}
	}
	/// <summary>
	/// An empty sourceSnapshot means no copied item. Otherwise the source must be a removable entry
	/// with copy settings, the same prefab and the same fingerprint, in a live inspection by this
	/// requester of this target.
	/// </summary>
	private void ValidateCopiedAdminItem(long requester, long target, long character, string requesterIdentity, string targetIdentity, string prefab, AdminItemSpecification settings)
	{
		if (settings.sourceSnapshot == "") return;
		if (!adminInspections.TryGetValue(settings.sourceSnapshot, out AdminInspection inspection) || inspection.expires < Now || inspection.requester != requester || inspection.requesterIdentity != requesterIdentity || inspection.target != target || inspection.targetIdentity != targetIdentity || inspection.snapshot.character != character) throw new InvalidOperationException("The copied item inspection expired. Refresh before restoring it.");
		InventoryEntry? source = inspection.snapshot.entries.Find(item => item.id == settings.sourceEntry);
		if (source?.copy?.settings == null || !source.canRemove || source.prefab != prefab || source.fingerprint != settings.sourceFingerprint) throw new InvalidOperationException("The copied item reference changed. Refresh the inventory.");
	}
	private void FinishInventoryAdmin(long peer, Packet packet)
	{
		// Ignores results from any peer other than the target, and those with the wrong token or a
		// changed identity or character.
		if (!adminInventoryActions.TryGetValue(packet.id, out AdminInventoryRequest action) || action.target != peer || action.serverToken != packet.token || action.targetIdentity != Identity(peer) || action.action.character != VendorCharacter(peer)) return;
		// Clearing pending means a duplicate reply is handled only once.
		if (!action.pending) return;
		action.pending = false;
		action.error = !packet.flag;
		// A success reads like "Added 5 × X at quality 3."; a failure uses the player's text cut
		// to 500 characters.
		action.result = packet.flag ? (action.action.operation == "give" ? "Added " : "Removed ") + action.action.amount + " × " + action.action.prefab + (action.action.operation == "give" ? " at quality " + action.action.item.quality : "") + "." : Limit(packet.text, 500);
		if (action.error && action.result == "") action.result = "The player could not apply the inventory change. Refresh and try again.";
		// A removal consumes its inspection, so a further removal needs a refresh first.
		if (action.action.snapshot != "") adminInspections.Remove(action.action.snapshot);
		Record(action.requesterIdentity, "Inventory " + action.action.operation, action.targetIdentity + " · " + action.result, action.targetIdentity, KnownPlayerName(action.targetIdentity));
		// The requester is notified and refreshed only while still an owner with the same
		// identity.
		if (Owner(action.requester) && Identity(action.requester) == action.requesterIdentity)
		{
			InventoryAdminNotice(action.requester, peer, action.requestToken, action.result, action.error);
			RequestAdminInventoryRefresh(action.requester, peer);
		}
	}
	/// <summary>
	/// Creates a new inventory request for ForwardInventory to match against the target's reply.
	/// </summary>
	private void RequestAdminInventoryRefresh(long requester, long target)
	{
		if (!Can(requester, "players.inventory")) return;
		string requestId = VariantWeaver.Core.Id.New();
		string token = VariantWeaver.Core.Id.New();
		inventoryRequests[requestId] = (target, requester, token, Now + PlayerTeleportLifetime);
		SendEffect(target, new Packet { a = "Inventory", id = requestId, token = token }, long.MinValue, "", null, false);
	}
	private void InventoryAdminNotice(long requester, long target, string token, string message, bool error)
	{
		p.Net.Reply(requester, new Packet { op = "inventoryAdminStatus", peer = target, token = token ?? "", flag = error, text = message });
	}
	/// <summary>
	/// Drops expired inspections, times out pending actions, then forgets finished actions after
	/// forgetAfter.
	/// </summary>
	private void TickInventoryAdmin()
	{
		foreach (string key in adminInspections.Where(pair => pair.Value.expires < Now).Select(pair => pair.Key).ToArray()) adminInspections.Remove(key);
		// A timed-out action stays stored as an error, so a replayed token gets the same message
		// until it is forgotten.
		foreach (AdminInventoryRequest action in adminInventoryActions.Values.Where(action => action.pending && action.expires < Now).ToArray())
		{
			action.pending = false;
			action.error = true;
			action.result = "No inventory reply arrived. Refresh before retrying; the change may already have applied.";
			InventoryAdminNotice(action.requester, action.target, action.requestToken, action.result, true);
		}
		// Only finished actions are forgotten; their keys stay in usedAdminInventoryIds.
		foreach (KeyValuePair<string, AdminInventoryRequest> pair in adminInventoryActions.Where(pair => !pair.Value.pending && pair.Value.forgetAfter < Now).ToArray())
		{
			adminInventoryActions.Remove(pair.Key);
			adminInventoryRequestIds.Remove(pair.Value.requesterIdentity + ":" + pair.Value.requestToken);
		}
	}
	private void CloseInventoryAdmin()
	{
		adminInspections.Clear();
		adminInventoryActions.Clear();
		adminInventoryRequestIds.Clear();
		usedAdminInventoryIds.Clear();
		adminInventoryRates.Clear();
	}
	/// <summary>
	/// Every item must exist in the catalog, and a null item reports an empty name. Returns a new
	/// Kit with the same metadata and items rolled by KitRewards.Roll using kitRandom.
	/// </summary>
	private VariantWeaver.Core.Kit RollKit(VariantWeaver.Core.Kit kit)
	{
		if (kit == null || kit.items == null) throw new InvalidOperationException("Kit is missing.");
		foreach (VariantWeaver.Core.ItemAmount? item in kit.items)
			if (item == null || !p.Catalog.HasItem(item.prefab))
				throw new InvalidOperationException("Kit item is unavailable: " + item?.prefab);
		return new VariantWeaver.Core.Kit
		{
			id = kit.id, name = kit.name, cooldown = kit.cooldown, isPublic = kit.isPublic,
			items = VariantWeaver.Core.KitRewards.Roll(kit.items, kitRandom.NextDouble)
		};
	}
	/// <summary>
	/// Rolling happens first, so an unavailable item throws before any costume claims are minted
	/// for the peer.
	/// </summary>
	private VariantWeaver.Core.Kit RollKit(VariantWeaver.Core.Kit kit, long peer)
	{ var rolled=RollKit(kit); MintCostumeClaims(peer, rolled); return rolled; }
}
