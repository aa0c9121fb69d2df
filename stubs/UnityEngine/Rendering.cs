// Stand-in for UnityEngine's materials, shaders, meshes, renderers, cameras, lights and GL (the real engine can't be had here; drawing is a no-op).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Always true here. Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported => true;
        static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            lock (s_found)
            {
                // Any name yields a shader here, created on first use. Unity returns null for a
                // shader it cannot find.
                if (!s_found.TryGetValue(name, out var s) || !s) s_found[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; m_props = new Dictionary<string, object>(source.m_props); }
        internal override void AfterClone() => m_props = new Dictionary<string, object>(m_props);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => m_props.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => m_props["_MainTex"] = value; }
        public Vector2 mainTextureScale { get => m_props.TryGetValue("_MainTex_ST", out var v) && v is Vector4 st ? new Vector2(st.x, st.y) : Vector2.one; set { var o = mainTextureOffset; m_props["_MainTex_ST"] = new Vector4(value.x, value.y, o.x, o.y); } }
        public Vector2 mainTextureOffset { get => m_props.TryGetValue("_MainTex_ST", out var v) && v is Vector4 st ? new Vector2(st.z, st.w) : Vector2.zero; set { var s = mainTextureScale; m_props["_MainTex_ST"] = new Vector4(s.x, s.y, value.x, value.y); } }
        /// <summary>
        /// Always true here. Unity checks whether the shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => true;
        /// <summary>
        /// Does nothing here and reports success.
        /// </summary>
        public bool SetPass(int pass) => true;
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public void CopyPropertiesFromMaterial(Material mat) => m_props = new Dictionary<string, object>(mat.m_props);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_props[name] = (float)value;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out var t) ? t as Texture : null;
        public void EnableKeyword(string keyword) => m_props["kw:" + keyword] = true;
        public void DisableKeyword(string keyword) => m_props.Remove("kw:" + keyword);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => vertices.Length;
        /// <summary>
        /// Blend shapes are not kept here: the count is zero, weights are ignored and always read
        /// as 0.
        /// </summary>
        public int blendShapeCount => 0;
        public void MarkDynamic() { }
        /// <summary>
        /// mergeSubMeshes is ignored, and normals and colors are left as they were. Unity combines
        /// those channels too.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var tris = new List<int>(); var uvs = new List<Vector2>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int baseIndex = verts.Count;
                foreach (var v in c.mesh.vertices) verts.Add(useMatrices ? c.transform.MultiplyPoint3x4(v) : v);
                foreach (var t in c.mesh.triangles) tris.Add(baseIndex + t);
                uvs.AddRange(c.mesh.uv.Length == c.mesh.vertices.Length ? c.mesh.uv : new Vector2[c.mesh.vertices.Length]);
            }
            vertices = verts.ToArray(); triangles = tris.ToArray(); uv = uvs.ToArray();
            RecalculateBounds();
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh index is ignored in both overloads, so each call replaces all triangles.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void SetTriangles(int[] inTriangles, int submesh) => triangles = (int[])inTriangles.Clone();
        /// <summary>
        /// Channels other than 0 are silently ignored here.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// Zero vectors are stored here rather than normals computed from the triangles as in
        /// Unity.
        /// </summary>
        public void RecalculateNormals() => normals = new Vector3[vertices.Length];
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { m_values.Clear(); foreach (var kv in other.m_values) m_values[kv.Key] = kv.Value; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself. Unity copies the mesh into an instance on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_block);
        Bounds? m_localBounds;
        public Bounds localBounds { get => m_localBounds ?? MeshBounds(); set => m_localBounds = value; }
        internal virtual Bounds MeshBounds() { var mesh = GetComponent<MeshFilter>()?.sharedMesh; return mesh != null ? mesh.bounds : new Bounds(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = value == null ? new Material[0] : new[] { value }; }
        /// <summary>
        /// Returns the shared material. Unity makes a per-renderer copy on first access, as it also
        /// does for materials.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Rotation is ignored here, while Unity's world bounds enclose the rotated mesh.
        /// </summary>
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Vector3 size = mesh != null ? Vector3.Scale(mesh.bounds.size, transform.lossyScale) : Vector3.zero;
                return new Bounds(transform.TransformPoint(mesh != null ? mesh.bounds.center : Vector3.zero), size);
            }
        }
        internal override void AfterClone() { m_materials = (Material[])m_materials.Clone(); var b = new MaterialPropertyBlock(); b.CopyFrom(m_block); m_block = b; }
    }

    public class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        public void SetBlendShapeWeight(int index, float value) { }
        public float GetBlendShapeWeight(int index) => 0f;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => System.Array.Resize(ref m_positions, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i]; }
        internal override void AfterClone() { base.AfterClone(); m_positions = (Vector3[])m_positions.Clone(); }
    }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.All())
                    if (go.activeInHierarchy && go.tag == "MainCamera" && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
        /// <summary>
        /// Renders nothing here.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            if (orthographic) return new Vector3(0.5f + p.x / (2f * orthographicSize * aspect), 0.5f + p.y / (2f * orthographicSize), p.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * t * aspect) * 0.5f, 0.5f + p.y / (z * t) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            if (orthographic)
                return new Ray(transform.TransformPoint(new Vector3((pos.x - 0.5f) * 2f * orthographicSize * aspect, (pos.y - 0.5f) * 2f * orthographicSize, 0)), transform.forward);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3((pos.x - 0.5f) * 2f * t * aspect, (pos.y - 0.5f) * 2f * t, 1f);
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>
    /// Every GL call here is a no-op.
    /// </summary>
    public static class GL
    {
        public const int TRIANGLES = 4, QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
