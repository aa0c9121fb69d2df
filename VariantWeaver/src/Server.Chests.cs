/*
 * Handles the server side of event chests and their neighbouring admin actions. Peer packets are
 * permission-checked and validated, then change `World`, and are recorded through
 * `Changed`/`Record`/`Save`; `UpdateChest` and `DestroyChest` then bring the spawned
 * `VW_EventChest` ZDOs into line with `World.chests`. Chest claims are gated in a fixed order:
 * distance, lock, quest variable, claim cooldown, item availability and issued key. Only after all
 * of these does the reward roll, the claim persist and the key spend. Quest graph nodes, zone/NPC
 * graph binding, zone tests, layout saves and combat-timer cleanup share the same `World`, `dirty`
 * flag and per-peer dictionaries.
 */
global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.Collections.ObjectModel;
global using System.Globalization;
global using System.IO;
global using System.Linq;
global using System.Reflection;
global using System.Text;
global using System.Threading.Tasks;
global using BepInEx;
global using BepInEx.Bootstrap;
global using Newtonsoft.Json;
global using TMPro;
global using UnityEngine;
global using UnityEngine.Networking;
global using UnityEngine.SceneManagement;
global using UnityEngine.UI;
global using Slider = UnityEngine.UI.Slider;
global using Input = UnityEngine.Input;
global using Time = UnityEngine.Time;
using System.Linq.Expressions;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Drops combat entries whose time has passed, or whose recorded character and ZDO no
        /// longer match what `TryCombatCharacter` reports for that peer now. Report and notice
        /// timestamps older than 20 units of `Now` are also dropped.
        /// </summary>
        void ClearExpiredCombat()
        {
            // The keys are copied with `ToArray` before the loop, so `ClearCombat` runs outside
            // any enumeration of `combatUntil`.
            foreach (string c in combatUntil.Where(entry => entry.Value <= Now ||
                !combatCharacters.TryGetValue(entry.Key, out var source) ||
                !TryCombatCharacter(source.Peer, out var current, out var zdo) ||
                current != entry.Key || zdo != source.Character).Select(entry => entry.Key).ToArray()) ClearCombat(c);
            // Snapshotting the keys first matters here: removing from a `Dictionary` while
            // enumerating it throws.
            foreach (long actor in combatReports.Where(x => Now - x.Value > 20).Select(x => x.Key).ToArray()) combatReports.Remove(actor);
            foreach (long actor in combatNotices.Where(x => Now - x.Value > 20).Select(x => x.Key).ToArray()) combatNotices.Remove(actor);
        }
        /// <summary>
        /// Builds a spawner, chest, zone and two graphs from one plan and adds them all as a unit.
        /// Any validation failure restores the JSON snapshot of `World` taken before the first add.
        /// </summary>
        void CreateEncounter(long peer, Packet packet)
        {
            // Every one of the four permissions is required, because the encounter touches each
            // content type.
            foreach (string permission in new[] { "spawners.edit", "chests.edit", "zones.edit", "graphs.publish" }) Demand(peer, permission);
            CheckRevision(packet);
            var plan = Transport.Parse<EncounterPlan>(packet.json); var built = EncounterBuilder.Create(plan);
            // An encounter adds two published graphs and two drafts, so the `> 98` checks allow at
            // most 100 of each afterwards. For example, 98 existing graphs plus 2 makes 100.
            if (World.spawners.Count >= 100 || World.chests.Count >= 200 || World.zones.Count >= 200 ||
                World.graphs.Count > 98 || World.drafts.Count > 98)
                throw new InvalidOperationException("Remove unused content before creating another encounter.");
            ValidateSpawner(built.spawner); ValidateChest(built.chest);
            // The whole world is serialized as the undo point. The catch restores it only if
            // `saveGeneration` still has the value read here.
            string undo = Transport.Json(World, false); long generation = saveGeneration;
            try
            {
                World.spawners.Add(built.spawner); World.chests.Add(built.chest); World.zones.Add(built.zone);
                foreach (Graph graph in new[] { built.graph, built.reset })
                {
                    // Each graph is validated against the catalog's items and prefabs, and only
                    // the first issue is reported.
                    List<string> issues = Nodes.Validate(graph, p.Catalog.HasItem, p.Catalog.HasPrefab);
                    if (issues.Count > 0) throw new InvalidOperationException(issues[0]);
                    foreach (Node node in graph.nodes) ValidateReference(node, graph);
                    // The published graph goes into `graphs`, and a deep copy made by a JSON round
                    // trip goes into `drafts` with `published` cleared. The two lists therefore
                    // never share one instance.
                    World.graphs.Add(graph); var draft = Transport.Parse<Graph>(Transport.Json(graph, false)); draft.published = false; World.drafts.Add(draft);
                }
                ValidateZone(built.zone); Changed(peer, "Create encounter", plan.name);
            }
            catch { if (saveGeneration == generation) World = Transport.Parse<WorldData>(undo); throw; }
            // The chest is spawned only after the try block succeeds, so a rolled-back encounter
            // never creates a world object.
            UpdateChest(built.chest);
            p.Net.Reply(peer, new Packet { op = "encounterCreated", id = built.graph.id, text = "Encounter created. Move its spawner, zone and chest as needed." });
        }
        /// <summary>
        /// Returns true when the op is one of the chest operations handled here, and false so the
        /// caller can route any other op elsewhere.
        /// </summary>
        bool ChestRequest(long peer, Packet m)
        {
            switch (m.op)
            {
                case "saveChest":
                {
                    Demand(peer, "chests.edit"); CheckRevision(m);
                    var chest = Transport.Parse<EventChest>(m.json); ValidateChest(chest);
                    var old = World.chests.Find(c => c.id == chest.id);
                    // The 200 limit applies only to new ids; replacing an existing chest is always
                    // allowed.
                    if (old == null && World.chests.Count >= 200) throw new InvalidOperationException("Chest limit is 200.");
                    ChestCooldowns.Update(World, old, chest, Now);
                    // The spawned-object link is carried over from the stored chest, because the
                    // incoming JSON is not trusted for it. A new chest starts unlinked (0/0).
                    chest.zdoUser = old?.zdoUser ?? 0; chest.zdoId = old?.zdoId ?? 0U;
                    // Saving replaces by id, so a chest id never appears twice in the list.
                    World.chests.RemoveAll(c => c.id == chest.id); World.chests.Add(chest);
                    Changed(peer, m.op, chest.name); UpdateChest(chest); return true;
                }
                case "deleteChest":
                {
                    Demand(peer, "chests.edit"); CheckRevision(m);
                    // Deletion is refused while any authored graph has an OpenChest/PeekChest node
                    // whose key equals the id or whose serialized JSON contains it anywhere as a
                    // substring.
                    if (AuthoredGraphs().Any(g => g.nodes.Any(n => (n.kind is "OpenChest" or "PeekChest") && (n.key == m.id || JsonConvert.SerializeObject(n).Contains(m.id))))) throw new InvalidOperationException("Unlink this chest from published graphs and waiting quests first.");
                    var victim = World.chests.Find(c => c.id == m.id); World.chests.RemoveAll(c => c.id == m.id);
                    Changed(peer, m.op, m.id); if (victim != null) DestroyChest(victim); return true;
                }
                case "peekChest": case "claimChest":
                {
                    // Peek and claim share the same gate checks; only claim goes on past the peek
                    // branch.
                    var chest = World.chests.Find(c => c.id == m.id) ?? throw new InvalidOperationException("Chest is unavailable.");
                    var player = People().Find(p => p.peer == peer) ?? throw new InvalidOperationException("Player is unavailable.");
                    // The squared distance is compared against 64, so the player must be within 8
                    // units of the chest.
                    if (player.position.DistanceSquared(chest.position) > 64) throw new InvalidOperationException("Move closer to the chest.");
                    if (chest.locked) throw new InvalidOperationException(chest.name + " is locked by an event.");
                    // When a variable is required, the lookup key is scoped. A Global chest with
                    // variable `door` reads `global:door`, while a Player chest reads
                    // `<identity>:door`. A missing key fails just as a different value does.
                    if (chest.requiredVariable != "" && (!World.variables.TryGetValue((chest.variableScope == "Global" ? "global" : player.identity) + ":" + chest.requiredVariable, out var requiredValue) || requiredValue != chest.requiredValue))
                        throw new InvalidOperationException("Complete the quest requirement for " + chest.name + " first.");
                    var kit = World.kits.Find(k => k.id == chest.kit) ?? throw new InvalidOperationException("Chest loot kit is unavailable.");
                    // Shared chests use one claim key for everyone; other chests track one claim
                    // per player identity.
                    string key = "chest:" + chest.id + ":" + (chest.shared ? "global" : player.identity);
                    string type = WeaverKeys.FromPrefab(chest.keyItem), binding = "chest:" + chest.id; KeyIssue issue = null;
                    // The stored claim value is an expiry time, and the claim is blocked while it
                    // lies after `Now`. The admin debug bypass skips this only for repeatable
                    // chests, never for once-only ones.
                    if (!((!chest.once) && CanUseAdminDebugBypass(peer)) && World.claims.TryGetValue(key, out var available) && available > Now)
                        throw new InvalidOperationException(chest.once ? "This chest reward has already been claimed." : "Chest refills in " + ChestCooldowns.Remaining(Math.Max(0, available - Now)) + ".");
                    if (m.op == "peekChest")
                    {
                        // Each kit line is shown as prefab, amount and chance label, with the key
                        // requirement appended when the chest has a key item.
                        string preview = chest.name + "\n" + string.Join("\n", kit.items.Select(i => i.prefab + " × " + i.amount + " · " + KitRewards.ChanceLabel(i)));
                        if (chest.keyItem != "") preview += "\nRequires " + chest.keyCount + " × " + chest.keyItem + (chest.consumeKey ? " (consumed)" : " (kept)");
                        // The peek reply carries both a text preview and a Dialogue node whose
                        // single "Claim reward" choice is bound to this chest and key type.
                        p.Net.Reply(peer, new Packet { op = "dialogue", a = "chestMenu", b = chest.name, id = chest.id, text = preview, chestReward = new ChestRewardPreview { items = kit.items.Select(item => new ItemAmount { prefab = item.prefab, amount = item.amount, chance = item.chance }).ToList(), key = chest.keyItem, keyCount = chest.keyCount, consumeKey = chest.consumeKey }, json = Transport.Json(new Node { kind = "Dialogue", key = type, reference = binding, choices = new List<Choice> { new() { text = "Claim reward" } } }, false) }); return true;
                    }
                    // Every reward item is checked before anything is persisted, so a missing item
                    // aborts the claim cleanly.
                    foreach (ItemAmount item in kit.items) if (!p.Catalog.HasItem(item.prefab)) throw new InvalidOperationException("Chest reward item is unavailable: " + item.prefab);
                    // A Weaver key chest needs an issued key that matches this player, type and
                    // chest binding, with a token longer than 20 characters.
                    if (type != "" && !World.issuedKeys.Any(k => WeaverKeys.Matches(k, player.identity, type, binding) && k.token.Length > 20 && p.Catalog.HasItem(WeaverKeys.Prefab(type))))
                        throw new InvalidOperationException("You need an unused personal " + WeaverKeys.Name(type) + " issued for " + chest.name + ".");
                    // Resolve first, persist before granting, and announce only the confirmed active keys.
                    var reward = RollKit(kit);
                    // Once-only chests pass `double.MaxValue / 2` in place of their cooldown,
                    // which keeps the claim check above failing from then on.
                    string cooldown = Claim(key, chest.once ? double.MaxValue / 2 : chest.cooldown, peer, chest.once);
                    MintCostumeClaims(peer, reward);
                    // The key is spent only after the claim is recorded. The issued key is then
                    // passed along with the reward effect.
                    issue = type == "" ? null : SpendKey(peer, type, binding, m.text);
                    SendEffect(peer, new Packet { a = "ChestReward", b = chest.id, json = Transport.Json(new ChestReward { key = chest.keyItem, keyCount = chest.keyCount, consume = chest.consumeKey, items = reward.items, weaverType = type, weaverBinding = binding, weaverToken = issue?.token ?? "" }, false) }, peer, cooldown, issue); return true;
                }
            }
            return false;
        }
        static bool ChestNode(string kind) => kind is "SetChestLocked" or "ProtectChest" or "EnableChest";
        /// <summary>
        /// Does nothing if the chest or the player has gone. A failing on-claim graph is logged
        /// rather than thrown, so the claim record and the view refresh still happen.
        /// </summary>
        void ChestClaimed(long peer, string id)
        {
            var chest = World.chests.Find(c => c.id == id); var player = People().Find(p => p.peer == peer); if (chest == null || player == null) return;
            if (chest.onClaim != "") try { Engine.Start(chest.onClaim, player.identity, peer, chest.id, chest.position); } catch (Exception e) { Record("server", "Chest graph", e.Message); }
            Record(player.identity, "Claim chest", chest.name); PublishView(peer);
        }
        void ValidateChest(EventChest c)
        {
            // Weaver key items are forced to a single key that is consumed, before the `keyCount`
            // range check runs.
            if (c != null && WeaverKeys.FromPrefab(c.keyItem) != "") { c.keyCount = 1; c.consumeKey = true; }
            // The accepted ranges are: id up to 64 chars, name up to 100, scale .25 to 5, health 1
            // to 1,000,000, keyCount 1 to 100, cooldown 1 to 3.1536e7, required variable up to 128
            // and value up to 500. The scope must be Player or Global.
            if (c == null || string.IsNullOrWhiteSpace(c.id) || c.id.Length > 64 || string.IsNullOrWhiteSpace(c.name) || c.name.Length > 100 || !c.position.Finite || float.IsNaN(c.yaw) || float.IsInfinity(c.yaw) || float.IsNaN(c.scale) || c.scale < .25f || c.scale > 5 || float.IsNaN(c.health) || c.health < 1 || c.health > 1000000 || c.keyCount < 1 || c.keyCount > 100 || double.IsNaN(c.cooldown) || c.cooldown < 1 || c.cooldown > 3.1536e7 || !new[] { "Player", "Global" }.Contains(c.variableScope) || c.requiredVariable == null || c.requiredVariable.Length > 128 || c.requiredValue == null || c.requiredValue.Length > 500) throw new InvalidOperationException("Invalid event chest settings.");
            if (!World.kits.Any(k => k.id == c.kit)) throw new InvalidOperationException("Choose a loot kit for the chest.");
            if (!string.IsNullOrEmpty(c.keyItem) && !p.Catalog.HasItem(c.keyItem)) throw new InvalidOperationException("Key item is unavailable.");
            // The on-claim graph must already be published, not just saved as a draft.
            if (!string.IsNullOrEmpty(c.onClaim) && !World.graphs.Any(g => g.id == c.onClaim && g.published)) throw new InvalidOperationException("Publish the chest's on-claim graph first.");
        }
        void ReconcileChests()
        {
            // The iterative call fills `found` page by page and advances `from`; the empty loop
            // repeats until it reports completion.
            var found = new List<ZDO>(); int from = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VW_EventChest", found, ref from)) { }
            // Chests are relinked by their `vw_chest` tag. A chest with no matching object keeps
            // whatever link it had.
            foreach (var c in World.chests) { var z = found.FirstOrDefault(z => z.GetString("vw_chest", "") == c.id); if (z != null) { c.zdoUser = z.m_uid.UserID; c.zdoId = z.m_uid.ID; } }
        }
        void DestroyChest(EventChest c)
        {
            var z = ZDOMan.instance.GetZDO(new ZDOID(c.zdoUser, c.zdoId));
            // The server takes ownership before destroying, and the link is cleared whether or not
            // the object was found.
            if (z != null) { z.SetOwner(ZNet.GetUID()); ZDOMan.instance.DestroyZDO(z); }
            c.zdoUser = 0; c.zdoId = 0;
        }
        void UpdateChest(EventChest c)
        {
            // A disabled chest only despawns its object, if one is linked.
            if (!c.enabled) { if (c.zdoId != 0) DestroyChest(c); return; }
            var z = ZDOMan.instance.GetZDO(new ZDOID(c.zdoUser, c.zdoId));
            if (z == null)
            {
                // A chest that was linked but whose object is gone counts as destroyed unless it
                // is protected: it is disabled and unlinked. A protected chest falls through and
                // is respawned.
                if (c.zdoId != 0 && !c.protect) { c.enabled = false; c.zdoId = 0; c.zdoUser = 0; dirty = true; return; }
                var prefab = ZNetScene.instance.GetPrefab("VW_EventChest");
                if (!prefab) return;
                z = GameObject.Instantiate(prefab, Plugin.Unity(c.position), Quaternion.Euler(0, c.yaw, 0)).GetComponent<ZNetView>().GetZDO();
                // Health is written only when the object is spawned, so later saves do not refill
                // a damaged chest.
                c.zdoUser = z.m_uid.UserID; c.zdoId = z.m_uid.ID; z.Set(ZDOVars.s_health, c.health); dirty = true;
            }
            // Only the fields that affect the world object go into the config string. Comparing it
            // with the stored copy skips rewriting the ZDO when nothing changed.
            string desired = Transport.Json(new EventChest { id = c.id, name = c.name, position = c.position, yaw = c.yaw, scale = c.scale, protect = c.protect, health = c.health }, false);
            if (z.GetString("vw_chestConfig", "") != desired)
            {
                z.SetOwner(ZNet.GetUID()); z.Set("vw_chest", c.id); z.Set("vw_protected", c.protect);
                z.Set("vw_chestConfig", desired); z.SetPosition(Plugin.Unity(c.position)); z.SetRotation(Quaternion.Euler(0, c.yaw, 0));
            }
        }
        /// <summary>
        /// Returns false for kinds it does not own. A run without a player completes with false
        /// rather than touching quest data.
        /// </summary>
        bool QuestAction(Run run, Node node)
        {
            if (QuestObjectiveAction(run, node)) return true;
            if (!new[] { "HasQuest", "HasCompletedQuest", "HasQuestTimer", "QuestTimeRemaining", "HasExpiredQuest", "GiveQuest", "CompleteQuest", "RemoveQuest" }.Contains(node.kind)) return false;
            if (!run.HasPlayer) { Engine.Complete(run.id, run.peer, false); return true; }
            // Expiry runs first, so the state checks below see current timers.
            ExpireQuests();
            var progress = World.questProgress.Find(q => q.player == run.player && q.key == node.key); bool more = true;
            switch (node.kind)
            {
                // HasQuest is also true when a legacy entry exists in `World.quests`, even without
                // an active progress record.
                case "HasQuest": more = progress?.state == "active" || World.quests.Any(q => q.player == run.player && q.key == node.key); break;
                case "HasCompletedQuest": more = progress?.state == "complete"; break;
                case "HasQuestTimer": more = QuestTimers.Running(progress, Now); break;
                case "HasExpiredQuest": more = progress?.state == "expired"; break;
                case "QuestTimeRemaining": more = QuestTimers.Running(progress, Now) && NumberComparison.Matches(QuestTimers.Remaining(progress, Now).ToString(CultureInfo.InvariantCulture), node.text, node.number); break;
                case "GiveQuest":
                    // Active, complete and cooldown quests cannot be given again. Any other
                    // existing record, such as an expired one, is restarted in place.
                    if (progress?.state is "active" or "complete" or "cooldown") { more = false; break; }
                    if (progress == null)
                    {
                        // A new progress record is refused once the list reaches `GraveScanLimit`
                        // entries.
                        if (World.questProgress.Count >= GraveScanLimit) throw new InvalidOperationException("Quest progress limit reached.");
                        progress = new QuestProgress { player = run.player, key = node.key }; World.questProgress.Add(progress);
                    }
                    QuestTimers.Start(progress, node, Now); break;
                case "CompleteQuest":
                    // Completion fails while a turn-in for this player and quest is in progress,
                    // when the quest is not active, or when any listed objective is unfinished.
                    if (questTurnIns.Contains(run.player + ":" + node.key) || progress?.state != "active" || (progress.objectives.Count > 0 && !QuestObjectives.Complete(progress))) { more = false; break; }
                    progress.state = "complete";
                    // Countdown mode clears its deadline at completion; reset mode needs it to compute the next round.
                    if (progress.timerMode != "Reset") progress.expiresAt = 0;
                    World.quests.RemoveAll(q => q.player == run.player && q.key == node.key); break;
                case "RemoveQuest":
                    // An exact turn-in is atomic against a sibling; avoid racing a valid quest away.
                    if (questTurnIns.Contains(run.player + ":" + node.key)) more = false;
                    else { World.questProgress.RemoveAll(q => q.player == run.player && q.key == node.key); World.quests.RemoveAll(q => q.player == run.player && q.key == node.key); }
                    break;
            }
            // Condition nodes only branch; every other quest node marks the world dirty, saves and
            // refreshes the player's view.
            if (NodeCatalog.Get(node.kind)?.Family != "Condition Node") { dirty = true; Save(); PublishView(run.peer); }
            Engine.Complete(run.id, run.peer, more);
            return true;
        }
        void ExpireQuests()
        {
            // Quests with a turn-in in progress are excluded from expiry. Nothing is saved or
            // broadcast when none expired.
            var expired = QuestTimers.Expire(World, Now, quest => questTurnIns.Contains(quest.player + ":" + quest.key)); if (expired.Count == 0) return; dirty = true; Save();
            var all = People();
            // Notices go only to players currently online. Reset-mode quests are announced as
            // available again rather than expired.
            foreach (var quest in expired) { var person = all.Find(x => x.identity == quest.player); if (person != null) p.Net.Reply(person.peer, new Packet { op = "notice", text = quest.name + (quest.timerMode == "Reset" ? " is available again." : " has expired.") }); }
            BroadcastViews();
        }
        /// <summary>
        /// `message.a` names the destination kind, `message.b` its id and, for zones,
        /// `message.text` the event slot. An empty destination leaves the graph unbound.
        /// </summary>
        void BindPublishedGraph(long peer, Packet message, Graph graph)
        {
            if (string.IsNullOrEmpty(message.a)) return;
            if (message.a == "Npc") { Demand(peer, "npcs.edit"); (World.npcs.Find(n => n.id == message.b) ?? throw new InvalidOperationException("Save the NPC before linking its conversation.")).graph = graph.id; return; }
            if (message.a == "Zone")
            {
                Demand(peer, "zones.edit");
                var zone = World.zones.Find(z => z.id == message.b) ?? throw new InvalidOperationException("Save the zone before linking its event.");
                if (message.text == "enter") zone.enter = graph.id;
                else if (message.text == "exit") zone.exit = graph.id;
                else if (message.text == "stay") zone.stay = graph.id;
                else if (message.text == "first") zone.first = graph.id;
                else if (message.text == "last") zone.last = graph.id;
                else throw new InvalidOperationException("Choose a zone event.");
                // Clearing occupants and the last stay time makes zone detection re-evaluate
                // everyone against the newly linked graph.
                occupants.Remove(zone.id); lastStay.Remove(zone.id); zoneResults[zone.id] = "Graph linked; waiting for zone detection"; return;
            }
            throw new InvalidOperationException("Unknown graph destination.");
        }
        void TryZone(long peer, string id)
        {
            // This administrator test deliberately fires the configured event even outside the physical region.
            Demand(peer, "zones.edit"); Demand(peer, "graphs.run"); var zone = World.zones.Find(z => z.id == id) ?? throw new InvalidOperationException("Save the zone first.");
            var person = People().Find(p => p.peer == peer) ?? throw new InvalidOperationException("Join the world first.");
            if (!zone.enabled) throw new InvalidOperationException("This zone is disabled.");
            if (string.IsNullOrEmpty(zone.enter)) throw new InvalidOperationException("Link a published graph to Enter first.");
            // Fires the Enter graph for the requesting administrator. The status reply then reads
            // whatever result `FireZone` left in `zoneResults`.
            FireZone(zone, person, zone.enter, "enter"); PublishView(peer);
            p.Net.Reply(peer, new Packet { op = "status", text = zoneResults.TryGetValue(id, out var result) ? result : "No event ran." });
        }
        void SaveGraphLayout(long peer, Packet packet)
        {
            Demand(peer, "graphs.edit"); var layout = Transport.Parse<GraphLayout>(packet.json) ?? throw new InvalidOperationException("Missing node layout."); layout.Validate();
            // The layout is applied to the draft and to the published graph with the same id, so
            // both keep the same node positions.
            var graphs = World.drafts.Concat(World.graphs).Where(g => g.id == packet.id).ToArray();
            if (graphs.Length == 0) throw new InvalidOperationException("Save a draft before saving its layout.");
            // Busy graphs can send many moves, so do not re-save an unchanged layout.
            if (layoutRate.TryGetValue(peer, out double last) && Now - last < .075) throw new InvalidOperationException("Please wait before saving another layout.");
            layoutRate[peer] = Now;
            // `|=` does not short-circuit, so `Apply` runs on every matching graph even after one
            // reports a change.
            bool changed = false; foreach (var graph in graphs) changed |= layout.Apply(graph);
            if (changed)
            {
                Record(Identity(peer), "graphLayout", graphs[0].name); Save();
                // Other editors are told only of real changes, while the sender always gets a
                // reply, marked with `flag` set.
                foreach (long other in connected.Where(id => id != peer && Can(id, "graphs.edit"))) p.Net.Reply(other, new Packet { op = "layoutSaved", id = packet.id, json = Transport.Json(layout, false) });
            }
            p.Net.Reply(peer, new Packet { op = "layoutSaved", id = packet.id, json = Transport.Json(layout, false), flag = true });
        }
    }
}
