// Stand-in for UnityEngine's colliders, rigidbodies and Physics queries (the real engine can't be had here; physics is a no-op,
// rays hit colliders by their bounds, other queries hit nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// A collider without a bounds override, MeshCollider included, gets a zero-size box at its
        /// transform position, so rays never hit it; Unity gives the world box of the real shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Rotation is ignored here: the box is only moved and scaled. Unity's bounds enclose the
        /// rotated shape.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Only lossyScale.x scales the radius. Unity uses the largest axis of the scale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * transform.lossyScale.x));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// direction is ignored, so the capsule always lies along Y. Unity orients it along the
        /// chosen axis.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius), transform.lossyScale));
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool IsSleeping() => velocity == Vector3.zero && angularVelocity == Vector3.zero;
        public Vector3 angularVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Only VelocityChange has an effect, and all other modes are dropped. Unity applies every
        /// mode, scaled by mass or time step as the mode asks.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { if (mode == ForceMode.VelocityChange) velocity += force; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
    }

    public struct RaycastHit
    {
        sealed class Data { internal Vector3 point, normal; internal float distance; internal Collider collider; }
        Data m_data;
        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider) { m_data = new Data { point = point, normal = normal, distance = distance, collider = collider }; }
        public Vector3 point => m_data?.point ?? default;
        public Vector3 normal => m_data?.normal ?? default;
        public float distance => m_data?.distance ?? 0f;
        public Collider collider => m_data?.collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_mask = intVal };
        public static int NameToLayer(string layerName)
        {
            lock (s_names)
            {
                int i = s_names.IndexOf(layerName);
                // An unknown name is given the next free layer here. Unity returns -1 for a name
                // that is not defined.
                if (i < 0 && !string.IsNullOrEmpty(layerName) && s_names.Count < 32) { s_names.Add(layerName); i = s_names.Count - 1; }
                return i;
            }
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// Empty here, whereas Unity pushes transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>
        /// Omitting the mask here means -1, so the Ignore Raycast layer is hit too. Unity's default
        /// mask excludes it.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, -1, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Hits(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Hits(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Hits(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Hits(ray, maxDistance, -1, QueryTriggerInteraction.UseGlobal).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        /// <summary>
        /// Every Linecast overload here returns false. Unity tests the segment against colliders.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { hitInfo = default; return false; }
        /// <summary>
        /// SphereCast and SphereCastNonAlloc never hit anything here, unlike Unity.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => 0;
        /// <summary>
        /// Overlap queries here always return nothing, while Unity returns the colliders found.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => new Collider[0];
        public static Collider[] OverlapSphere(Vector3 position, float radius) => new Collider[0];
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        // The enabled colliders of active objects on the mask's layers that the ray enters within maxDistance, nearest first;
        // a collider the ray starts inside is not hit, as in Unity. Triggers are skipped only with Ignore. The normal faces the ray.
        static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (var go in GameObject.All())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var collider in go.GetComponents<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                    var bounds = collider.bounds;
                    if (!bounds.Contains(ray.origin) && bounds.IntersectRay(ray, out float distance) && distance <= maxDistance)
                        hits.Add(new RaycastHit(ray.GetPoint(distance), -ray.direction, distance, collider));
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
