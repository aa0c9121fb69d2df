/*
 * Models disguised players as sets of axis-aligned boxes measured from their costume prefabs, and
 * uses them to decide what a crossbow shot or a point touches. Parts measures each prefab once and
 * caches its boxes by name. PoseScaled places those boxes on the grounded player, so StrikeScaled
 * and ContainsScaled can test a ray or point in the costume's own space. Shoot finds the nearest
 * scene blocker that is not the shooter or a candidate, then lets only costume boxes nearer than
 * that blocker claim the hit. Aim runs Shoot along the camera's center ray to turn the crosshair
 * into a direction from the muzzle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

/// <summary>Local-only authoritative costume shape for projectiles and melee targeting.</summary>
internal static class PropHuntContact
{
    /// <summary>
    /// Snapshot of one shootable disguised player: network id, costume, transform at shot time and
    /// size multiplier, which the four-argument constructor sets to 1.
    /// </summary>
    internal readonly struct Target
    {
        internal readonly ZDOID character;
        internal readonly CostumeDefinition costume;
        internal readonly Vector3 position;
        internal readonly Quaternion rotation;
        internal readonly float playerScale;
        internal Target(ZDOID character, CostumeDefinition costume, Vector3 position, Quaternion rotation) : this(character, costume, position, rotation, 1f) { }
        internal Target(ZDOID character, CostumeDefinition costume, Vector3 position, Quaternion rotation, float playerScale)
        { this.character = character; this.costume = costume; this.position = position; this.rotation = rotation; this.playerScale = playerScale; }
    }
    /// <summary>
    /// The stored prefab lets Parts notice when the name now resolves to a different prefab object,
    /// and rebuild the entry.
    /// </summary>
    private sealed class Shape { internal GameObject prefab; internal Bounds[] parts; }
    private static readonly Dictionary<string, Shape> shapes = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared hit buffer for Shoot, which treats a full buffer as a miss.
    /// </summary>
    private static readonly RaycastHit[] shotHits = new RaycastHit[128];
    /// <summary>Normalized mesh volumes, so asset scale remains server data.</summary>
    private static Bounds[] Parts(string name)
    {
        GameObject prefab = CostumeModel.FindPrefab(name);
        if (!prefab) return null;
        if (shapes.TryGetValue(name, out var cached) && cached.prefab == prefab) return cached.parts;
        var parts = new List<Bounds>();
        // Maps points into the root's local space and then reapplies the root's own local scale.
        var normalize = Matrix4x4.Scale(prefab.transform.localScale) * prefab.transform.worldToLocalMatrix;
        // Inactive children are included so that the checks below decide which renderers count.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = CostumeModel.MeshOf(renderer);
            if (!renderer.enabled || !mesh || !Active(renderer.transform, prefab.transform)) continue;
            // Skinned renderers report bounds in their root bone's space through localBounds;
            // plain renderers use the mesh bounds in their own space.
            var source = renderer is SkinnedMeshRenderer skinned ? skinned.localBounds : mesh.bounds;
            var local = normalize * CostumeModel.BoundsSpace(renderer).localToWorldMatrix;
            Bounds transformed = new(local.MultiplyPoint3x4(source.center), Vector3.zero);
            // Each bit of i picks the sign on one axis, so the loop visits all eight corners; i =
            // 5 (binary 101) gives (+x, -y, +z). The box around the transformed corners stays a
            // conservative hull when the renderer is rotated.
            for (var i = 0; i < 8; i++) transformed.Encapsulate(local.MultiplyPoint3x4(source.center + Vector3.Scale(source.extents, new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            parts.Add(transformed);
        }
        // A prefab with no usable renderer is not cached, so each later call measures it again.
        if (parts.Count == 0) return null;
        Bounds bounds = parts[0];
        foreach (var part in parts.Skip(1)) bounds.Encapsulate(part);
        var anchor = CostumeModel.FitAnchor(prefab, bounds);
        // Shifts every part by the anchor FitAnchor derives from the union of all parts, making
        // that anchor the local origin the pose places in the world.
        for (var i = 0; i < parts.Count; i++) { var part = parts[i]; part.center -= anchor; parts[i] = part; }
        shapes[name] = new() { prefab = prefab, parts = parts.ToArray() };
        return shapes[name].parts;
    }
    private static bool Active(Transform transform, Transform root)
    { for (var node = transform; node && node != root; node = node.parent) if (!node.gameObject.activeSelf) return false; return true; }
    private static Matrix4x4 Pose(CostumeDefinition costume, Vector3 position, Quaternion rotation) => PoseScaled(costume, position, rotation, 1f);
    /// <summary>
    /// Outer matrix places the costume on the grounded player with its rotation and size
    /// multiplier; inner matrix applies the costume offset, yaw and scale. Both scales are uniform,
    /// so total scale is costume.scale times playerScale, which StrikeScaled uses to convert
    /// distances.
    /// </summary>
    private static Matrix4x4 PoseScaled(CostumeDefinition costume, Vector3 position, Quaternion rotation, float playerScale) =>
        Matrix4x4.TRS(GroundPosition(position), rotation, Vector3.one * playerScale)
        * Matrix4x4.TRS(Plugin.Unity(costume.offset), Quaternion.Euler(0, costume.yaw, 0), Vector3.one * costume.scale);
    internal static Vector3 GroundPosition(Vector3 position)
    {
        var mask = LayerMask.GetMask("terrain", "piece", "static_solid", "vehicle");
        // Probes from 5 cm above to 35 cm below the position and snaps y to the first surface on
        // those layers; with no hit the position is unchanged.
        if (Physics.Raycast(position + Vector3.up * 0.05f, Vector3.down, out var hit, 0.4f, mask, QueryTriggerInteraction.Ignore)) position.y = hit.point.y;
        return position;
    }
    internal static bool Shoot(Player shooter, string eventId, Ray ray, float range, out ZDOID hit, out Vector3 point) =>
        Shoot(shooter.GetZDOID(), LocalTargets(shooter, eventId), ray, range, out hit, out point);
    /// <summary>
    /// Candidates are living players other than the shooter whose costume source is "propHunt:"
    /// plus eventId, minus admin-only and creature-control costumes; an empty eventId matches only
    /// the bare prefix.
    /// </summary>
    private static IEnumerable<Target> LocalTargets(Player shooter, string eventId) =>
        Player.GetAllPlayers().Where(player => player && player != shooter && !player.IsDead()).Select(player => (player, state: CostumeClient.ForCharacter(player)))
            .Where(target => target.state?.source == "propHunt:" + eventId && !target.state.adminOnly && !target.state.costume.controlCreature)
            .Select(target => new Target(target.player.GetZDOID(), target.state.costume, target.player.transform.position, target.player.transform.rotation, PlayerSizeClient.Multiplier(target.player)));
    internal static Ray Aim(Player shooter, string eventId, Vector3 muzzle, Vector3 nativeDirection, float range)
    {
        Ray nativeRay = new(muzzle, nativeDirection.normalized);
        var camera = Utils.GetMainCamera();
        if (!camera || !Plugin.Data(muzzle).Finite || !Plugin.Data(nativeDirection).Finite) return nativeRay;
        var viewRay = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
        var travel = Vector3.Distance(viewRay.origin, muzzle);
        // Keeps the native ray when the camera is over 100 m from the muzzle or the two directions
        // differ by more than 60 degrees (dot below 0.5).
        if (!float.IsFinite(travel) || travel > 100f || Vector3.Dot(viewRay.direction, nativeDirection.normalized) < 0.5f) return nativeRay;
        // Range grows by the camera-to-muzzle distance so the camera ray reaches as far past the
        // muzzle as the real shot.
        Shoot(shooter.GetZDOID(), LocalTargets(shooter, eventId), viewRay, range + travel, out _, out var point);
        var delta = point - muzzle;
        // Rejects a target point within 1 cm of the muzzle (squared 0.0001) or more than about 84
        // degrees off the native direction (dot 0.1).
        return delta.sqrMagnitude > 1f / 10000f && Vector3.Dot(delta.normalized, nativeDirection.normalized) > 0.1f ? new(muzzle, delta.normalized) : nativeRay;
    }
    internal static bool Shoot(ZDOID shooter, IEnumerable<Target> candidates, Ray ray, float range, out ZDOID hit, out Vector3 point)
    {
        hit = ZDOID.None; point = ray.GetPoint(range);
        // At most 64 candidates are tested; the array also serves the repeated Any lookups below.
        var characters = candidates.Take(64).ToArray();
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        var count = Physics.RaycastNonAlloc(ray, shotHits, range, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped the nearest hits, so the shot is a miss with point at the
        // ray end.
        if (count == shotHits.Length) return false;
        var environmentRange = range;
        for (var i = 0; i < count; i++)
        {
            var environment = shotHits[i];
            var player = environment.collider.GetComponentInParent<Player>();
            var id = player ? player.GetZDOID() : ZDOID.None;
            // Shooter and candidate colliders don't block, as candidates are represented by
            // costume boxes instead; other players and all non-player colliders do.
            if (id != ZDOID.None && (id == shooter || characters.Any(target => target.character == id))) continue;
            if (environment.distance < environmentRange)
            {
                environmentRange = environment.distance;
                point = environment.point;
            }
        }
        var cancellationRange = environmentRange;
        foreach (var character in characters)
            if (StrikeScaled(character.costume, character.position, character.rotation, character.playerScale, ray, 0.035f, environmentRange, out var distance, out var cost) && distance < cancellationRange)
            { cancellationRange = distance; point = cost; hit = character.character; }
        return hit != ZDOID.None;
    }
    internal static bool Strike(CostumeDefinition costume, Vector3 position, Quaternion rotation, Ray ray, float radius, float range, out float distance, out Vector3 point) =>
        StrikeScaled(costume, position, rotation, 1f, ray, radius, range, out distance, out point);
    internal static bool StrikeScaled(CostumeDefinition costume, Vector3 position, Quaternion rotation, float playerScale, Ray ray, float radius, float range, out float distance, out Vector3 point)
    {
        distance = float.PositiveInfinity; point = Vector3.zero;
        if (costume is null || !PlayerSizeRules.Valid(playerScale) || !float.IsFinite(costume.scale) || costume.scale <= 0) return false;
        var measuredScale = costume.scale * playerScale;
        var parts = Parts(costume.prefab);
        if (parts == null) return false;
        var pose = PoseScaled(costume, position, rotation, playerScale);
        var inverse = pose.inverse;
        // The renormalized direction keeps IntersectRay distances in local units, converted to
        // world units by the uniform scale.
        Ray localRay = new(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction).normalized);
        foreach (var source in parts)
        {
            var expanded = source;
            // Expand grows full size, so each half-extent gains radius/measuredScale, i.e. radius
            // in the world. With measuredScale 3 and radius 0.035, size grows by about 0.0233; a
            // local hit at 4 is 12 in the world.
            expanded.Expand(radius * 2f / measuredScale);
            if (!expanded.IntersectRay(localRay, out var near)) continue;
            var worldNear = near * measuredScale;
            if (worldNear > range || worldNear >= distance) continue;
            distance = worldNear;
            // Clamps the hit onto the unpadded box before mapping back, so the point lies on the
            // part, not in its padding.
            point = pose.MultiplyPoint3x4(source.ClosestPoint(localRay.GetPoint(near)));
        }
        return !float.IsPositiveInfinity(distance);
    }
    internal static bool Contains(CostumeDefinition costume, Vector3 position, Quaternion rotation, Vector3 point) =>
        ContainsScaled(costume, position, rotation, 1f, point);
    internal static bool ContainsScaled(CostumeDefinition costume, Vector3 position, Quaternion rotation, float playerScale, Vector3 point)
    {
        if (costume is null || !PlayerSizeRules.Valid(playerScale) || !float.IsFinite(costume.scale) || costume.scale <= 0) return false;
        var parts = Parts(costume.prefab);
        if (parts == null) return false;
        var inverse = PoseScaled(costume, position, rotation, playerScale).inverse;
        var local = inverse.MultiplyPoint3x4(point);
        // Uses a fixed 0.25 world-unit margin on each side, derived the same way as the ray
        // padding.
        foreach (var bounds in parts) { var expanded = bounds; expanded.Expand(0.25f * 2f / (costume.scale * playerScale)); if (expanded.Contains(local)) return true; }
        return false;
    }
    /// <summary>
    /// Drops all measured shapes so later queries rebuild from the current prefabs.
    /// </summary>
    internal static void Reset() => shapes.Clear();
}
