// Stand-in for assorted game classes (PrivateArea wards, WaterVolume, SaveSystem, ZSFX); the real game can't be had here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    public void Awake() { m_allAreas.Add(this); }
    public void OnDestroy() { m_allAreas.Remove(this); }

    private bool IsEnabled()
    {
        var view = GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        return zdo != null ? zdo.GetBool(ZDOVars.s_enabled, m_enabled) : m_enabled;
    }

    private bool IsInside(Vector3 point, float radius)
    {
        var d = point - transform.position;
        d.y = 0f;
        return d.magnitude < m_radius + radius;
    }

    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool CheckAccess(Vector3 point, float radius = 0f)
    {
        var player = Player.m_localPlayer;
        long id = player ? player.GetPlayerID() : 0;
        foreach (var area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(id)) return false;
        return true;
    }
}

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public void Awake() { Instances.Add(this); }
    public void OnDestroy() { Instances.Remove(this); }
    /// <summary>
    /// The point and waveFactor are ignored, so the surface is flat at the object's own height; the
    /// game's WaterVolume adds the wave height at the point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y;
}

[Flags]
public enum SaveSystemSessionFlags { None = 0, DoingServerHandshake = 1 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f, m_minPitch = 1f, m_maxPitch = 1f;
    public ZDOID m_creator;
    public void SetSoundEffectCreator(ZDOID creator) { m_creator = creator; }
}
