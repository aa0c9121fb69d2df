/*
 * Replaces a portal prefab's stock look with a procedurally built amber-and-wood gate. It hides
 * the existing renderers and effects and strips their colliders and LOD groups. It then adds cube
 * uprights, gold bands, generated arch meshes, glowing rune strokes and two swirl-textured surface
 * quads. Every material, mesh and texture it creates goes into one static list, and each Build
 * first destroys what the previous call created, so the list holds only the latest build's assets.
 * Box, Stroke and Arc each add a child under the portal, and SwirlTexture generates the surface
 * image in memory.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VariantWeaver;

internal static class WarpPortalModel
{
    static readonly List<Object> assets = new();

    internal static void Build(GameObject portal)
    {
        // Releases the previous build's assets first, so repeated builds do not pile up materials
        // and meshes.
        foreach (var item in assets) if (item) Object.Destroy(item);
        assets.Clear();
        var sourceMaterial = portal.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(x => x.name == "small_portal")?.sharedMaterial;
        var mist = portal.GetComponentsInChildren<ParticleSystemRenderer>(true)
            .SelectMany(x => x.sharedMaterials)
            .FirstOrDefault(x => x && x.name.Contains("portal_sparcs"));
        // This check runs before anything is changed, so a portal whose materials have not loaded
        // is left untouched.
        if (!sourceMaterial || !mist) throw new System.InvalidOperationException(
            "The portal's wood and mist materials have not loaded.");
        foreach (var renderer in portal.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var effect in portal.GetComponentsInChildren<ParticleSystem>(true))
            effect.gameObject.SetActive(false);
        // DestroyImmediate removes these at once instead of at the end of the frame, so none of
        // the old LOD or collision setup remains while the new model is built.
        foreach (var group in portal.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(group);
        foreach (var collider in portal.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
        var target = new GameObject("Portal travel target");
        target.transform.SetParent(portal.transform, false);
        // A thin box in the gate opening, 1.9 wide, 3.35 tall and 0.1 deep, centred 1.8 above the
        // base, serves as the travel target on the non-solid piece layer.
        target.layer = LayerMask.NameToLayer("piece_nonsolid");
        var collision = target.AddComponent<BoxCollider>();
        collision.center = new Vector3(0, 1.8f, 0);
        collision.size = new Vector3(1.9f, 3.35f, 0.1f);
        // Rosewood keeps the source texture but drops metalness, nearly all gloss and any
        // emission.
        var rosewood = new Material(sourceMaterial);
        rosewood.color = new Color(0.58f, 0.36f, 0.14f);
        rosewood.SetFloat("_Metallic", 0);
        rosewood.SetFloat("_Glossiness", 0.04f);
        rosewood.SetColor("_EmissionColor", Color.black);
        rosewood.DisableKeyword("_EMISSION");
        assets.Add(rosewood);
        // Gold drops both the main texture and the normal map, so it shows as a flat tinted metal.
        var gold = new Material(sourceMaterial) { mainTexture = null };
        gold.color = new Color(0.57f, 0.39f, 0.13f);
        gold.SetFloat("_Metallic", 0.45f);
        gold.SetFloat("_Glossiness", 0.12f);
        gold.SetTexture("_BumpMap", null);
        gold.DisableKeyword("_NORMALMAP");
        gold.SetColor("_EmissionColor", Color.black);
        gold.DisableKeyword("_EMISSION");
        assets.Add(gold);
        // The rune material copies gold and only turns emission back on, with an amber colour
        // scaled by 1.3.
        var glowing = new Material(gold);
        glowing.EnableKeyword("_EMISSION");
        glowing.SetColor("_EmissionColor", new Color(0.9f, 0.58f, 0.12f) * 1.3f);
        assets.Add(glowing);
        // Uprights stand at x = -1.2 and 1.2, matching the arch's centre radius of 1.2. Each gold
        // band is slightly wider and deeper than the 0.4 by 0.5 upright, so it wraps around the
        // upright instead of hiding inside it.
        foreach (var side in new float[] { -1, 1 })
        {
            Box(portal, "Wooden upright", new Vector3(side * 1.2f, 1.35f, 0), new Vector3(0.4f, 2.7f, 0.5f), rosewood, true);
            Box(portal, "Portal foot", new Vector3(side * 1.2f, 0.12f, 0), new Vector3(0.7f, 0.24f, 0.85f), rosewood, true);
            foreach (var y in new float[] { 0.45f, 1.45f, 2.45f })
                Box(portal, "Gold band", new Vector3(side * 1.2f, y, 0), new Vector3(0.435f, 0.16f, 0.54f), gold, false);
        }
        // The arch spans radius 1 to 1.4 around a centre 2.6 up, overlapping the upright tops at
        // 2.7. The gold edges, deeper at 0.54, cover its outer and inner rims.
        Arc(portal, "Wooden arch", 1, 1.4f, 0.5f, rosewood, true);
        Arc(portal, "Outer gold edge", 1.365f, 1.405f, 0.54f, gold, false);
        Arc(portal, "Inner gold edge", 0.995f, 1.04f, 0.54f, gold, false);
        // Five runes sit on the arch centreline at 30, 60, 90, 120 and 150 degrees. For i = 3 the
        // angle is pi/2, giving c = (0, 3.8, -0.282), just in front of the gold edges' face at
        // -0.27. Each rune is a vertical stroke plus a two-stroke branch to its right.
        for (int i = 1; i <= 5; i++)
        {
            float a = Mathf.PI * i / 6;
            Vector3 c = new Vector3(Mathf.Cos(a) * 1.2f, 2.6f + Mathf.Sin(a) * 1.2f, -0.282f);
            Stroke(portal, c + Vector3.down * 0.11f, c + Vector3.up * 0.11f, glowing);
            Stroke(portal, c + Vector3.up * 0.1f, c + new Vector3(0.085f, 0.015f, 0), glowing);
            Stroke(portal, c + new Vector3(0.085f, 0.015f, 0), c + Vector3.down * 0.065f, glowing);
        }
        // These renderers are collected after the frame and runes exist but before the surface
        // quads do. So when WeaverModelAssets.Add returns true, the built pieces are hidden while
        // the swirl surfaces stay visible.
        var cosmetic = portal.GetComponentsInChildren<MeshRenderer>(true);
        if (WeaverModelAssets.Add(portal, "warp_portal", rosewood))
            foreach (var renderer in cosmetic) renderer.enabled = false;
        var texture = SwirlTexture();
        assets.Add(texture);
        var mistMaterial = new Material(mist) { mainTexture = texture, color = Color.white };
        mistMaterial.SetFloat("_SrcBlend", 5);
        mistMaterial.SetFloat("_DstBlend", 10);
        mistMaterial.SetFloat("_ZWrite", 0);
        mistMaterial.SetFloat("_Cull", 0);
        mistMaterial.renderQueue = 3000;
        assets.Add(mistMaterial);
        // Two quads sit 0.025 either side of the centre plane, and the +z one is turned 180
        // degrees so a surface faces out on each side. Their built-in colliders are removed so
        // they do not block the opening.
        foreach (var side in new float[] { -1, 1 })
        {
            var disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
            disc.name = "Amber portal surface";
            disc.transform.SetParent(portal.transform, false);
            disc.transform.localPosition = new Vector3(0, 1.9f, side * 0.025f);
            disc.transform.localScale = new Vector3(2.08f, 3.45f, 1);
            disc.transform.localRotation = Quaternion.Euler(0, side < 0 ? 0 : 180, 0);
            Object.DestroyImmediate(disc.GetComponent<Collider>());
            disc.GetComponent<MeshRenderer>().sharedMaterial = mistMaterial;
        }
        // Only the particle system named "suck particles" is switched back on, at a fifth of its
        // emission rate.
        foreach (var effect in portal.GetComponentsInChildren<ParticleSystem>(true))
            if (effect.name == "suck particles")
            {
                effect.gameObject.SetActive(true);
                effect.GetComponent<Renderer>().enabled = true;
                var rate = effect.emission;
                rate.rateOverTimeMultiplier *= 0.2f;
            }
    }

    /// <summary>
    /// A cube primitive scaled to size; its built-in collider is kept only when collision is true.
    /// </summary>
    static void Box(GameObject parent, string name, Vector3 position, Vector3 size,
        Material material, bool collision)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent.transform, false);
        box.transform.localPosition = position;
        box.transform.localScale = size;
        box.GetComponent<Renderer>().sharedMaterial = material;
        if (!collision) Object.DestroyImmediate(box.GetComponent<Collider>());
    }

    /// <summary>
    /// The cube's local up axis is turned onto the segment and its y scale set to the segment
    /// length, so the unit cube spans exactly from one point to the other.
    /// </summary>
    static void Stroke(GameObject parent, Vector3 from, Vector3 to, Material material)
    {
        Vector3 direction = to - from;
        var line = GameObject.CreatePrimitive(PrimitiveType.Cube);
        line.name = "Carved rune";
        line.transform.SetParent(parent.transform, false);
        line.transform.localPosition = (from + to) / 2;
        line.transform.localRotation = Quaternion.FromToRotation(Vector3.up, direction);
        line.transform.localScale = new Vector3(0.018f, direction.magnitude, 0.016f);
        line.GetComponent<Renderer>().sharedMaterial = material;
        Object.DestroyImmediate(line.GetComponent<Collider>());
    }

    static void Arc(GameObject parent, string name, float inner, float outer,
        float depth, Material material, bool collision)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var uv = new List<Vector2>();
        const int steps = 24;
        // Builds 25 rings from angle 0 to pi in 7.5 degree steps. Each ring adds four vertices in
        // the order -z inner, -z outer, +z inner, +z outer, so ring i starts at index i*4.
        for (int i = 0; i <= steps; i++)
        foreach (float side in new[] { -depth / 2, depth / 2 })
        foreach (float radius in new[] { inner, outer })
        {
            float angle = Mathf.PI * i / steps;
            vertices.Add(new Vector3(Mathf.Cos(angle) * radius, 2.6f + Mathf.Sin(angle) * radius, side));
            // u advances by 1/8 per step, so the texture repeats three times across the arch; v is
            // 0 on the inner rim and 1 on the outer.
            uv.Add(new Vector2(i / 8f, radius == inner ? 0 : 1));
        }
        for (int i = 0; i < steps; i++)
        {
            int a = i * 4;
            // Each tuple names one quad between ring i and ring i+1: the -z face, the +z face, the
            // inner surface and the outer surface. Each quad is split into two triangles whose
            // vertex order sets which way the face points.
            foreach (var t in new[] { (0, 1, 5, 4), (2, 6, 7, 3), (0, 4, 6, 2), (1, 3, 7, 5) })
            {
                triangles.AddRange(new[] { a + t.Item1, a + t.Item3, a + t.Item2, a + t.Item1, a + t.Item4, a + t.Item3 });
            }
        }
        var mesh = new Mesh { name = "WeaverEditor arch mesh" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetUVs(0, uv);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Tracked with the materials, so the next Build destroys it.
        assets.Add(mesh);
        var arch = new GameObject(name);
        arch.transform.SetParent(parent.transform, false);
        arch.AddComponent<MeshFilter>().sharedMesh = mesh;
        arch.AddComponent<MeshRenderer>().sharedMaterial = material;
        // The collider shares the render mesh, so the arch collides along its exact curved shape.
        if (collision) arch.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    static Texture2D SwirlTexture()
    {
        // Maps each pixel centre to the range -1 to 1 on both axes, then takes its distance and
        // angle from the centre.
        var pixels = new Color[256 * 256];
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            float dx = (x + .5f) / 256 * 2 - 1;
            float dy = (y + .5f) / 256 * 2 - 1;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            float angle = Mathf.Atan2(dy, dx);
            // Raising the sine to the 7th power narrows its peaks into five thin arms, and adding
            // distance * 32 to the phase twists them into a spiral.
            float ribbon = Mathf.Pow(.5f + .5f * Mathf.Sin(angle * 5 + distance * 32), 7);
            float core = Mathf.Clamp01(1 - distance);
            Color c = Color.Lerp(new Color(.19f, .08f, .01f), new Color(1, .69f, .18f), ribbon * .75f + core * .22f);
            // Alpha is 0.94 out to a distance of about 0.944 and fades to 0 at 1. At distance 0.97
            // it is 0.54 * 0.94, about 0.51, and the corners beyond 1 are fully transparent.
            c.a = Mathf.Clamp01((1 - distance) * 18) * .94f;
            pixels[y * 256 + x] = c;
        }
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Amber swirl" };
        texture.SetPixels(pixels);
        // Apply uploads the pixels and, with its second argument true, frees the CPU-side copy, so
        // the pixels cannot be read or set again afterwards.
        texture.Apply(false, true);
        return texture;
    }
}
