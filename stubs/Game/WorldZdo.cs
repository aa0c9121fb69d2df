// Stand-in for the game's networked object data (ZDOID, ZDO, ZDOMan, ZDOVars; the real game can't be had here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps networked object records in memory. ZDOMan builds each id from its session id and a
/// counter starting at 1, stores the ZDO by that id, and unlinks it when destroyed. A ZDO keeps its
/// values in one dictionary keyed by hashed names, and most writes raise DataRevision. The sector
/// search compares zones by the larger of the x and y distances, while sending and dirty-marking do
/// nothing.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    public bool Distant;
    public uint DataRevision;
    public ushort OwnerRevision;
    internal bool m_destroyed;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private ZDOExtraData.ConnectionType m_connectionType;
    private ZDOID m_connection;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => !m_destroyed;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }

    public ZDOExtraData.ConnectionType GetConnectionType() => m_connectionType;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_connectionType = target.IsNone() ? ZDOExtraData.ConnectionType.None : type;
        m_connection = target;
        DataRevision++;
    }

    /// <summary>
    /// All value types share one map in this stub, unlike the game's ZDO data, which keeps a
    /// separate store for each type. So setting a float under a hash that holds an int replaces the
    /// int, and GetInt then gives its default.
    /// </summary>
    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Take<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    private bool Remove<T>(int hash)
    {
        if (!(m_values.TryGetValue(hash, out object v) && v is T)) return false;
        m_values.Remove(hash); DataRevision++; return true;
    }
    private static int H(string name) => name.GetStableHashCode();

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(string name, byte[] value) => Set(H(name), value);

    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);
    public bool GetVec3(int hash, out Vector3 value)
    {
        bool found = m_values.TryGetValue(hash, out object v) && v is Vector3;
        value = found ? (Vector3)v : Vector3.zero;
        return found;
    }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public bool RemoveVec3(int hash) => Remove<Vector3>(hash);
    public bool RemoveString(int hash) => Remove<string>(hash);

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent); pkg.Write(Distant); pkg.Write(m_prefab); pkg.Write(m_rotation);
        pkg.Write((byte)m_connectionType); pkg.Write(m_connection);
        pkg.Write(m_values.Count);
        foreach (var pair in m_values) { pkg.Write(pair.Key); ZPackage.WriteTagged(pkg, pair.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); m_prefab = pkg.ReadInt(); m_rotation = pkg.ReadQuaternion();
        m_connectionType = (ZDOExtraData.ConnectionType)pkg.ReadByte(); m_connection = pkg.ReadZDOID();
        m_values.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); m_values[key] = ZPackage.ReadTagged(pkg); }
        DataRevision++;
    }
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;
    public long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() : this(0L) { }
    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID != 0L ? sessionID : 1L + (long)(new System.Random().NextDouble() * long.MaxValue / 2);
        s_instance = this;
    }

    public long GetSessionID() => m_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
    [MethodImpl(MethodImplOptions.NoInlining)] private ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHashIn);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    public void ForceSendZDO(ZDOID id) { }
    public void SetDirtySector(ZDO zdo) { }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index++;
        return true;
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = simulationDistance.m_area, distant = area + simulationDistance.m_distantArea;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = zdo.GetSector();
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d <= area) sectorObjects.Add(zdo);
            else if (d <= distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_landed = "landed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_debugFly = "DebugFly".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
}
