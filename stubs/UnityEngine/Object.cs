// Stand-in for UnityEngine's Object, Component, Behaviour and GameObject (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int s_nextId;
        int m_id;
        internal bool m_destroyed;
        string m_name = "";
        internal static readonly List<(Object obj, float at)> s_delayed = new List<(Object, float)>();

        internal static readonly Dictionary<int, Object> s_all = new Dictionary<int, Object>();

        public Object() { m_id = System.Threading.Interlocked.Increment(ref s_nextId); lock (s_all) s_all[m_id] = this; }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { lock (s_delayed) s_delayed.Add((obj, Time.time + t)); return; }
            // A Destroy with no delay tears the object down at once here, calling OnDisable and
            // OnDestroy and making it compare equal to null immediately, whereas Unity puts off
            // destruction until after the current Update loop.
            obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj, 0f);
        /// <summary>
        /// This does nothing here, while Unity moves the object to a separate scene so that it
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed() { m_destroyed = true; lock (s_all) s_all.Remove(m_id); }

        internal static void RunDelayedDestroys()
        {
            List<Object> due = new List<Object>();
            lock (s_delayed)
                for (int i = s_delayed.Count - 1; i >= 0; i--)
                    if (s_delayed[i].at <= Time.time) { due.Add(s_delayed[i].obj); s_delayed.RemoveAt(i); }
            foreach (var o in due) Destroy(o);
        }

        internal Object CloneRaw()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones,
            // whereas Unity's Instantiate copies only serialized fields.
            var c = (Object)MemberwiseClone();
            c.m_id = System.Threading.Interlocked.Increment(ref s_nextId);
            c.m_destroyed = false;
            lock (s_all) s_all[c.m_id] = c;
            c.AfterClone();
            return c;
        }
        internal virtual void AfterClone() { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneAny(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneAny(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneAny(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneAny(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneAny(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => CloneAny(original, null, true, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneAny(original, parent, instantiateInWorldSpace, null);

        static Object CloneAny(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneRaw();
                copy.m_name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject go = GameObject.CloneTree(srcGo, map);
            GameObject.RemapReferences(map);
            go.name = srcGo.name + "(Clone)";
            Transform t = go.transform, st = srcGo.transform;
            if (parent != null && !worldStays) t.SetParent(parent, false);
            else
            {
                t.localPosition = place?.Item1 ?? st.position; t.localRotation = place?.Item2 ?? st.rotation; t.localScale = st.lossyScale;
                if (parent != null) t.SetParent(parent, true);
            }
            go.RefreshActivation();
            return original is GameObject ? go : map[original];
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        internal override string GetName() => m_go != null ? m_go.name : base.GetName();
        internal override void SetName(string value) { if (m_go != null) m_go.name = value; else base.SetName(value); }
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string tag) => m_go.CompareTag(tag);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_go.GetComponentsInParent<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a live GameObject's Transform is silently ignored here, whereas Unity
            // refuses it and logs an error.
            if (this is Transform && m_go != null && !m_go.m_destroyed) return;
            OnRemoved();
            MarkDestroyed();
            m_go?.m_components.Remove(this);
        }
        internal virtual void OnRemoved() { }
        internal virtual void RefreshActivation() { }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set { if (m_enabled == value) return; m_enabled = value; RefreshActivation(); } }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        Transform m_transform;
        bool m_active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here and any int as a layer, whereas Unity throws for a
        /// tag not defined in its tag manager and rejects layers outside 0 to 31.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && Array.Exists(components, c => typeof(RectTransform).IsAssignableFrom(c)))
        {
            if (components != null)
                foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_go = this;
            m_components.Add(m_transform);
            lock (s_live) s_live.Add(this);
        }

        /// <summary>Every GameObject not yet destroyed, in creation order (for the host).</summary>
        public static List<GameObject> All() { lock (s_live) return new List<GameObject>(s_live); }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// This always gives the active scene here, whereas Unity gives the scene the object
        /// actually belongs to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            RefreshActivation();
        }
        internal void RefreshActivation()
        {
            foreach (var c in m_components.ToArray()) c.RefreshActivation();
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.RefreshActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                var rt = (Transform)Activator.CreateInstance(componentType, true);
                rt.m_go = this;
                m_transform.MoveStateTo(rt);
                m_components[m_components.IndexOf(m_transform)] = rt;
                m_transform.MarkDestroyed();
                m_transform = rt;
                return rt;
            }
            // As in the engine, a TextMesh requires (and brings) a MeshRenderer.
            if (typeof(TextMesh).IsAssignableFrom(componentType) && GetComponent<MeshRenderer>() == null) AddComponent(typeof(MeshRenderer));
            // RequireComponent and DisallowMultipleComponent attributes are not honored here,
            // unlike in Unity; only TextMesh brings a companion component.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
            c.RefreshActivation();
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) r.Add(t);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(this, includeInactive, r);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(this, includeInactive, result); }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            into.AddRange(go.GetComponents<T>());
            foreach (var child in go.m_transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            var all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        public static GameObject Find(string name)
        {
            string path = name.TrimStart('/'); int slash = path.IndexOf('/');
            foreach (var go in All())
            {
                if (!go.activeInHierarchy) continue;
                if (slash < 0) { if (go.name == path) return go; }
                else if (go.m_transform.parent == null && go.name == path.Substring(0, slash))
                {
                    var f = go.m_transform.Find(path.Substring(slash + 1));
                    if (f != null && f.gameObject.activeInHierarchy) return f.gameObject;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh has a name but no geometry here, whereas Unity supplies its built-in
            // primitive mesh.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cylinder lands here and gets a BoxCollider, whereas Unity gives its cylinder
                // primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            MarkDestroyed();
            m_transform.parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_transform.MarkDestroyed();
            lock (s_live) s_live.Remove(this);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.m_transform is RectTransform) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_active = src.m_active;
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            src.m_transform.CopyLocalTo(go.m_transform);
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)c.CloneRaw();
                copy.m_go = go;
                go.m_components.Add(copy);
                map[c] = copy;
                if (copy is MonoBehaviour mb) MonoBehaviour.Register(mb);
            }
            foreach (var child in src.m_transform.m_children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        internal static void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (var copy in map.Values)
            {
                if (!(copy is Component) || copy is Transform) continue;
                for (var t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is Object v && map.TryGetValue(v, out var nv) && f.FieldType.IsInstanceOfType(nv))
                            f.SetValue(copy, nv);
            }
        }
    }
}
