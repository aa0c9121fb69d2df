using UnityEngine;
namespace VariantWeaver;

/// <summary>
/// What the first-person camera adjustment needs to know about the local player's size.
/// </summary>
internal static class PlayerSizeCameraContext
{
    internal const float MinimumNearClip = .01f;

    /// <summary>True while the WeaverEditor menus or a scripted camera hold the camera (see CameraInputPatch).</summary>
    internal static bool InputBlocked => Plugin.Instance && Plugin.Instance.UI != null && Plugin.Instance.UI.BlocksInput;

    /// <summary>The player's size multiplier; 1 when unchanged or unknown.</summary>
    internal static float Scale(Player player) => PlayerSizeClient.TryScale(player, out float scale) ? scale : 1f;

    /// <summary>
    /// The near clip plane grows and shrinks with the player, so a small player does not see through nearby walls and a
    /// large one does not see into their own head; it never falls below 0.01.
    /// </summary>
    internal static float NearClip(float nearClip, float scale) =>
        float.IsFinite(nearClip) && nearClip > 0f && float.IsFinite(scale) && scale > 0f ? Mathf.Max(MinimumNearClip, nearClip * scale) : nearClip;
}
