/*
 * Routes each incoming Packet from a peer to the handler for its op and turns any failure into a
 * status reply to that peer. Requests pass through connection and version checks, then a chain of
 * feature handlers, a policy block, permission checks and a per-peer rate limit, before the main
 * switch over op. Save, delete, publish, role-assignment and layout requests first capture a JSON
 * snapshot of World. If a later step throws, World is rebuilt from that snapshot, provided
 * saveGeneration has not moved. The shared pendingEdit field is cleared for the request and put
 * back on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Returns normally on success and also on every failure, because exceptions are caught below
    /// and reported to the peer as a flagged status packet.
    /// </summary>
    public void Receive(long peer, Packet m)
    {
        // Stays null unless the request reaches the save/delete branch, so the catch block rolls
        // back World only for those ops.
        string snapshot = null;
        // Read again just before the snapshot is taken; the catch compares it with saveGeneration
        // and skips the rollback if the two no longer match.
        var generation = saveGeneration;
        // Holds the caller's pendingEdit so that a Receive running inside another one leaves the
        // outer value as it found it; the finally block restores it.
        var editBeforeTransport = pendingEdit;
        pendingEdit = null;
        try
        {
            if (m == null) return;
            // Peer 0 skips this check, and so does "hello", which is the op that adds a peer to
            // connected. Any other op from a peer not yet in connected fails here.
            if (peer != 0 && m.op != "hello" && !connected.Contains(peer)) throw new InvalidOperationException("WeaverEditor is not connected. Install the same build on the server and every client, then reopen the menu.");
            EnsureLoaded();
            if (PlayerMenuPreviewRequest(peer, m) ||
                WeaverTravelRequest(peer, m) ||
                ServerConfigurationRequest(peer, m) ||
                PropHuntRequest(peer, m) ||
                CustomEventRequest(peer, m) ||
                BuildRecoveryRequest(peer, m) ||
                GraveRecoveryRequest(peer, m) ||
                AdminProfileRequest(peer, m) ||
                AdminSpectateRequest(peer, m) ||
                PlayerMenuVisibilityRequest(peer, m) ||
                AdminPrivacyRequest(peer, m) ||
                AdminSkillsRequest(peer, m) ||
                PlayerSizeRequest(peer, m)) return;
            // Routing is by ordinal prefix, so for example "tradeOffer" or "economyBalance" goes
            // to its subsystem as a whole.
            if (m.op != null && m.op.StartsWith("trade", StringComparison.Ordinal))
            {
                ReceiveTrade(peer, m);
                return;
            }
            if (m.op != null && m.op.StartsWith("economy", StringComparison.Ordinal))
            {
                ReceiveEconomy(peer, m);
                return;
            }
            if (m.op == "social")
            {
                ReceiveSocial(peer, m);
                return;
            }
            if (m.op != null && m.op.StartsWith("vendor", StringComparison.Ordinal))
            {
                ReceiveVendor(peer, m);
                return;
            }
            if (m.op != null && m.op.StartsWith("inventoryAdmin", StringComparison.Ordinal))
            {
                ReceiveInventoryAdmin(peer, m);
                return;
            }
            // BlockedRequest returns "" when the op is allowed. Any other string becomes the
            // denial message.
            var blocked = p.Policy.BlockedRequest(m.op, m.a);
            if (blocked != "") throw new InvalidOperationException(blocked);
            // CostumeRequest is tried on its own before the media, group, scene setup and package
            // handlers. Any of these can consume the packet before the snapshot and rate limit.
            if (CostumeRequest(peer, m)) return;
            if (MediaRequest(peer, m) ||
                ObjectGroupRequest(peer, m) ||
                SceneSetupRequest(peer, m) ||
                ContentPackageRequest(peer, m)) return;
            if (SceneRequest(peer, m)) return;
            // Re-reads saveGeneration after the early handlers, which may have moved it, so that
            // rollback compares against the value current when the snapshot is taken.
            generation = saveGeneration;
            // These ops change World, so they need a permission check and a pre-change snapshot.
            // "graphLayout" is listed by name because it matches neither prefix.
            if (m.op.StartsWith("save", StringComparison.Ordinal) || m.op.StartsWith("delete", StringComparison.Ordinal) || m.op == "publishGraph" || m.op == "assignRole" || m.op == "graphLayout")
            {
                // Suffix checks run in order, so "saveGraph" must be tested before the generic
                // "Graph" suffix. For example, "saveNpc" gives npcs.edit, "deleteGraph" gives
                // graphs.publish, "assignRole" gives roles.edit, and "saveCommunity" falls through
                // to community.edit.
                var permission =
                    m.op.EndsWith("Npc", StringComparison.Ordinal) ? "npcs.edit" :
                    m.op.EndsWith("Zone", StringComparison.Ordinal) ? "zones.edit" :
                    m.op.EndsWith("Spawner", StringComparison.Ordinal) ? "spawners.edit" :
                    m.op.EndsWith("Chest", StringComparison.Ordinal) ? "chests.edit" :
                    m.op.EndsWith("Warp", StringComparison.Ordinal) ? "world.edit" :
                    m.op.EndsWith("Kit", StringComparison.Ordinal) ? "kits.edit" :
                    m.op == "saveGraph" ? "graphs.edit" :
                    m.op.EndsWith("Graph", StringComparison.Ordinal) ? "graphs.publish" :
                    m.op.EndsWith("Role", StringComparison.Ordinal) ? "roles.edit" :
                    "community.edit";
                // "graphLayout" ends in neither suffix and would otherwise need community.edit.
                if (m.op == "graphLayout") permission = "graphs.edit";
                Demand(peer, permission);
                // The snapshot is taken after Demand, so a denied request throws without one and
                // nothing is restored.
                snapshot = Transport.Json(World, false);
                // The captured edit lives in pendingEdit only for the rest of this call, because
                // the finally block resets the field.
                pendingEdit = CaptureEdit(peer, m);
            }
            double limited;
            // Result, status, hello, layout, combat, teleport-decision and image-fetch ops are
            // exempt from the per-peer action throttle.
            if (m.op != "effectResult" && m.op != "keyInventoryResult" &&
                m.op != "closeConversation" && m.op != "inventoryResult" && m.op != "hello" &&
                m.op != "spawnerStatus" && m.op != "graphLayout" && m.op != "combat" && m.op != "teleportDecision" && m.op != "worldImageGet")
            {
                if (rate.TryGetValue(peer, out limited) && Now - limited < 0.075) throw new InvalidOperationException("Please wait before sending another action.");
                // The timestamp is stored before the switch runs, so a request that later fails
                // still counts toward the throttle.
                rate[peer] = Now;
            }
            switch (m.op)
            {
                case "combat":
                    ReportCombat(peer);
                    break;
                case "storageInfo":
                    StorageInfo(peer);
                    break;
                case "pruneHistory":
                    PruneHistory(peer, m);
                    break;
                case "undoWorld":
                    UndoWorldEdit(peer, m);
                    break;
                case "createEncounter":
                    CreateEncounter(peer, m);
                    break;
                case "previewState":
                    PreviewState(peer, m);
                    break;
                case "hello":
                {
                    // A repeat hello within 1 of the previous one is dropped silently, without a
                    // version check or any replies.
                    if (helloRate.TryGetValue(peer, out var lastHello) && Now - lastHello < 1d) break;
                    helloRate[peer] = Now;
                    if (m.number != 9)
                    {
                        connected.Remove(peer);
                        throw new InvalidOperationException("WeaverEditor versions do not match. Install the same build on the server and every client.");
                    }
                    // HashSet-style Add returns true only the first time, so the player record,
                    // welcome notice and PlayerJoin trigger happen once per connection. View, size
                    // and combat state are sent on every accepted hello.
                    if (connected.Add(peer))
                    {
                        // Finds the player by peer, or creates a new record keyed by identity.
                        // Name and lastSeen are refreshed either way, and dirty is raised.
                        var person = People().Find(x => x.peer == peer);
                        if (person != null)
                        {
                            var record = World.players.Find(x => x.identity == person.identity);
                            if (record == null)
                            {
                                record = new PlayerRecord { identity = person.identity };
                                World.players.Add(record);
                            }
                            record.name = person.name;
                            // The "u" format writes a universal sortable UTC timestamp string.
                            record.lastSeen = DateTime.UtcNow.ToString("u");
                            dirty = true;
                        }
                        // The welcome notice is sent even when no matching person is found for the
                        // peer.
                        p.Net.Reply(peer, new Packet { op = "notice", text = World.welcome, authoredText = true });
                        var joined = People().Find(x => x.peer == peer);
                        if (joined != null) Trigger("PlayerJoin", joined, "server");
                    }
                    PublishView(peer, null);
                    PublishPlayerSizes(peer);
                    p.Net.Reply(peer, new Packet { op = "combatState", value = CombatRemaining(peer) });
                    break;
                }
                case "closeConversation":
                    // Only a run owned by this peer is cancelled, so one peer cannot close another
                    // peer's conversation by id.
                    if (Engine.Runs.Any(x => x.id == m.id && x.peer == peer)) Engine.Cancel(m.id);
                    break;
                case "giveChestKey":
                    GiveChestKey(peer, m.id);
                    break;
                case "keyInventoryResult":
                    KeyResult(peer, m);
                    break;
                case "effectResult":
                {
                    // Quest-item results are handled first. Only ids not consumed there reach the
                    // command receipts and then the pending effects.
                    if (QuestItemResult(peer, m)) break;
                    // Command receipts are checked before the pending table.
                    if (commandReceipts.TryGetValue(m.id, out var receipt))
                    {
                        var (target, requester, token, claim, claimed, expires, kind, chest) = receipt;
                        // A wrong peer, wrong token or expired receipt is ignored, and the receipt
                        // stays stored.
                        if (target != peer || token != m.token || expires < Now) break;
                        commandReceipts.Remove(m.id);
                        CompleteWeaverTeleport(peer, m);
                        // A failed effect frees its cooldown claim, but only if the stored claim
                        // time still equals the one recorded in the receipt, so a newer claim on
                        // the same key survives.
                        if (!m.flag && claim != "" && World.claims.TryGetValue(claim, out var claimTime) && claimTime == claimed)
                        {
                            World.claims.Remove(claim);
                            dirty = true;
                        }
                        if (claim != "") PublishView(peer, null);
                        FinishKeyEffect(m.id, m.flag);
                        if (m.flag && kind == "ChestReward") ChestClaimed(peer, chest);
                        // The status goes to the requester, not the reporting peer. Its flag is
                        // set only for a failed Teleport or WeaverReturn, and failure text is
                        // capped at 500 characters.
                        p.Net.Reply(requester, new Packet { op = "status", flag = !m.flag && (kind == "Teleport" || kind == "WeaverReturn"), text = kind + ": " + (m.flag ? "completed" : Limit(m.text, 500)) });
                        Record(Identity(requester), kind, m.flag ? "Delivered" : "Failed: " + Limit(m.text, 500), "", "");
                        break;
                    }
                    // Entries in pending are keyed by effect id and hold the owning peer, the
                    // expected token, the effect kind and a deadline.
                    if (!pending.TryGetValue(m.id, out var waiting)) break;
                    var (owner, expected, effectKind, deadline) = waiting;
                    if (owner != peer || expected != m.token || Now > deadline) break;
                    // A number of -2 skips the reply checks. For other dialogue replies, a missing
                    // run or node, a reply not ready, or a reply that SelectCheckedReply handles
                    // ends here and leaves the entry pending.
                    if (effectKind == "Dialogue" && m.number != -2)
                    {
                        var run = Engine.Runs.Find(x => x.id == m.id);
                        if (run?.graph.Find(run.node) == null || !Engine.ReplyReady(run, m.number) || SelectCheckedReply(peer, m, run)) break;
                    }
                    // While a key query for this id is outstanding, the result is ignored and the
                    // pending entry is kept.
                    if (keyQueries.ContainsKey(m.id)) break;
                    pending.Remove(m.id);
                    FinishKeyEffect(m.id, m.flag);
                    CompleteWeaverTeleport(peer, m);
                    Engine.Complete(m.id, peer, m.flag, m.number);
                    break;
                }
                case "inventoryResult":
                    ForwardInventory(peer, m);
                    break;
                case "interact":
                {
                    // Both the NPC and the acting player must exist; each missing case fails with
                    // its own message.
                    var npc = World.npcs.Find(x => x.id == m.id) ?? throw new InvalidOperationException("NPC is unavailable.");
                    var actor = People().Find(x => x.peer == peer) ?? throw new InvalidOperationException("Player not found.");
                    // The squared-distance limit of 64 means the player must be within 8 units of
                    // the NPC.
                    if (actor.position.DistanceSquared(NpcPosition(npc)) > 64d) throw new InvalidOperationException("Move closer to the NPC.");
                    // Takes the most recent run this player has open on this NPC. If one exists,
                    // its current node is resent rather than a new run being started.
                    var open = Engine.Runs.LastOrDefault(x => x.player == actor.identity && x.source == npc.id);
                    // The quest objective is marked before any dialogue decision, so talking to
                    // the NPC counts even when it resumes an open run.
                    if (MarkQuestObjective(actor.identity, "Npc", npc.id, "")) PublishView(peer, null);
                    if (open != null)
                    {
                        SendDialogue(open, open.graph.Find(open.node), true);
                        break;
                    }
                    // Without the flag, a quest offer takes priority over starting the NPC's
                    // graph.
                    if (!m.flag && OfferQuest(actor, npc)) break;
                    Engine.Start(npc.graph, actor.identity, peer, npc.id, NpcPosition(npc));
                    break;
                }
                case "publishGraph":
                case "saveGraph":
                {
                    // Checked again here because the case can be reached with either op and each
                    // needs a different capability.
                    Demand(peer, m.op == "publishGraph" ? "graphs.publish" : "graphs.edit");
                    CheckRevision(m);
                    var graph = Transport.Parse<Graph>(m.json);
                    if (graph == null) throw new InvalidOperationException("Missing graph.");
                    // The id is limited to 64 characters and the name to 100.
                    if (string.IsNullOrWhiteSpace(graph.id) || graph.id.Length > 64 || string.IsNullOrWhiteSpace(graph.name) || graph.name.Length > 100) throw new InvalidOperationException("Invalid graph identity/name.");
                    // Item and prefab catalog checks apply only when publishing, so drafts can
                    // reference entries the catalog lacks. At most 8 errors are shown.
                    var errors = Nodes.Validate(graph,
                        m.op == "publishGraph" ? new Func<string, bool>(p.Catalog.HasItem) : null,
                        m.op == "publishGraph" ? new Func<string, bool>(p.Catalog.HasPrefab) : null);
                    if (errors.Count > 0) throw new InvalidOperationException(string.Join("\n", errors.Take(8)));
                    // New ids are refused once there are 100 drafts. Overwriting an existing draft
                    // id is always allowed.
                    if (World.drafts.Count >= 100 && !World.drafts.Any(x => x.id == graph.id)) throw new InvalidOperationException("Graph limit reached.");
                    var previous = World.graphs.Find(x => x.id == graph.id);
                    graph.published = false;
                    // The draft keeps the published revision, or 0 if the graph has never been
                    // published.
                    graph.revision = previous != null ? previous.revision : 0;
                    World.drafts.RemoveAll(x => x.id == graph.id);
                    World.drafts.Add(graph);
                    if (m.op == "publishGraph")
                    {
                        // ValidateReference runs on every node before the old published graph goes
                        // into history.
                        foreach (var node in graph.nodes) ValidateReference(node, graph);
                        if (previous != null)
                        {
                            World.history.Add(previous);
                            // Trims history from the oldest end. For example, with a limit of 50
                            // and 53 entries, the first 3 are removed.
                            if (World.history.Count > p.Policy.HistoryLimit) World.history.RemoveRange(0, World.history.Count - p.Policy.HistoryLimit);
                        }
                        // The JSON round trip makes the published graph a separate object from the
                        // stored draft, so the flag and revision changes below apply only to the
                        // published copy.
                        var published = Transport.Parse<Graph>(Transport.Json(graph, false));
                        published.published = true;
                        // A first publish gives revision 1. Republishing over revision 4 gives 5.
                        published.revision++;
                        World.graphs.RemoveAll(x => x.id == published.id);
                        World.graphs.Add(published);
                        BindPublishedGraph(peer, m, published);
                    }
                    Changed(peer, m.op, graph.name);
                    // Plain saves stop here. Only a publish refreshes the NPCs whose graph id
                    // matches.
                    if (m.op != "publishGraph") break;
                    foreach (var linked in World.npcs.Where(x => x.graph == graph.id)) UpdateNpc(linked);
                    break;
                }
                case "graphLayout":
                    SaveGraphLayout(peer, m);
                    break;
                case "deleteGraph":
                    Demand(peer, "graphs.publish");
                    CheckRevision(m);
                    // Deletion is refused while any quest, chest, NPC, schedule, zone hook or
                    // other graph's Graph node points at this id. The graph's own nodes are
                    // excluded.
                    if (World.quests.Any(x => x.graph?.id == m.id) ||
                        World.chests.Any(x => x.onClaim == m.id) ||
                        World.npcs.Any(x => x.graph == m.id) ||
                        World.notices.Any(x => x.graph == m.id) ||
                        World.zones.Any(x => new[] { x.enter, x.exit, x.stay, x.first, x.last }.Contains(m.id)) ||
                        World.graphs.Any(x => x.id != m.id && x.nodes.Any(node => GraphReferences.Kind(node) == "Graph" && node.reference == m.id)))
                        throw new InvalidOperationException("Unlink this graph from NPCs, zones, chests, schedules, waiting quests and reusable calls first.");
                    World.drafts.RemoveAll(x => x.id == m.id);
                    World.graphs.RemoveAll(x => x.id == m.id);
                    Changed(peer, m.op, m.id);
                    break;
                case "run":
                {
                    Demand(peer, "graphs.run");
                    // Runs the graph for the player named by m.peer, not for the requesting peer.
                    // That player must be online.
                    var tester = People().Find(x => x.peer == m.peer) ?? throw new InvalidOperationException("Select an online test player.");
                    var started = Engine.Start(m.id, tester.identity, tester.peer, "manual:" + m.id, tester.position);
                    // Links the started run to the requesting peer in observers.
                    observers[started.id] = peer;
                    PublishView(peer, null);
                    break;
                }
                case "cancel":
                    Demand(peer, "graphs.run");
                    Engine.Cancel(m.id);
                    break;
                case "saveNpc":
                {
                    Demand(peer, "npcs.edit");
                    CheckRevision(m);
                    var def = Transport.Parse<Npc>(m.json);
                    ValidateNpc(def);
                    // Keeps the existing NPC's zdo identifiers so the live object stays linked. A
                    // new NPC starts with zeros.
                    var existing = World.npcs.Find(x => x.id == def.id);
                    if (existing != null)
                    {
                        def.zdoUser = existing.zdoUser;
                        def.zdoId = existing.zdoId;
                    }
                    else
                    {
                        def.zdoUser = 0L;
                        def.zdoId = 0u;
                    }
                    // The 200 cap applies only to new ids, so existing NPCs can still be edited at
                    // the limit.
                    if (existing == null && World.npcs.Count >= 200) throw new InvalidOperationException("NPC limit is 200.");
                    // Remove-then-add replaces by id and moves the entry to the end of the list.
                    World.npcs.RemoveAll(x => x.id == def.id);
                    World.npcs.Add(def);
                    Changed(peer, m.op, def.name);
                    UpdateNpc(def);
                    break;
                }
                case "deleteNpc":
                {
                    Demand(peer, "npcs.edit");
                    CheckRevision(m);
                    // Deletion is refused while a quest or any authored graph's Npc node refers to
                    // this NPC.
                    if (World.quests.Any(x => x.npc == m.id) || AuthoredGraphs().Any(x => x.nodes.Any(node => GraphReferences.Kind(node) == "Npc" && node.reference == m.id)))
                        throw new InvalidOperationException("Unlink graphs and waiting quests from this NPC first.");
                    var removed = World.npcs.Find(x => x.id == m.id) ?? throw new InvalidOperationException("NPC is unavailable. Refresh the list.");
                    // ToArray copies the matching runs first, so Cancel can change Engine.Runs
                    // during the loop.
                    foreach (var run in Engine.Runs.Where(x => x.source == removed.id).ToArray()) Engine.Cancel(run.id);
                    World.npcs.RemoveAll(x => x.id == m.id);
                    Changed(peer, m.op, m.id);
                    DestroyNpc(removed);
                    p.Net.Reply(peer, new Packet { op = "status", text = "Deleted NPC: " + removed.name });
                    break;
                }
                case "saveZone":
                {
                    Demand(peer, "zones.edit");
                    CheckRevision(m);
                    var zone = Transport.Parse<Zone>(m.json);
                    ValidateZone(zone);
                    if (World.zones.Count >= 200 && !World.zones.Any(x => x.id == zone.id)) throw new InvalidOperationException("Zone limit is 200.");
                    World.zones.RemoveAll(x => x.id == zone.id);
                    World.zones.Add(zone);
                    // Zone occupants are reset for this id, so they are worked out again against
                    // the new shape.
                    occupants.Remove(zone.id);
                    Changed(peer, m.op, zone.name);
                    break;
                }
                case "tryZone":
                    TryZone(peer, m.id);
                    break;
                case "deleteZone":
                    Demand(peer, "zones.edit");
                    CheckRevision(m);
                    // Only spawners that patrol by zone and name this id block the delete.
                    if (World.spawners.Any(x => x.patrolMode == "Zone" && x.patrolZone == m.id)) throw new InvalidOperationException("Choose another patrol area for linked spawners before deleting this zone.");
                    World.zones.RemoveAll(x => x.id == m.id);
                    occupants.Remove(m.id);
                    Changed(peer, m.op, m.id);
                    break;
                case "saveWarp":
                {
                    Demand(peer, "world.edit");
                    CheckRevision(m);
                    var warp = Transport.Parse<Warp>(m.json);
                    // CheckDestination returns "" for an acceptable destination. The name must be
                    // non-blank, at most 100 characters and free of control characters.
                    if (WarpAccess.CheckDestination(warp) != "" || string.IsNullOrWhiteSpace(warp.name) || warp.name.Length > 100 || warp.name.Any(char.IsControl))
                        throw new InvalidOperationException("Invalid warp.");
                    World.warps.RemoveAll(x => x.id == warp.id);
                    World.warps.Add(warp);
                    Changed(peer, m.op, warp.name);
                    break;
                }
                case "deleteWarp":
                    Demand(peer, "world.edit");
                    CheckRevision(m);
                    World.warps.RemoveAll(x => x.id == m.id);
                    Changed(peer, m.op, m.id);
                    break;
                case "weaverReturn":
                    RequestWeaverReturn(peer);
                    break;
                case "teleportDecision":
                    ReplyPlayerTeleport(peer, m);
                    break;
                case "teleportPlayer":
                    RequestPlayerTeleport(peer, m, false);
                    break;
                case "bringPlayer":
                    RequestPlayerTeleport(peer, m, true);
                    break;
                case "warp":
                    UseSavedWarp(peer, m);
                    break;
                case "saveKit":
                {
                    Demand(peer, "kits.edit");
                    CheckRevision(m);
                    var kit = Transport.Parse<Kit>(m.json);
                    // Every row must name a catalog item, have an amount from 1 to MaxKitAmount
                    // and a chance from 0 to 100. The cooldown must be finite and between 0 and
                    // 3.1536e+07.
                    if (kit == null || kit.items == null || kit.items.Count > p.Policy.MaxKitEntries ||
                        string.IsNullOrEmpty(kit.id) || string.IsNullOrWhiteSpace(kit.name) || kit.name.Length > 100 ||
                        kit.cooldown < 0d || kit.cooldown > 3.1536e+07 || double.IsNaN(kit.cooldown) || double.IsInfinity(kit.cooldown) ||
                        kit.items.Any(x => x.amount < 1 || x.amount > p.Policy.MaxKitAmount || double.IsNaN(x.chance) || x.chance < 0d || x.chance > 100d || !p.Catalog.HasItem(x.prefab)))
                        throw new InvalidOperationException("Invalid kit items, chance or cooldown. Chance must be 0 to 100%. Server limits: " + p.Policy.MaxKitEntries.ToString() + " rows, " + p.Policy.MaxKitAmount.ToString() + " items per row.");
                    ValidateCostumeKit(kit);
                    World.kits.RemoveAll(x => x.id == kit.id);
                    World.kits.Add(kit);
                    Changed(peer, m.op, kit.name);
                    break;
                }
                case "deleteKit":
                    Demand(peer, "kits.edit");
                    CheckRevision(m);
                    if (World.spawners.Any(x => x.lootKit == m.id) || World.chests.Any(x => x.kit == m.id) || AuthoredGraphs().Any(x => x.nodes.Any(node => GraphReferences.Kind(node) == "Kit" && node.reference == m.id)))
                        throw new InvalidOperationException("Unlink this kit from spawners, chests and graphs first.");
                    World.kits.RemoveAll(x => x.id == m.id);
                    Changed(peer, m.op, m.id);
                    break;
                case "kit":
                {
                    var kit = World.kits.Find(x => x.id == m.id) ?? throw new InvalidOperationException("Kit missing.");
                    if (!kit.isPublic) Demand(peer, "items.spawn");
                    // The claim key combines the claimer's identity with the kit id, so each
                    // player has a separate claim per kit.
                    var claimKey = "kit:" + Identity(peer) + ":" + kit.id;
                    // Items are rolled and the claim token is obtained before the effect is sent.
                    // The token travels with the effect, and the claim can be released later when
                    // the client reports a failure.
                    var rolled = RollKit(kit);
                    var claimToken = Claim(claimKey, kit.cooldown, peer, false);
                    MintCostumeClaims(peer, rolled);
                    SendEffect(peer, new Packet { a = "Kit", json = Transport.Json(rolled, false) }, peer, claimToken, null, false);
                    Record(Identity(peer), "kit", kit.name, "", "");
                    PublishView(peer, null);
                    break;
                }
                case "saveCommunity":
                    Demand(peer, "community.edit");
                    CheckRevision(m);
                    World.welcome = Limit(m.a, 1000);
                    World.rules = Limit(m.text, 8000);
                    Changed(peer, m.op, "");
                    break;
                case "saveNotice":
                {
                    Demand(peer, "community.edit");
                    CheckRevision(m);
                    var notice = Transport.Parse<Notice>(m.json);
                    // The interval must be at least PlayerTeleportLifetime and at most 3.1536e+07.
                    // The text must be present and no longer than 1000 characters, and graph must
                    // be non-null.
                    if (notice == null || string.IsNullOrWhiteSpace(notice.id) || notice.id.Length > 64 ||
                        double.IsNaN(notice.interval) || notice.interval < PlayerTeleportLifetime || notice.interval > 3.1536e+07 ||
                        notice.text == null || notice.text.Length > 1000 || notice.graph == null)
                        throw new InvalidOperationException("Invalid schedule.");
                    // An empty graph id means a text-only schedule. A non-empty one also needs
                    // graphs.run and must name a published graph, not a draft.
                    if (notice.graph != "")
                    {
                        Demand(peer, "graphs.run");
                        if (!World.graphs.Any(x => x.id == notice.graph)) throw new InvalidOperationException("Publish the scheduled graph first.");
                    }
                    World.notices.RemoveAll(x => x.id == notice.id);
                    World.notices.Add(notice);
                    // Clears the schedule's stored time, so its timing starts again under the new
                    // settings.
                    noticeTimes.Remove(notice.id);
                    Changed(peer, m.op, notice.text);
                    break;
                }
                case "deleteNotice":
                    Demand(peer, "community.edit");
                    CheckRevision(m);
                    World.notices.RemoveAll(x => x.id == m.id);
                    noticeTimes.Remove(m.id);
                    Changed(peer, m.op, m.id);
                    break;
                case "announce":
                    Demand(peer, "community.edit");
                    Broadcast(new Packet { op = "notice", text = Limit(m.text, 1000), authoredText = true });
                    Record(Identity(peer), m.op, m.text, "", "");
                    break;
                case "report":
                    Record(Identity(peer), "Player report", Limit(m.text, GraveScanLimit), "", "");
                    p.Net.Reply(peer, new Packet { op = "status", text = "Report recorded for the admins." });
                    break;
                case "saveRole":
                {
                    Demand(peer, "roles.edit");
                    CheckRevision(m);
                    var role = Transport.Parse<Role>(m.json);
                    // Every capability must appear in Permissions.All. Roles are keyed by name, so
                    // saving an existing name replaces it.
                    if (role == null || string.IsNullOrWhiteSpace(role.name) || role.name.Length > 64 || role.capabilities == null ||
                        role.capabilities.Any(c => !Permissions.All.Contains(c)))
                        throw new InvalidOperationException("Invalid role.");
                    World.roles.RemoveAll(x => x.name == role.name);
                    World.roles.Add(role);
                    Changed(peer, m.op, role.name);
                    break;
                }
                case "assignRole":
                    Demand(peer, "roles.edit");
                    CheckRevision(m);
                    // An empty role name is allowed and means the identity's assignment is removed
                    // without a new one.
                    if (!World.roles.Any(x => x.name == m.b) && m.b != "") throw new InvalidOperationException("Role does not exist.");
                    World.assignments.RemoveAll(x => x.identity == m.a);
                    // Any earlier assignment for the identity is removed first, so each identity
                    // keeps at most one role.
                    if (m.b != "") World.assignments.Add(new Assignment { identity = Limit(m.a, 150), role = m.b });
                    Changed(peer, m.op, m.a + " → " + m.b);
                    break;
                case "note":
                {
                    Demand(peer, "players.moderate");
                    var noted = World.players.Find(x => x.identity == m.id);
                    // A note for an unknown identity is dropped without an error.
                    if (noted == null) break;
                    noted.note = Limit(m.text, GraveScanLimit);
                    Changed(peer, m.op, m.id);
                    break;
                }
                case "player":
                    PlayerAction(peer, m);
                    break;
                case "spawn":
                    Demand(peer, "items.spawn");
                    if (!p.Catalog.HasPrefab(m.a)) throw new InvalidOperationException("Network prefab unavailable.");
                    // The count is clamped to 1–20, so 0 becomes 1 and 50 becomes 20.
                    Spawn(m.a, Math.Max(1, Math.Min(20, m.number)), m.position, "admin");
                    Record(Identity(peer), m.op, m.a, "", "");
                    break;
                case "world":
                    Demand(peer, "world.edit");
                    if (m.a == "time")
                    {
                        if (double.IsNaN(m.value) || double.IsInfinity(m.value) || m.value < 0d || m.value >= 1d) throw new InvalidOperationException("Time must be 0–0.99.");
                        // Keeps the current whole day and sets the fraction within it. For
                        // example, with a day length of 1800 and a time of 5000, day is 2, and a
                        // value of 0.5 sets the time to 4500. This can move the clock backwards
                        // within a day.
                        var day = Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
                        ZNet.instance.SetNetTime((day + m.value) * EnvMan.instance.m_dayLengthSec);
                    }
                    else
                    {
                        if (m.a != "weather") throw new InvalidOperationException("Unknown world control.");
                        // An empty name is accepted and passed on as-is, which the status reply
                        // reports as natural weather restored. Any other name must match a known
                        // environment.
                        if (m.text != "" && !EnvMan.instance.m_environments.Any(x => x.m_name == m.text)) throw new InvalidOperationException("Environment unavailable.");
                        EnvMan.instance.SetForceEnvironment(m.text);
                        Broadcast(new Packet { op = "world", a = "weather", text = m.text });
                    }
                    Record(Identity(peer), m.op, m.a + " " + m.text, "", "");
                    p.Net.Reply(peer, new Packet { op = "status", text = m.a == "time" ? "World time updated." : m.text == "" ? "Natural weather restored." : "Weather: " + m.text });
                    break;
                default:
                    // Ops not matched by name fall through to these handlers in order. If none of
                    // them consumes the packet, the request is unknown.
                    if (WorldDecorationRequest(peer, m) ||
                        WarpPortalRequest(peer, m) ||
                        ChestRequest(peer, m) ||
                        QuestSpawnerRequest(peer, m) ||
                        ExtendedRequest(peer, m)) break;
                    throw new InvalidOperationException("Unknown WeaverEditor request.");
            }
        }
        catch (Exception e)
        {
            // Denial turns the exception text and op into the message sent to the peer. The raw
            // text still goes to the log below.
            var message = ActionMessages.Denial(e.Message, m.op);
            // World is rebuilt from the snapshot only for ops that took one, and only if
            // saveGeneration still matches. Otherwise the current World is kept.
            if (snapshot != null && saveGeneration == generation) World = Transport.Parse<WorldData>(snapshot);
            // On a content conflict, the peer also gets a fresh view, so its editor can reload the
            // current state.
            if (e is ContentConflict) PublishView(peer, null);
            // A failed player inventory request also gets an inventory packet carrying the
            // message, in addition to the general status.
            if (m.op == "player" && m.a == "Inventory")
                p.Net.Reply(peer, new Packet { op = "inventory", a = "player", peer = m.peer, text = message });
            p.Net.Reply(peer, new Packet { op = "status", flag = true, text = message });
            p.LogWarning("WeaverEditor request " + m.op + ": " + e.Message);
        }
        finally
        {
            pendingEdit = editBeforeTransport;
        }
    }
}
