/*
 * Manages groups of world objects, which are decoration props and single camera cue points, tests
 * event zones for containment, and pushes points out of enemy protection areas. Every group edit
 * goes through Validate, which needs existing, unique members that no other group already holds.
 * Translate checks locks and bounds for every member before it moves any, so a failing member
 * leaves the world unchanged. Repair fills in missing lists, replaces bad camera point ids and
 * then drops members that no longer resolve. ZoneEnemyIndex sorts areas into 256-unit x/z grid
 * cells, so a lookup tests only the areas listed for the point's cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class WorldGroups
    {
        public const int MaximumGroups = 100;
        /// <summary>
        /// Yields every prop first, then one reference per camera point; a camera reference carries
        /// both the shot id and the point id.
        /// </summary>
        public static IEnumerable<WorldObjectRef> Objects(WorldData world)
        {
            foreach (var item in world.decorations) yield return new WorldObjectRef { id = item.id };
            foreach (var shot in world.cameraCues) foreach (var point in shot.points) yield return new WorldObjectRef { kind = "Camera", id = shot.id, pointId = point.id };
        }
        /// <summary>
        /// A Prop matches on id alone, while a Camera needs both its shot and its point to exist; a
        /// null item or any other kind gives false.
        /// </summary>
        public static bool Exists(WorldData world, WorldObjectRef item) => item != null && (item.kind == "Prop" ? world.decorations.Any(x => x.id == item.id) : item.kind == "Camera" && world.cameraCues.Any(x => x.id == item.id && x.points.Any(p => p.id == item.pointId)));
        /// <summary>
        /// Returns the first group holding a member with the same Key, or null when the object is
        /// in no group, which leaves it free to edit.
        /// </summary>
        public static WorldObjectGroup GroupFor(WorldData world, WorldObjectRef item) => world.objectGroups.FirstOrDefault(x => x.members.Any(m => m.Key == item.Key));
        public static void DemandUnlocked(WorldData world, WorldObjectRef item) { var group = GroupFor(world, item); if (group != null && group.locked) throw new InvalidOperationException("Unlock the '" + group.name + "' group before editing this object."); }
        /// <summary>
        /// Matches any camera member of the shot whatever its point, so a locked group holding one
        /// point blocks edits to the whole shot.
        /// </summary>
        public static void DemandCameraUnlocked(WorldData world, string id) { foreach (var group in world.objectGroups) if (group.locked && group.members.Any(x => x.kind == "Camera" && x.id == id)) throw new InvalidOperationException("Unlock the '" + group.name + "' group before editing this camera shot."); }
        public static void Validate(WorldData world, WorldObjectGroup group)
        {
            // The id must be a 32-hex-digit Guid in "N" form, and the name must be 1 to 80
            // characters with no control characters or angle brackets.
            if (group == null || !Guid.TryParseExact(group.id, "N", out _) || string.IsNullOrWhiteSpace(group.name) || group.name.Length > 80 || group.name.Any(char.IsControl) || group.name.Contains("<") || group.name.Contains(">") || group.members == null || group.members.Count > 600)
                throw new InvalidOperationException("Choose a group name up to 80 characters and at most 600 members.");
            // Duplicates are found by comparing the count of distinct keys with the member count.
            if (group.members.Any(x => !Exists(world, x)) || group.members.Select(x => x.Key).Distinct().Count() != group.members.Count)
                throw new InvalidOperationException("Each group member must exist and appear only once.");
            var keys = new HashSet<string>(group.members.Select(x => x.Key));
            // Groups with the same id are skipped, so saving an existing group again does not
            // clash with its own stored copy.
            if (world.objectGroups.Any(x => x.id != group.id && x.members.Any(m => keys.Contains(m.Key)))) throw new InvalidOperationException("An object can belong to one group. Remove it from its current group first.");
        }
        /// <summary>
        /// Uses First, so it throws for a missing object; callers run Validate before it.
        /// </summary>
        public static Vec Position(WorldData world, WorldObjectRef item) => item.kind == "Prop" ? world.decorations.First(x => x.id == item.id).position : world.cameraCues.First(x => x.id == item.id).points.First(x => x.id == item.pointId).position;
        public static void Translate(WorldData world, WorldObjectGroup group, Vec offset)
        {
            if (group.locked) throw new InvalidOperationException("Unlock this group before moving it.");
            // Each axis is limited separately, so an offset of (600, 0, 0) is rejected even though
            // the other axes are zero.
            if (!offset.Finite || Math.Abs(offset.x) > 500 || Math.Abs(offset.y) > 500 || Math.Abs(offset.z) > 500) throw new InvalidOperationException("Move a group by at most 500 metres on each axis per operation.");
            Validate(world, group);
            // This first pass only checks targets: x and z must stay within ±20000 and y within
            // -1000..10000. A member at y 9800 moved by 300 would reach 10100, so nothing moves.
            foreach (var item in group.members) { var position = Position(world, item); var target = new Vec(position.x + offset.x, position.y + offset.y, position.z + offset.z); if (!target.Finite || Math.Abs(target.x) > 20000 || Math.Abs(target.z) > 20000 || target.y < -1000 || target.y > 10000) throw new InvalidOperationException("A group member would move outside the supported world bounds."); }
            // This second pass recomputes each position and writes it back, and it runs only after
            // every target has passed.
            foreach (var item in group.members) { var p = Position(world, item); var t = new Vec(p.x + offset.x, p.y + offset.y, p.z + offset.z); if (item.kind == "Prop") world.decorations.First(x => x.id == item.id).position = t; else world.cameraCues.First(x => x.id == item.id).points.First(x => x.id == item.pointId).position = t; }
        }
        public static void Repair(WorldData world)
        {
            world.objectGroups ??= new List<WorldObjectGroup>();
            world.mediaAssets ??= new List<MediaAsset>();
            // Point ids must be unique only within their own shot. A point whose id is not an
            // "N"-form Guid, or repeats an earlier one, gets a fresh id, which is then recorded so
            // it is not reused.
            foreach (var shot in world.cameraCues) { shot.cues ??= new List<SceneTimelineCue>(); var identifiers = new HashSet<string>(); foreach (var point in shot.points) if (!Guid.TryParseExact(point.id, "N", out _) || !identifiers.Add(point.id)) { point.id = Id.New(); identifiers.Add(point.id); } }
            // Runs after the id repair, so members still pointing at replaced point ids fail
            // Exists and are dropped.
            foreach (var group in world.objectGroups) group.members.RemoveAll(x => !Exists(world, x));
        }
    }
}
namespace VariantWeaver.Core { [Serializable] public class Zone { public string id = Id.New(); public string name = "Event zone"; public Vec position; public string shape = "Sphere";
            /// <summary>
            /// Contains reads only enabled, position, shape, yaw and size; for a sphere, size.x
            /// alone is the radius.
            /// </summary>
            public float yaw; public string enter = ""; public string exit = ""; public string stay = ""; public string first = ""; public string last = ""; public bool once; public Vec size = new Vec(10, 10, 10); public float cooldown = 5; public float interval = 10; public int audioPriority; public bool ignoreAdmins; public bool keepEnemiesOut; public int maxOccupants; public bool enabled = true;
            /// <summary>
            /// Any shape other than "Sphere" is tested as a yaw-rotated box. With size (10,10,10)
            /// at the origin and yaw 0, (4,0,4) is inside and (6,0,0) is outside, though a sphere
            /// of the same size holds (6,0,0).
            /// </summary>
            public bool Contains(Vec p)
            {
                if (!enabled || !p.Finite) return false;
                if (shape == "Sphere") return position.DistanceSquared(p) <= size.x * size.x;
                var radians = yaw * Math.PI / 180;
                var dx = p.x - position.x; var dz = p.z - position.z;
                var localX = dx * Math.Cos(radians) - dz * Math.Sin(radians);
                var localZ = dx * Math.Sin(radians) + dz * Math.Cos(radians);
                return Math.Abs(localX) <= size.x / 2 && Math.Abs(p.y - position.y) <= size.y / 2 && Math.Abs(localZ) <= size.z / 2;
            }
        }
    [Serializable] public sealed class ZoneEnemyArea { public string id = ""; public string shape = "Sphere"; public Vec position; public Vec size; public float yaw;
        /// <summary>
        /// Shape must be Sphere or Box, each size axis 0.5 to 1000, and the position inside the
        /// same world bounds that Translate uses.
        /// </summary>
        public bool Valid => !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && (shape == "Sphere" || shape == "Box") && position.Finite && size.Finite && CostumeRules.Finite(yaw) && size.x >= .5f && size.y >= .5f && size.z >= .5f && size.x <= 1000 && size.y <= 1000 && size.z <= 1000 && Math.Abs(position.x) <= 20000 && Math.Abs(position.z) <= 20000 && position.y >= -1000 && position.y <= 10000;
        /// <summary>
        /// The margin enlarges the sphere radius, or each half extent of the box, on every axis.
        /// </summary>
        public bool Contains(Vec point, float margin = 0) { if (!point.Finite) return false; if (shape == "Sphere") { var r = size.x + margin; return position.DistanceSquared(point) <= r * r; } Local(point, out var x, out var z); return Math.Abs(x) <= size.x / 2 + margin && Math.Abs(z) <= size.z / 2 + margin && Math.Abs(point.y - position.y) <= size.y / 2 + margin; }
        /// <summary>
        /// For a sphere, the local offset is scaled to the circle radius at the point's height, and
        /// a point at the centre is sent along local +x. For a box, the axis with the smaller depth
        /// is pushed to its face plus the margin, with zero counted as positive. For size x 10, z
        /// 20 and local (3,1), x depth is 2 and z depth is 9, so x becomes 5 plus the margin. The
        /// result is rotated back, and y is kept.
        /// </summary>
        public Vec Outside(Vec point, float margin) { Local(point, out var x, out var z); if (shape == "Sphere") { var dy = point.y - position.y; var r = size.x + margin; var flat = Math.Sqrt(Math.Max(0, r * r - dy * dy)); var d = Math.Sqrt(x * x + z * z); if (d < .001) { x = flat; z = 0; } else { x *= flat / d; z *= flat / d; } } else { var px = size.x / 2 - Math.Abs(x); var pz = size.z / 2 - Math.Abs(z); if (px <= pz) x = (Math.Sign(x == 0 ? 1 : x) * (size.x / 2 + margin)); else z = (Math.Sign(z == 0 ? 1 : z) * (size.z / 2 + margin)); } var a = yaw * Math.PI / 180; return new Vec((float)(position.x + x * Math.Cos(a) + z * Math.Sin(a)), point.y, (float)(position.z - x * Math.Sin(a) + z * Math.Cos(a))); }
        /// <summary>
        /// Rotates the world x/z offset by yaw into the area's frame; Outside applies the inverse
        /// rotation.
        /// </summary>
        private void Local(Vec point, out double x, out double z) { var a = yaw * Math.PI / 180; var dx = point.x - position.x; var dz = point.z - position.z; x = dx * Math.Cos(a) - dz * Math.Sin(a); z = dx * Math.Sin(a) + dz * Math.Cos(a); } }
    [Serializable] public sealed class ZoneEnemySnapshot { public string world = ""; public ZoneEnemyArea[] areas = Array.Empty<ZoneEnemyArea>(); }
    public sealed class ZoneEnemyIndex { const double CellSize = 256; static readonly ZoneEnemyArea[] empty = Array.Empty<ZoneEnemyArea>(); readonly Dictionary<(int,int),List<ZoneEnemyArea>> cells = new Dictionary<(int, int), List<ZoneEnemyArea>>();
        /// <summary>
        /// The reach is the radius for a sphere or the half diagonal for a box, plus 10 units of
        /// slack. A sphere at x 250 with radius 5 spans 235..265, so it is listed in cells 0 and 1.
        /// </summary>
        public ZoneEnemyIndex(IEnumerable<ZoneEnemyArea> areas) { foreach (var area in areas) { if (area == null || !area.Valid) throw new ArgumentException("Choose valid enemy protection zones."); var span = area.shape == "Sphere" ? area.size.x : Math.Sqrt((double)(area.size.x * area.size.x + area.size.z * area.size.z)) / 2; span += 10; int x0 = Cell(area.position.x - span), x1 = Cell(area.position.x + span), z0 = Cell(area.position.z - span), z1 = Cell(area.position.z + span); for (var x = x0; x <= x1; x++) for (var z = z0; z <= z1; z++) { if (!cells.TryGetValue((x, z), out var list)) cells[(x, z)] = list = new List<ZoneEnemyArea>(); list.Add(area); } } }
        /// <summary>
        /// Only the point's own cell is looked up; a point that is not finite, or falls in an empty
        /// cell, gets the shared empty array.
        /// </summary>
        public IReadOnlyList<ZoneEnemyArea> At(Vec point) => point.Finite && cells.TryGetValue((Cell(point.x), Cell(point.z)), out var list) ? list : empty;
        /// <summary>
        /// The first push comes from the area holding the point, using margin plus 0.5. Its
        /// horizontal direction is then fixed. Each time the destination lands in another area, it
        /// steps past that area's centre projection plus reach plus 0.5, and at least 0.5. After
        /// 201 tries, the destination resets to the point and the result is false.
        /// </summary>
        public bool TryOutside(Vec point, float margin, out Vec destination) { destination = point; var area = Containing(point, margin); if (area == null) return false; destination = area.Outside(point, margin + .5f); var vx = (double)(destination.x - point.x); var vz = (double)(destination.z - point.z); var length = Math.Sqrt(vx * vx + vz * vz); if (length < .001) { vx = 1; vz = 0; } else { vx /= length; vz /= length; } for (var i = 0; i <= 200; i++) { var item = Containing(destination, margin); if (item == null) return true; var span = item.shape == "Sphere" ? item.size.x + margin : Math.Sqrt(Math.Pow(item.size.x / 2 + margin, 2) + Math.Pow(item.size.z / 2 + margin, 2)); var v = (item.position.x - destination.x) * vx + (item.position.z - destination.z) * vz; var step = Math.Max(.5, v + span + .5); destination = new Vec(destination.x + (float)(vx * step), destination.y, destination.z + (float)(vz * step)); } destination = point; return false; }
        /// <summary>
        /// When areas overlap, the first one in the cell list wins, which follows construction
        /// order.
        /// </summary>
        private ZoneEnemyArea Containing(Vec point, float margin) => At(point).FirstOrDefault(x => x.Contains(point, margin));
        /// <summary>
        /// Floor sends negative coordinates to negative cells, so -1 maps to cell -1 and not to
        /// cell 0.
        /// </summary>
        private static int Cell(double coordinate) => (int)Math.Floor(coordinate / CellSize);
    }
}
namespace VariantWeaver.Core { public interface IGraphCooldownBypass { bool CanBypassCooldown(string player, long peer); } public interface IGraphHost { double Now { get; } WorldData World { get; } void Trace(Run run, Node node, string result); void Effect(Run run, Node node); bool HasRole(string player, string role); void Persist(); } }
