/*
 * Keeps local recovery copies of the graph being edited, tracks its save state against the server
 * copy, and drives autosave both to disk and to the server. TickGraphRecovery is the periodic
 * scan: it notices edits, sets the save label, writes a recovery draft when the interval has
 * passed, and sends a server autosave when the graph is valid and has stopped changing. Saves seen
 * by TrackEditorSave stay pending until ObserveEditorSave finds the server copy equal to the
 * editor content; then the recovery files go and the baseline moves forward. Recovered drafts are
 * gathered from memory and disk, opened with their baseline digest to flag conflicts, and compared
 * node by node with the server copy. The same area also hosts the encounter builder and the
 * per-entity local edits for the NPC, zone, chest and spawner editors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Writes a draft only while the editor content differs from the server copy; when they
        /// match, any existing recovery for the graph is deleted instead.
        /// </summary>
        private void WriteRecoveryDraft()
        {
            // Because && binds tighter than ||, this returns when there is no graph, or when the
            // world name is blank and no recovery world has been fixed yet.
            if (graph == null || string.IsNullOrWhiteSpace(p.View.world.world) && recoveryWorld == "") return;
            if (recoveryWorld == "") recoveryWorld = CurrentRecoveryWorld();
            lastRecoveryWrite = p.Now;
            try
            {
                string current = GraphContent(graph);
                string server = GraphContent(ServerDraft(graph.id));
                if (current == server)
                {
                    RemoveRecovery(graph.id);
                    return;
                }
                // The baseline is the digest of the server content the first time this graph is
                // written and is then kept, so every later draft records which server version its
                // edits started from; OpenRecoveryDraft compares it with the server to detect a
                // conflict.
                if (!recoveryBaselines.TryGetValue(graph.id, out string baseline)) baseline = recoveryBaselines[graph.id] = Digest(server);
                // When the newest draft already holds this exact content on the same baseline,
                // nothing is written, but the timer still restarts so the next attempt waits a
                // full interval.
                if (recoveryDrafts.TryGetValue(graph.id, out RecoveryDraft newest) && newest.baseline == baseline && GraphContent(newest.graph) == current)
                {
                    lastRecoveryWrite = p.Now;
                    return;
                }
                RecoveryDraft record = new RecoveryDraft { world = recoveryWorld, baseline = baseline, time = p.Now, graph = Copy(graph) };
                string json = Transport.Json(record, false);
                // Drafts larger than 16777216 bytes (16 MiB) are skipped without a warning.
                if (ContentTransfer.ByteCount(json) > 16777216) return;
                string path = RecoveryPath(graph.id);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a .tmp file first and then replacing or moving it means a failed
                // write leaves the previous recovery file rather than a partial one.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, json);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                // The in-memory copy is updated only after the file is in place, so a failed write
                // keeps the older draft as the newest.
                recoveryDrafts[graph.id] = record;
                lastRecoveryWrite = p.Now;
            }
            catch (Exception exception) { p.LogWarning("Could not save local draft recovery: " + exception.Message); }
        }
        /// <summary>
        /// Removes the in-memory draft, then deletes matching files in the current world scope one
        /// by one until Existing reports none; with no recovery world set only the memory entry is
        /// cleared.
        /// </summary>
        private void RemoveRecovery(string id)
        {
            recoveryDrafts.Remove(id);
            if (recoveryWorld == "") return;
            try
            {
                string path;
                while ((path = LocalRecordPaths.Existing(RecoveryDirectory, recoveryWorld, Digest(id))) != null) File.Delete(path);
            }
            catch (Exception exception) { p.LogWarning("Could not clear a recovery draft: " + exception.Message); }
        }
        /// <summary>
        /// Runs at most once per unit of p.Now, because the next scan time is set to now plus 1
        /// before any work is done.
        /// </summary>
        private void TickGraphRecovery()
        {
            if (graph == null || p.Now < nextRecoveryScan) return;
            nextRecoveryScan = p.Now + 1;
            string current = GraphContent(graph);
            // lastGraphChange records when the content or the open graph last changed; the server
            // autosave below waits until 3 have passed since then.
            if (observedGraphId != graph.id || current != lastGraphJson)
            {
                observedGraphId = graph.id;
                lastGraphJson = current;
                lastGraphChange = p.Now;
            }
            bool unsaved = current != GraphContent(ServerDraft(graph.id));
            // A save requested less than 30 ago shows as in progress; older requests are pruned at
            // the end of this method.
            if (pendingEditorSaves.TryGetValue("graph:" + graph.id, out double requested) && p.Now - requested < 30) graphSaveState = "Saving…";
            else if (unsaved) graphSaveState = recoveredGraph ? "Recovered draft · unsaved" : "Unsaved changes";
            else graphSaveState = p.View.world.graphs.Any(candidate => candidate.id == graph.id && GraphContent(candidate) == current) ? "Published" : "Draft saved";
            // Local recovery writes follow the autosave interval: with GraphAutosaveSeconds at 20
            // and the last write at 100, the next write can happen on the first scan at 120 or
            // later.
            if (unsaved && p.GraphAutosaveEnabled.Value && p.Now - lastRecoveryWrite >= p.GraphAutosaveSeconds.Value)
                WriteRecoveryDraft();

            // Server autosave needs every condition: unsaved edits, the panel open on the Weaver
            // tab, both the client option and the server policy enabled, graphs.edit permission, 3
            // of quiet since the last edit, no save already pending, and a graph with no
            // validation errors.
            if (unsaved && Open && tab == "Weaver" && p.GraphAutosaveToServer.Value &&
                p.View.policy.AllowDraftAutosave && p.Can("graphs.edit") && p.Now - lastGraphChange >= 3 &&
                p.Now - lastServerAutosave >= Math.Max(10, p.GraphAutosaveSeconds.Value) &&
                !pendingEditorSaves.ContainsKey("graph:" + graph.id) && Nodes.Validate(graph, null, null).Count == 0)
            {
                // The timestamp is set before sending so the following scans do not send the same
                // autosave again.
                lastServerAutosave = p.Now;
                Send(new Packet { op = "saveGraph", a = "autosave", json = Transport.Json(graph, false) });
            }
            // Keys are copied with ToArray first because removing from the dictionary while
            // enumerating it would throw.
            foreach (string key in pendingEditorSaves.Where(pair => p.Now - pair.Value > 30).Select(pair => pair.Key).ToArray()) pendingEditorSaves.Remove(key);
        }
        private string GraphSaveLabel(Graph current)
        {
            if (current == null) return "";
            // Until the scan has observed this graph id, the stored label may belong to another
            // graph, so a neutral text is shown.
            if (observedGraphId != current.id) return "Checking save state…";
            return graphSaveState;
        }
        private void SaveGraphDraft()
        {
            if (graph == null) return;
            Send(new Packet { op = "saveGraph", json = Transport.Json(graph, false) });
        }
        private void PublishCurrentGraph() { ReviewGraphPublish(false); }
        private void DeleteCurrentGraph()
        {
            // Only one delete is in flight at a time; pendingGraphDelete is cleared by a failed
            // status or by ResetGraphRecovery.
            if (graph == null || pendingGraphDelete != "") return;
            // A graph with no server copy is removed locally without sending any request.
            if (ServerDraft(graph.id) == null)
            {
                DeleteUnsavedGraph();
                return;
            }
            pendingGraphDelete = graph.id;
            p.Status = "Deleting graph…";
            // The current world revision is sent in value along with the id.
            Send(new Packet { op = "deleteGraph", id = graph.id, value = p.View.world.revision });
        }
        /// <summary>
        /// Only saveGraph and publishGraph packets matter; the graph id is read from the packet
        /// JSON and marked pending with the current time.
        /// </summary>
        private void TrackEditorSave(Packet packet)
        {
            if (packet.op != "saveGraph" && packet.op != "publishGraph") return;
            Graph saved = Transport.Parse<Graph>(packet.json);
            if (saved != null)
            {
                pendingEditorSaves["graph:" + saved.id] = p.Now;
                graphSaveState = "Saving…";
                BeforeGraphSwitch();
            }
        }
        /// <summary>
        /// A save counts as done once the server copy equals the editor content; until then nothing
        /// changes here.
        /// </summary>
        private void ObserveEditorSave()
        {
            if (graph == null) return;
            string current = GraphContent(graph);
            if (current != GraphContent(ServerDraft(graph.id)))
                return;

            pendingEditorSaves.Remove("graph:" + graph.id);
            RemoveRecovery(graph.id);
            // Moving the baseline to the saved content makes later drafts start from this server
            // version, so they are not flagged as conflicts.
            recoveryBaselines[graph.id] = Digest(current);
            recoveredGraph = recoveryConflict = false;
            // Zero forces the next TickGraphRecovery call to rescan at once.
            nextRecoveryScan = 0;
        }
        /// <summary>
        /// Only a failure does anything: it clears the pending delete and every pending save so
        /// labels and autosave resume on the next scan.
        /// </summary>
        public void EditorSaveStatus(bool failed)
        {
            if (failed)
            {
                pendingGraphDelete = "";
                pendingEditorSaves.Clear();
                nextRecoveryScan = 0;
            }
        }
        /// <summary>
        /// Full reset of recovery state, including the fixed recovery world, cached drafts and
        /// baselines.
        /// </summary>
        private void ResetGraphRecovery()
        {
            pendingGraphDelete = "";
            recoveryDrafts.Clear();
            recoveryBaselines.Clear(); pendingEditorSaves.Clear();
            recoveryWorld = lastGraphJson = graphSaveState = observedGraphId = "";
            nextRecoveryScan = lastRecoveryWrite = lastServerAutosave = lastGraphChange = 0;
            recoveredGraph = recoveryConflict = false;
        }
        /// <summary>
        /// Lighter reset for a newly opened graph: drafts, baselines and pending saves are kept.
        /// </summary>
        private void StartFreshGraphRecovery()
        {
            recoveredGraph = recoveryConflict = false; observedGraphId = ""; nextRecoveryScan = 0;
        }
        /// <summary>
        /// Compares an editor JSON with the server object of the same kind and id; an unknown kind
        /// or a missing id gives New · unsaved.
        /// </summary>
        private string SavedLabel(string kind, string id, string json)
        {
            object saved = kind switch
            {
                "kit" => p.View.world.kits.Find(item => item.id == id),
                "chest" => p.View.world.chests.Find(item => item.id == id),
                "spawner" => p.View.world.spawners.Find(item => item.id == id),
                "zone" => p.View.world.zones.Find(item => item.id == id),
                "npc" => p.View.world.npcs.Find(item => item.id == id),
                _ => null
            };
            if (saved == null) return "New · unsaved";
            JObject current = JObject.Parse(json), savedObject = JObject.Parse(Transport.Json(saved, false));
            // These runtime keys are removed from both sides, so changes only in them never count
            // as unsaved edits.
            foreach (string runtime in new[] { "zdoUser", "zdoId", "nextAllowed" }) { current.Remove(runtime); savedObject.Remove(runtime); }
            return JToken.DeepEquals(current, savedObject) ? "Saved on server" : "Unsaved changes";
        }
        private void DrawRecoveryTools()
        {
            if (!p.GraphAutosaveEnabled.Value) return;
            // Shown only for a recovered draft; the conflict wording appears when the server
            // changed after the draft's baseline.
            if (recoveredGraph) GUILayout.Label(recoveryConflict ? "Recovered edits · server also changed" : "Recovered local draft", small);
            GUILayout.BeginHorizontal();
            if (recoveredGraph)
            {
                // The compare button appears only when a server copy exists, since
                // CompareRecoveryWithServer does nothing without one.
                if (ServerDraft(graph.id) != null && GUILayout.Button("Compare server copy", GUILayout.Width(TextButtonWidth("Compare server copy", 150))))
                    CompareRecoveryWithServer();
                ConfirmButton("Discard recovery", DiscardGraphRecovery);
            }
            else GUILayout.FlexibleSpace();
            if (GUILayout.Button("Recovered drafts…", GUILayout.Width(TextButtonWidth("Recovered drafts…", 140)))) PickRecoveryDraft();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Deletes the recovery, sets the baseline to the server digest, and replaces the editor
        /// content with a copy of the server graph, or with nothing for a graph the server never
        /// had.
        /// </summary>
        private void DiscardGraphRecovery()
        {
            if (graph == null) return;
            string id = graph.id;
            RemoveRecovery(id);
            Graph server = ServerDraft(id);
            recoveryBaselines[id] = Digest(GraphContent(server));
            graph = server == null ? null : Copy(server);
            // Undo and redo are cleared because they refer to the discarded local content.
            ResetGraphSelection(); undo.Clear(); redo.Clear(); recoveredGraph = recoveryConflict = false; observedGraphId = "";
            nextRecoveryScan = 0;
            if (graph == null) graphView = 0;
            p.Status = "Local recovery discarded.";
        }
        /// <summary>
        /// In-memory drafts are taken first and disk files only fill ids not already present, so a
        /// memory draft wins over a file for the same graph.
        /// </summary>
        private List<RecoveryDraft> AvailableRecoveries()
        {
            recoveryWorld = CurrentRecoveryWorld();
            Dictionary<string, RecoveryDraft> candidates = recoveryDrafts.Values.Where(record => ValidRecovery(record)).ToDictionary(record => record.graph.id);
            try
            {
                foreach (string directory in LocalRecordPaths.ScopeDirectories(RecoveryDirectory, recoveryWorld))
                    foreach (string file in Directory.EnumerateFiles(directory, "*.json").OrderByDescending(LocalRecordPaths.LastWriteTimeUtc).Take(128))
                    {
                        // A file that fails to read or parse is logged and skipped; the rest of
                        // the scan continues.
                        try
                        {
                            RecoveryDraft record = Transport.Parse<RecoveryDraft>(LocalRecordPaths.ReadAllText(file));
                            if (ValidRecovery(record) && !candidates.ContainsKey(record.graph.id)) candidates[record.graph.id] = record;
                        }
                        catch (Exception exception) { p.LogWarning("Could not read a recovery draft: " + exception.Message); }
                    }
            }
            catch (Exception exception) { p.LogWarning("Could not list recovery drafts: " + exception.Message); }
            // Drafts whose content already equals the server copy are dropped, and the rest are
            // ordered newest first.
            return candidates.Values
                .Where(record => GraphContent(record.graph) != GraphContent(ServerDraft(record.graph.id))).OrderByDescending(record => record.time).ToList();
        }
        private void PickRecoveryDraft()
        {
            BeforeGraphSwitch();
            List<RecoveryDraft> records = AvailableRecoveries();
            if (records.Count == 0) { p.Status = "No unsaved recovery drafts for this world."; return; }
            // Each entry is labelled new draft when the server has no copy of that graph,
            // otherwise local edits.
            pickItems = records.Select(record => (record.graph.id, record.graph.name + " · " + (ServerDraft(record.graph.id) == null ? "new draft" : "local edits"))).ToList();
            pickSearch = "";
            pickScroll = Vector2.zero;
            pickerTitle = "Recovered drafts";
            pickerFocus = true; pickerPositioned = false;
            // The callback looks the chosen id up in the records list captured here, so it opens
            // the draft listed at pick time.
            picker = id =>
            {
                RecoveryDraft record = records.Find(item => item.graph.id == id);
                if (record != null) OpenRecoveryDraft(record);
            };
        }
        /// <summary>
        /// Opens a draft in the editor while keeping the draft's own baseline rather than the
        /// current server digest.
        /// </summary>
        private void OpenRecoveryDraft(RecoveryDraft record)
        {
            if (!ValidRecovery(record))
                return;

            BeforeGraphSwitch();
            RememberGraphNavigation(record.graph.id);
            recoveryDrafts[record.graph.id] = record;
            graph = Copy(record.graph);
            recoveryBaselines[graph.id] = record.baseline;
            ResetGraphSelection();
            undo.Clear();
            redo.Clear();
            RestoreGraphBinding();
            PrepareDialogueOptions();
            tab = "Weaver";
            fitGraph = true;
            recoveredGraph = true;
            // A conflict means the server changed after the draft started: a draft made against
            // server content A, opened while the server holds B, gets recoveryConflict true.
            recoveryConflict = record.baseline != Digest(GraphContent(ServerDraft(graph.id)));
            observedGraphId = ""; nextRecoveryScan = 0;
            p.Status = recoveryConflict ? "Local edits recovered. Server content also changed; compare before saving." : "Local draft recovered. Save it when ready.";
        }
        private void CompareRecoveryWithServer()
        {
            Graph serverGraph = graph == null ? null : ServerDraft(graph.id);
            if (serverGraph == null)
                return;

            // Each entry is a node id and a text; graph-level entries and server-only nodes use an
            // empty id, which the picker callback ignores because there is no local node to focus.
            var differences = new List<(string, string)>();
            if (graph.name != serverGraph.name)
                differences.Add(("", "Graph name · local: " + graph.name + " · server: " + serverGraph.name));
            foreach (Node local in graph.nodes)
            {
                Node serverNode = serverGraph.Find(local.id);
                if (serverNode == null)
                {
                    differences.Add((local.id, NodeCatalog.Name(local.kind) + " · exists only in the local draft"));
                    continue;
                }
                JObject localValues = JObject.Parse(Transport.Json(local, false));
                JObject serverValues = JObject.Parse(Transport.Json(serverNode, false));
                // Properties are compared one by one, skipping id; a property missing on the
                // server side compares against null and is shown as (none).
                foreach (JProperty difference in localValues.Properties().Where(property => property.Name != "id" && !JToken.DeepEquals(property.Value, serverValues[property.Name])))
                    differences.Add((local.id, NodeCatalog.Name(local.kind) + " · " + difference.Name + " · local: " + Short(difference.Value) + " · server: " + Short(serverValues[difference.Name])));
            }
            // Nodes found only on the server are listed after all local nodes.
            foreach (Node serverNode in serverGraph.nodes.Where(node => graph.Find(node.id) == null))
                differences.Add(("", NodeCatalog.Name(serverNode.kind) + " · exists only in the server copy"));
            if (differences.Count == 0)
            {
                p.Status = "The local draft matches the server copy.";
                return;
            }
            // Only the first 128 differences are listed.
            pickItems = differences.Take(128).ToList();
            pickSearch = "";
            pickScroll = Vector2.zero;
            pickerTitle = "Local draft compared with server copy";
            pickerFocus = true; pickerPositioned = false;
            picker = id => { if (id != "") FocusGraphNode(id); };
            // Text longer than 60 characters keeps its first 57 characters plus an ellipsis, 58 in
            // total; a null token is shown as (none).
            string Short(JToken value) { string text = value?.ToString(Newtonsoft.Json.Formatting.None) ?? "(none)"; return text.Length <= 60 ? text : text[..57] + "…"; }
        }

        private void DrawEncounterBuilder()
        {
            // The builder is shown only when the user has all four permissions.
            if (!new[] { "spawners.edit", "chests.edit", "zones.edit", "graphs.publish" }.All(p.Can)) { GUILayout.Label("Requires spawner, chest, zone and graph publishing access."); return; }
            GUILayout.Label("Encounter builder", heading);
            GUILayout.Label("Create a linked spawner, activation zone, reward chest and event graph.", small);
            encounterPlan.name = Field("Name", encounterPlan.name);
            Pick("Creature / boss", encounterPlan.prefab, value => encounterPlan.prefab = value, p.Catalog.Entries.Where(entry => entry.kind == "Creature").Select(entry => (entry.id, entry.name)));
            Pick("Reward kit", encounterPlan.kit, value => encounterPlan.kit = value, p.View.world.kits.Select(candidate => (candidate.id, candidate.name)));
            // The count is cast to int, so a fractional entry is truncated.
            encounterPlan.count = (int)Number("Count", encounterPlan.count, 144);
            encounterPlan.scale = Number("Size ×", encounterPlan.scale, 144);
            encounterPlan.health = Number("Health · 0 default", encounterPlan.health, 144);
            encounterPlan.radius = Number("Zone radius", encounterPlan.radius, 144);
            encounterPlan.cooldown = Number("Cooldown (s)", (float)encounterPlan.cooldown, 144);
            encounterPlan.timeout = Number("Timeout (s)", (float)encounterPlan.timeout, 144);
            encounterPlan.position = Vector("Center", encounterPlan.position);
            Button("Use my position", () => encounterPlan.position = Plugin.Data(Player.m_localPlayer.transform.position));
            GUILayout.Space(10); GUILayout.Label("Enter zone → cooldown → spawn → lock chest → wait for clear → unlock reward", heading);
            GUILayout.Label("The chest starts locked and locks again after a restart. The event starts when a player enters its zone. A timeout leaves the reward locked. Everything can be edited afterward.", small);
            // The whole plan is sent as one createEncounter packet after confirmation.
            ConfirmButton("Create & enable encounter", () => Send(new Packet { op = "createEncounter", json = Transport.Json(encounterPlan, false) }));
        }
        /// <summary>
        /// Opens the graph with the given id and shows the given text as status.
        /// </summary>
        public void EncounterCreated(string id, string text) { OpenGraph(id); p.Status = text; }

        /// <summary>
        /// First stores the entity being left under kind:id with a dirty flag, then returns that
        /// stored edit for the new selection only if it is still dirty and still differs from the
        /// server; otherwise the server object is returned.
        /// </summary>
        private T LocalEntity<T>(string kind, string selectedId, T selected, string currentId, T current) where T : class
        {
            if (current != null && !string.IsNullOrEmpty(currentId))
                localEntityEdits[kind + ":" + currentId] = new EntityEdit { value = current, dirty = SavedLabel(kind.ToLowerInvariant(), currentId, Transport.Json(current, false)) != "Saved on server" };
            if (selected == null) return null;
            if (localEntityEdits.TryGetValue(kind + ":" + selectedId, out EntityEdit edit) && edit.dirty && SavedLabel(kind.ToLowerInvariant(), selectedId, Transport.Json(edit.value, false)) != "Saved on server")
                return (T)edit.value;
            return selected;
        }
        private void SelectNpc(Npc selected) => npc = LocalEntity("Npc", selected?.id, selected, npc?.id, npc);
        private void SelectZone(Zone selected) => zone = LocalEntity("Zone", selected?.id, selected, zone?.id, zone);
        private void SelectChest(EventChest selected) => chest = LocalEntity("Chest", selected?.id, selected, chest?.id, chest);
        private void SelectSpawner(Spawner selected) => spawner = LocalEntity("Spawner", selected?.id, selected, spawner?.id, spawner);
        private void ResetEntityEditors()
        {
            localEntityEdits.Clear();
            entityBrowsers.Clear();
            entityUseCache.Clear();
            entityUseWorld = null;
            entityUseRevision = -1;
            entityRowStyle = null;
            dependencyScroll = patrolScroll = scheduleListScroll = kitItemScroll = Vector2.zero;
            selectedKitItem = null;
            kitItemSearch = "";
            kitAmountText.Clear();
            kitCatalogEntries = null;
            kitCatalog.Clear();
            communityPage = lastCommunityKitId = "";
        }
        /// <summary>
        /// The reference table is rebuilt only when the world object or its revision changes; an id
        /// with no uses gets an empty list stored, so later lookups reuse it.
        /// </summary>
        private List<EntityUse> EntityUses(string kind, string id)
        {
            if (!ReferenceEquals(entityUseWorld, p.View.world) || entityUseRevision != p.View.world.revision)
            {
                entityUseWorld = p.View.world;
                entityUseRevision = p.View.world.revision;
                entityUseCache = EntityReferences.Build(p.View.world);
            }
            string key = kind + ":" + id;
            if (!entityUseCache.TryGetValue(key, out List<EntityUse> uses))
            {
                uses = new List<EntityUse>();
                entityUseCache[key] = uses;
            }
            return uses;
        }
        private IEnumerable<EntityBrowserRow> EntityRows(string kind)
        {
            switch (kind)
            {
                case "Npc": return p.View.world.npcs.Select(n => new EntityBrowserRow { id = n.id, name = n.name, detail = n.title, position = n.position, enabled = n.enabled, links = n.graph != "" ? 1 : 0 });
                // A zone's link count is its non-empty enter, exit, stay, first and last hooks
                // plus the references found to it.
                case "Zone": return p.View.world.zones.Select(z => new EntityBrowserRow { id = z.id, name = z.name, detail = z.shape, position = z.position, enabled = z.enabled, links = new[] { z.enter, z.exit, z.stay, z.first, z.last }.Count(x => x != "") + EntityUses(kind, z.id).Count });
                case "Spawner": return p.View.world.spawners.Select(s => new EntityBrowserRow { id = s.id, name = s.name, detail = s.prefab, position = s.position, enabled = s.enabled, links = EntityUses(kind, s.id).Count });
                case "Chest": return p.View.world.chests.Select(c => new EntityBrowserRow { id = c.id, name = c.name, detail = c.locked ? "Locked" : "Rewards", position = c.position, enabled = c.enabled, links = (c.onClaim != "" ? 1 : 0) + EntityUses(kind, c.id).Count });
                // Kits have no position, so their rows are marked as not located.
                case "Kit": return p.View.world.kits.Select(k => new EntityBrowserRow { id = k.id, name = k.name, detail = k.items.Count + " entries · " + KitEditing.Total(k) + " items" + (k.isPublic ? " · public" : " · event only"), located = false, links = EntityUses(kind, k.id).Count });
            }
            // An unknown kind yields no rows.
            return Array.Empty<EntityBrowserRow>();
        }

    }
}
