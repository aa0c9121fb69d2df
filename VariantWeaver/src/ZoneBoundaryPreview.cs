/*
 * Draws translucent sphere or box walls around zones from a pool of hidden renderers. Each frame,
 * call Begin, then Show once per zone, then End. Show reuses the next free renderer or creates
 * one, and End hides any renderer that was not claimed that frame. The material and both meshes
 * are built on the first successful Show, and Clear destroys them together with every pooled
 * object.
 */
namespace VariantWeaver;
using System.Collections.Generic;
using UnityEngine;
using VariantWeaver.Core;

internal sealed class ZoneBoundaryPreview {
 readonly List<MeshRenderer> walls = new();
 readonly MaterialPropertyBlock properties = new();
 Material material;
 Mesh sphere;
 Mesh box;
 /// <summary>
 /// Counts the renderers claimed since Begin, so pool entries at index used or higher are the ones
 /// End hides.
 /// </summary>
 int used;

 internal void Begin() {
  used = 0;
 }

 internal void Show(Zone zone, Vector3 position, float yaw, float opacity, bool selected) {
  // Invalid input draws nothing and claims no renderer. That covers a null zone, a non-finite size
  // or position, and an opacity or yaw that is NaN or infinite, plus any opacity of zero or less.
  if (zone == null || !zone.size.Finite || !zone.position.Finite || float.IsNaN(opacity) || float.IsInfinity(opacity) || opacity <= 0f
   || float.IsNaN(yaw) || float.IsInfinity(yaw)) return;
  bool sphere = zone.shape == "Sphere";
  // The sphere mesh has radius 1, so size.x becomes the radius. The box mesh spans -0.5 to 0.5, so
  // size gives its full extents.
  Vector3 size = sphere ? Vector3.one * zone.size.x : Plugin.Unity(zone.size);
  if (size.x <= 0f || size.y <= 0f || size.z <= 0f || !EnsureResources()) return;
  // The pool grows only when every existing renderer is already in use this frame.
  if (used == walls.Count) {
   // Layer 2 is Unity's built-in Ignore Raycast layer. HideAndDontSave keeps the object out of the
   // hierarchy and out of saved scenes.
   GameObject owner = new("WeaverEditor zone boundary") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
   owner.AddComponent<MeshFilter>();
   MeshRenderer renderer = owner.AddComponent<MeshRenderer>();
   renderer.sharedMaterial = material;
   renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
   renderer.receiveShadows = false;
   renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
   renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
   walls.Add(renderer);
  }
  MeshRenderer wall = walls[used++];
  wall.GetComponent<MeshFilter>().sharedMesh = sphere ? this.sphere : box;
  wall.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
  wall.transform.localScale = size;
  Color color = zone.enabled ? new Color(0.10f, 1f, 0.8f) : new Color(1f, 0.65f, 0.2f);
  // Selection brightens the alpha, capped at 0.5. For example, opacity 0.3 when selected gives
  // 0.375, and 0.45 when selected gives 0.5625, which is clamped to 0.5.
  color.a = Mathf.Clamp(opacity * (selected ? 1.25f : 1f), 0f, 0.5f);
  // One property block is refilled for each renderer, so every wall gets its own colour while all
  // of them share a single material.
  properties.SetColor("_Color", color);
  wall.SetPropertyBlock(properties);
  wall.enabled = true;
 }

 internal void End() {
  for (int i = used; i < walls.Count; i++) walls[i].enabled = false;
 }

 internal void Clear() {
  // The check skips renderers whose objects Unity has already destroyed.
  foreach (MeshRenderer wall in walls) if (wall) Object.Destroy(wall.gameObject);
  walls.Clear();
  Object.Destroy(material);
  Object.Destroy(sphere);
  Object.Destroy(box);
  material = null;
  sphere = box = null;
  used = 0;
 }

 bool EnsureResources() {
  // The material also marks the meshes as built, because Clear nulls all three together.
  if (material) return true;
  Shader shader = Shader.Find("Sprites/Default");
  // Without the shader, Show draws nothing, and the next call tries again.
  if (!shader) return false;
  material = new Material(shader) { name = "WeaverEditor zone wall", hideFlags = HideFlags.HideAndDontSave, mainTexture = Texture2D.whiteTexture };
  sphere = SphereMesh();
  box = BoxMesh();
  return true;
 }

 static Mesh SphereMesh() {
  const int rings = 24, segments = 48;
  // The grid holds 25 × 49 = 1225 vertices. The longitude seam and the poles are duplicated so
  // each quad indexes a plain grid.
  Vector3[] vertices = new Vector3[(rings + 1) * (segments + 1)];
  for (int ring = 0; ring <= rings; ring++) {
   float lat = ring * Mathf.PI / rings;
   for (int segment = 0; segment <= segments; segment++) {
    float longitude = segment * Mathf.PI * 2f / segments;
    vertices[ring * (segments + 1) + segment] = new Vector3(Mathf.Sin(lat) * Mathf.Cos(longitude),
     Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(longitude));
   }
  }
  int[] triangles = new int[rings * segments * 6];
  int at = 0;
  for (int ring = 0; ring < rings; ring++) for (int segment = 0; segment < segments; segment++) {
   int next = segment + 1;
   // a and c lie on this ring, b and d on the next, with c and d one segment further along.
   int a = ring * (segments + 1) + segment;
   int b = a + segments + 1;
   int c = ring * (segments + 1) + next;
   int d = b + 1;
   triangles[at++] = a; triangles[at++] = b; triangles[at++] = c;
   triangles[at++] = c; triangles[at++] = b; triangles[at++] = d;
  }
  return CreateMesh("WeaverEditor sphere wall", vertices, triangles);
 }

 static Mesh BoxMesh() {
  Vector3[] vertices = new Vector3[8];
  // Bits 0, 1 and 2 of i choose the x, y and z sign. For example, i = 6 gives (-0.5, 0.5, 0.5).
  for (int i = 0; i < vertices.Length; i++)
   vertices[i] = new Vector3((i & 1) == 0 ? -0.5f : .5f, (i & 2) == 0 ? -0.5f : .5f, (i & 4) == 0 ? -0.5f : .5f);
  // Two triangles for each of the six faces.
  int[] triangles = {
   0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4,
   2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5
  };
  return CreateMesh("WeaverEditor box wall", vertices, triangles);
 }

 static Mesh CreateMesh(string name, Vector3[] vertices, int[] triangles) {
  Mesh mesh = new() { name = name, hideFlags = HideFlags.HideAndDontSave, vertices = vertices, triangles = triangles };
  mesh.RecalculateBounds();
  mesh.RecalculateNormals();
  return mesh;
 }
}
