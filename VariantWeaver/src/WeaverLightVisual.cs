/*
 * Extends the game through Harmony patches and one visual component. One patch raises a
 * character's max health to a positive value stored on its network object. Another adds to or
 * replaces the drop list of creatures tagged as spawner-made. Item icons are looked up by name.
 * WeaverLightVisual builds glow meshes under a light model: callers go through Apply, which
 * rebuilds only when the model or asset changes, tints the meshes, and animates flames in Update
 * until Hide or a dark Configure disables it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using VariantWeaver.Core;

namespace VariantWeaver
{
    // --- Weaver health (vw_health) ---

    [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
    static class WeaverHealth
    {
        /// <summary>
        /// Runs before SetMaxHealth and swaps in the stored value only when it is positive; a
        /// missing or zero entry leaves the requested health as it was.
        /// </summary>
        static void Prefix(Character __instance, ref float health)
        {
            // If the component or its ZDO is missing, the null-conditional chain falls back to 0,
            // so there is no override.
            var base_hp = __instance.GetComponent<ZNetView>()?.GetZDO()?.GetFloat("vw_health", 0f) ?? 0f;
            if (base_hp > 0f)
                health = base_hp;
        }
    }

    internal static class WeaverItemArtwork
    {
        /// <summary>
        /// Clamps kind into the range of WeaverKeys.Types, so -3 uses the first entry and 99 the
        /// last; the name is lowercased and prefixed with "key_".
        /// </summary>
        internal static Sprite Key(int kind) =>
            WeaverModelAssets.Icon("key_" + WeaverKeys.Types[Mathf.Clamp(kind, 0, WeaverKeys.Types.Length - 1)].ToLowerInvariant());

        internal static Sprite CostumeClaim() => WeaverModelAssets.Icon("costume_claim");
    }

    // Weaver light visual: soft world-mesh flames/glow plus a clone of the rune
    // crystal's frost meshes so its faces light up.

    internal sealed class WeaverLightVisual : MonoBehaviour
    {
        /// <summary>
        /// Keeps each flame's rest position and scale, so Update computes each wobble from these
        /// and the motion never drifts.
        /// </summary>
        private sealed class FlamePart
        {
            internal Transform transform;
            internal Vector3 position, scale;
            internal float phase, sway;
        }

        /// <summary>
        /// Shared by every instance, built lazily on first use and flagged HideAndDontSave;
        /// ClearVisuals never destroys them.
        /// </summary>
        private static Mesh flameMesh, brazierFlames, brazierCores;
        private static Material flameMaterial, crystalMaterial;
        /// <summary>
        /// Only animated parts; crystal faces are tinted but never added here.
        /// </summary>
        private readonly List<FlamePart> flames = new List<FlamePart>();
        /// <summary>
        /// Outer renderers get the full tint; inner ones get the greyer core colour.
        /// </summary>
        private readonly List<MeshRenderer> outerRenderers = new List<MeshRenderer>();
        private readonly List<MeshRenderer> innerRenderers = new List<MeshRenderer>();
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private GameObject visualRoot, sourceModel;
        private string sourceAsset = "";
        /// <summary>
        /// nextFrame throttles Update; phase offsets this instance's flicker from its neighbours.
        /// </summary>
        private float nextFrame, phase;

        /// <summary>
        /// Model-local emit point per asset; any unlisted asset gets the default height.
        /// </summary>
        internal static Vector3 EmitterPosition(string asset)
        {
            if (asset == "standing_lamp") return new Vector3(0f, 1.05f, 0f);
            if (asset == "fire_brazier") return new Vector3(0f, 1f, 0f);
            if (asset == "rune_crystal") return new Vector3(0f, 0.985f, 0f);
            return new Vector3(0f, 1.085f, 0f);
        }

        /// <summary>
        /// Reuses the owner's existing component or adds one, so repeated calls reconfigure a
        /// single instance; returns null without an owner.
        /// </summary>
        internal static WeaverLightVisual Apply(GameObject owner, GameObject model, string asset,
            Color color, float intensity, bool enabled)
        {
            if (!owner) return null;
            var visual = owner.GetComponent<WeaverLightVisual>();
            if (!visual) visual = owner.AddComponent<WeaverLightVisual>();
            visual.Configure(model, asset, color, intensity, enabled);
            return visual;
        }

        /// <summary>
        /// True for the visual root itself or any transform beneath it.
        /// </summary>
        internal bool Owns(Transform value) => visualRoot && value && value.IsChildOf(visualRoot.transform);

        /// <summary>
        /// Disabling also stops Update; a later Configure with a lit, positive intensity shows it
        /// again.
        /// </summary>
        internal void Hide()
        {
            if (visualRoot) visualRoot.SetActive(false);
            enabled = false;
        }

        /// <summary>
        /// Rebuilds only when the model or asset changes or the root is gone; otherwise it only
        /// updates visibility and colour. If no glow material can be made, nothing is built and the
        /// light stays hidden.
        /// </summary>
        private void Configure(GameObject model, string asset, Color color, float intensity, bool lit)
        {
            if (sourceModel != model || sourceAsset != asset || !visualRoot)
            {
                ClearVisuals();
                sourceModel = model;
                sourceAsset = asset ?? "";
                if (model && GlowMaterial(false, null)) Build(model, sourceAsset);
            }
            bool visible = lit && intensity > 0f && visualRoot;
            if (visualRoot) visualRoot.SetActive(visible);
            // Update runs only when there are flames, so a crystal-only visual never animates.
            enabled = visible && flames.Count > 0;
            if (!visible) return;

            // Example: intensity 1.5 gives sqrt(1) = 1; intensity 6 gives sqrt(4) = 2, clamped to
            // 1.3; very small intensities bottom out at 0.05.
            float strength = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, intensity) / 1.5f), 0.05f, 1.3f);
            Color tint = color * strength;
            // Crystal faces are drawn opaque; flames keep some transparency.
            tint.a = sourceAsset == "rune_crystal" ? 1f : 0.8f;
            // Core moves 48% toward a grey at the brightest channel: colour (1, 0.2, 0) has grey
            // 1, giving (1, 0.584, 0.48) before scaling by strength.
            var gray = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            var core = Color.Lerp(color, new Color(gray, gray, gray), 0.48f) * strength;
            core.a = 0.95f;
            Tint(outerRenderers, tint);
            Tint(innerRenderers, core);
        }

        /// <summary>
        /// The root is parented without keeping its world position, so every offset below is in
        /// model-local space.
        /// </summary>
        private void Build(GameObject model, string asset)
        {
            visualRoot = new GameObject("Weaver light source");
            visualRoot.transform.SetParent(model.transform, false);
            visualRoot.layer = model.layer;
            // Low 10 bits of the instance ID times 0.137 give a start phase between 0 and about
            // 140; ID bits 100 give 13.7.
            phase = (GetInstanceID() & 1023) * 0.137f;
            nextFrame = 0f;

            if (asset == "standing_lamp")
                AddFlame(new Vector3(0f, 0.982f, 0f), 0.060f, 0.200f, 0);
            else if (asset == "fire_brazier")
            {
                // Sizes are baked into the combined brazier meshes, so these layers use unit
                // scale.
                AddFlameLayer("Brazier flames", new Vector3(0f, 0.875f, 0f), Vector3.one, 0f, false, BrazierMesh(false));
                AddFlameLayer("Brazier flame cores", new Vector3(0f, 0.875f, 0f), Vector3.one, 0f, true, BrazierMesh(true));
            }
            else if (asset == "rune_crystal")
                AddCrystal(model);
            else
                AddFlame(new Vector3(0f, 1.035f, 0f), 0.030f, 0.110f, 0);
        }

        /// <summary>
        /// The core layer is 52% of the radius and 67% of the height and shares the outer layer's
        /// phase, so the two move together; every current caller passes index 0.
        /// </summary>
        private void AddFlame(Vector3 position, float radius, float height, int index)
        {
            AddFlameLayer("Flame", position, new Vector3(radius, height, radius), index * 1.71f, false);
            AddFlameLayer("Flame core", position,
                new Vector3(radius * 0.52f, height * 0.67f, radius * 0.52f), index * 1.71f, true);
        }

        /// <summary>
        /// Without a given shape, the shared candle mesh is used. Sway is 10% of the mesh's
        /// half-width times the x scale: the candle mesh is about 0.94 wide each side, so the
        /// lamp's 0.060 radius gives about 0.0056.
        /// </summary>
        private void AddFlameLayer(string name, Vector3 position, Vector3 scale, float offset,
            bool inner, Mesh shape = null)
        {
            var part = new GameObject(name);
            part.transform.SetParent(visualRoot.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.layer = visualRoot.layer;
            var mesh = shape ? shape : FlameMesh();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GlowMaterial(false, null);
            FinishRenderer(renderer);
            (inner ? innerRenderers : outerRenderers).Add(renderer);
            flames.Add(new FlamePart { transform = part.transform, position = position,
                scale = scale, phase = offset, sway = mesh.bounds.extents.x * scale.x * 0.10f });
        }

        /// <summary>
        /// Copies only renderers whose material name ends in " frost", reusing their meshes. The
        /// crystal material is cached on first creation, so the texture of the first frost mesh
        /// found serves all later crystals.
        /// </summary>
        private void AddCrystal(GameObject model)
        {
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var source = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !source || !source.sharedMaterial ||
                    !source.sharedMaterial.name.EndsWith(" frost", System.StringComparison.Ordinal)) continue;
                var material = GlowMaterial(true, source.sharedMaterial.mainTexture);
                if (!material) continue;
                var part = new GameObject("Lit crystal faces");
                part.transform.SetParent(visualRoot.transform, false);
                part.layer = visualRoot.layer;
                // Maps the frost child's space into the visual root's space; the root sits under
                // the model.
                var local = visualRoot.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Quaternion rotation = local.rotation;
                Vector3 scale = local.lossyScale * 1.006f;
                // A part built this way maps the mesh centre to localPosition plus rotation times
                // the scaled centre, so subtracting that term puts the inflated centre where the
                // original centre was.
                Vector3 center = filter.sharedMesh.bounds.center;
                // Match the original child's placement, but inflate slightly around the mesh centre.
                part.transform.localPosition = local.MultiplyPoint3x4(center) - rotation * Vector3.Scale(center, scale);
                part.transform.localRotation = rotation;
                part.transform.localScale = scale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                FinishRenderer(renderer);
                outerRenderers.Add(renderer);
            }
        }

        /// <summary>
        /// One property block is cleared and reused for each list; renderers that were destroyed
        /// are skipped.
        /// </summary>
        private void Tint(List<MeshRenderer> renderers, Color color)
        {
            properties.Clear();
            properties.SetColor("_Color", color);
            foreach (var renderer in renderers)
                if (renderer) renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Steps at most ten times a second on unscaled time, but the wave uses scaled time, so the
        /// flames freeze while the game's time scale is zero. Example: slow = 1 gives x scale 1.035
        /// and z 0.965; fast = 1 stretches height by 7%.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextFrame) return;
            nextFrame = Time.unscaledTime + 0.10f;
            float wave = Time.time * 5.3f + phase;
            foreach (var flame in flames)
            {
                float slow = Mathf.Sin(wave + flame.phase);
                float fast = Mathf.Sin(wave * 1.37f + flame.phase);
                flame.transform.localScale = Vector3.Scale(flame.scale,
                    new Vector3(1f + slow * 0.035f, 1f + fast * 0.070f, 1f - slow * 0.035f));
                // Sideways sway on x, and 60% as much on z, around the stored rest position.
                flame.transform.localPosition = flame.position
                    + new Vector3(slow * flame.sway, 0f, fast * flame.sway * 0.6f);
            }
        }

        /// <summary>
        /// These glow meshes neither cast nor receive shadows and skip light and reflection probes.
        /// </summary>
        private static void FinishRenderer(MeshRenderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Creates one cached material per kind, falling back to Unlit/Color; it returns null when
        /// neither shader works, and Configure then skips building. The texture is used only when
        /// the crystal material is first created.
        /// </summary>
        private static Material GlowMaterial(bool crystal, Texture texture)
        {
            var cached = crystal ? crystalMaterial : flameMaterial;
            if (cached) return cached;
            var shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) shader = Shader.Find("Unlit/Color");
            if (!shader || !shader.isSupported) return null;
            var material = new Material(shader)
            {
                name = crystal ? "Weaver crystal glow" : "Weaver flame glow",
                hideFlags = HideFlags.HideAndDontSave,
                color = Color.white,
                mainTexture = crystal && texture ? texture : Texture2D.whiteTexture
            };
            if (crystal) crystalMaterial = material;
            else flameMaterial = material;
            return material;
        }

        /// <summary>
        /// Builds a leaning cone: three rings of six vertices (heights 0, 0.24 and 0.63; radii
        /// 0.28, 1 and 0.52), each ring twisted 0.18 rad and shifted in x by 0.13 times its height,
        /// plus one tip, 19 vertices in all.
        /// </summary>
        private static Mesh FlameMesh()
        {
            if (flameMesh) return flameMesh;
            const int rings = 3, sides = 6;
            var vertices = new Vector3[rings * sides + 1];
            var colors = new Color[vertices.Length];
            var triangles = new List<int>();
            float[] heights = { 0f, 0.24f, 0.63f }, radii = { 0.28f, 1f, 0.52f };
            for (int ring = 0; ring < rings; ring++)
               for (int side = 0; side < sides; side++)
               {
                   int index = ring * sides + side;
                   float angle = side * Mathf.PI * 2f / sides + ring * 0.18f;
                   vertices[index] = new Vector3(
                       Mathf.Sin(angle) * radii[ring] + heights[ring] * 0.13f,
                       heights[ring],
                       Mathf.Cos(angle) * radii[ring]);
                   // Vertex alpha is 0.70 at the base, 0.71 and 0.52 on the upper rings, and 0 at
                   // the tip, so the flame fades upward.
                   colors[index] = new Color(1f, 1f, 1f, ring == 0 ? 0.70f : 0.90f - ring * 0.19f);
                   // The top ring has no ring above it; it is closed by the fan to the tip.
                   if (ring == rings - 1) continue;
                   int next = ring * sides + (side + 1) % sides;
                   // Two triangles join each side to the ring above, 24 in total; the bottom ring
                   // stays open.
                   triangles.AddRange(new[] { index, next + sides, next, index, index + sides, next + sides });
               }
            int tip = vertices.Length - 1;
            // The tip is offset in x, so the flame leans.
            vertices[tip] = new Vector3(0.27f, 1f, 0.08f);
            colors[tip] = new Color(1f, 1f, 1f, 0f);
            // 12 is the first vertex of the top ring (ring 2 times 6 sides); this adds six more
            // triangles, 30 in all.
            for (int side = 0; side < sides; side++)
                triangles.AddRange(new[] { 12 + side, tip, 12 + (side + 1) % sides });
            flameMesh = new Mesh { name = "Weaver candle flame", hideFlags = HideFlags.HideAndDontSave };
            flameMesh.vertices = vertices;
            flameMesh.colors = colors;
            flameMesh.triangles = triangles.ToArray();
            flameMesh.RecalculateNormals();
            flameMesh.RecalculateBounds();
            return flameMesh;
        }

        // One combined mesh for all five brazier flames.
        private static Mesh BrazierMesh(bool inner)
        {
            // Part 0 is the large centre flame. Parts 1 to 4 sit 0.14 out at 0°, 90°, 180° and
            // 270°, 0.005 lower, with heights 0.220, 0.233, 0.246 and 0.259.
            var cached = inner ? brazierCores : brazierFlames;
            if (cached) return cached;
            var combine = new CombineInstance[5];
            for (int part = 0; part < combine.Length; part++)
            {
                float angle = (part - 1) * Mathf.PI / 2f;
                Vector3 position = part == 0 ? Vector3.zero
                    : new Vector3(Mathf.Sin(angle) * 0.14f, -0.005f, Mathf.Cos(angle) * 0.14f);
                float radius = part == 0 ? 0.105f : 0.065f;
                float height = part == 0 ? 0.320f : 0.220f + (part - 1) * 0.013f;
                Vector3 scale = new Vector3(radius, height, radius);
                // Cores use the same 52%/67% ratio as AddFlame.
                if (inner) scale = Vector3.Scale(scale, new Vector3(0.52f, 0.67f, 0.52f));
                combine[part] = new CombineInstance
                {
                    mesh = FlameMesh(),
                    transform = Matrix4x4.TRS(position, Quaternion.identity, scale)
                };
            }
            var combined = new Mesh { name = inner ? "Weaver brazier flame cores" : "Weaver brazier flames",
                hideFlags = HideFlags.HideAndDontSave };
            // Merges the five flames into one submesh, with each CombineInstance's transform
            // applied.
            combined.CombineMeshes(combine, true, true);
            combined.RecalculateBounds();
            if (inner) brazierCores = combined;
            else brazierFlames = combined;
            return combined;
        }

        /// <summary>
        /// Deactivates first because Destroy takes effect only at the end of the frame; the lists
        /// are cleared so Update and Tint stop touching the old parts.
        /// </summary>
        private void ClearVisuals()
        {
            if (visualRoot)
            {
                visualRoot.SetActive(false);
                Destroy(visualRoot);
            }
            visualRoot = null;
            flames.Clear();
            outerRenderers.Clear();
            innerRenderers.Clear();
        }

        private void OnDestroy() => ClearVisuals();
    }

    // --- Spawner reward loot (CharacterDrop.GenerateDropList) ---
    // Adds to or replaces the drops of spawner-created creatures.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class WeaverLoot
    {
        /// <summary>
        /// Runs after the other postfixes, so Replace also drops their additions.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Only creatures with a non-empty spawner tag are changed, and only in the two named
            // modes.
            if (zdo == null || zdo.GetString("vw_spawner", "") == "") return;
            string mode = zdo.GetString("vw_lootMode", "");
            if (mode != "Add" && mode != "Replace") return;
            try
            {
                // If parsing gives null, the list stays as it was. Unknown prefab names are
                // skipped, so Replace with only unknown names leaves no drops; amounts are passed
                // as given.
                var drops = Transport.Parse<List<ItemAmount>>(zdo.GetString("vw_loot", ""));
                if (drops == null) return;
                if (mode == "Replace") __result.Clear();
                foreach (var d in drops)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(d.prefab);
                    if (prefab) __result.Add(new KeyValuePair<GameObject, int>(prefab, d.amount));
                }
            }
            catch (Exception e)
            {
                // An exception after the Replace clear leaves the drops added before it; the error
                // is only logged.
                Plugin.Instance?.LogWarning("Spawner loot: " + e.Message);
            }
        }
    }
}
