/*
 * Builds the admin panel section for viewing and editing one player's saved skill levels, and
 * defines the window-state, input-blocking and layout properties of AdminUI. RequestPlayerSkills
 * sends a skillAdminInspect packet and sets a waiting flag; playerSkills stays null until a reply
 * fills it. Edits and undo both go through a review step and then a confirm step, which sends a
 * Packet, records its token in skillActionToken and waits with a timestamp. The remaining
 * properties derive menu visibility, input blocking and sizes from zoom, styles, permissions and
 * window width.
 */
namespace VariantWeaver;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

public sealed partial class AdminUI {
  void DrawPlayerSkills(Person player) {
    if (!p.View.isAdmin) return;
    // Both the peer and the identity are compared, so a different identity on the same peer also
    // clears the old data, selection and pending confirmations.
    if (skillTarget != player.peer || skillTargetIdentity != player.identity) {
      ResetAdminSkillsUI();
      skillTarget = player.peer;
      skillTargetIdentity = player.identity;
    }
    const string key = "players:skills", title = "Player skills";
    if (!Section(key, title, false, playerSkills == null ? "Registered on this player's client" : playerSkills.entries.Count + " skills")) return;
    BeginPanel();
    if (!p.View.policy.AllowInspect) {
      GUILayout.Label("The server has disabled player inspection.", AdminDetailStyle);
      EndPanel();
      return;
    }
    // After 35 seconds with no reply the outcome is unknown, so the loaded levels are dropped
    // rather than shown as possibly stale.
    if ((skillWaiting || skillInspectWaiting) && p.Now - skillRequestedAt > 35d) {
      skillWaiting = skillInspectWaiting = false;
      playerSkills = null;
      skillMessage = "No reply arrived. Refresh and check the level before trying another change.";
    }
    GUILayout.Label("View saved levels, including skills registered by installed mods. Temporary buffs are not included.", AdminDetailStyle);
    var wasEnabled = GUI.enabled;
    // Disables the refresh button while any request is outstanding; the previous GUI.enabled is
    // restored right after so the outer layout is unaffected.
    GUI.enabled = wasEnabled && !skillWaiting && !skillInspectWaiting;
    ActionButtons(("Refresh player skills", () => RequestPlayerSkills(player.peer)));
    GUI.enabled = wasEnabled;
    if (skillWaiting || skillInspectWaiting) GUILayout.Label(skillWaiting ? "Waiting for the player's confirmation…" : "Reading player skills…", AdminDetailStyle);
    if (!string.IsNullOrWhiteSpace(skillMessage)) GUILayout.Label(skillMessage, AdminDetailStyle);
    if (playerSkills == null) {
      GUILayout.Label("Refresh to load this player's registered skills. The player must be online and alive.", AdminDetailStyle);
      EndPanel(); return;
    }
    if (playerSkills.totalCapEnabled) GUILayout.Label("Total skill cap: " + playerSkills.totalCap.ToString("0.##", CultureInfo.InvariantCulture) + ". Increasing one skill will not remove levels from other skills.", AdminDetailStyle);
    DrawSkillUndo(player);
    skillSearch = Field("Search skills", skillSearch);
    // The search text is matched against the name, the numeric ID and the word "modded" or
    // "vanilla", so searching "modded" lists only custom skills.
    var entries = playerSkills.entries.Where(entry => AdminContains(entry.name + " " + entry.skill + " " + (entry.custom ? "modded" : "vanilla"), skillSearch)).ToList();
    var listHeight = AdminListRowsHeight(entries.Count);
    var listBounds = BeginBoundedList(ref skillScroll, listHeight, 240f);
    foreach (var entry in entries) {
      // Highlights the selected row; the colour is reset to white after the loop so later controls
      // are not tinted.
      GUI.backgroundColor = selectedSkill == entry.skill ? Theme.Accent : Color.white;
      var detail = "Level " + entry.level.ToString("0.##", CultureInfo.InvariantCulture) + " · " + (entry.custom ? "Modded" : "Valheim") + " · ID " + entry.skill;
      if (AdminListButton(entry.name, detail)) { selectedSkill = entry.skill; skillConfirmation = null; GUI.FocusControl(null); }
    }
    GUI.backgroundColor = Color.white;
    EndBoundedList(listBounds);
    if (entries.Count == 0) GUILayout.Label("No registered skills match this search.", AdminDetailStyle);
    // The selection is looked up in the full list, not the filtered one, so a chosen skill stays
    // editable even when the search hides its row.
    var chosen = selectedSkill.HasValue ? playerSkills.entries.Find(entry => entry.skill == selectedSkill.Value) : null;
    if (chosen == null) {
      GUILayout.Label("Choose a skill to adjust its saved level.", AdminDetailStyle);
      EndPanel(); return;
    }
    GUILayout.Space(8f);
    GUILayout.Label(chosen.name + " · Level " + chosen.level.ToString("0.##", CultureInfo.InvariantCulture), heading);
    var operations = new[] { "Add levels", "Remove levels", "Set level" };
    var values = new[] { "add", "subtract", "set" };
    // Array.IndexOf gives -1 if skillOperation is not one of the values, so the next line ignores
    // a negative tab index.
    var selected = EqualColumnTabs(Array.IndexOf(values, skillOperation), operations, operations.Length, 36f, null);
    // Changing the operation or the amount drops any pending confirmation, so a confirmed packet
    // always matches what the panel shows.
    if (selected >= 0 && values[selected] != skillOperation) { skillOperation = values[selected]; skillConfirmation = null; }
    var nextAmount = Field(skillOperation == "set" ? "New level" : "Levels", skillAmount);
    if (nextAmount != skillAmount) { skillAmount = nextAmount; skillConfirmation = null; }
    // Parsed with the invariant culture, so "1.5" is accepted and "1,5" is not, whatever the local
    // settings are.
    var parsed = double.TryParse(skillAmount, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) && SkillLevelRules.ValidLevel(amount);
    if (parsed) {
      var resolved = SkillLevelRules.Resolve(chosen.level, skillOperation, amount);
      GUILayout.Label("After this change: level " + resolved.ToString("0.##", CultureInfo.InvariantCulture) +
                      ". Levels stay between 0 and 100. Progress toward the next level resets.", AdminDetailStyle);
    } else GUILayout.Label("Enter a number between 0 and 100.", AdminDetailStyle);
    GUI.enabled = wasEnabled && !skillWaiting && !skillInspectWaiting && parsed && p.Can("players.moderate");
    // The packet captures the skill, operation, amount and snapshot id at review time, plus a
    // fresh token, so later edits to the fields cannot change what gets sent.
    if (skillConfirmation == null) ActionButtons(("Review skill change", () => skillConfirmation = new Packet {
      op = "skillAdminChange", peer = player.peer, id = playerSkills.id, token = Id.New(), number = chosen.skill, a = skillOperation, value = amount
    }));
    else {
      // The preview is resolved from the packet's stored operation and value rather than from the
      // current fields.
      var resolved = SkillLevelRules.Resolve(chosen.level, skillConfirmation.a, skillConfirmation.value);
      GUILayout.Label("Change " + player.name + "'s " + chosen.name + " from " + chosen.level.ToString("0.##", CultureInfo.InvariantCulture) +
                      " to " + resolved.ToString("0.##", CultureInfo.InvariantCulture) + "?", AdminDetailStyle);
      // The confirmation is cleared before sending so a second click cannot send the same packet
      // twice; the token is kept so the reply can be matched to this request.
      ActionButtons(
        ("Confirm skill change", () => { var packet = skillConfirmation; skillConfirmation = null; skillActionToken = packet.token; skillWaiting = true; skillRequestedAt = p.Now; skillMessage = ""; p.Net.Request(packet); }),
        ("Cancel", () => skillConfirmation = null));
    }
    GUI.enabled = wasEnabled;
    EndPanel();
  }
  void RequestPlayerSkills(long peer) {
    // Clears the loaded data and both pending confirmations, so nothing can be edited against an
    // old snapshot while the new inspect is outstanding.
    playerSkills = null; skillConfirmation = null; skillUndoConfirmation = false; skillInspectWaiting = true; skillMessage = "";
    skillRequestedAt = p.Now;
    p.Net.Request(new Packet { op = "skillAdminInspect", peer = peer });
  }
  void ResetAdminSkillsUI() {
    // Restores the defaults: add 1 level, no selection, no search. The caller assigns the new
    // target right after this call.
    playerSkills = null; skillTarget = long.MinValue; skillTargetIdentity = ""; skillSearch = skillMessage = skillActionToken = "";
    skillAmount = "1"; skillOperation = "add"; selectedSkill = null; skillWaiting = skillInspectWaiting = false; skillScroll = Vector2.zero; skillConfirmation = null; skillUndoConfirmation = false;
  }
  void DrawSkillUndo(Person player) {
    // The undo expiry is compared in server time by adding serverClockOffset to the local clock;
    // an empty undoId or a passed expiry hides the whole block.
    if (playerSkills.undoId == "" || playerSkills.undoExpires <= p.Now + serverClockOffset) return;
    GUILayout.Label("Last skill change", heading);
    GUILayout.Label(playerSkills.undoDescription + " Undo is available for this session's last edit for up to 10 minutes. New experience or another edit prevents it.", AdminDetailStyle);
    var wasEnabled = GUI.enabled;
    GUI.enabled = wasEnabled && !skillWaiting && !skillInspectWaiting && p.Can("players.moderate");
    if (!skillUndoConfirmation) ActionButtons(("Review undo", () => skillUndoConfirmation = true));
    else {
      GUILayout.Label("Undo the last confirmed skill change for " + player.name + "?", AdminDetailStyle);
      ActionButtons(
        ("Confirm undo", () => { var packet = new Packet { op = "skillAdminUndo", peer = player.peer, id = playerSkills.id, b = playerSkills.undoId, token = Id.New() }; skillUndoConfirmation = false; skillConfirmation = null; skillActionToken = packet.token; skillWaiting = true; skillRequestedAt = p.Now; skillMessage = ""; p.Net.Request(packet); }),
        ("Cancel undo", () => skillUndoConfirmation = false));
    }
    GUI.enabled = wasEnabled;
    GUILayout.Space(8f);
  }
  public bool Open {
    get => open;
    // Opening the menu first ends any world selection or placement. On closing, BeforeGraphSwitch
    // runs while open is still true. Input is released only when the value actually changes.
    set {
      if (value && WorldSelectionActive) EndWorldSelection(false);
      if (value && Placing) EndPlacement();
      if (open != value) {
        if (!value) BeforeGraphSwitch();
        open = value;
        if (!open) playerMenuRequested = false;
        ReleaseInput();
      }
    }
  }

