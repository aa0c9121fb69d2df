/*
 * Draws the world-space placement gizmos and the player menu of the admin UI with Unity IMGUI, and
 * keeps the quest tracker's map pins and carried counts current. PlacementHandle and
 * DrawPlacementFacing project world points to the screen, flipping y because GUI coordinates start
 * at the top left. Both place their labels through PlacementLabel, whose returned rectangle is
 * also the drag hit area. OpenPlayerMenu ends any editing tool and asks the server for data before
 * DrawPlayerMenu sizes the window each frame. The quest pins, item counts, hidden quests and
 * refresh timer are shared fields that ClearQuestTracker resets together.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws one labelled handle 1.7 units along direction. When handles are enabled, a left
        /// drag on its label moves placementAnchor along that axis, or for axis 3 changes yaw. It
        /// returns early when the anchor is behind the camera (z &lt;= 0), because a projected
        /// point there would land mirrored on screen.
        /// </summary>
        private void PlacementHandle(Camera camera, Vector3 start, Vector3 direction, int axis, string label)
        {
            var anchor = camera.WorldToScreenPoint(start + direction * 1.7f);
            if (anchor.z <= 0) return;
            var screen = new Vector2(anchor.x, Screen.height - anchor.y);
            var rect = PlacementLabel(screen, label);
            if (!PlacementHandles) return;

            // The hint is offset by axis so each handle gets its own control id. Making it
            // hotControl keeps the mouse events with this handle while the cursor leaves the small
            // label during a drag.
            int id = GUIUtility.GetControlID(6780 + axis, FocusType.Passive);
            var mouseEvent = Event.current;
            if (mouseEvent.type == EventType.MouseDown && mouseEvent.button == 0 && rect.Contains(mouseEvent.mousePosition))
            {
                placementAxis = axis;
                GUIUtility.hotControl = id;
                mouseEvent.Use();
            }
            // Only the handle that took the MouseDown goes on, so drag and release are handled
            // once, by the grabbed axis.
            if (placementAxis != axis) return;
            if (mouseEvent.type == EventType.MouseDrag)
            {
                // Rotation handle: each pixel of horizontal mouse movement adds one degree, since
                // yaw feeds Quaternion.Euler.
                if (axis == 3) yaw += mouseEvent.delta.x;
                else
                {
                    var from = camera.WorldToScreenPoint(start);
                    var to = camera.WorldToScreenPoint(start + direction);
                    // Screen-space image of one world unit along the axis, with y flipped to match
                    // IMGUI mouse deltas.
                    var mouse = new Vector2(to.x - from.x, from.y - to.y);
                    // Projecting the mouse delta onto that vector and dividing by its squared
                    // length gives the world distance dragged. If one unit spans (100, 0) pixels
                    // and the mouse moves (50, 20), the dot is 5000 over 10000, so the anchor
                    // moves 0.5 units. The guard skips axes pointing almost straight at the
                    // camera, where the division would explode.
                    if (mouse.sqrMagnitude > .01f) placementAnchor += direction * (Vector2.Dot(mouseEvent.delta, mouse) / mouse.sqrMagnitude);
                }
                mouseEvent.Use();
            }
            if (mouseEvent.type == EventType.MouseUp)
            {
                // Releasing clears the axis and hot control so the next MouseDown can grab any
                // handle.
                placementAxis = -1;
                GUIUtility.hotControl = 0;
                mouseEvent.Use();
            }
        }
        /// <summary>
        /// Draws a yellow ground arrow showing where the placed object will face, plus a FRONT
        /// label. It only draws for a valid draft with a ghost of an NPC, chest, portal, scoreboard
        /// or image decoration.
        /// </summary>
        private void DrawPlacementFacing()
        {
            // True only for image decorations; other decoration kinds get no facing arrow.
            var direction = placement == "decoration" && decoration?.kind == "Image";
            if (!EnsurePlacementDraft() || !placementValid || !ghost || (placement != "npc" && placement != "chest" && placement != "portal" && placement != "scoreboard" && !direction)) return;
            var camera = Utils.GetMainCamera();
            if (!camera) return;
            // The arrow size follows the object's scale; scoreboards use a fixed 2.
            float scale = direction ? decoration.scale : placement == "npc" ? npc.scale : placement == "portal" ? warpPortal.scale : placement == "scoreboard" ? 2f : chest.scale;
            Quaternion rotation = Quaternion.Euler(0, yaw, 0);
            Vector3 forward = rotation * Vector3.forward;
            Vector3 right = rotation * Vector3.right;
            // The Max floors keep small objects readable. Scale 0.5 gives a height of 0.15 and a
            // length of 1.4, while scale 3 gives 0.36 and 4.2.
            var center = placementPoint + Vector3.up * Mathf.Max(.15f, .12f * scale);
            var tip = center + forward * Mathf.Max(1.4f, 1.4f * scale);
            var wingDepth = Mathf.Max(.35f, .35f * scale);
            // Each wing runs back from the tip by wingDepth and out sideways by the same amount,
            // giving a 45-degree arrowhead.
            var wing = tip - forward * wingDepth;
            var yellow = new Color(1, .8f, .2f);
            FacingLine(camera, center, tip, yellow);
            FacingLine(camera, tip, wing + right * wingDepth, yellow);
            FacingLine(camera, tip, wing - right * wingDepth, yellow);
            var label = camera.WorldToScreenPoint(tip + Vector3.up * .2f);
            // Raised 32 pixels so the label sits above the arrow tip rather than on it.
            if (label.z > 0) PlacementLabel(new Vector2(label.x, Screen.height - label.y - 32), "FRONT");
        }
        private Rect PlacementLabel(Vector2 center, string label)
        {
            // The style is rebuilt on each call so the font follows MenuFontSize, held between 12
            // and 20.
            var style = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                richText = false,
                fixedWidth = 0,
                fixedHeight = 0,
                fontSize = Mathf.Clamp(p.MenuFontSize.Value, 12, 20),
                padding = new RectOffset(8, 8, 4, 4),
                contentOffset = Vector2.zero
            };
            var size = style.CalcSize(new GUIContent(label));
            // Minimum box of 36 by 28 pixels keeps short labels such as axis letters easy to
            // click.
            size.x = Mathf.Max(36f, size.x + 4f);
            size.y = Mathf.Max(28f, size.y + 2f);
            // Keeps a 4-pixel margin from each screen edge. A 60-wide label centred at x = 10
            // would start at -20, so it is clamped to 4.
            var rectangle = new Rect(Mathf.Clamp(center.x - size.x / 2, 4, Screen.width - size.x - 4), Mathf.Clamp(center.y - size.y / 2, 4, Screen.height - size.y - 4), size.x, size.y);
            // Labels that would cover the hint panel move just below it, still kept above the
            // bottom margin.
            if (rectangle.Overlaps(placementHintRect))
                rectangle.y = Mathf.Min(placementHintRect.yMax + 8, Screen.height - size.y - 4);
            GUI.Box(rectangle, label, style);
            // The returned rectangle is what PlacementHandle tests for MouseDown, so the clickable
            // area always matches the drawn box.
            return rectangle;
        }
        private static void FacingLine(Camera camera, Vector3 from, Vector3 to, Color color)
        {
            var start = camera.WorldToScreenPoint(from);
            var end = camera.WorldToScreenPoint(to);
            // Skips the segment if either end is behind the camera, where the projection would
            // flip.
            if (start.z <= 0 || end.z <= 0) return;
            var a = new Vector2(start.x, Screen.height - start.y);
            var b = new Vector2(end.x, Screen.height - end.y);
            // A dark 7-pixel line under the 4-pixel coloured one gives an outline that stays
            // visible on any background.
            Line(a, b, new Color(.03f, .03f, .025f, .9f), 7);
            Line(a, b, color, 4);
        }
        /// <summary>
        /// Ends inspection, placement and picking first so no editing tool stays active under the
        /// menu. kits selects page 1, otherwise page 0, and the search is cleared.
        /// </summary>
        public void OpenPlayerMenu(bool kits)
        {
            inspectEnabled = false;
            EndPlacement();
            picker = null;
            playerMenuRequested = true;
            playerPage = kits ? 1 : 0;
            playerSearch = "";
            Open = true;
            ReleaseInput();
            // Sends a hello request to the server on each opening.
            p.Net.Request(new Packet { op = "hello", number = 9 });
        }
        private void DrawPlayerMenu()
        {
            RefreshPlayerMenuVisibility();
            // The window is at most 840 by 790, with at least 16 pixels of margin per side on
            // smaller screens.
            float width = Mathf.Min(840, Screen.width - 32), height = Mathf.Min(790, Screen.height - 32);
            // A zero width means the window was never placed, so it is centred once. Later frames
            // keep the dragged position.
            if (playerWindow.width == 0) playerWindow = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
            playerWindow.width = width;
            playerWindow.height = height;
            // Re-clamped every frame so a resize or font change cannot push the window off screen.
            playerWindow.x = Mathf.Clamp(playerWindow.x, 0, Screen.width - width);
            playerWindow.y = Mathf.Clamp(playerWindow.y, 0, Screen.height - height);
            // GUI.Window returns the rectangle moved by any drag this frame, so it is stored back.
            playerWindow = GUI.Window(934014, playerWindow, DrawPlayerWindow, "");
        }
        private void DrawPlayerWindow(int id)
        {
            DrawVikingPlayerWindow(id);
        }
        private void ChangePlayerPage(int page)
        {
            // Asking for a hidden page refreshes visibility instead of switching.
            if (!PlayerPageVisible(page))
            {
                RefreshPlayerMenuVisibility();
                return;
            }
            if (playerPage == page) return;
            playerPage = page;
            playerSearch = "";
            // Clearing keyboard focus stops a focused search field from showing the old text on
            // the new page.
            GUIUtility.keyboardControl = 0;
        }
        float PlayerViewportHeight(float reserved)
        {
            // Window height minus the reserved space, minus 5 pixels per font point above 13,
            // never below 80. Height 790, reserved 300 and font 15 give 790 - 300 - 10 = 480.
            return Mathf.Max(80f, playerWindow.height - reserved - Mathf.Max(0, p.MenuFontSize.Value - 13) * 5);
        }
        double PlayerClaimRemaining(string kind, string id)
        {
            // With the local admin debug bypass, cooldowns read as zero, except while the menu
            // preview is shown.
            if (!PlayerMenuPreviewActive && p.LocalAdminDebugBypass) return 0;
            // Local time plus serverClockOffset is compared against claim times kept on the
            // server's clock.
            return PersonalCooldowns.Remaining(p.View.personalClaims, kind, id, p.Now + serverClockOffset);
        }
        private void DrawPublicWarp(Warp point, bool allowed)
        {
            DrawVikingWarp(point, allowed);
        }
        private void DrawPublicKit(Kit reward, bool allowed)
        {
            DrawVikingKit(reward, allowed);
        }
        private void DrawPublicKitItem(ItemAmount item)
        {
            // entry stays null for unknown prefabs; the label then falls back to the raw prefab
            // id.
            playerCatalog.TryGetValue(item.prefab, out var entry);
            GUILayout.BeginHorizontal();
            var rectangle = GUILayoutUtility.GetRect(28, 28, GUILayout.Width(28), GUILayout.Height(28));
            // Textures are drawn only on Repaint, but GetRect runs on every event so the layout
            // stays consistent.
            if (Event.current.type == EventType.Repaint && entry != null)
            {
                var drop = entry.prefab ? entry.prefab.GetComponent<ItemDrop>() : null;
                var icons = drop?.m_itemData?.m_shared?.m_icons;
                // The item's variant is clamped into the icon array, so an out-of-range variant
                // shows the last icon instead of failing.
                var icon = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(drop.m_itemData.m_variant, 0, icons.Length - 1)] : null;
                if (icon)
                {
                    var source = icon.textureRect;
                    var texture = icon.texture;
                    // The sprite's pixel rect is turned into 0 to 1 texture coordinates because
                    // sprites can share an atlas. A rect at x 64 in a 256-wide texture starts at u
                    // 0.25.
                    GUI.DrawTextureWithTexCoords(rectangle, texture, new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height));
                }
                else if (entry.icon) GUI.DrawTexture(rectangle, entry.icon, ScaleMode.ScaleToFit);
            }
            GUILayout.Label(entry?.name ?? item.prefab, GUILayout.ExpandWidth(true));
            GUILayout.Label("× " + item.amount, GUILayout.Width(70));
            GUILayout.Label(KitRewards.ChanceLabel(item), small, GUILayout.Width(115));
            GUILayout.EndHorizontal();
        }
        private void RefreshPlayerCatalog()
        {
            // The lookup is rebuilt only when Entries is a different list object; the comparison
            // is by reference.
            if (playerCatalogSource != p.Catalog.Entries)
            {
                playerCatalogSource = p.Catalog.Entries;
                // When ids repeat, the first entry wins, and ids are matched case-sensitively.
                playerCatalog = p.Catalog.Entries.GroupBy(e => e.id).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            }
        }
        private bool MatchesPlayerSearch(string name)
        {
            // Case-insensitive substring match. Null names count as empty, and an empty search
            // matches every name.
            return (name ?? "").IndexOf(playerSearch, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static string CooldownLabel(double seconds)
        {
            // 5400 gives "1.5 hours", 90 gives "1.5 minutes" and 45 gives "45 seconds". The
            // invariant culture keeps the decimal point a dot.
            if (seconds >= 3600) return (seconds / 3600).ToString("0.#", CultureInfo.InvariantCulture) + " hours";
            if (seconds >= 60) return (seconds / 60).ToString("0.#", CultureInfo.InvariantCulture) + " minutes";
            return seconds.ToString("0.#", CultureInfo.InvariantCulture) + " seconds";
        }
        private void ClearQuestTracker()
        {
            questTracker?.Dispose();
            questTracker = null;
            previewQuestHud = false;
            hudNoticeUntil = 0;
            // Pins are removed from the minimap before the dictionary is cleared, or they would
            // stay on the map with no handle left.
            if (Minimap.instance) foreach (var pin in questPins.Values) Minimap.instance.RemovePin(pin);
            questPins.Clear();
            questCounts.Clear();
            hiddenQuests.Clear();
            // A zero timer makes the next UpdateQuestTracker run at once.
            nextQuestHud = 0;
        }
        private void UpdateQuestTracker()
        {
            // Runs at most twice a second. Unscaled time keeps it running while game time is
            // paused or slowed.
            if (Time.unscaledTime < nextQuestHud) return;
            nextQuestHud = Time.unscaledTime + .5f;
            // Only active, non-hidden quests count, capped at QuestHudMax, and in list order.
            var active = p.View.quests.Where(q => q.state == "active" && !hiddenQuests.Contains(q.id)).Take(p.QuestHudMax.Value).ToArray();
            questCounts.Clear();
            var inventory = Player.m_localPlayer?.GetInventory();
            if (inventory != null)
                foreach (var item in p.View.quests.Where(quest => quest != null).SelectMany(quest => new[] { quest.objectiveItem }.Concat(quest.objectives.Where(value => value.kind == "Item").Select(value => value.reference))).Where(value => !string.IsNullOrEmpty(value)).Distinct())
                    questCounts[item] = ClientActions.PreviewCount(inventory, item);
            // Item counts are refreshed even when there is no minimap; only the pin work needs it.
            if (!Minimap.instance) return;
            // Iterates over a copy of the keys because pins are removed inside the loop. Pins go
            // when the tracker or map display is off, or the quest is no longer an active one with
            // a destination.
            foreach (var id in questPins.Keys.ToArray()) if (!questHud || !questMap || !active.Any(q => q.id == id && q.hasDestination)) { Minimap.instance.RemovePin(questPins[id]); questPins.Remove(id); }
            if (!questHud || !questMap) return;
            foreach (var quest in active.Where(q => q.hasDestination))
            {
                // A pin is created once per quest. Its position and name are then refreshed on
                // every pass so edits show up.
                if (!questPins.TryGetValue(quest.id, out var pin)) { pin = Minimap.instance.AddPin(Plugin.Unity(quest.position), Minimap.PinType.Icon3, quest.name, false, false, 0, default); questPins[quest.id] = pin; }
                pin.m_pos = Plugin.Unity(quest.position); pin.m_name = quest.name;
            }
        }
        string QuestObjective(QuestJournal q, int maximumObjectives = 32)
        {
            if (q.objectives.Count > 0)
            {
                // Only the objectives of the quest's current stage are listed.
                var journal = new JournalScope { q = q, maximumObjectives = maximumObjectives, owner = this };
                var objectives = q.objectives.Where(journal.InStage).ToArray();
                // A quest whose current stage has no objectives left is reported as ready to hand
                // in.
                if (objectives.Length == 0) return "Objectives complete. Return for your reward.";
                // Counts are left null in preview, where the local inventory does not belong to
                // the previewed player.
                var counts = PlayerMenuPreviewActive ? null : QuestObjectives.ItemCounts(objectives, q.completedObjectives, ClientActions.Available);
                // Each line is built by JournalLineScope (AdminUI.ExportRoutinesAndScopes.cs) from today's objective fields.
                var text = "Stage " + q.stage + "\n" + string.Join("\n", objectives.Take(maximumObjectives).Select(new JournalLineScope { counts = counts, journal = journal }.ObjectiveLine));
                // With 40 objectives and the default limit of 32, the text ends with "+8 more in
                // your journal".
                if (objectives.Length > maximumObjectives) text += "\n+" + (objectives.Length - maximumObjectives) + " more in your journal";
                return text;
            }
            // A quest with neither objectives nor an objectiveItem has no objective text.
            if (q.objectiveItem == "") return "";
            // Items missing from questCounts read as 0 carried.
            questCounts.TryGetValue(q.objectiveItem, out var have);
            string label = p.Catalog.Entries.Find(e => e.id == q.objectiveItem)?.name ?? q.objectiveItem;
            return PlayerMenuPreviewActive ? label + " · Requires " + q.objectiveCount + " · Carried count unavailable" : label + ": " + have + " / " + q.objectiveCount;
        }
        private void DrawQuestTracker()
        {
        }
        void QuestTrackerControls()
        {
            bool enabled = GUI.enabled;
            // The toggles are disabled during preview. The caller's enabled state is saved and
            // restored, so outer disabling still holds.
            GUI.enabled = enabled && !PlayerMenuPreviewActive;
            GUILayout.BeginHorizontal();
            questHud = MenuToggle(questHud, "Show tracker");
            questMap = MenuToggle(questMap, "Map destinations");
            // Jumps to page 3 only when that page is visible, and reopens the menu if it was
            // closed.
            if (PlayerPageVisible(3) && MenuButton("HUD settings", 30))
            {
                playerMenuRequested = true;
                Open = true;
                ChangePlayerPage(3);
            }
            GUILayout.EndHorizontal();
            GUI.enabled = enabled;
            GUILayout.Label("Tracks up to " + p.QuestHudMax.Value + " active quests. Press Esc while playing to move the tracker.", small);
        }
        private void DrawSettings()
        {
            GUILayout.Label("Menu preferences", title);
            GUILayout.Label("These settings affect your menu. Shared features and limits come from the server.", small);
            DrawPlayerMenuVisibilitySettings();
            if (Section("settings:appearance", "Appearance", true))
            {
                BeginPanel();
                AppearanceControls();
                ToggleSetting(p.RememberSections, "Remember collapsed sections");
                ToggleSetting(p.ShowNpcPreview, "NPC appearance preview");
                ToggleSetting(p.ShowEntityDistances, "Object distances");
                ToggleSetting(p.ShowDependencies, "Linked content");
                // Each number field is cast to int, clamped and written back on every draw, so
                // typed values outside the range snap to it.
                p.EntityBrowserRows.Value = Mathf.Clamp((int)Number("Browser rows", p.EntityBrowserRows.Value), 3, 15);
                p.KitListRows.Value = Mathf.Clamp((int)Number("Kit rows", p.KitListRows.Value), 3, 20);
                // Zone wall opacity is shown only to users allowed to edit zones, and is capped at
                // 0.4.
                if (p.Can("zones.edit"))
                    p.ZoneWallOpacity.Value = Mathf.Clamp(Number("Zone wall opacity", p.ZoneWallOpacity.Value), 0f, .4f);
                EndPanel();
            }
            if (Section("settings:questhud", "Quest tracker", true))
            {
                BeginPanel();
                HudSettingsControls();
                EndPanel();
            }
            if (Section("settings:editor", "WeaverEditor", true))
            {
                BeginPanel();
                ToggleSetting(p.ShowGraphMinimap, "Graph minimap");
                ToggleSetting(p.ShowGraphSelectionTools, "Selection tools");
                ToggleSetting(p.ShowGraphValidation, "Validation hints");
                ToggleSetting(p.GraphInspectorDefaultOpen, "Open inspector on entering a graph");
                ToggleSetting(p.UniformNodeSize, "Equal node sizes");
                p.NodeCardWidth.Value = Mathf.Clamp((int)Number("Node width", p.NodeCardWidth.Value), 280, 440);
                p.NodeCardHeight.Value = Mathf.Clamp((int)Number("Node height", p.NodeCardHeight.Value), 220, 500);
                p.GraphInspectorWidth.Value = Mathf.Clamp((int)Number("Inspector width", p.GraphInspectorWidth.Value), 180, 420);
                p.RecentGraphCount.Value = Mathf.Clamp((int)Number("Recent graphs", p.RecentGraphCount.Value), 3, 20);
                ToggleSetting(p.GraphAutosaveEnabled, "Local draft recovery");
                p.GraphAutosaveSeconds.Value = Mathf.Clamp((int)Number("Recovery seconds", p.GraphAutosaveSeconds.Value), 2, 120);
                bool serverReady = GUI.enabled;
                // Server autosave can be toggled only when the server policy allows it. The
                // previous enabled state comes back afterwards.
                GUI.enabled = serverReady && p.View.policy.AllowDraftAutosave;
                ToggleSetting(p.GraphAutosaveToServer, "Autosave valid drafts to server");
                GUI.enabled = serverReady;
                GUILayout.Label("Publishing stays manual. Recovery copies are stored in BepInEx/config/VariantWeaver/recovery.", small);
                EndPanel();
            }
            if (Section("settings:players", "Player menu", true))
            {
                BeginPanel();
                ToggleSetting(p.ShowKitContents, "Kit contents and icons");
                ToggleSetting(p.ShowTravelDetails, "Travel destination details");
                EndPanel();
            }
            if (Section("settings:server", "Server rules", false))
            {
                BeginPanel();
                var policy = p.View.policy;
                // Read-only summary of the server policy; nothing in this loop changes it.
                foreach (var item in new[]
                {
                    ("Public travel", policy.PublicTravel), ("Public kits", policy.PublicKits), ("NPC conversations", policy.NpcTalk), ("Graph previews", policy.AllowPreview),
                    ("Admin powers", policy.AllowAdminPowers), ("Debug / devcommands", policy.AllowDevcommands), ("Inspection", policy.AllowInspect), ("Server draft autosave", policy.AllowDraftAutosave), ("History cleanup", policy.AllowHistoryCleanup)
                })
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(item.Item1);
                    GUILayout.FlexibleSpace();
                    GUILayout.Label(item.Item2 ? "Allowed" : "Disabled", small);
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label("Block travel while encumbered");
                GUILayout.FlexibleSpace();
                GUILayout.Label(policy.BlockTravelWhenEncumbered ? "Enabled" : "Disabled", small);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Block travel with non-teleportable items");
                GUILayout.FlexibleSpace();
                GUILayout.Label(policy.BlockTravelWithRestrictedItems ? "Enabled" : "Disabled", small);
                GUILayout.EndHorizontal();
                GUILayout.Label("Kit limits: " + policy.MaxKitEntries + " item rows · " + policy.MaxKitAmount + " per row. Revision limit: " + policy.HistoryLimit + ".", small);
                bool administrator = GUI.enabled;
                // The bypass toggles and travel item lists are greyed out for non-admins; enabled
                // is restored before the closing note.
                GUI.enabled = administrator && p.View.isAdmin;
                ToggleSetting(p.AdminDebugBypass, "Skip cooldowns and teleport approval in admin debug mode");
                ToggleSetting(p.AdminMysticalBuildBypass, "Bypass mystical forces while editing as an admin");
                GUILayout.Space(8);
                GUILayout.Label("Travel item overrides", heading);
                GUILayout.Label("Extra blocked items", small);
                // Each list is limited to 4096 characters.
                p.BlockedTravelItems.Value = GUILayout.TextArea(p.BlockedTravelItems.Value, 4096, GUILayout.Height(72), GUILayout.MinWidth(0));
                GUILayout.Label("Allowed items", small);
                p.AllowedTravelItems.Value = GUILayout.TextArea(p.AllowedTravelItems.Value, 4096, GUILayout.Height(72), GUILayout.MinWidth(0));
                GUILayout.Label("Use prefab IDs separated by commas or new lines. Blocked wins if an item is in both lists. Item blocking must be enabled. Changes apply while the server is running.", small);
                GUI.enabled = administrator;
                GUILayout.Label("Server admins can change shared settings in F1 or the server config. Changes sync to players. Personal appearance and sound stay on your device.", small);
                EndPanel();
            }
        }

        void ToggleSetting(ConfigEntry<bool> setting, string text)
        {
            // Writes only when the user flips the toggle, so an unchanged setting is not
            // reassigned every frame.
            bool value = MenuToggle(setting.Value, text);
            if (value != setting.Value) setting.Value = value;
        }

        public void ShowSpawnerStatus(string id, string text)
        {
            // Status is kept only for the spawner now open in the editor; messages for other ids
            // are dropped.
            if (spawner?.id == id)
            {
                spawnerStatusId = id;
                spawnerStatusText = text;
            }
        }
    }
}
