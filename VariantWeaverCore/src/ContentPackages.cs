/*
 * Builds portable content packages from a world, checks them, and prepares them to be placed
 * somewhere else. Records turns every package list into rows tagged with a kind, and the "kind:id"
 * keys built from those rows drive selection and reference checks. Capture starts from a graph and
 * nearby objects, follows Dependencies until nothing new is added, trims the lists, then runs
 * Sanitize and Validate. PrepareImport validates, gives records fresh ids, rewrites reference
 * fields through reflection, shifts positions by the change in origin and returns the id map.
 * Append then adds the lists to a WorldData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VariantWeaver.Core
{
    public static class ContentPackages
    {
        /// <summary>
        /// Caps both the number of records in a package and the node count of each graph in
        /// Validate.
        /// </summary>
        public const int MaximumRecords = 2000;
        public const int MaximumMetadataBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Limit on the summed media bytes: 128 × 1024 × 1024 = 134,217,728.
        /// </summary>
        public const long MaximumArchiveBytes = 128L * 1024 * 1024;
        /// <summary>
        /// Enumerates lazily in a fixed kind order, so a null list only throws when the enumeration
        /// reaches it; Validate checks for null lists before calling this.
        /// </summary>
        public static IEnumerable<ContentRecord> Records(ContentPackage package)
        {
            foreach (var item in package.graphs) yield return Row("Graph", item);
            foreach (var item in package.npcs) yield return Row("Npc", item);
            foreach (var item in package.zones) yield return Row("Zone", item);
            foreach (var item in package.spawners) yield return Row("Spawner", item);
            foreach (var item in package.chests) yield return Row("Chest", item);
            foreach (var item in package.kits) yield return Row("Kit", item);
            foreach (var item in package.warps) yield return Row("Warp", item);
            foreach (var item in package.warpPortals) yield return Row("Portal", item);
            foreach (var item in package.decorations) yield return Row("Decoration", item);
            foreach (var item in package.lightPresets) yield return Row("Light", item);
            foreach (var item in package.cameraCues) yield return Row("Camera", item);
            foreach (var item in package.audioTracks) yield return Row("Audio", item);
            foreach (var item in package.mediaAssets) yield return Row("Media", item);
            foreach (var item in package.costumeRewards) yield return Row("Costume", item);
            foreach (var item in package.propHunts) yield return Row("PropHunt", item);
            foreach (var item in package.customEvents) yield return Row("Event", item);
            foreach (var item in package.objectGroups) yield return Row("Group", item);
        }
        static ContentRecord Row(string kind, object value) { return new ContentRecord { kind = kind, value = value }; }
        /// <summary>
        /// An empty graphId captures every record. Otherwise the package holds that graph, objects
        /// within nearbyRadius of origin, and everything linked to them. Apart from the new graphs
        /// list, the package shares the copy's list objects, so trimming removes items from copy as
        /// well.
        /// </summary>
        public static ContentPackage Capture(WorldData copy, string graphId, Vec origin, float nearbyRadius)
        {
            // Drafts come first in the concatenation, so when a draft and a published graph share
            // an id, First keeps the draft.
            var graphs = copy.drafts.Concat(copy.graphs).GroupBy(item => item.id).Select(group => group.First()).ToList();
            var package = new ContentPackage { origin = origin, graphs = graphs,
                npcs = copy.npcs, zones = copy.zones, spawners = copy.spawners, chests = copy.chests, kits = copy.kits,
                warps = copy.warps, warpPortals = copy.warpPortals, decorations = copy.decorations, lightPresets = copy.lightPresets,
                cameraCues = copy.cameraCues, audioTracks = copy.audioTracks, mediaAssets = copy.mediaAssets,
                costumeRewards = copy.costumeRewards, propHunts = copy.propHunts, customEvents = copy.customEvents,
                objectGroups = copy.objectGroups };
            // ToDictionary throws if two records share both kind and id.
            var rows = Records(package).ToDictionary(item => item.kind + ":" + item.Id);
            var selected = new HashSet<string>();
            // Empty ids and parameter tokens are ignored, and an id with no matching record throws
            // rather than being dropped.
            void Add(string kind, string id)
            {
                if (string.IsNullOrEmpty(id) || GraphParameters.IsToken(id)) return;
                var key = kind + ":" + id;
                if (!rows.ContainsKey(key)) throw new System.IO.InvalidDataException("Missing " + kind + " reference: " + id);
                selected.Add(key);
            }
            if (string.IsNullOrEmpty(graphId)) selected.UnionWith(rows.Keys);
            else
            {
                Add("Graph", graphId);
                // Distances are compared squared, so a radius of 10 selects rows at squared
                // distance 100 or less. Only a public field named position of type Vec counts,
                // plus a prop hunt's board position.
                if (nearbyRadius > 0f) foreach (var row in rows.Values)
                {
                    var field = row.value.GetType().GetField("position"); PropHuntEvent hunt;
                    if (field?.FieldType == typeof(Vec) && ((Vec)field.GetValue(row.value)).DistanceSquared(origin) <= nearbyRadius * nearbyRadius) Add(row.kind, row.Id);
                    hunt = row.value as PropHuntEvent;
                    if (hunt != null && hunt.boardPosition.DistanceSquared(origin) <= nearbyRadius * nearbyRadius) Add(row.kind, row.Id);
                }
                // Repeats until a pass adds nothing. selected only grows and is bounded by rows,
                // so the loop ends.
                bool changed;
                do
                {
                    var count = selected.Count;
                    foreach (var key in selected.ToArray())
                    foreach (var dependency in Dependencies(rows[key], graphs)) Add(dependency.kind, dependency.id);
                    // Reverse links: a row of these six kinds joins when anything it depends on is
                    // selected. For example, an Npc whose graph is selected is added, but a Chest
                    // whose onClaim names that graph is not.
                    foreach (var row in rows.Values.Where(item => item.kind == "Npc" || item.kind == "Zone" || item.kind == "PropHunt" || item.kind == "Event" || item.kind == "Group" || item.kind == "Portal"))
                        if (Dependencies(row, graphs).Any(item => selected.Contains(item.kind + ":" + item.id))) Add(row.kind, row.Id);
                    changed = selected.Count != count;
                } while (changed);
            }
            // Walks each list backwards so RemoveAt never shifts an index that has not been
            // visited yet.
            foreach (var field in typeof(ContentPackage).GetFields().Where(field => typeof(System.Collections.IList).IsAssignableFrom(field.FieldType)))
            {
                var list = (System.Collections.IList)field.GetValue(package);
                for (var index = list.Count - 1; index >= 0; index--)
                {
                    // Finds the row by reference equality with the list item; each lookup scans
                    // every row.
                    var row = rows.Values.First(item => item.value == list[index]);
                    if (!selected.Contains(row.kind + ":" + row.Id)) list.RemoveAt(index);
                }
            }
            package.name = string.IsNullOrEmpty(graphId) ? "World content" : graphs.First(item => item.id == graphId).name;
            // Sanitize runs before Validate, so runtime fields are already cleared when the
            // package is checked.
            Sanitize(package); Validate(package);
            return package;
        }
        /// <summary>
        /// Yields (kind, id) pairs that may hold empty ids or tokens; callers skip those. A null
        /// knownGraphs is passed on as an empty array.
        /// </summary>
        public static IEnumerable<(string kind, string id)> Dependencies(ContentRecord row, IEnumerable<Graph> knownGraphs = null)
        {
            var value = row.value;
            switch (value)
            {
                case Graph graph:
                    foreach (var item in GraphParameters.PackageDependencies(graph, knownGraphs ?? Array.Empty<Graph>())) yield return item;
                    foreach (var node in graph.nodes)
                    {
                        var kind = GraphReferences.Kind(node);
                        if (kind != "") yield return (kind, node.reference);
                        // GiveQuest nodes name a warp through their destination field.
                        if (node.kind == "GiveQuest") yield return ("Warp", node.destination);
                        yield return ("Kit", node.optionRewardKit); yield return ("Audio", node.dialogueAudio);
                        foreach (var objective in node.questObjectives)
                            if (objective.kind == "Encounter" || objective.kind == "Npc") yield return (objective.kind == "Encounter" ? "Spawner" : "Npc", objective.reference);
                    }
                    break;
                case Npc npc: yield return ("Graph", npc.graph); break;
                case Zone zone: foreach (var id in new[] { zone.enter, zone.exit, zone.stay, zone.first, zone.last }) yield return ("Graph", id); break;
                // The patrol zone only counts as a dependency when patrolMode is "Zone".
                case Spawner spawner: yield return ("Kit", spawner.lootKit); if (spawner.patrolMode == "Zone") yield return ("Zone", spawner.patrolZone); break;
                case EventChest chest: yield return ("Kit", chest.kit); yield return ("Graph", chest.onClaim); break;
                case Kit kit: foreach (var item in kit.items) { yield return ("Npc", item.vendorTemplate); yield return ("Costume", item.costumeReward); } break;
                case WarpPortal portal: yield return ("Warp", portal.warp); break;
                case AudioTrack track: yield return ("Media", track.mediaId); break;
                case CameraCue cue: foreach (var point in cue.cues.Where(item => item.kind == "Audio")) yield return ("Audio", point.reference); break;
                case WorldDecoration decoration: yield return ("Media", decoration.mediaId); yield return ("Light", decoration.lightPresetId); break;
                case PropHuntEvent hunt:
                    yield return ("Zone", hunt.zone); yield return ("Zone", hunt.arenaZone);
                    foreach (var id in new[] { hunt.winnerGraph, hunt.startGraph, hunt.tagGraph, hunt.caughtGraph, hunt.loseGraph, hunt.cancelGraph, hunt.cleanupGraph }) yield return ("Graph", id);
                    break;
                case CustomEventDefinition customEvent:
                    yield return ("Zone", customEvent.zone);
                    foreach (var id in CustomEventRules.Graphs(customEvent)) yield return ("Graph", id);
                    break;
                // Any member kind other than "Camera" is treated as a decoration id.
                case WorldObjectGroup group: foreach (var member in group.members) yield return (member.kind == "Camera" ? "Camera" : "Decoration", member.id); break;
            }
        }
        /// <summary>
        /// Checks run in this order: header, non-null lists, record ids and names, references,
        /// graph nodes, spawner patrols, then media. The first failure throws InvalidDataException.
        /// </summary>
        public static void Validate(ContentPackage package)
        {
            // The name must be non-blank and at most 100 characters.
            if (package == null || package.format != 1 || !package.origin.Finite || string.IsNullOrWhiteSpace(package.name) || package.name.Length > 100) throw new System.IO.InvalidDataException("Choose a supported content package with a name and valid origin.");
            foreach (var field in typeof(ContentPackage).GetFields().Where(field => typeof(System.Collections.IList).IsAssignableFrom(field.FieldType)))
                if (field.GetValue(package) == null) throw new System.IO.InvalidDataException("A package content list is missing.");
            var rows = Records(package).ToArray();
            // Ids must parse as 32-digit "N" format GUIDs and be unique across all kinds, not just
            // within one kind. Names follow the same 1 to 100 character rule as the package name.
            if (rows.Length == 0 || rows.Length > MaximumRecords || rows.Any(row => row.value == null || !Guid.TryParseExact(row.Id, "N", out _) || string.IsNullOrWhiteSpace(row.Name) || row.Name.Length > 100) || rows.Select(row => row.Id).Distinct().Count() != rows.Length) throw new System.IO.InvalidDataException("A package needs unique content IDs and at most 2,000 records.");
            var ids = new HashSet<string>(rows.Select(row => row.kind + ":" + row.Id));
            // References are matched by kind as well, so an id that exists only as a Zone does not
            // satisfy a Graph reference.
            foreach (var row in rows) foreach (var reference in Dependencies(row, package.graphs))
                    if (!string.IsNullOrEmpty(reference.id) && !GraphParameters.IsToken(reference.id) && !ids.Contains(reference.kind + ":" + reference.id)) throw new System.IO.InvalidDataException(row.Name + " needs a missing " + reference.kind + " reference.");
            foreach (var graph in package.graphs)
            {
                if (graph.nodes == null || graph.nodes.Count > MaximumRecords || graph.nodes.Any(node => node == null)) throw new System.IO.InvalidDataException("A graph has invalid nodes.");
                foreach (var node in graph.nodes) QuestObjectives.Validate(node.questObjectives);
            }
            // Spawner patrol settings are checked against the package's own zones.
            foreach (var spawner in package.spawners) SpawnerPatrolRules.Capture(spawner, package.zones, false);
            // Each media asset may be at most 16 MiB, and their total is capped separately on the
            // next line.
            foreach (var asset in package.mediaAssets) MediaRules.Validate(asset, 16 * 1024 * 1024);
            if (package.mediaAssets.Sum(asset => asset.bytes) > MaximumArchiveBytes) throw new System.IO.InvalidDataException("Keep a content package's media under 128 MiB.");
        }
        /// <summary>
        /// Clears runtime values on any record that has the matching public fields. The boxed types
        /// (long, uint, double) must match the field types exactly, or SetValue throws.
        /// </summary>
        public static void Sanitize(ContentPackage package)
        {
            foreach (var row in Records(package))
            { Set(row.value, "zdoUser", 0L); Set(row.value, "zdoId", 0U); Set(row.value, "nextAllowed", 0.0); }
            foreach (var item in package.kits.SelectMany(kit => kit.items)) item.costumeToken = "";
        }
        /// <summary>
        /// Changes copy in place and returns a map from old to new ids for every non-media record.
        /// Media records keep their ids.
        /// </summary>
        public static Dictionary<string, string> PrepareImport(ContentPackage copy, Vec destination)
        {
            Validate(copy);
            if (!destination.Finite) throw new System.IO.InvalidDataException("Choose a valid placement origin.");
            var rows = Records(copy).ToArray();
            var remap = rows.Where(row => row.kind != "Media").ToDictionary(row => row.Id, row => Id.New());
            // Graphs pass through GraphParameters remapping first; Rewrite then updates the plain
            // reference fields of every record.
            foreach (var graph in copy.graphs) GraphParameters.RemapContent(graph, remap, copy.graphs);
            foreach (var row in rows) Rewrite(row.value, remap);
            // For example, origin (10,0,5) and destination (110,2,5) give an offset of (100,2,0),
            // which is added to every moved position.
            var offset = new Vec(destination.x - copy.origin.x, destination.y - copy.origin.y, destination.z - copy.origin.z);
            foreach (var row in rows)
            {
                Move(row.value, "position", offset); Move(row.value, "boardPosition", offset);
                // Imported content arrives switched off and private wherever these fields exist.
                Set(row.value, "enabled", false); Set(row.value, "isPublic", false);
                if (row.value is Npc npc) npc.patrol = npc.patrol.Select(point => Offset(point, offset)).ToList();
                if (row.value is Spawner spawner) spawner.patrolPoints = spawner.patrolPoints.Select(point => Offset(point, offset)).ToList();
                if (row.value is CameraCue cue) foreach (var point in cue.points) point.position = Offset(point.position, offset);
                // Graphs come in unpublished, with revision reset to 0.
                if (row.value is Graph graph) { graph.published = false; graph.revision = 0; }
            }
            // The origin becomes the destination, and runtime fields are cleared again after the
            // rewrite.
            copy.origin = destination; Sanitize(copy);
            return remap;
        }
        /// <summary>
        /// Only string fields with these names are treated as ids. "id" is included so each
        /// record's own id is replaced too.
        /// </summary>
        static readonly HashSet<string> ReferenceFields = new HashSet<string> { "id", "graph", "reference", "destination", "kit", "lootKit", "warp", "zone", "arenaZone", "patrolZone", "enter", "exit", "stay", "first", "last", "onClaim", "winnerGraph", "startGraph", "tagGraph", "caughtGraph", "winGraph", "loseGraph", "cancelGraph", "cleanupGraph", "enterGraph", "exitGraph", "optionRewardKit", "dialogueAudio", "vendorTemplate", "costumeReward", "lightPresetId", "mediaId", "audio", "pointId" };
        /// <summary>
        /// Walks public fields recursively, skipping strings and value types, so Vec structs are
        /// not entered. When rewriteNodes is set, each graph also gets fresh node ids, and its
        /// entry and internal links are redirected to them.
        /// </summary>
        static void Rewrite(object value, IReadOnlyDictionary<string, string> remap, bool rewriteNodes = true)
        {
            if (value == null || value is string || value.GetType().IsValueType) return;
            if (rewriteNodes && value is Graph graph)
            {
                // Duplicate node ids in one graph make ToDictionary throw.
                var nodes = graph.nodes.ToDictionary(node => node.id, node => Id.New());
                GraphParameters.RemapSections(graph, nodes);
                // Links whose target is not a node of this graph keep their old value.
                graph.entry = nodes.TryGetValue(graph.entry, out var entry) ? entry : graph.entry;
                foreach (var node in graph.nodes)
                {
                    node.id = nodes[node.id]; node.next = nodes.TryGetValue(node.next, out var next) ? next : node.next;
                    node.otherwise = nodes.TryGetValue(node.otherwise, out var otherwise) ? otherwise : node.otherwise;
                    node.nextLinks = node.nextLinks.Select(id => nodes.TryGetValue(id, out var remapped) ? remapped : id).ToList();
                    node.falseLinks = node.falseLinks.Select(id => nodes.TryGetValue(id, out var remapped) ? remapped : id).ToList();
                    foreach (var choice in node.choices) if (nodes.TryGetValue(choice.target, out var target)) choice.target = target;
                }
                foreach (var reference in graph.references) if (nodes.TryGetValue(reference.node, out var node)) reference.node = node;
            }
            // Lists are not scanned for fields; each element is rewritten, and the walk stops
            // there.
            if (value is System.Collections.IList list) { foreach (var item in list) Rewrite(item, remap, rewriteNodes); return; }
            foreach (var field in value.GetType().GetFields())
            {
                var field_value = field.GetValue(value);
                if (field.FieldType == typeof(string))
                {
                    // A string is replaced only when it appears in remap; other values stay as
                    // they are.
                    if (ReferenceFields.Contains(field.Name) && field_value is string id && remap.TryGetValue(id, out var replacement)) field.SetValue(value, replacement);
                }
                else Rewrite(field_value, remap, rewriteNodes);
            }
        }
        /// <summary>
        /// Applies a remap to reference fields in every record without regenerating graph node ids.
        /// </summary>
        public static void RewriteMedia(ContentPackage package, IReadOnlyDictionary<string, string> remap)
        {
            foreach (var row in Records(package)) Rewrite(row.value, remap, false);
        }
        /// <summary>
        /// With validationCopy set, graphs go into world.graphs instead of world.drafts. The other
        /// lists are appended as they are.
        /// </summary>
        public static void Append(ContentPackage package, WorldData world, bool validationCopy = false)
        {
            foreach (var item in package.graphs) if (validationCopy) world.graphs.Add(item); else world.drafts.Add(item);
            world.npcs.AddRange(package.npcs); world.zones.AddRange(package.zones); world.spawners.AddRange(package.spawners);
            world.chests.AddRange(package.chests); world.kits.AddRange(package.kits); world.warps.AddRange(package.warps);
            world.warpPortals.AddRange(package.warpPortals); world.decorations.AddRange(package.decorations); world.lightPresets.AddRange(package.lightPresets);
            world.cameraCues.AddRange(package.cameraCues); world.audioTracks.AddRange(package.audioTracks); world.costumeRewards.AddRange(package.costumeRewards);
            world.propHunts.AddRange(package.propHunts); world.customEvents.AddRange(package.customEvents); world.objectGroups.AddRange(package.objectGroups);
        }
        /// <summary>
        /// Does nothing when the type has no public field with this name.
        /// </summary>
        static void Set(object value, string field, object replacement) { value.GetType().GetField(field)?.SetValue(value, replacement); }
        /// <summary>
        /// Only shifts the field when it exists and is of type Vec.
        /// </summary>
        static void Move(object value, string field, Vec offset) { var info = value.GetType().GetField(field); if (info?.FieldType == typeof(Vec)) info.SetValue(value, Offset((Vec)info.GetValue(value), offset)); }
        /// <summary>
        /// Throws when the shifted coordinate is no longer finite, for example when adding the
        /// offset overflows a float to infinity.
        /// </summary>
        static Vec Offset(Vec value, Vec offset) { var result = new Vec(value.x + offset.x, value.y + offset.y, value.z + offset.z); if (!result.Finite) throw new System.IO.InvalidDataException("Package placement is outside supported coordinates."); return result; }
    }
    /// <summary>
    /// Holds one reported problem about a record; its string fields start empty rather than null.
    /// </summary>
    public sealed class ContentIssue
    {
        public bool error; public string kind = "", id = "", name = "", message = "";
    }
}
