// Stand-in for the game's networked scene (ZNetScene, ZNetView, ZSyncTransform, ZSyncAnimation; the real game can't be had here).
// ZNetView.Awake gives a live (active) object a new ZDO, unless ZNetScene is instantiating an object for an existing ZDO.
// Prefabs should sit under an inactive GameObject (or be built while ZNetView.m_forceDisableInit is true).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : null;
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Where(prefab => prefab).Select(prefab => prefab.name).ToList();
    /// <summary>
    /// The game's IsAreaReady reports whether the objects around the point have been loaded; this
    /// stub always returns true.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go) Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view) { view.ResetZDO(); Object.Destroy(view.gameObject); }
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        var near = new List<ZDO>();
        // The game only gathers ZDOs around the reference position, but this sector and huge
        // distance take in every ZDO, and the distant list given to RemoveObjects is always empty.
        ZDOMan.instance.FindSectorObjects(new Vector2i(0, 0), new SimulationDistance(int.MaxValue / 2, 0, false), near, null);
        CreateObjects(near);
        RemoveObjects(near, new List<ZDO>());
    }

    // Spawns an instance for every ZDO that has a known prefab but no object yet (ZDOs made by CreateNewZDO, other peers' objects).
    private void CreateObjects(List<ZDO> currentNearObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
        {
            if (m_instances.ContainsKey(zdo) || !zdo.IsValid()) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab || !prefab.GetComponent<ZNetView>()) continue;
            ZNetView.m_initZDO = zdo;
            try { Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.m_initZDO = null; }
        }
    }

    // Drops instances whose ZDO is gone or no longer near.
    [MethodImpl(MethodImplOptions.NoInlining)] private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        foreach (var pair in m_instances.ToArray())
        {
            if (pair.Value && keep.Contains(pair.Key) && pair.Key.IsValid()) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value) { pair.Value.ResetZDO(); Object.Destroy(pair.Value.gameObject); }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || !gameObject.activeInHierarchy) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            string name = gameObject.name;
            if (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - 7).TrimEnd();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    // As in the game, the owner writes its transform to the object's ZDO each frame, where others read it.
    private void LateUpdate()
    {
        // Only the owner's write side exists here; the game's ZSyncTransform also moves objects it
        // does not own toward the position and rotation in their ZDO, which this stub never does.
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
        if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => Animator.StringToHash(name);
    /// <summary>
    /// These setters do nothing in this stub, while the game's ZSyncAnimation sets the Animator
    /// parameter and shares it through the ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetFloat(int hash, float value) { }
    public void SetBool(int hash, bool value) { }
    public void SetBool(string name, bool value) { }
}
