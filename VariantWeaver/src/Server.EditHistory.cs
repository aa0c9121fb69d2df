/*
 * Keeps the server's world objects, edit history and settings in step with the stored world data,
 * and answers several admin requests. Encounter creatures are indexed from network objects, and
 * NPC definitions are pushed onto their live objects. Area cleanup runs in two steps: a preview is
 * stored under a token, and a later confirm checks every entity again. Edits to NPCs, zones,
 * spawners and chests are kept as before and after JSON pairs that can be undone. Mutating
 * requests snapshot `World` and restore it on failure unless `saveGeneration` has moved. Settings
 * changes are applied as one batch, rolled back on error, and then rebroadcast.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Rebuilds the runtime encounter lookup from the world's objects.
        /// </summary>
        private void ReconcileEncounterIds()
        {
            // Clearing first means ids of objects that no longer exist do not survive the rebuild.
            // The object table is read from ZDOMan's private `m_objectsByID` field by reflection;
            // if that yields null the lookup stays empty.
            encounterSpawns.Clear();
            var objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) return;
            foreach (ZDO z in objects.Values)
            {
                string encounter = z.GetString("vw_encounter", "");
                if (string.IsNullOrEmpty(encounter)) continue;
                // Groups object ids by their `vw_encounter` tag. For example, three objects tagged
                // "a" and one tagged "b" give two lists, holding 3 ids and 1 id. Untagged objects
                // are skipped.
                if (!encounterSpawns.TryGetValue(encounter, out var ids)) encounterSpawns[encounter] = ids = new List<ZDOID>();
                ids.Add(z.m_uid);
            }
        }

        private void DestroyNpc(Npc npc)
        {
            // Matches every NPC object whose `vw_id` equals this NPC's id, not only the stored id
            // pair, so duplicates are removed as well.
            foreach (ZDO z in NpcObjects().Where(z => z.GetString("vw_id", "") == npc.id)) DestroyNpcObject(z);
            // Zeroing the stored pair is what lets `UpdateNpc` tell a disabled NPC that has no
            // object apart from one that still needs destroying.
            npc.zdoUser = 0; npc.zdoId = 0;
            dirty = true;
        }

        private void UpdateNpc(Npc npc)
        {
            if (!npc.enabled)
            {
                // A disabled NPC is only torn down while it still records an object id; otherwise
                // there is nothing to remove.
                if (npc.zdoId != 0) DestroyNpc(npc);
                return;
            }
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(npc.zdoUser, npc.zdoId));
            if (z == null)
            {
                // With no live object, a fresh `VW_Npc` is instantiated at the stored position and
                // yaw. If the prefab is not registered, or the instance has no network object, the
                // method returns without recording anything.
                GameObject prefab = ZNetScene.instance.GetPrefab("VW_Npc");
                if (!prefab) return;
                z = UnityEngine.Object.Instantiate(prefab, Plugin.Unity(npc.position), Quaternion.Euler(0, npc.yaw, 0)).GetComponent<ZNetView>().GetZDO();
                if (z == null) return;
                npc.zdoUser = z.m_uid.UserID; npc.zdoId = z.m_uid.ID;
                dirty = true;
            }

            // The NPC's own JSON serves as the sync key. Fields are written only when that JSON or
            // the talk flag differs, which avoids rewriting network data on every pass.
            string config = Transport.Json(npc, false);
            // An NPC is interactive when a placed shop points at it or its graph is published.
            // When `vendors` is null, `?.` yields null and `== true` turns that into false.
            bool interactive = vendors?.State.shops.Any(s => s.placed && s.npc.id == npc.id) == true ||
                               World.graphs.Any(g => g.id == npc.graph && g.published);
            if (z.GetString("vw_config", "") != config || z.GetBool("vw_talk") != interactive)
            {
                Npc old = Transport.Parse<Npc>(z.GetString("vw_config", ""));
                // A missing or unparsable old config counts as moved. Otherwise any positional
                // difference at all, since the test is squared distance above zero, counts as a
                // move.
                bool moved = old == null || old.position.DistanceSquared(npc.position) > 0;
                // Ownership is taken before writing so that this server's values are the ones that
                // win.
                z.SetOwner(ZNet.GetUID());
                z.Set("vw_id", npc.id);
                z.Set("vw_talk", interactive);
                z.Set("vw_config", config);
                if (moved)
                {
                    z.SetPosition(Plugin.Unity(npc.position));
                    z.Set("vw_walk", 0f);
                    z.Set("vw_patrolTarget", Plugin.Unity(npc.position));
                    z.Set("vw_patrolRoute", "");
                    z.Set("vw_patrolPoint", 0);
                    z.Set("vw_patrolUntil", 0L);
                }
                // `old` is never null when this reads `old.yaw`, because a null `old` already made
                // `moved` true and short-circuits the test.
                if (moved || old.yaw != npc.yaw) z.SetRotation(Quaternion.Euler(0, npc.yaw, 0));
            }
            // Appearance is checked on every call, separately from the config, so it is
            // republished even when the config is unchanged.
            if (!NpcAppearance.Matches(z, npc))
            {
                z.SetOwner(ZNet.GetUID());
                NpcAppearance.Publish(z, npc);
            }
        }

        private GraphEngine NewEngine() => new GraphEngine(this)
        {
            // This allows long dialogs and awaited work while still yielding to Valheim's tick.
            MaxStepsPerTick = 256,
            MaxMillisecondsPerTick = 2,
        };

        private void ReserveCreatureSpawns(GameObject prefab, int count)
        {
            // A prefab without a `Character` component returns early and uses no budget at all.
            Character creature = prefab ? prefab.GetComponent<Character>() : null;
            if (!prefab || !creature) return;

            // Per-second budget for direct spawns.
            if (Now - spawnWindow >= 1) { spawnWindow = Now; spawnedThisWindow = 0; }
            // Example: with 4 already spawned this window, a request for 3 and a burst limit of 6,
            // 4 + 3 = 7 exceeds the limit and the request throws.
            if (spawnedThisWindow + count > p.SpawnBurstLimit)
                throw new InvalidOperationException("WeaverEditor spawn rate limit reached. Add a short Wait before retrying.");

            // Count existing graph-created creatures; never mutate unrelated Valheim creatures.
            int active = 0;
            // Only ids in the encounter lookup are counted. An entry counts when its object still
            // exists, its prefab has a `Character`, and its health is above 0. A missing health
            // value defaults to 1 and so counts as alive.
            foreach (List<ZDOID> ids in encounterSpawns.Values)
                foreach (ZDOID id in ids)
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z == null) continue;
                    GameObject existing = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (existing && existing.GetComponent<Character>() && z.GetFloat(ZDOVars.s_health, 1) > 0) active++;
                }
            if (active + count > p.CreatureLimit)
                throw new InvalidOperationException($"WeaverEditor's active creature limit is {p.CreatureLimit}. Clear an encounter before spawning more.");
            spawnedThisWindow += count;
        }

        private Dictionary<string, double> PersonalClaims(long peer)
        {
            var result = new Dictionary<string, double>();
            string identity = Identity(peer);
            // Claims are stored per identity as "warp:identity:id", but the result is keyed
            // without the identity. Only claims whose expiry is still in the future are returned,
            // as id to expiry time.
            foreach (Warp w in World.warps) if (World.claims.TryGetValue("warp:" + identity + ":" + w.id, out var until) && until > Now) result["warp:" + w.id] = until;
            foreach (Kit k in World.kits) if (World.claims.TryGetValue("kit:" + identity + ":" + k.id, out var until) && until > Now) result["kit:" + k.id] = until;
            return result;
        }
        private void StorageInfo(long peer)
        {
            Demand(peer, "history.view");
            // Each figure is the byte count of that part serialized on its own. `other` is the
            // remainder, clamped at zero.
            int total = ContentTransfer.ByteCount(Transport.Json(World, false));
            int graphs = ContentTransfer.ByteCount(Transport.Json(World.graphs, false));
            int drafts = ContentTransfer.ByteCount(Transport.Json(World.drafts, false));
            int history = ContentTransfer.ByteCount(Transport.Json(World.history, false));
            p.Net.Reply(peer, new Packet { op = "storageSummary", json = Transport.Json(new StorageSummary {
                total = total, limit = p.ContentLimitBytes, graphs = graphs, drafts = drafts, history = history,
                other = Math.Max(0, total - graphs - drafts - history), revisions = World.history.Count,
                retain = p.HistoryCleanupRetain, canPrune = Owner(peer) && p.Policy.AllowHistoryCleanup }, false) });
        }
        private void PruneHistory(long peer, Packet packet)
        {
            // Ownership and the revision check both come before any work, so a stale or
            // unauthorised request changes nothing.
            if (!Owner(peer)) throw new InvalidOperationException("Only the server owner can clean stored revisions.");
            CheckRevision(packet);
            int retain = p.HistoryCleanupRetain;
            // `RevisionRetention.Keep` decides which revisions survive. When it drops none, the
            // peer gets a status message and fresh storage figures, and no backup is written.
            List<Graph> kept = RevisionRetention.Keep(World.history, retain);
            int removed = World.history.Count - kept.Count;
            if (removed == 0) { p.Net.Reply(peer, new Packet { op = "status", text = "No earlier revisions need cleanup." }); StorageInfo(peer); return; }
            string before = Transport.Json(World, false);
            string dir = Path.Combine(Path.GetDirectoryName(path), "backups");
            Directory.CreateDirectory(dir);
            // The backup name combines the world file name, a UTC timestamp and 8 characters of a
            // new id, so two prunes in the same second still get distinct files.
            string backup = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + "-history-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Id.New().Substring(0, 8) + ".json");
            // The full world is written to disk before history is replaced, so the dropped
            // revisions remain recoverable from the backup.
            File.WriteAllText(backup, before);
            long generation = saveGeneration;
            // On failure the in-memory world reverts to the snapshot only if `saveGeneration`
            // still equals the value captured before the change. The exception is then rethrown.
            try { World.history = kept; Changed(peer, "pruneHistory", removed + " old revisions; backup: " + Path.GetFileName(backup)); StorageInfo(peer); }
            catch { if (saveGeneration == generation) World = Transport.Parse<WorldData>(before); throw; }
        }
        private bool ExtendedRequest(long peer, Packet m)
        {
            // Returns true when it handles the op and false otherwise, so the caller can try other
            // handlers.
            switch (m.op)
            {
                case "cleanupPreview":
                    {
                        Demand(peer, "world.edit");
                        // Requires a finite centre, a radius from 1 to 100 inclusive, and a kind
                        // of exactly "Items" or "Creatures".
                        if (!m.position.Finite || m.value < 1 || m.value > 100 || !new[] { "Items", "Creatures" }.Contains(m.a)) throw new InvalidOperationException("Cleanup needs a 1–100 meter radius and Items or Creatures.");
                        var all = AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                        // `Take(1001)` stops the scan at the first match past the cap, which is
                        // enough to detect an over-limit selection.
                        var ids = all.Values.Where(z => CleanupMatch(z, m.a, m.position, (float)m.value)).Take(1001).Select(z => z.m_uid).ToList();
                        if (ids.Count > 1000) throw new InvalidOperationException("Over 1,000 matches. Use a smaller radius.");
                        // Each peer holds at most one plan, so an earlier preview token stops
                        // working once a new preview is made.
                        foreach (string stale in cleanupPlans.Where(p => p.Value.peer == peer).Select(p => p.Key).ToArray()) cleanupPlans.Remove(stale);
                        string token = Id.New(); cleanupPlans[token] = new Cleanup { peer = peer, expiry = Now + 60, ids = ids, center = m.position, radius = (float)m.value, kind = m.a };
                        // The preview text lists how many of each prefab matched. Objects whose
                        // prefab cannot be resolved are grouped as "Unknown".
                        string names = string.Join("\n", ids.Select(id => all[id]).GroupBy(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "Unknown").Select(g => g.Key + ": " + g.Count()));
                        p.Net.Reply(peer, new Packet { op = "cleanupPreview", id = token, text = ids.Count + " " + m.a + " selected. Preview expires in 60 seconds.\n" + names });
                        return true;
                    }
                case "cleanupConfirm":
                    {
                        Demand(peer, "world.edit");
                        // A token only works for the peer that made it and only until 60 seconds
                        // have passed. Removing it before deleting anything means it cannot be
                        // confirmed twice.
                        if (!cleanupPlans.TryGetValue(m.id, out var plan) || plan.peer != peer || plan.expiry < Now) throw new InvalidOperationException("Preview expired. Generate a new preview.");
                        cleanupPlans.Remove(m.id);
                        int n = 0;
                        // Each stored id is checked again against the kind and area, because
                        // objects may have moved or vanished since the preview. `n` counts only
                        // the objects actually destroyed.
                        foreach (ZDOID id in plan.ids) { ZDO z = ZDOMan.instance.GetZDO(id); if (z != null && CleanupMatch(z, plan.kind, plan.center, plan.radius)) { ZDOMan.instance.DestroyZDO(z); n++; } }
                        Record(Identity(peer), "Cleanup", n + " " + plan.kind, "", "");
                        p.Net.Reply(peer, new Packet { op = "status", text = "Removed " + n + " previewed entities." });
                        return true;
                    }
                case "inspect":
                    {
                        Demand(peer, "world.edit");
                        ZDO z = ParseZdo(m.id) ?? throw new InvalidOperationException("Object no longer exists.");
                        p.Net.Reply(peer, new Packet { op = "inspection", id = m.id, text = InspectReport(z) });
                        return true;
                    }
            }
            return false;
        }
        private bool CleanupMatch(ZDO z, string kind, Vec center, float radius)
        {
            // Invalid objects and objects outside the radius are rejected by squared distance,
            // which avoids a square root.
            if (z == null || !z.IsValid() || center.DistanceSquared(Plugin.Data(z.GetPosition())) > radius * radius) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            // Player and NPC objects are never cleanup targets. Any kind other than "Items" is
            // treated as creatures.
            if (!prefab || prefab.name == "Player" || prefab.name == "VW_Npc") return false;
            return kind == "Items" ? prefab.GetComponent<ItemDrop>() != null : prefab.GetComponent<Character>() != null;
        }
        private ZDO ParseZdo(string text)
        {
            string[] p = (text ?? "").Split(':');
            // Expects the text "user:id". A wrong part count or a failed parse gives null instead
            // of throwing.
            return p.Length == 2 && long.TryParse(p[0], out long user) && uint.TryParse(p[1], out uint id) ? ZDOMan.instance.GetZDO(new ZDOID(user, id)) : null;
        }

        /// <summary>
        /// Kinds not in the list fall back to the `world.edit` capability.
        /// </summary>
        private static string EditCapability(string kind)
            => kind == "Chest" ? "chests.edit" : kind == "Spawner" ? "spawners.edit" : kind == "Zone" ? "zones.edit" : kind == "Npc" ? "npcs.edit" : "world.edit";
        private object EditObject(string kind, string id)
            => kind == "Chest" ? (object)World.chests.Find(x => x.id == id) : kind == "Spawner" ? World.spawners.Find(x => x.id == id) : kind == "Zone" ? World.zones.Find(x => x.id == id) : kind == "Npc" ? (object)World.npcs.Find(x => x.id == id) : null;
        /// <summary>
        /// An absent object becomes "", which is how the before and after fields mark creation and
        /// deletion. The two network id fields and `nextAllowed` are stripped, so runtime
        /// bookkeeping alone never counts as an edit.
        /// </summary>
        private static string EditJson(object value)
        {
            if (value == null) return "";
            JObject obj = JObject.Parse(Transport.Json(value, false)); obj.Remove("zdoUser"); obj.Remove("zdoId"); obj.Remove("nextAllowed");
            return obj.ToString(Formatting.None);
        }
        private WorldEdit CaptureEdit(long peer, Packet m)
        {
            // Derives the kind from the op; for example, "deleteZone" gives "Zone". Any other op
            // returns null and nothing is recorded.
            string kind = new[] { "Npc", "Zone", "Spawner", "Chest" }.FirstOrDefault(k => m.op == "save" + k || m.op == "delete" + k);
            if (kind == null) return null;
            // A save reads the target id from its JSON payload, while a delete carries the id
            // directly in `m.id`.
            string id = m.op.StartsWith("save", StringComparison.Ordinal) ? (string)JObject.Parse(m.json)["id"] : m.id;
            return new WorldEdit { actor = Identity(peer), kind = kind, target = id, before = EditJson(EditObject(kind, id)), time = Now, label = m.op + " · " + id };
        }
        private void FinishEdit(string label)
        {
            if (pendingEdit == null) return;
            // `pendingEdit` is cleared first so the same edit is never finished twice. Edits whose
            // before and after JSON are identical are then dropped.
            var edit = pendingEdit; pendingEdit = null; edit.after = EditJson(EditObject(edit.kind, edit.target));
            if (edit.before == edit.after) return;
            // The name comes from the after state, or from the before state for a deletion, and
            // falls back to the given label. This yields labels such as "Changed Zone: Mine".
            string name = (string)(JObject.Parse(edit.after == "" ? edit.before : edit.after)["name"]) ?? label;
            edit.label = (edit.before == "" ? "Created " : edit.after == "" ? "Deleted " : "Changed ") + edit.kind + ": " + name;
            World.edits.Add(edit);
            while (World.edits.Count > 30 || World.edits.Sum(e => e.before.Length + e.after.Length) > 100000) World.edits.RemoveAt(0);
        }
        private void UndoWorldEdit(long peer, Packet m)
        {
            Demand(peer, "history.view"); CheckRevision(m);
            var edit = World.edits.Find(x => x.id == m.id) ?? throw new InvalidOperationException("This change is no longer available.");
            // Undo needs `history.view` and also the edit capability for that object's kind.
            Demand(peer, EditCapability(edit.kind));
            // Only the newest change to an object can be undone, because its current JSON must
            // equal this edit's after state.
            if (EditJson(EditObject(edit.kind, edit.target)) != edit.after) throw new InvalidOperationException("This object changed again. Undo its newer change first.");
            // An empty before state means the undo deletes a created object. That is refused while
            // any graph node or quest still references the object.
            if (edit.before == "" && (AuthoredGraphs().Any(g => g.nodes.Any(n => n.reference == edit.target)) || World.quests.Any(q => q.npc == edit.target || q.spawner == edit.target))) throw new InvalidOperationException("Unlink graphs and waiting quests from this object before removing it.");
            if (edit.kind == "Zone" && edit.before == "" && World.spawners.Any(spawner => spawner.patrolMode == "Zone" && spawner.patrolZone == edit.target))
                throw new InvalidOperationException("Choose another patrol area for linked spawners before removing this zone.");
            string before = Transport.Json(World, false); long generation = saveGeneration;
            try
            {
                // Undo restores the complete prior object; it is subject to the same server
                // validation as a fresh save rather than trusting old client data.
                if (edit.kind == "Npc")
                {
                    Npc current = World.npcs.Find(x => x.id == edit.target);
                    Npc restored = edit.before == "" ? null : Transport.Parse<Npc>(edit.before);
                    // The restored NPC takes over the current object id pair, so reconciliation
                    // below updates the existing live object instead of spawning a new one.
                    if (restored != null) { ValidateNpc(restored); restored.zdoUser = current?.zdoUser ?? 0; restored.zdoId = (uint)(current?.zdoId ?? 0); }
                    World.npcs.RemoveAll(x => x.id == edit.target); if (restored != null) World.npcs.Add(restored);
                }
                else if (edit.kind == "Zone")
                {
                    Zone restored = edit.before == "" ? null : Transport.Parse<Zone>(edit.before);
                    if (restored != null) ValidateZone(restored);
                    // Any occupant tracking kept for this zone is dropped whether the zone is
                    // restored or removed.
                    World.zones.RemoveAll(x => x.id == edit.target); if (restored != null) World.zones.Add(restored); occupants.Remove(edit.target);
                }
                else if (edit.kind == "Spawner")
                {
                    Spawner restored = edit.before == "" ? null : Transport.Parse<Spawner>(edit.before);
                    // `nextAllowed` is not part of the stored JSON, so the spawner's current
                    // cooldown is carried over.
                    if (restored != null) { ValidateSpawner(restored); restored.nextAllowed = World.spawners.Find(x => x.id == edit.target)?.nextAllowed ?? 0; }
                    World.spawners.RemoveAll(x => x.id == edit.target); if (restored != null) World.spawners.Add(restored);
                }
                else if (edit.kind == "Chest")
                {
                    EventChest current = World.chests.Find(x => x.id == edit.target);
                    EventChest restored = edit.before == "" ? null : Transport.Parse<EventChest>(edit.before);
                    // The chest keeps its live object ids, and `ChestCooldowns.Update` is given
                    // both the current and the restored chest.
                    if (restored != null) { ValidateChest(restored); restored.zdoUser = current?.zdoUser ?? 0; restored.zdoId = (uint)(current?.zdoId ?? 0); ChestCooldowns.Update(World, current, restored, Now); }
                    World.chests.RemoveAll(x => x.id == edit.target); if (restored != null) World.chests.Add(restored);
                }
                World.edits.Remove(edit); Changed(peer, "Undo world change", edit.label);
            }
            catch { if (saveGeneration == generation) World = Transport.Parse<WorldData>(before); throw; }
            // Reconcile the matching live object.
            if (edit.kind == "Npc")
            {
                Npc npc = World.npcs.Find(x => x.id == edit.target);
                // An NPC missing after undo was a creation, so `edit.after` holds its JSON. That
                // JSON supplies the id that `DestroyNpc` matches on.
                if (npc != null) UpdateNpc(npc); else DestroyNpc(Transport.Parse<Npc>(edit.after));
            }
            if (edit.kind != "Chest") return;
            EventChest c = World.chests.Find(x => x.id == edit.target);
            if (c != null) UpdateChest(c);
            else { EventChest old = Transport.Parse<WorldData>(before).chests.Find(x => x.id == edit.target); if (old != null) DestroyChest(old); }
        }
        // Sends only when the receiving connection or setting revision changed. The connection
        // reference resets this automatically after reconnects or world loads.
        internal void PublishServerConfiguration(long peer)
        {
            if (peer == 0) return;
            ZRpc connection = ZNet.instance?.GetPeer(peer)?.m_rpc;
            if (connection == null) return;
            // A stored entry only suppresses sending when it refers to the same connection object
            // and the same settings revision.
            if (deliveredConfiguration.TryGetValue(peer, out var delivered) &&
                ReferenceEquals(delivered.Item1, connection) &&
                delivered.Item2 == p.ServerConfigurationRevision) return;
            p.Net.Reply(peer, ServerConfigurationPacket());
            deliveredConfiguration[peer] = (connection, p.ServerConfigurationRevision);
        }
        internal void BroadcastServerConfiguration()
        {
            // Iterates over a copy of `connected`.
            foreach (long peer in connected.ToArray()) PublishServerConfiguration(peer);
            // The map contains live RPC tokens. Release it after a disconnect so old
            // sessions never keep their connection references alive.
            foreach (long peer in deliveredConfiguration.Keys.Where(peer => !connected.Contains(peer)).ToArray())
                deliveredConfiguration.Remove(peer);
        }
        private Packet ServerConfigurationPacket()
        {
            // Export and serialize the settings only after their revision changed;
            // routine broadcasts need not reserialize them.
            if (configurationJsonRevision != p.ServerConfigurationRevision)
            {
                // The JSON is cached together with the revision it was built from. Only a revision
                // change causes a rebuild.
                configurationJson = Transport.Json(ServerConfigurationRules.Export(p.Config), false);
                configurationJsonRevision = p.ServerConfigurationRevision;
            }
            return new Packet { op = "serverConfiguration", json = configurationJson };
        }
        private bool ServerConfigurationRequest(long peer, Packet request)
        {
            if (request.op != "serverConfigurationSet") return false;
            // The reply echoes the request token and is sent on both success and failure.
            var reply = new Packet { op = "serverConfigurationStatus", token = request.token };
            var original = new Dictionary<ConfigEntryBase, object>();
            // The caller's `SaveOnConfigSet` setting is restored in `finally`, whatever the
            // outcome.
            bool savedOnChange = p.Config.SaveOnConfigSet;
            try
            {
                if (!Owner(peer))
                    throw new InvalidOperationException("Only server admins can change server settings.");
                // Tokens may be up to 64 characters and the payload up to 262144 UTF-8 bytes.
                if (request.token == null || request.token.Length > 64 || request.json == null ||
                    System.Text.Encoding.UTF8.GetByteCount(request.json) > 262144)
                    throw new InvalidOperationException("That settings request is too large.");
                if (configurationRequests.TryGetValue(peer, out double allowed) && Now < allowed)
                    throw new InvalidOperationException("Wait a moment before changing more settings.");
                // The 0.2 second throttle is set before parsing, so a malformed request also
                // starts the wait.
                configurationRequests[peer] = Now + .2;

                List<ServerConfigurationValue> values = Transport.Parse<List<ServerConfigurationValue>>(request.json);
                // A batch must hold between 1 and 128 entries.
                if (values == null || values.Count == 0 || values.Count > 128)
                    throw new InvalidOperationException("Choose at least one server setting.");
                var wrote = new Dictionary<ConfigEntryBase, object>();
                foreach (ServerConfigurationValue requested in values)
                {
                    if (requested == null)
                        throw new InvalidOperationException("Choose a known server setting.");
                    ConfigEntryBase entry = ServerConfigurationRules.Find(p.Config, requested.section, requested.key) ??
                        throw new InvalidOperationException("Choose a known server setting.");
                    if (wrote.ContainsKey(entry))
                        throw new InvalidOperationException("That setting is listed more than once.");
                    // The external file is still authoritative. Refuse a stale update instead of
                    // silently overwriting an administrator's direct edit since the last view.
                    if (entry.GetSerializedValue() != requested.expected)
                        throw new InvalidOperationException("That setting changed on the server. Review its current value and try again.");
                    // Every value is converted before any entry is touched, so one bad value
                    // aborts the whole batch with nothing written.
                    wrote.Add(entry, ServerConfigurationRules.ReadValue(entry, requested.value));
                }

                // Apply the whole batch, then save the file once.
                p.Config.SaveOnConfigSet = false;
                foreach (var pair in wrote)
                {
                    // Only entries that were actually assigned get an original value recorded. If
                    // a later assignment or the save throws, the catch puts those entries back.
                    original[pair.Key] = pair.Key.BoxedValue;
                    pair.Key.BoxedValue = pair.Value;
                }
                p.Config.Save();
                reply.text = "Server settings saved.";
                BroadcastSharedSettings();
            }
            catch (Exception error)
            {
                // `flag` marks failure. Either way the reply carries the current exported
                // settings, so the client can show the real state.
                reply.flag = true; reply.text = error.GetBaseException().Message;
                foreach (var pair in original) pair.Key.BoxedValue = pair.Value;
            }
            finally { p.Config.SaveOnConfigSet = savedOnChange; }
            reply.json = Transport.Json(ServerConfigurationRules.Export(p.Config), false);
            p.Net.Reply(peer, reply);
            return true;
        }
        internal void BroadcastSharedSettings()
        {
            // Does nothing while `path` is empty.
            if (path == "") return;
            var settings = new SharedSettings { policy = p.Policy, imageLimits = WorldImageRules.ServerLimits,
                audioMaximumFileMb = p.AudioMaximumFileMb.Value, actionMessages = MessageSettings.Export(),
                playerMenuVisibility = p.ExportPlayerMenuVisibility() };
            Broadcast(new Packet { op = "settings", json = Transport.Json(settings, false) });
            BroadcastServerConfiguration();
            // A live editor follows the server's current visibility policy.
            foreach (long peer in playerMenuPreviews.Keys.ToArray())
            {
                // Each preview refresh is wrapped on its own, so one failure is logged and the
                // remaining peers still refresh.
                try { PublishPlayerMenuPreview(peer); }
                catch (Exception error) { p.LogWarning("Player menu preview could not refresh: " + error.GetBaseException().Message); }
            }
        }
    }
}
