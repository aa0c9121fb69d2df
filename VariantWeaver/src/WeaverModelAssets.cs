/*
 * Reads embedded binary model resources into Unity meshes and materials, checking each count,
 * float and index before building any mesh, and attaches them as child objects under game prefabs.
 * Add, Bounds and ReplaceItem (through Add) all go through Load, which parses a model once and
 * caches it by asset name in a shared dictionary. Material picks a shader through SurfaceShader
 * and an optional PNG through Texture, and Texture and Icon keep their own caches keyed by name.
 * Failures inside Add, Bounds and Icon become one logged warning per key and a null or default
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

/// <summary>Loads embedded model geometry only after its binary format is validated.</summary>
internal static class WeaverModelAssets
{
    /// <summary>
    /// Prefix for manifest resource names; Open appends the asset name and extension, so "chair" is
    /// looked up as this prefix plus "chair.wvmesh".
    /// </summary>
    private const string ResourceRoot = "VariantWeaver.Models.";
    /// <summary>
    /// Keeps each part within the 65535-vertex limit of Unity's default 16-bit mesh index format.
    /// </summary>
    private const int MaximumVertices = 65535;
    /// <summary>
    /// 196605 is 3 × 65535, so a part holds at most 65535 triangles.
    /// </summary>
    private const int MaximumIndices = 196605;
    /// <summary>
    /// Only successfully parsed models are stored, so a failing asset is parsed again on each call
    /// while Warn logs it once.
    /// </summary>
    private static readonly Dictionary<string, Model> models = new();
    private static readonly Dictionary<string, Sprite> icons = new();
    private static readonly Dictionary<string, Texture2D> textures = new();
    private static readonly HashSet<string> warned = new();
    /// <summary>
    /// Shader taken from a fallback material or a scanned prefab, reused by later SurfaceShader
    /// calls when Standard is unsupported.
    /// </summary>
    private static Shader nativeShader;
    /// <summary>
    /// Returns a root object holding one child per mesh part, all sharing the cached meshes and
    /// materials, or null on load failure or without a graphics device; ReplaceItem uses that null
    /// to keep the originals visible.
    /// </summary>
    internal static GameObject Add(GameObject parent, string asset, Material fallback = null)
    {
        // A Null graphics device means no rendering is possible, as in batch mode without
        // graphics.
        if (!parent || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
        // SetParent with false keeps the new root's local transform at identity, so the model sits
        // at the parent's origin, and copying the layer keeps culling and lighting layers
        // consistent.
        try { var model = Load(asset, fallback); var root = new GameObject("Weaver model " + asset); root.transform.SetParent(parent.transform, false); root.layer = parent.layer;
            for (var index = 0; index < model.meshes.Length; ++index)
            {
                var part = new GameObject("Carved part " + index);
                part.transform.SetParent(root.transform, false); part.layer = parent.layer;
                part.AddComponent<MeshFilter>().sharedMesh = model.meshes[index];
                // Load has already checked that every material index is within the materials
                // array.
                part.AddComponent<MeshRenderer>().sharedMaterial = model.materials[model.materialIndices[index]];
            }
            return root;
        } catch (Exception error) { Warn(asset, error); return null; }
    }

    internal static Bounds Bounds(string asset)
    {
        // On failure a unit cube at the origin is returned, so callers still get a non-zero size.
        try { return Load(asset, null).bounds; } catch (Exception error) { Warn(asset, error); return new Bounds(Vector3.zero, Vector3.one); }
    }
    /// <summary>Returns the optional icon authored with the named model. Absence is a valid editor state.</summary>
    internal static Sprite Icon(string asset)
    {
        // Dedicated servers and headless runs get no sprite.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || ZNet.instance && ZNet.instance.IsDedicated()) return null;
        // Only created sprites are cached; a missing icon is looked up again on each call, which
        // stays cheap because Texture returns null without throwing when the resource is absent.
        if (icons.TryGetValue(asset, out var cached)) return cached;
        try
        {
            var texture = Texture(asset + "_icon");
            if (!texture) return null;
            // Uses the whole texture with a centred pivot at 100 pixels per unit, so a 64×64 icon
            // spans 0.64 units.
            cached = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            cached.name = "WeaverEditor " + asset;
            icons[asset] = cached;
            return cached;
        }
        catch (Exception error) { Warn(asset + " icon", error); return null; }
    }
    /// <summary>Shows the editor model without moving prefab children that Valheim may share with defaults.</summary>
    internal static void ReplaceItem(GameObject prefab, string asset)
    {
        if (!prefab) return;
        // The model is attached under the "attach" child when one exists, otherwise under the
        // prefab root.
        var attach = prefab.transform.Find("attach");
        var parent = attach ? attach.gameObject : prefab;
        // Collected before Add so the newly added renderers are not among those disabled below.
        var originalRenderers = prefab.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer is MeshRenderer or SkinnedMeshRenderer).ToArray();
        // The first non-null shared material is passed on as a shader source for SurfaceShader.
        var fallback = originalRenderers.Select(renderer => renderer.sharedMaterial).FirstOrDefault(material => material);
        if (!Add(parent, asset, fallback)) return;
        // Originals are disabled rather than moved or destroyed, leaving the prefab's children in
        // place.
        foreach (var renderer in originalRenderers) renderer.enabled = false;
        // Destroyed immediately so no LODGroup keeps switching between the hidden original
        // renderers; the added parts belong to no LOD level.
        foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
    }

    private static Model Load(string asset, Material fallback)
    {
        // A cache hit ignores fallback, so materials keep the shader chosen on the first
        // successful load.
        if (models.TryGetValue(asset, out var cached)) return cached;
        using var stream = Open(asset + ".wvmesh");
        // Resources over 8 MiB are rejected before any parsing.
        if (stream == null || stream.Length > 8 * 1024 * 1024L) throw new System.IO.InvalidDataException("The model resource is missing or too large.");
        using var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8);
        // The header is a four-byte ASCII tag followed by a little-endian int32 version that must
        // equal 1.
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WVMD" || reader.ReadInt32() != 1) throw new System.IO.InvalidDataException("The model header is invalid.");
        var materialCount = Count(reader, 16);
        var materialNames = new string[materialCount]; var materialColors = new Color[materialCount]; var materialMetallic = new float[materialCount]; var materialRoughness = new float[materialCount];
        for (var material = 0; material < materialCount; ++material)
        {
            // Name length is 1 to 128 bytes, so empty names are rejected.
            var textLength = Count(reader, 128);
            materialNames[material] = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(textLength));
            // The name is later passed to Texture as a resource name, and only letters, digits and
            // underscores pass.
            if (!materialNames[material].All(character => char.IsLetterOrDigit(character) || character == '_')) throw new System.IO.InvalidDataException("The model material name is invalid.");
            // Colour channels are kept as read, while metallic and roughness are clamped to 0..1.
            materialColors[material] = new Color(Number(reader), Number(reader), Number(reader), Number(reader));
            materialMetallic[material] = Mathf.Clamp01(Number(reader)); materialRoughness[material] = Mathf.Clamp01(Number(reader));
        }
        var meshCount = Count(reader, 32); var meshes = new Mesh[meshCount]; var meshMaterial = new int[meshCount]; var bounds = default(Bounds);
        for (var part = 0; part < meshCount; ++part)
        {
            var materialIndex = reader.ReadInt32(); if (materialIndex < 0 || materialIndex >= materialCount) throw new System.IO.InvalidDataException("The model material index is invalid.");
            // Index count must be a multiple of three: 9 indices give 3 triangles, 10 are
            // rejected; since Count requires at least 1, each part has at least one triangle.
            var vertexCount = Count(reader, MaximumVertices); var indexCount = Count(reader, MaximumIndices); if (indexCount % 3 != 0) throw new System.IO.InvalidDataException("The model triangles are incomplete.");
            var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount];
            // Each vertex is eight floats (position, normal, UV), 32 bytes; a squared length above
            // 4096 means more than 64 units from the model origin.
            for (var vertex = 0; vertex < vertexCount; ++vertex) { vertices[vertex] = new Vector3(Number(reader), Number(reader), Number(reader)); normals[vertex] = new Vector3(Number(reader), Number(reader), Number(reader)); uvs[vertex] = new Vector2(Number(reader), Number(reader)); if (vertices[vertex].sqrMagnitude > 4096f) throw new System.IO.InvalidDataException("The model extends beyond its allowed bounds."); }
            // Indices are checked against this part's own vertex count, since each part is a
            // separate mesh.
            var triangles = new int[indexCount]; for (var index = 0; index < indexCount; ++index) { triangles[index] = reader.ReadInt32(); if (triangles[index] < 0 || triangles[index] >= vertexCount) throw new System.IO.InvalidDataException("The model triangle index is invalid."); }
            // Vertices are assigned before triangles because Unity rejects triangles that
            // reference vertices not yet present.
            var mesh = new Mesh { name = "WeaverEditor " + asset + " " + part }; mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateBounds();
            // The first part seeds the bounds so the default zero-size box at the origin is not
            // included; a part spanning y 10..12 would otherwise stretch down to 0.
            if (part == 0) bounds = mesh.bounds; else bounds.Encapsulate(mesh.bounds);
            meshes[part] = mesh; meshMaterial[part] = materialIndex;
        }
        // The stream must be consumed exactly; a short stream already fails earlier with an
        // end-of-stream exception from BinaryReader.
        if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("The model has unexpected trailing data.");
        // Materials are created only after the whole file is validated, one per slot whether or
        // not a part uses it.
        var materials = new Material[materialCount]; for (var material = 0; material < materialCount; ++material) materials[material] = Material(materialNames[material], materialColors[material], materialMetallic[material], materialRoughness[material], fallback);
        var result = new Model { meshes = meshes, materials = materials, materialIndices = meshMaterial, bounds = bounds }; models[asset] = result; return result;
    }

    private static Material Material(string name, Color color, float metallic, float roughness, Material fallback)
    {
        var shader = SurfaceShader(fallback);
        if (!shader) throw new System.IO.InvalidDataException("The model shader is unavailable.");
        // A texture named after the material replaces the colour with white so the texture is not
        // tinted.
        var material = new Material(shader) { name = "WeaverEditor " + name, color = color };
        material.mainTexture = Texture(name);
        if (material.mainTexture) material.color = Color.white;
        // Smoothness is 1 minus roughness, so roughness 0.25 gives 0.75; Cull value 2 is Unity's
        // back-face culling.
        Set(material, "_Metallic", metallic); Set(material, "_Glossiness", 1f - roughness); Set(material, "_Smoothness", 1f - roughness); Set(material, "_Cull", 2f);
        material.DisableKeyword("_EMISSION"); material.DisableKeyword("_NORMALMAP"); if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        return material;
    }

    /// <summary>
    /// Tries Standard, then a supported fallback shader, then the remembered shader, then materials
    /// on three named prefabs, then Custom/Piece, returning null when none is supported.
    /// </summary>
    private static Shader SurfaceShader(Material fallback)
    {
        var standard = Shader.Find("Standard");
        if (Supported(standard)) return standard;
        // A supported fallback replaces any previously remembered shader.
        if (fallback && Supported(fallback.shader)) nativeShader = fallback.shader;
        if (Supported(nativeShader)) return nativeShader;
        if (ZNetScene.instance)
            foreach (var prefabName in new[] { "piece_chest_wood", "wood_pole", "woodwall" })
            {
                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (!prefab) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    var material = renderer.sharedMaterial;
                    if (!material || !Supported(material.shader)) continue;
                    nativeShader = material.shader;
                    return nativeShader;
                }
            }
        var custom = Shader.Find("Custom/Piece");
        return Supported(custom) ? custom : null;
    }

    /// <summary>
    /// Only the three named shaders count, even if another shader is supported on this device.
    /// </summary>
    private static bool Supported(Shader shader) => shader && shader.isSupported && (shader.name == "Standard" || shader.name == "Custom/Piece" || shader.name == "Custom/Creature");
    /// <summary>
    /// Missing properties are skipped, so the same calls work on each of the accepted shaders.
    /// </summary>
    private static void Set(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
    /// <summary>Loads an embedded PNG resource into a Unity texture and rejects oversized assets.</summary>
    private static Texture2D Texture(string asset)
    {
        if (textures.TryGetValue(asset, out var cached)) return cached;
        using var stream = Open(asset + ".png");
        // An absent PNG is a normal result and returns null, while an oversized one throws.
        if (stream == null) return null;
        if (stream.Length > 1024 * 1024L) throw new System.IO.InvalidDataException("The model texture is too large.");
        using var bytes = new System.IO.MemoryStream();
        stream.CopyTo(bytes);
        // The 2×2 size is replaced by LoadImage; mipmaps are generated only for non-icon textures.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, !asset.EndsWith("_icon", StringComparison.Ordinal));
        // Passing true to LoadImage drops the CPU copy after upload; decoded images wider or
        // taller than 512 pixels are destroyed and rejected.
        if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true) || texture.width > 512 || texture.height > 512) { UnityEngine.Object.Destroy(texture); throw new System.IO.InvalidDataException("The model texture is invalid."); }
        // Icons clamp at their edges, while material textures repeat across UVs outside 0..1.
        texture.name = "WeaverEditor " + asset; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = asset.EndsWith("_icon", StringComparison.Ordinal) ? TextureWrapMode.Clamp : TextureWrapMode.Repeat; textures[asset] = texture; return texture;
    }

    private static System.IO.Stream Open(string asset) => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceRoot + asset);
    /// <summary>
    /// Accepts only 1 to maximum, so zero, negative and oversized counts all throw before any array
    /// is allocated.
    /// </summary>
    private static int Count(System.IO.BinaryReader reader, int maximum) { var value = reader.ReadInt32(); if (value < 1 || value > maximum) throw new System.IO.InvalidDataException("The model count is invalid."); return value; }
    /// <summary>
    /// NaN and infinite floats are rejected so they never reach mesh, colour or material values.
    /// </summary>
    private static float Number(System.IO.BinaryReader reader) { var value = reader.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value)) throw new System.IO.InvalidDataException("The model contains a nonfinite number."); return value; }
    /// <summary>
    /// Logs only the first failure for each key, so repeated calls for a broken asset do not flood
    /// the log.
    /// </summary>
    private static void Warn(string asset, Exception error) { if (warned.Add(asset)) Plugin.Instance?.LogWarning("WeaverEditor model " + asset + ": " + error.Message); }

    /// <summary>
    /// meshes and materialIndices are parallel arrays, one entry per part, each index pointing into
    /// materials.
    /// </summary>
    private sealed class Model { internal Mesh[] meshes; internal Material[] materials; internal int[] materialIndices; internal Bounds bounds; }
}
