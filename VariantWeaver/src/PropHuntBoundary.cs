/*
 * Draws ground-following outlines for at most four arenas near the local player, using looping
 * LineRenderers. Apply stores the arena snapshot and keeps it valid for 15 seconds. Tick, run once
 * per frame, drops every outline when the snapshot expires, the world changes, the local player is
 * missing or there is no graphics device. Every half second, Select picks the nearest visible
 * arenas within their boundary distance and schedules point rebuilds. Tick then fills the points a
 * few at a time from a shared per-frame budget and pushes them to the renderers once an outline is
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace VariantWeaver;

internal static class PropHuntBoundary {
	/// <summary>
	/// PointsPerFrame is split evenly across all outlines, not given to each one.
	/// </summary>
	private const int MaximumOutlines = 4, PointsPerFrame = 32;
	/// <summary>
	/// Holds the state for one drawn arena. While building is true, points are filled from cursor
	/// onward. Positions reach the renderers only when the outline is complete, so a visible
	/// outline keeps its old shape during a rebuild.
	/// </summary>
	private sealed class Outline {
		internal GameObject root;
		internal LineRenderer edge, shade;
		internal Vector3[] points;
		internal PropHuntArenaRules arena;
		internal float height;
		internal int cursor;
		internal bool building;
		internal float nextBuild;
	}

	/// <summary>
	/// Keyed by Key(arena), which is "eventId:roundId".
	/// </summary>
	private static readonly Dictionary<string, Outline> outlines = new();
	/// <summary>
	/// These are captured in Apply; if they differ from the live instances, Tick treats the world
	/// as changed and clears the outlines.
	/// </summary>
	private static ZNet session;
	private static ZNetScene scene;
	private static Material material;
	private static double expires;
	private static float nextSelection;
	private static PropHuntArenaRules[] arenas = Array.Empty<PropHuntArenaRules>();
	/// <summary>
	/// Cached once so each Point call does not allocate a new delegate.
	/// </summary>
	private static readonly Func<float, float, float?> ground = Ground;

	internal static void Apply(PropHuntArenaSnapshot snapshot) {
		session = ZNet.instance;
		scene = ZNetScene.instance;
		arenas = snapshot.arenas;
		expires = Time.realtimeSinceStartupAsDouble + 15.0;
		nextSelection = 0;
		var visible = new HashSet<string>(arenas.Where(arena => arena.boundary.enabled && arena.boundary.opacity > 0).Select(Key));
		// ToArray takes a snapshot of the keys because Remove changes the dictionary.
		foreach (var key in outlines.Keys.Where(key => !visible.Contains(key)).ToArray()) Remove(key);
	}

	internal static void Tick() {
		if (!ZNet.instance || !ZNetScene.instance || session != ZNet.instance || scene != ZNetScene.instance ||
			Time.realtimeSinceStartupAsDouble >= expires ||
			!Player.m_localPlayer || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) {
			ClearOutlines();
			return;
		}
		var now = Time.unscaledTime;
		if (now >= nextSelection) {
			nextSelection = now + .5F;
			Select(Plugin.Data(Player.m_localPlayer.transform.position), now);
		}
		// The budget is shared, so 4 outlines get 8 points each per frame, and 0 or 1 outline gets
		// all 32. A 128-point outline among four therefore takes 16 frames to finish.
		var slice = Math.Max(1, PointsPerFrame / Math.Max(1, outlines.Count));
		foreach (var outline in outlines.Values.Where(outline => outline.building)) {
			var count = Math.Min(outline.points.Length, outline.cursor + slice);
			while (outline.cursor < count) {
				outline.points[outline.cursor] = Plugin.Unity(PropHuntBoundaryGeometry.Point(
					outline.arena,
					outline.cursor,
					outline.points.Length,
					outline.height,
					ground));
				outline.cursor++;
			}
			// The outline is not finished yet, so the remaining points are left for later frames.
			if (outline.cursor != outline.points.Length) continue;
			outline.edge.positionCount = outline.shade.positionCount = outline.points.Length;
			outline.edge.SetPositions(outline.points);
			outline.shade.SetPositions(outline.points);
			// The root stays inactive until the first complete build, so a half-built line is
			// never shown.
			outline.root.SetActive(true);
			outline.building = false;
		}
	}

	private static void Select(Vec player, float now) {
		var selected = arenas
			.Where(arena => arena.boundary.enabled && arena.boundary.opacity > 0)
			.Select(arena => (arena, distance: PropHuntBoundaryGeometry.Distance(arena, player)))
			.Where(value => value.distance <= value.arena.boundary.distance)
			.OrderBy(value => value.distance)
			.Take(MaximumOutlines)
			.Select(value => value.arena)
			.ToArray();
		var keep = new HashSet<string>(selected.Select(Key));
		// This also removes entries whose root was destroyed elsewhere; Unity's null check treats
		// destroyed objects as false.
		foreach (var key in outlines.Keys.Where(key => !keep.Contains(key) || !outlines[key].root).ToArray()) Remove(key);
		foreach (var arena in selected) {
			var key = Key(arena);
			if (!outlines.TryGetValue(key, out var outline)) {
				outline = Create();
				// Create fails when no shader is found; this arena is skipped and retried on the
				// next Select.
				if (outline is null) continue;
				outlines[key] = outline;
			}
			var style = arena.boundary;
			ColorUtility.TryParseHtmlString(style.color, out var color);
			// Opacity goes into alpha, and the shade uses 18% of it: opacity 0.5 gives an edge
			// alpha of 0.5 and a shade alpha of 0.09.
			color.a = style.opacity;
			outline.edge.startColor = outline.edge.endColor = color;
			color.a *= .18F;
			outline.shade.startColor = outline.shade.endColor = color;
			outline.edge.startWidth = outline.edge.endWidth = style.width;
			outline.shade.startWidth = outline.shade.endWidth = style.width * 3;
			// Colors and widths update on every selection. A new build only starts when none is
			// running and the half-second throttle has passed.
			if (outline.building || now < outline.nextBuild) continue;
			var count = PropHuntBoundaryGeometry.PointCount(style);
			// The array is reused when the point count is unchanged.
			if (outline.points is null || outline.points.Length != count) outline.points = new Vector3[count];
			outline.arena = arena;
			// The player's current height is passed to the geometry each time a build starts.
			outline.height = player.y;
			outline.cursor = 0;
			outline.building = true;
			outline.nextBuild = now + .5F;
		}
	}

	private static Outline Create() {
		if (!material) {
			var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
			if (!shader) return null;
			// A single material is created lazily and shared by every line; Reset destroys it.
			material = new Material(shader) { name = "WeaverEditor arena outline" };
		}
		var root = new GameObject("WeaverEditor prop hunt boundary");
		// The root starts hidden until Tick finishes its first point build.
		root.SetActive(false);
		return new Outline { root = root, shade = Line(root, "Soft edge"), edge = Line(root, "Perimeter") };
	}

	private static LineRenderer Line(GameObject parent, string name) {
		var child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		var line = child.AddComponent<LineRenderer>();
		line.sharedMaterial = material;
		line.useWorldSpace = true;
		// Positions are in world coordinates, and the loop closes the perimeter back to the first
		// point.
		line.loop = true;
		line.positionCount = 0;
		line.numCornerVertices = 2;
		line.shadowCastingMode = ShadowCastingMode.Off;
		line.receiveShadows = false;
		return line;
	}

	/// <summary>
	/// Returns null when there is no zone system or no ground height at (x, z). Otherwise the
	/// height is raised to water level, so with ground at -3 and water at 30 the result is 30.
	/// </summary>
	private static float? Ground(float x, float z) {
		if (!ZoneSystem.instance ||
			!ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z), out var height)) {
			return null;
		}
		return Math.Max(height, ZoneSystem.instance.m_waterLevel);
	}

	private static string Key(PropHuntArenaRules arena) => arena.eventId + ":" + arena.roundId;

	private static void Remove(string key) {
		var outline = outlines[key];
		if (outline.root) {
			outline.root.SetActive(false);
			// Object.Destroy only takes effect after the current frame's update, so the root is
			// deactivated first to hide it at once.
			Object.Destroy(outline.root);
		}
		outlines.Remove(key);
	}

	private static void ClearOutlines() {
		foreach (var key in outlines.Keys.ToArray()) Remove(key);
	}

	internal static void Reset() {
		ClearOutlines();
		if (material) Object.Destroy(material);
		material = null;
		arenas = Array.Empty<PropHuntArenaRules>();
		session = null;
		scene = null;
		expires = 0;
		nextSelection = 0;
	}
}
