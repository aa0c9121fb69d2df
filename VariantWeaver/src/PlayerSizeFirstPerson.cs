/*
 * Scales the camera of an external first-person camera plugin found by its plugin id. Resolve
 * reads that plugin once by reflection: its first-person check, its camera placement method and
 * its config entries. The placement method is patched only when all were found; its postfix moves
 * the camera by the eye offset times (scale - 1) and sets a scaled near clip plane, keeping the
 * previous value. After each UpdateCamera, ReleaseIfUnused restores that near clip once first
 * person ends or the scale returns to 1.
 */
#nullable enable
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class PlayerSizeFirstPersonBridge
{
    /// <summary>
    /// Set before the lookup, so a failed or missing plugin is not searched for again.
    /// </summary>
    private static bool resolved;
    private static MethodInfo? cameraTransform;
    private static Func<bool>? firstPerson;
    private static BepInEx.Configuration.ConfigEntryBase? enabled;
    private static object? enabledValue;
    private static BepInEx.Configuration.ConfigEntry<Vector3>? cameraOffset;
    private static BepInEx.Configuration.ConfigEntry<Vector3>? aimingOffset;
    private static BepInEx.Configuration.ConfigEntry<float>? nearClip;
    private static bool legacyOffsets;
    private static Player? appearancePlayer;
    private static Transform? appearanceRoot;
    private static float nextAppearanceCheck;
    private static Camera? adjustedCamera;
    private static float previousNearClip;
    private static float appliedNearClip;

    internal static MethodInfo? CameraTransform
    {
        get
        {
            Resolve();
            return cameraTransform;
        }
    }

    private static void Resolve()
    {
        if (resolved) return;
        resolved = true;
        if (!Chainloader.PluginInfos.TryGetValue("Azumatt.FirstPersonMode", out BepInEx.PluginInfo? plugin)) return;
        try
        {
            Assembly assembly = plugin.Instance.GetType().Assembly;
            Type? functions = assembly.GetType("FirstPersonMode.Util.Functions");
            Type? config = assembly.GetType("FirstPersonMode.FirstPersonModePlugin");
            MethodInfo? firstPersonMethod = AccessTools.Method(functions, "IsInFirstPersonMode", Type.EmptyTypes);
            MethodInfo? cameraPositionMethod = AccessTools.Method(functions, "SetCameraTransform", new[] { typeof(GameCamera).MakeByRefType(), typeof(Player), typeof(float) });
            enabled = AccessTools.Field(config, "FirstPersonEnabled")?.GetValue(null) as BepInEx.Configuration.ConfigEntryBase;
            cameraOffset = AccessTools.Field(config, "CameraOffset")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<Vector3>;
            aimingOffset = AccessTools.Field(config, "OffsetWhenAiming")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<Vector3>;
            nearClip = AccessTools.Field(config, "NearClipPlane")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
            // The three newer config entries are needed; failing that, for one older version only,
            // the near clip entry is read under another name and fixed offsets are used.
            bool current = cameraOffset != null && aimingOffset != null && nearClip != null;
            if (!current && plugin.Metadata.Version == new Version(1, 4, 0))
            {
                nearClip = AccessTools.Field(config, "NearClipPlaneMaxConfig")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
                legacyOffsets = nearClip != null;
            }
            // Returning here leaves cameraTransform null, which makes the camera patch's Prepare
            // skip it.
            if (firstPersonMethod == null || cameraPositionMethod == null || enabled == null || !enabled.SettingType.IsEnum || (!current && !legacyOffsets)) return;
            enabledValue = Enum.Parse(enabled.SettingType, "On");
            firstPerson = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), firstPersonMethod);
            cameraTransform = cameraPositionMethod;
        }
        catch (Exception exception)
        {
            Plugin.Instance?.LogWarning("Player size: First Person Mode camera support is unavailable: " + exception.GetBaseException().Message);
        }
    }

    internal static bool Active
    {
        get
        {
            Resolve();
            // Needs the config set to its "On" member and the plugin reporting first-person mode.
            return cameraTransform != null && Equals(enabled!.BoxedValue, enabledValue) && firstPerson!();
        }
    }

    internal static void Adjust(GameCamera game, Player player)
    {
        if (!game || !player || !player.m_eye || !Active || PlayerSizeCameraContext.InputBlocked) return;
        float scale = PlayerSizeCameraContext.Scale(player);
        if (scale == 1f)
        {
            RestoreNearClip();
            return;
        }
        Vector3 world = WorldOffset(player);
        // Adds the eye offset times (scale - 1): scale 2 adds one more full offset, scale 0.5
        // pulls back half of it.
        game.transform.position += world * (scale - 1f);
        Camera? camera = game.GetComponent<Camera>();
        if (!camera) return;
        // The near clip found before the first change is saved; if it was changed since our last
        // write, that new value becomes the one to restore.
        if (adjustedCamera != camera)
        {
            RestoreNearClip();
            adjustedCamera = camera;
            previousNearClip = camera.nearClipPlane;
        }
        else if (!Mathf.Approximately(camera.nearClipPlane, appliedNearClip))
        {
            previousNearClip = camera.nearClipPlane;
        }
        appliedNearClip = PlayerSizeCameraContext.NearClip(nearClip!.Value, scale);
        camera.nearClipPlane = appliedNearClip;
    }

    internal static void ReleaseIfUnused()
    {
        if (!appearancePlayer)
        {
            appearancePlayer = null;
            appearanceRoot = null;
            nextAppearanceCheck = 0;
        }
        // Restores the near clip once first person is off or the local player is back to scale 1.
        if (adjustedCamera && (!Active || PlayerSizeCameraContext.Scale(Player.m_localPlayer) == 1f)) RestoreNearClip();
    }

    private static Vector3 WorldOffset(Player player)
    {
        // With the alternate appearance child present, a fixed offset is used instead of the
        // config.
        if (HasAlternateAppearance(player)) return player.m_eye.rotation * new Vector3(0f, 0.15f, 0.142f);
        if (legacyOffsets) return player.IsDrawingBow() ? new Vector3(0f, 0.2f, 0f) : player.m_eye.rotation * new Vector3(0f, 0.15f, 0.071f);
        Vector3 offset = player.IsDrawingBow() ? aimingOffset!.Value : cameraOffset!.Value;
        // Each axis of the configured offset is clamped to between -0.5 and 0.5.
        offset = new Vector3(Mathf.Clamp(offset.x, -0.5f, 0.5f), Mathf.Clamp(offset.y, -0.5f, 0.5f), Mathf.Clamp(offset.z, -0.5f, 0.5f));
        return player.m_eye.rotation * offset;
    }

    private static bool HasAlternateAppearance(Player player)
    {
        if (!appearancePlayer || appearancePlayer != player)
        {
            appearancePlayer = player;
            appearanceRoot = null;
            nextAppearanceCheck = 0;
        }
        // The child is searched again every 0.5 seconds of real time, or at once when the cached
        // child was destroyed.
        if (Time.realtimeSinceStartup >= nextAppearanceCheck || (object?)appearanceRoot != null && !appearanceRoot)
        {
            appearanceRoot = Utils.FindChild(player.transform, "Azu_transform", default);
            nextAppearanceCheck = Time.realtimeSinceStartup + 0.5f;
        }
        return appearanceRoot != null;
    }

    private static void RestoreNearClip()
    {
        // Only puts the old value back if the clip is still what was written here.
        if (adjustedCamera && Mathf.Approximately(adjustedCamera.nearClipPlane, appliedNearClip)) adjustedCamera.nearClipPlane = previousNearClip;
        adjustedCamera = null;
    }
}

[HarmonyPatch]
internal static class PlayerSizeFirstPersonCamera
{
    /// <summary>
    /// Skips the patch when Resolve found no usable camera method.
    /// </summary>
    private static bool Prepare() => PlayerSizeFirstPersonBridge.CameraTransform != null;
    private static MethodBase? TargetMethod() => PlayerSizeFirstPersonBridge.CameraTransform;
    private static void Postfix(ref GameCamera __0, Player __1) => PlayerSizeFirstPersonBridge.Adjust(__0, __1);
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class PlayerSizeCameraRelease
{
    /// <summary>
    /// Runs last, after the listed plugins' camera patches, so the release check sees the final
    /// camera state.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("Azumatt.FirstPersonMode", "Azumatt.BuildCameraCHE")]
    private static void Postfix() => PlayerSizeFirstPersonBridge.ReleaseIfUnused();
}
