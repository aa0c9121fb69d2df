/*
 * Draws the world-selection mode with Unity's immediate-mode GUI: labels over nearby world
 * objects, a hint box, and an inspector panel on the right that edits the selected camera point or
 * placed decoration. Clicks are resolved in two stages within one event: a screen label hit while
 * drawing takes priority, and a physics raycast is used only if no label was hit. The choice is
 * applied through WorkshopAction after the panel has been drawn. The drawing shares
 * worldSelection, worldSelectionTarget, decoration and selectionReleased with the rest of AdminUI.
 * The file also holds nested helper types and static tables used elsewhere: trade-row sizing,
 * entity-browser state, card fields with cached caption clipping, a theme palette, and the quest
 * tracker HUD constructor.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using TMPro;
using VariantWeaver.Core;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    /// <summary>A requested change of menu visibility.</summary>
    private sealed class MenuVisibilityChange
    {
        internal string token;
        internal bool visible;
        internal double sent;
    }

    private sealed class PropChoiceLook
    {
        internal string name;
        internal Sprite icon;
    }
    /// <summary>
    /// Runs once per IMGUI event, so it lays out labels, the hint, the panel and the click handling
    /// again on every call. The label pass must come before the mouse-down block at the end,
    /// because that block only raycasts when the label loop left clicked null.
    /// </summary>
    private void DrawWorldSelection()
    {
        // Leaving the workshop can Show a menu without clearing Unity's shared
        // hot control. Clear selection mode's stale keyboard ownership once.
        if (resetGuiFocus)
        {
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            resetGuiFocus = false;
        }
        // The panel is capped at 390 points or 44% of the screen width. At 1920 wide that is
        // min(390, 844.8) = 390, so the panel's x is 1920 - 390 - 12 = 1518 and it is inset 12
        // points from the top and bottom.
        var panelWidth = Mathf.Min(390f, Screen.width * 0.44f);
        selectionPanel = new Rect(Screen.width - panelWidth - 12f, 12f,
            panelWidth, Screen.height - 24f);
        var camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
        WorldObjectRef clicked = null;
        Event eventData = Event.current;
        var labelStyle = new GUIStyle(GUI.skin.box) { fontSize = 12, richText = false,
            alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 4, 4) };
        var labels = 0;
        if (camera)
        {
            // Objects in groups with hideMarkers are left out. The rest are sorted nearest-first
            // to selectionPosition, so the 100-label cap below drops the farthest markers and
            // overlapping nearer labels claim clicks first.
            foreach (var item in WorldGroups.Objects(p.View.world)
                .Where(x => WorldGroups.GroupFor(p.View.world, x)?.hideMarkers != true)
                .OrderBy(x => WorldGroups.Position(p.View.world, x).DistanceSquared(Plugin.Data(selectionPosition))))
            {
                var world = Plugin.Unity(WorldGroups.Position(p.View.world, item));
                // 250000 is the squared distance, so objects more than 500 m from the local player
                // get no label.
                if ((world -
                    Player.m_localPlayer.transform.position).sqrMagnitude > 250000f) { continue; }
                // The label is anchored 0.45 m above the object. A z of 0 or less means the point
                // is behind the camera, and those points are skipped together with any that
                // project off screen.
                var position = camera.WorldToScreenPoint(world + Vector3.up * 0.45f);
                if (position.z <= 0f || position.x < 0f || position.x > Screen.width
                    || position.y < 0f || position.y > Screen.height) { continue; }
                // Counting happens only after the visibility filters, so the loop breaks when the
                // 101st visible object is reached.
                if (++labels > 100) { break; }
                var text = ObjectLabel(item);
                // Selection is matched by Key rather than by reference, because refs built by the
                // raycast below are new objects.
                var selected = worldSelection.Any(x => x.Key == item.Key);
                var content = (selected ? "✓ " : "") + text;
                var height = Mathf.Max(27f, labelStyle.CalcHeight(new GUIContent(content), 200f) + 2f);
                // WorldToScreenPoint measures y from the bottom while GUI rects measure it from
                // the top, so y is flipped. The label is 200 wide, centered on the point, with its
                // bottom edge at the projected position.
                var labelRect = new Rect(position.x - 100f, Screen.height - position.y - height, 200f, height);
                // Capture clicks anywhere inside the right-side inspector; the
                // 3D ray is only consulted for the transparent world area.
                if (selectionPanel.Overlaps(labelRect)) { continue; }
                GUI.Label(labelRect, content, labelStyle);
                // Only the first matching label in distance order becomes clicked. Clicks count
                // only once selectionReleased is set.
                if (selectionReleased && eventData.type == EventType.MouseDown
                    && eventData.button == 0 && labelRect.Contains(eventData.mousePosition)
                    && clicked == null) { clicked = item; }
            }
        }
        var hint = "WORLD SELECTION · Click object / label · Ctrl or Shift-click: multi-select\n"
            + "Right mouse + WASD: fly · Q/E: down/up · Wheel while looking: FOV · Esc: finish";
        // The hint fills the space left of the inspector. Max(1) keeps the width positive on very
        // narrow screens, and the height grows with the wrapped text but is never below 65.
        var hintWidth = Mathf.Max(1f, selectionPanel.x - 24f);
        var hintHeight = Mathf.Max(65f, GUI.skin.box.CalcHeight(new GUIContent(hint), hintWidth) + 4f);
        var hintRect = new Rect(12f, 12f, hintWidth, hintHeight);
        GUI.Box(hintRect, hint);
        GUILayout.BeginArea(selectionPanel, GUI.skin.box);
        GUILayout.Label("Selection inspector", heading);
        GUILayout.Label(worldSelection.Count + " selected", small);
        WorkshopButton("Return to groups", () => EndWorldSelection(true));
        if (worldSelection.Count > 0) { WorkshopButton("Create group from selection",
            NewGroupFromSelection); }
        selectionScroll = GUILayout.BeginScrollView(selectionScroll);
        if (worldSelectionTarget == null)
        {
            GUILayout.Label("Click a light, image, note or camera marker. Changes are saved only with Save below.", small);
        }
        else { DrawSelectedWorldObject(); }
        GUILayout.Space(10);
        GUILayout.Label(p.Status, small);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        // Handled after drawing so that clicks landing on the inspector or the hint box never
        // select anything in the world behind them.
        if (eventData.type == EventType.MouseDown && eventData.button == 0 && selectionReleased
            && !selectionPanel.Contains(eventData.mousePosition)
            && !hintRect.Contains(eventData.mousePosition) && WorldSelectionActive)
        {
            if (clicked == null && camera)
            {
                // The GUI y is flipped back to screen space for the ray. RaycastAll returns hits
                // in no set order, so they are sorted by distance and the nearest decoration wins.
                foreach (var hit in Physics.RaycastAll(camera.ScreenPointToRay(new Vector3(
                    eventData.mousePosition.x, Screen.height - eventData.mousePosition.y)), 500f)
                    .OrderBy(x => x.distance))
                {
                    // The component is searched on the collider's parents. Hits without a
                    // decoration, or with an empty DecorationId, are passed over, so the ray keeps
                    // looking through scenery.
                    var marker = hit.collider ? hit.collider.GetComponentInParent<WeaverWorldDecoration>()
                        : null;
                    if (marker != null && !string.IsNullOrEmpty(marker.DecorationId))
                    {
                        // A ref built from a raycast carries only the id, unlike the full items
                        // taken from WorldGroups in the label loop.
                        clicked = new WorldObjectRef { id = marker.DecorationId };
                        break;
                    }
                }
            }
            // Ctrl or Shift adds to the existing selection instead of replacing it.
            if (clicked != null) { WorkshopAction(() =>
                SelectWorldObject(clicked, eventData.control || eventData.shift)); }
            // The event is consumed even when nothing was hit, so a world click in this mode never
            // reaches other handlers.
            eventData.Use();
        }
    }
    /// <summary>
    /// Edits the single selected target. A camera marker edits its point in sceneCue. Other kinds
    /// edit the decoration field, but only when decoration already holds the same id.
    /// </summary>
    private void DrawSelectedWorldObject()
    {
        var target = worldSelectionTarget;
        // If the target no longer exists in the world view, it is cleared so later frames show the
        // empty-inspector hint instead.
        if (!WorldGroups.Exists(p.View.world, target))
        {
            worldSelectionTarget = null;
            GUILayout.Label("This object was removed. Refresh the selection.", small);
            return;
        }
        var group = WorldGroups.GroupFor(p.View.world, target);
        // A camera counts as locked when its group is locked or when ShotLocked reports its cue as
        // locked.
        var locked = group?.locked == true || (target.kind == "Camera" && ShotLocked(sceneCue));
        GUILayout.Label(ObjectLabel(target), heading);
        GUILayout.Label(group == null ? "Not in a group"
            : "Group: " + group.name + (group.locked ? " · Locked" : ""), small);
        if (group != null) { WorkshopButton("Open this group", () =>
        {
            EndWorldSelection(false);
            // The group editor receives Copy(group) in groupDraft rather than the group instance
            // from the world view.
            groupDraft = Copy(group);
            tab = "World"; worldPage = 6; scenePage = 4; Open = true;
        }); }
        if (target.kind == "Camera" && sceneCue != null)
        {
            CameraPoint point = sceneCue.points.Find(x => x.id == target.pointId);
            // A point missing from the cue ends drawing early, which also skips the lock notice at
            // the bottom.
            if (point == null) { return; }
            CameraPointFields(point, sceneCue.timeline);
            WorkshopButton("Look through this camera",
                () => PreviewSceneCamera(sceneCue, sceneCue.points.IndexOf(point), true));
            // GUI.enabled is saved and restored so the lock disables only the save and place
            // buttons. Preview and timeline navigation stay usable on locked shots.
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !locked;
            // Saving sends the whole cue serialized as JSON, not just the selected point.
            WorkshopButton("Save camera shot", () => Send(new Packet
            { op = "saveCameraCue", json = Transport.Json(sceneCue, false) }));
            WorkshopButton("Place / aim this camera", () => PlaceSceneCamera(point));
            GUI.enabled = enabled;
            WorkshopButton("Open full timeline",
                () => { EndWorldSelection(false); tab = "World"; worldPage = 6; scenePage = 0; Open = true; });
        }
        else if (decoration != null && decoration.id == target.id)
        {
            decoration.name = Field("Name", decoration.name);
            decoration.enabled = MenuToggle(decoration.enabled, "Enabled");
            decoration.position = StepVector("Position", decoration.position, .25f);
            decoration.yaw = StepNumber("Facing", decoration.yaw, 5f);
            // Size runs from 0.25 to WorldImageRules.MaximumScale in steps of 0.1, the same range
            // as the light size slider.
            decoration.scale = SliderNumber("Size", decoration.scale,
                .25f, WorldImageRules.MaximumScale, .1f);
            if (decoration.kind == "Light")
            {
                DrawLightPlacementOverride(decoration);
            }
            else if (decoration.kind == "Image")
            {
                decoration.flag = MenuToggle(decoration.flag, "Tall flag shape");
                decoration.backboard = MenuToggle(decoration.backboard,
                    decoration.flag ? "Show pole" : "Show backboard");
                DrawImageMedia(decoration);
            }
            else { decoration.text = GUILayout.TextArea(decoration.text ?? "", 4000,
                GUILayout.MinHeight(100)); }
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !locked;
            WorkshopButton("Save placement", SaveDecoration);
            WorkshopButton("Move with placement tool", BeginDecorationPlacement);
            // Removal sends the delete request, drops the target from the multi-selection by Key,
            // and clears both the target and the loaded decoration, so the inspector shows the
            // empty hint on the next draw.
            WorkshopConfirm("Remove this placement", () =>
            {
                Send(new Packet { op = "worldDecorationDelete", id = decoration.id });
                worldSelection.RemoveAll(x => x.Key == target.Key);
                worldSelectionTarget = null; decoration = null;
            });
            GUI.enabled = enabled;
        }
        if (locked) { GUILayout.Label("Unlock the group before saving, moving or removing this object.", small); }
    }
    /// <summary>
    /// Placements whose lightPresetId matches a saved preset inherit from it unless overrideLight
    /// is set. Placements with no matching preset always show the full light controls.
    /// </summary>
    private void DrawLightPlacementOverride(WorldDecoration target)
    {
        var preset = p.View.world.lightPresets.Find(x => x.id == target.lightPresetId);
        if (preset != null)
        {
            GUILayout.Label("Saved light type: " + preset.name, small);
            var overrideLight = MenuToggle(target.overrideLight, "Override only this placement");
            // Turning the override off copies the preset's values back onto the placement, so it
            // matches its saved type again right away.
            if (!overrideLight && target.overrideLight)
            {
                LightPresets.Apply(preset, target);
            }
            target.overrideLight = overrideLight;
            GUILayout.Label(overrideLight
                ? "Color, brightness, range, size and enabled state are independent of the saved type."
                : "This placement inherits the saved type. Editing the type updates all non-overridden copies.",
                small);
        }
        if (preset == null || target.overrideLight)
        {
            DrawLightModel(target.lightModel, value => target.lightModel = value);
            // The key includes the placement id, so each placement keeps its own color editor
            // state.
            target.color = DrawLightColor("placement:" + target.id, target.color);
            target.intensity = SliderNumber("Intensity", target.intensity, 0f, 5f, .1f);
            target.range = SliderNumber("Range (m)", target.range, 1f, 25f, .5f);
            target.scale = SliderNumber("Light size", target.scale, 0.25f,
                WorldImageRules.MaximumScale, .1f);
            target.shadows = MenuToggle(target.shadows, "Cast shadows (eight placed lights maximum)");
        }
    }

    /// <summary>Held editors for numeric fields, including intermediates such as an empty string.</summary>
    private static readonly Dictionary<string, NumericEditState> numberText = [];

    /// <summary>Screen changed by the identifiers above, enabling one-time resets.</summary>
    private static string numberScope = "";

    /// <summary>
    /// TypeNameHandling.None ignores type names in the JSON, so no type is chosen from the data.
    /// MaxDepth 40 makes Json.NET throw on more deeply nested input.
    /// </summary>
    private static readonly JsonSerializerSettings RecoverySettings = new JsonSerializerSettings
    {
        ContractResolver = new RecoveryContractResolver(),
        TypeNameHandling = TypeNameHandling.None,
        MaxDepth = 40
    };

    private static readonly Color[] skinSwatches = [new Color(1, .85f, .7f),
        new Color(.82f, .64f, .45f), new Color(.55f, .35f, .23f), new Color(.3f, .19f, .12f)];
    private static readonly Color[] hairSwatches = [new Color(.1f, .07f, .05f),
        new Color(.25f, .18f, .12f), new Color(.65f, .3f, .1f), new Color(.85f, .75f, .4f),
        Color.white];

    /// <summary>
    /// PlayerPageKeys and PlayerPageLabels are parallel arrays of seven entries each and are paired
    /// by index.
    /// </summary>
    private static readonly string[] PlayerPageKeys = ["page.travel", "page.kits", "page.quests",
        "page.appearance", "page.vendors", "page.community", "page.costumes"];
    private static readonly string[] PlayerPageLabels = ["Travel", "Kits", "Quests", "Appearance",
        "My Vendors", "Community", "Costumes"];
    /// <summary>
    /// Reflection handles to private fields of Menu. AccessTools.Field returns null when a field of
    /// that name does not exist.
    /// </summary>
    private static readonly FieldInfo PauseSettingsField = AccessTools.Field(typeof(Menu), "m_settingsInstance");
    private static readonly FieldInfo PausePlayersField = AccessTools.Field(typeof(Menu), "m_currentPlayersInstance");
    /// <summary>Width of the amount text of a cost row.</summary>
    /// <param name="item">Cost row.</param>
    /// <param name="size">Styles and row width of the trade button.</param>
    /// <returns>Calculated width in points.</returns>
    private float TradeAmountWidth(ItemAmount item, ref TradeButtonSize size)
    {
        // The amount column is at least 78 points wide and grows to fit longer texts such as "×
        // 1000".
        return Mathf.Max(78f, size.amount.CalcSize(new GUIContent(
            "× " + item.amount)).x);
    }

    /// <summary>Width left for the item name after the amount text.</summary>
    /// <param name="item">Cost row.</param>
    /// <param name="size">Styles and row width of the trade button.</param>
    /// <returns>Calculated width in points.</returns>
    private float TradeNameWidth(ItemAmount item, ref TradeButtonSize size)
    {
        // The name gets the row width minus the amount column and a fixed 106 points. For a
        // rowWidth of 400 with a 78-point amount, that leaves 216. A narrow row can make this
        // negative.
        return size.rowWidth - TradeAmountWidth(item, ref size) - 106f;
    }

    /// <summary>Height of a cost row, fitted to its wrapped item name.</summary>
    /// <param name="item">Cost row.</param>
    /// <param name="size">Styles and row width of the trade button.</param>
    /// <returns>Calculated height in points.</returns>
    private float TradeRowHeight(ItemAmount item, ref TradeButtonSize size)
    {
        // A row is at least 76 points tall. A long name wrapped to the width from TradeNameWidth
        // adds 42 points to the label's measured height.
        return Mathf.Max(76f, size.label.CalcHeight(new GUIContent(TradeName(item.prefab)),
            TradeNameWidth(item, ref size)) + 42f);
    }

    /// <summary>Scroll, search, filter and sort state of an entity browser.</summary>
    private sealed class EntityBrowserState
    {
        public Vector2 scroll;
        public string search = "", filter = "All", sort = "Name";
    }

    /// <summary>One row of an entity browser.</summary>
    private sealed class EntityBrowserRow
    {
        public string id, name, detail;
        public Vec position;
        public int links;
        public bool enabled = true, located = true;
    }

    /// <summary>Edited entity value and whether it changed.</summary>
    private sealed class EntityEdit
    {
        public object value;
        public bool dirty;
    }

    // Editable field description.
    private sealed class CardField
    {
        public string label;
        public Func<string> read;
        public Action<string> write;
        public IEnumerable<(string, string)> options;
        public bool area;
        public bool number;
        public bool allowNone;

        /// <summary>
        /// These caches are private: entries holds the materialized options, and the clipped fields
        /// remember the last Display call.
        /// </summary>
        private List<(string, string)> entries;
        private string clippedName;
        private string clippedText;
        private float clippedWidth;
        private int clippedSize;

        public List<(string, string)> Options()
        {
            // Option sequences may be deferred enumerables; evaluate them once.
            return entries ??= options as List<(string, string)> ?? options.ToList();
        }

        /// <summary>Shortens a caption with an ellipsis to fit the width, caching the last result.</summary>
        public string Display(string name, float width, GUIStyle style)
        {
            // The cache compares the name, the width and only the font size of the style. A style
            // with a different font but the same size reuses the old result.
            if (name == clippedName && width == clippedWidth && style.fontSize == clippedSize)
            {
                return clippedText;
            }
            clippedName = name;
            clippedWidth = width;
            clippedSize = style.fontSize;
            clippedText = name;
            // clippedText was set to name just above, so a caption that fits is both cached and
            // returned unchanged.
            if (style.CalcSize(new GUIContent(name)).x <= width) { return name; }
            // Binary search for the longest prefix that still fits together with the ellipsis. If
            // not even "…" alone fits, low stays 0 and the result is just "…".
            int low = 0, high = name.Length;
            while (low < high)
            {
                // Rounding up keeps the loop moving: with low 3 and high 4, middle is 4, so either
                // low becomes 4 or high falls to 3, and the loop ends.
                int middle = (low + high + 1) / 2;
                if (style.CalcSize(new GUIContent(name.Substring(0, middle) + "…")).x <= width) { low = middle; }
                else { high = middle - 1; }
            }
            return clippedText = name.Substring(0, low) + "…";
        }
        public float height = 28;
    }

    /// <summary>Measured layout of an editor card.</summary>
    private sealed class CardLayout
    {
        public string kind;
        public string scope;
        public bool landing;
        public float noteHeight;
        public float height;
        public List<CardField> fields;
    }

    /// <summary>A line segment with its color.</summary>
    private struct WireStroke
    {
        public Vector2 from;
        public Vector2 to;
        public Color color;

        public bool Matches(WireStroke other)
        {
            // Exact component equality with no tolerance, so strokes that differ by a rounding
            // error do not match.
            return from.Equals(other.from) && to.Equals(other.to) && color.Equals(other.color);
        }
    }

    /// <summary>Pending request awaiting confirmation.</summary>
    private sealed class GraveConfirmation
    {
        public Packet request;
        public string summary = "";
    }

    /// <summary>Interface colors converted from the theme's hexadecimal values.</summary>
    private sealed class Palette
    {
        public readonly Color Background;
        public readonly Color Panel;
        public readonly Color Raised;
        public readonly Color Hover;
        public readonly Color Border;
        public readonly Color Accent;
        public readonly Color Text;
        public readonly Color Muted;
        public Palette(InterfaceTheme t, string accent)
        {
            Background = Hex(t.Background);
            Panel = Hex(t.Panel);
            Raised = Hex(t.Raised);
            Hover = Hex(t.Hover);
            Border = Hex(t.Border);
            Text = Hex(t.Text);
            // Muted is blended 45% of the way toward Text, which makes it lighter against the
            // theme than the raw value.
            Muted = Color.Lerp(Hex(t.Muted), Text, .45f);
            // The six named accents replace the theme's accent. Any other name, including an empty
            // one, falls back to t.Accent.
            var custom = accent == "Gold" ? "E2B960" : accent == "Teal" ? "82D5BF"
                : accent == "Blue" ? "A7D4EA" : accent == "Copper" ? "DEAB80"
                : accent == "Silver" ? "CFD7DD" : accent == "Ember" ? "F3A781" : t.Accent;
            Accent = Hex(custom);
        }
        private static Color Hex(string hex)
        {
            // The theme stores bare hex digits, so "#" is added before parsing. The parse result
            // itself is not checked.
            ColorUtility.TryParseHtmlString("#" + hex, out Color color);
            return color;
        }
    }

    /// <summary>Social page captions.</summary>
    private static readonly string[] SocialPages = ["Clans", "Homes", "Checkpoint", "Ranks", "Trade",
        "Wallet", "Events"];
    /// <summary>Retained quest tracker HUD.</summary>
    private sealed partial class QuestTrackerView
    {
        private readonly AdminUI ui;
        private readonly GameObject root;
        private readonly RectTransform frame;
        private readonly CanvasGroup group;
        private readonly Image backgroundImage, headerImage, questSymbol;
        private readonly Image topRule, bottomRule, leftRule, rightRule;
        private readonly Text titleText, hintText, noticeText, footerText;
        private readonly List<Row> rows = [];
        private bool dragging;
        private Vector2 pointerStart, positionStart, dragPosition;
        private HudBounds bounds;
        private int themeVersion = -1;
        private string contentKey = "";
        private float nextContent;

        /// <summary>
        /// Builds the HUD once as a screen-space overlay canvas parented under the plugin's
        /// transform. Sorting order 30000 places it above lower-ordered canvases.
        /// </summary>
        public QuestTrackerView(AdminUI ui)
        {
            this.ui = ui;
            root = new GameObject("VariantWeaver Quest Tracker", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasGroup), typeof(GraphicRaycaster));
            root.transform.SetParent(ui.p.transform, false);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            canvas.pixelPerfect = true;
            group = root.GetComponent<CanvasGroup>();
            frame = Rect("Tracker", root.transform);
            // A top-left anchor and pivot mean the frame's position is measured from the top-left
            // corner of the screen.
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0, 1);
            backgroundImage = Image("Background", frame);
            Stretch(backgroundImage.rectTransform);
            // The background is the raycast target that carries the drag handler. Dragging starts
            // only while PauseHudEditing is true.
            backgroundImage.raycastTarget = true;
            var drag = backgroundImage.gameObject.AddComponent<QuestHudDrag>();
            drag.CanDrag = () => ui.PauseHudEditing;
            drag.Begin = BeginDrag;
            drag.Move = Drag;
            drag.End = EndDrag;
            headerImage = Image("Header", frame);
            questSymbol = Image("Quest scroll", frame);
            questSymbol.preserveAspect = true;
            questSymbol.sprite = ui.JournalIconSprite("Quests");
            // The four edges are separate images that sit on top of the background.
            topRule = Image("Top bronze edge", frame);
            bottomRule = Image("Bottom bronze edge", frame);
            leftRule = Image("Left bronze edge", frame);
            rightRule = Image("Right bronze edge", frame);
            titleText = Label("Heading", frame, true);
            hintText = Label("Move hint", frame, false);
            noticeText = Label("Quest notice", frame, false);
            footerText = Label("Tracking hint", frame, false);
        }
    }
}
