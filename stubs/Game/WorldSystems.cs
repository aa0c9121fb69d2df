// Stand-in for the game's world services and helpers (ZoneSystem, EnvMan, Game, Utils, hashing, Splatform...; the real game can't be had here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's world services in the shape the plug-in calls. ZoneSystem, EnvMan and Game
/// set their static instance in Awake and clear it in OnDestroy only if it still points at them.
/// Ground queries answer one fixed height. A stable string hash, a version string and a platform
/// user id written as PLATFORM_ID complete the helpers.
/// </summary>
public enum GlobalKeys { }

public enum PlayerStatType { ItemStackAll }

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    /// <summary>
    /// Every point counts as loaded in this stub, unlike the game's ZoneSystem, which answers false
    /// for zones that are not loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    /// <summary>
    /// This query and FindFloor both give m_groundHeight and succeed for any point in this stub,
    /// unlike the game's ZoneSystem, which measures the ground under the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
    public bool FindFloor(Vector3 p, out float height) { height = m_groundHeight; return true; }
}

public class Location : MonoBehaviour
{
    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200L;
    public string m_forceEnv = "";

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public class Game : MonoBehaviour
{
    private static Game s_instance;
    public static Game instance => s_instance;
    public static bool m_noMap;
    public static float m_moveStaminaRate = 1f;
    public PlayerProfile m_playerProfile;
    public float m_respawnRequested = -1f;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RequestRespawn(float delay, bool afterDeath = false) => m_respawnRequested = delay;
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static Camera GetMainCamera() => Camera.main;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p) => camera.WorldToScreenPoint(p);
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found) return found;
        }
        return null;
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public static class StringExtensionMethods
{
    // A fixed 32-bit FNV-1a hash of the UTF-16 code units, the same on every run.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261u;
        foreach (char c in str ?? "") { hash ^= c; hash *= 16777619u; }
        return (int)hash;
    }
}

// The game's Version class is reached here as a static extension of System.Version: the plug-in also writes `new Version(1, 4, 0)`
// meaning System.Version, which a global class named Version would hide.
public static class GameVersion
{
    public static string m_versionString = "0.0.0-stand-in";

    extension(System.Version)
    {
        public static string GetVersionString(bool includeMercurialHash = false) => m_versionString;
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public ulong m_userID;
        private readonly bool m_valid;

        public PlatformUserID(string platform, ulong userID, bool isValid = true)
        {
            m_platform = platform ?? "";
            m_userID = userID;
            m_valid = isValid;
        }

        public bool IsValid => m_valid && m_platform.Length > 0 && m_userID != 0UL;

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default;
            int split = text == null ? -1 : text.IndexOf('_');
            if (split <= 0 || !ulong.TryParse(text.Substring(split + 1), out ulong user)) return false;
            id = new PlatformUserID(text.Substring(0, split), user);
            return true;
        }

        public override string ToString() => (m_platform ?? "") + "_" + m_userID;
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class DistributionPlatformInfo
    {
        public PlatformUser LocalUser;
    }

    public static class PlatformManager
    {
        public static DistributionPlatformInfo DistributionPlatform;
    }
}
