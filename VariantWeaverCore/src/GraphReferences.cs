/*
 * Finds the places where graph nodes point at world objects such as NPCs, zones, spawners, chests
 * and kits, and repairs ids that no longer exist. Capture walks every node and records each
 * id-bearing field with its target kind and the target's current name; Match and Missing both
 * start from that list. Match looks up the name saved for a broken binding in graph.references
 * and, if exactly one live target has that name, writes the new id back through Set. Ids that
 * GraphParameters.DeclaredToken accepts for the graph are never captured, so they are neither
 * reported nor rebound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public class GraphReference
    {
        /// <summary>
        /// Id of the node that holds the reference; Set finds the node again with graph.Find using
        /// this value.
        /// </summary>
        public string node = "";
        /// <summary>
        /// Names the node field that holds the id: "reference", "destination", "optionRewardKit",
        /// "dialogueAudio" or "questObjectives:&lt;index&gt;"; Set uses it to decide which field to
        /// overwrite.
        /// </summary>
        public string field = "reference";
        public string kind = "";
        public string id = "";
        public string name = "";
    }

    public static class GraphReferences
    {
        /// <summary>
        /// Lists the (id, name) pairs of the world objects of one kind; an unknown kind yields an
        /// empty sequence, so Missing reports every binding of that kind.
        /// </summary>
        public static IEnumerable<(string id, string name)> Targets(WorldData world, string kind) => kind switch { "Npc" => world.npcs.Select(x => (x.id, x.name)), "Zone" => world.zones.Select(x => (x.id, x.name)), "Spawner" => world.spawners.Select(x => (x.id, x.name)), "Chest" => world.chests.Select(x => (x.id, x.name)), "Warp" => world.warps.Select(x => (x.id, x.name)), "Kit" => world.kits.Select(x => (x.id, x.name)), "Graph" => world.graphs.Select(x => (x.id, x.name)), "Camera" => world.cameraCues.Select(x => (x.id, x.name)), "Audio" => world.audioTracks.Select(x => (x.id, x.name)), "Costume" => world.costumeRewards.Select(x => (x.id, x.name)), "PropHunt" => world.propHunts.Select(x => (x.id, x.name)), "Event" => world.customEvents.Select(x => (x.id, x.name)), _ => Array.Empty<(string id, string name)>() };

        /// <summary>
        /// Chooses the kind of object that node.reference points at from the node's kind, and
        /// returns "" when reference is not a world link. The when clauses narrow single cases:
        /// SetPlayerSize counts only with sizeDuration "Zone", and ConsumeKey, GiveKey and HasKey
        /// count only with keyScope "Chest"; otherwise they fall through to "".
        /// </summary>
        public static string Kind(Node n) => n.kind switch
        {
            "HandoffQuest" or "EnableNpc" => "Npc",
            "EnableZone" or "SetZoneEnemyProtection" or "IsZoneEnemyProtectionEnabled" => "Zone",
            "SetPlayerSize" when n.sizeDuration == "Zone" => "Zone",
            "TriggerSpawner" or "DespawnEncounter" or "WaitSpawnerClear" => "Spawner",
            "ProtectChest" or "SetChestLocked" or "EnableChest" => "Chest",
            "ConsumeKey" or "GiveKey" or "HasKey" when n.keyScope == "Chest" => "Chest",
            "Teleport" => "Warp",
            "ClaimQuestReward" or "GiveKit" => "Kit",
            "GrantCostume" or "HasCostume" => "Costume",
            "JoinPropHunt" or "StopPropHunt" or "StartPropHunt" or "LeavePropHunt" or "IsPropHuntSeeker" or "IsPropHuntJoined" or "IsPropHuntPhase" => "PropHunt",
            "IsEventPhase" or "JoinEvent" or "StopEvent" or "LeaveEvent" or "StartEvent" or "IsEventJoined" or "FinishEvent" or "WinEvent" or "AdvanceEventPhase" => "Event",
            "Call" => "Graph",
            "CameraCue" => "Camera",
            "PlayUrlAudio" => "Audio",
            _ => ""
        };

        public static List<GraphReference> Capture(Graph graph, WorldData world)
        {
            var refs = new List<GraphReference>();
            foreach (var n in graph.nodes)
            {
                var kind = Kind(n);
                // DespawnEncounter with an empty reference is skipped; for every other kind an
                // empty reference is still captured.
                if (kind != "" && (n.reference != "" || n.kind != "DespawnEncounter")) Add(n, "reference", kind, n.reference);
                // Only GiveQuest nodes have their destination treated as a Warp link;
                // optionRewardKit and dialogueAudio are checked on every node kind.
                if (n.kind == "GiveQuest" && n.destination != "") Add(n, "destination", "Warp", n.destination);
                if (n.optionRewardKit != "") Add(n, "optionRewardKit", "Kit", n.optionRewardKit);
                if (n.dialogueAudio != "") Add(n, "dialogueAudio", "Audio", n.dialogueAudio);
                // The objective's index goes into the field name ("questObjectives:2") so Set can
                // write back to the same list entry; objectives of other kinds are ignored.
                for (int i = 0; i < n.questObjectives.Count; i++)
                {
                    var objective = n.questObjectives[i];
                    if (objective.kind == "Npc" || objective.kind == "Encounter")
                        Add(n, "questObjectives:" + i, objective.kind == "Npc" ? "Npc" : "Spawner", objective.reference);
                }
            }
            return refs;
            // Looks up the name among targets of the same kind; when the id is unknown,
            // FirstOrDefault gives a default tuple whose name is null, which becomes "".
            void Add(Node node, string field, string kind, string id) { if (GraphParameters.DeclaredToken(graph, id, kind)) return; refs.Add(new GraphReference { node = node.id, field = field, kind = kind, id = id, name = Targets(world, kind).FirstOrDefault(x => x.id == id).name ?? "" }); }
        }

        /// <summary>
        /// Rebinds only broken ids. Capture runs against the current world, so a binding whose id
        /// is still missing carries no name; the name saved in graph.references is used instead.
        /// </summary>
        public static void Match(Graph graph, WorldData world)
        {
            foreach (var binding in Capture(graph, world))
            {
                var currentTargets = Targets(world, binding.kind).ToArray();
                if (currentTargets.Any(x => x.id == binding.id)) continue;
                // The saved entry is matched on node, field and kind; with no saved entry, or no
                // references list, the old id itself is tried as a name.
                var name = graph.references?.Find(x => x.node == binding.node && x.field == binding.field && x.kind == binding.kind)?.name ?? binding.id;
                var targets = currentTargets.Where(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero matches or several same-named targets leave the binding unchanged rather
                // than picking one.
                if (targets.Length == 1) Set(graph, binding, targets[0].id);
            }
        }
        /// <summary>
        /// Returns the captured bindings whose ids match no target of their kind in the world.
        /// </summary>
        public static List<GraphReference> Missing(Graph graph, WorldData world) => Capture(graph, world).Where(r => !Targets(world, r.kind).Any(t => t.id == r.id)).ToList();
        public static void Set(Graph graph, GraphReference binding, string id)
        {
            // A node id that no longer exists in the graph makes this a no-op.
            var node = graph.Find(binding.node);
            if (node == null) return;
            // Any field name not listed here, including "reference", writes node.reference.
            if (binding.field == "destination") node.destination = id;
            else if (binding.field == "optionRewardKit") node.optionRewardKit = id;
            else if (binding.field == "dialogueAudio") node.dialogueAudio = id;
            else if (binding.field.StartsWith("questObjectives:", StringComparison.Ordinal)) { if (int.TryParse(binding.field.Substring(16), out var index) && index >= 0 && index < node.questObjectives.Count) node.questObjectives[index].reference = id; }
            else node.reference = id;
        }
    }
}