  public bool Previewing => preview != null && previewAsPlayer;

  /// <summary>
  /// The frame check keeps input blocked up to and including inputReleaseFrame, even after every
  /// other overlay has closed.
  /// </summary>
  public bool BlocksInput => SceneClient.CameraActive || SceneCameraPlacement.Active ||
    WorldSelectionActive || AdminSpectateClient.Active || Open || Dialogue != null || HasTeleportRequest ||
    HasVendor || HasWorldNote || HasPropHuntBoard || PlacementHandles || Time.frameCount <= inputReleaseFrame;
  /// <summary>
  /// Players who are not admins still get the menu if they hold at least one of the listed
  /// permissions.
  /// </summary>
  public bool HasAdminMenu => p.View.isAdmin ||
    p.View.capabilities != null && Permissions.All.Any(p.Can);
  public bool Placing => placement != "" || SpawnerPatrolPlacement.Active;
  public bool ViewingZone => viewingZone;
  /// <summary>
  /// Below zoom .35 the sizes scale freely. Above it they are clamped: at zoom .5 the header is
  /// max(22, 15) = 22 and the pin is clamp(7, 12, 22) = 12.
  /// </summary>
  float NodeHeaderHeight => OverviewNodes ? 30f * zoom : Mathf.Max(22f, 30f * zoom);
  float NodePinSize => OverviewNodes ? 14f * zoom : Mathf.Clamp(14f * zoom, 12f, 22f);
  bool CompactNodes => zoom < .7f;
  bool OverviewNodes => zoom < .35f;
  int MaxKitEntries => Mathf.Clamp(p.View.policy.MaxKitEntries, 1, 256);
  int MaxKitAmount => Mathf.Clamp(p.View.policy.MaxKitAmount, 1, 1000);
  Color UiGold => Theme.Accent;
  float SidebarWidth {
    get {
      // The width is recomputed only when navStyle becomes a different object. "Weaver" is
      // measured as a longer string to leave room, and the result is never under 200.
      if (!ReferenceEquals(sidebarWidthSource, navStyle)) {
        sidebarWidthSource = navStyle;
        var measure = new GUIStyle(navSelected) { padding = new RectOffset(36, 8, 6, 6) };
        var widest = tabs.Max(text => measure.CalcSize(new GUIContent(text == "Weaver" ? "WeaverEditor" : text)).x);
        sidebarWidthCache = Mathf.Max(200, widest + framedPanel.padding.horizontal + menuSkin.verticalScrollbar.fixedWidth + menuSkin.verticalScrollbar.margin.horizontal + navStyle.margin.horizontal + 24);
      }
      return sidebarWidthCache;
    }
  }
  /// <summary>
  /// Tabs other than Weaver are capped at 1120 wide and every tab is at least 120; when the Weaver
  /// page scrolls, the scrollbar width is subtracted too.
  /// </summary>
  float ContentPanelWidth => Mathf.Max(120, Mathf.Min(tab == "Weaver" ? float.MaxValue : 1120, window.width - 36 - SidebarWidth - 12 - framedPanel.padding.horizontal - (weaverPageScrolling ? menuSkin.verticalScrollbar.fixedWidth + menuSkin.verticalScrollbar.margin.horizontal + menuSkin.scrollView.padding.horizontal : 0)));
  string SectionsPath => Path.Combine(BepInEx.Paths.ConfigPath, "VariantWeaver", "interface-sections.json");
  int NodeShortcutColumns {
    get {
      if (nodeShortcut == null) return 4;
      var longest = NodeCatalog.Palette("", "All").Max(definition => nodeShortcut.CalcSize(new GUIContent(NodeCatalog.PaletteLabel(definition, false))).x);
      // For example, with a content width of 800 and a longest label of 150: floor(804 / 158) = 5
      // columns, always clamped to between 3 and 6.
      return Mathf.Clamp(Mathf.FloorToInt((ContentPanelWidth + 4f) / (longest + 8f)), 3, 6);
    }
  }
  /// <summary>
  /// Rows are rounded up, so 20 shortcuts in 5 columns give 4 rows × 36 + 6 = 150.
  /// </summary>
  float NodeShortcutHeight => Mathf.Ceil(NodeCatalog.Palette("", "All").Count() / (float)NodeShortcutColumns) * 36f + 6;
  /// <summary>
  /// Placement handles appear only while Left Alt is held during placement.
  /// </summary>
  bool PlacementHandles => Placing && Input.GetKey(KeyCode.LeftAlt);
  public bool ShowingPlayerMenu => playerMenuRequested || !HasAdminMenu;
  bool CanViewWorldMarkers => p.Can("zones.edit") || p.Can("spawners.edit");
  /// <summary>
  /// Markers are hidden while the menu, a dialogue, placement or zone viewing is active, even when
  /// they are switched on and permitted.
  /// </summary>
  public bool ViewingWorldMarkers => worldMarkers && CanViewWorldMarkers && !Open && Dialogue == null && !Placing && !viewingZone;
  public bool Inspecting => inspectEnabled && !Open && Dialogue == null && !Placing && !viewingZone && p.Can("world.edit") && p.View.policy.AllowInspect;
}
