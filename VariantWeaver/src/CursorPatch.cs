/*
 * Harmony prefixes that take over cursor handling and the menu's update while the plugin's own
 * modes are active; returning false skips the game's original method.
 */
using HarmonyLib;
using VariantWeaver.Core;

namespace VariantWeaver
{
  [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
  static class CursorPatch
  {
    static bool Prefix()
    {
      // Spectating is checked first, then the scene camera or world selection, then blocking UI.
      if (AdminSpectateClient.Active) {
        AdminSpectateClient.CaptureCursor();
        return false;
      }
      if (SceneClient.CameraActive || SceneCameraPlacement.Active || Plugin.Instance?.UI.WorldSelectionLooking == true) {
        SceneCameraRig.LockCursor();
        return false;
      }
      var plugin = Plugin.Instance;
      if (plugin is null || !plugin.UI.BlocksInput) return true;
      // The cursor is freed only while the window has focus, but the original method is skipped
      // either way.
      if (UnityEngine.Application.isFocused) {
        ZCursor.LockState = UnityEngine.CursorLockMode.None;
        ZCursor.Show();
      }
      return false;
    }
  }

  [HarmonyPatch(typeof(Menu), "Update")]
  static class DialogueEscapePatch
  {
    /// <summary>
    /// The menu updates only when no plugin mode is open and at least two frames have passed since
    /// the recorded escape frame; an escape at frame 100 lets it run from frame 102.
    /// </summary>
    static bool Prefix() =>
      Plugin.Instance?.UI == null
      || (!Plugin.Instance.UI.BlocksInput
          && !Plugin.Instance.UI.ViewingZone
          && !Plugin.Instance.UI.ViewingWorldMarkers
          && !Plugin.Instance.UI.Inspecting
          && !Plugin.Instance.UI.Placing
          && !Plugin.Instance.UI.Previewing
          && UnityEngine.Time.frameCount > Plugin.Instance.UI.EscapeFrame + 1);
  }
}
