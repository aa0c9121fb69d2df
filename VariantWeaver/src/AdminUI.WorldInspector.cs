/*
 * Drives three admin-menu features: a paged local image picker for decoration images, the
 * world-inspector card and details panel, and a free-flying camera mode for picking world objects.
 * The image browser keeps its listing in the decorationImage* fields, and
 * DrawDecorationImageBrowser redraws from them each frame until a click reopens a folder or loads
 * a file. Inspector text is trimmed to a bounded preview and cached with its measured height, so
 * it is re-laid out only when the report, font or width changes. BeginWorldSelection creates the
 * camera rig, UpdateWorldSelection steers it each frame, and EndWorldSelection disposes it;
 * SelectWorldObject loads the chosen object into the editing fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Without a folder argument, it tries the typed path as a directory, then the parent of a
        /// typed file path, then the last opened folder, then My Pictures; a blank result falls
        /// back to the user profile. Any failure is reported through SetDecorationImageMessage and
        /// leaves the previous listing in place.
        /// </summary>
        void OpenDecorationImageBrowser(string folder = null)
        {
            try
            {
                if (folder == null)
                {
                    var typed = decorationImagePath.Trim().Trim('"');
                    if (typed != "" && Directory.Exists(typed)) folder = typed;
                    else if (typed != "" && File.Exists(typed)) folder = Path.GetDirectoryName(Path.GetFullPath(typed));
                    else if (Directory.Exists(decorationImageFolder)) folder = decorationImageFolder;
                    else folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
                if (string.IsNullOrWhiteSpace(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                folder = Path.GetFullPath(folder.Trim().Trim('"'));
                if (!Directory.Exists(folder)) throw new InvalidOperationException("Folder not found. Paste the folder path, then click Open folder.");

                // Taking one more than the limit (201 and 2001) shows whether anything was cut off
                // without listing a whole large directory.
                var subdirectories = Directory.EnumerateDirectories(folder).Take(201).ToList();
                var images = Directory.EnumerateFiles(folder).Where(IsImageFile).Take(2001).ToList();
                var truncated = subdirectories.Count > 200 || images.Count > 2000;
                // Sorting happens after the cut, so a truncated listing holds the first 200
                // folders enumerated, ordered by name, not the alphabetically first 200.
                decorationImageFolders = subdirectories.Take(200).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
                decorationImageFiles = images.Take(2000).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
                decorationImageFolder = folder;
                decorationImageFolderInput = folder;
                decorationImageBrowser = true;
                // A new folder starts with an empty search on page one, so a filter or page from
                // the old folder can't hide the new entries.
                decorationImageSearch = "";
                decorationImagePage = 0;
                decorationImageListMessage = truncated ? "Showing the first 200 folders and 2000 images. You can also paste a full file path." : "";
                // FocusControl only works inside an OnGUI event, so focus is cleared only when an
                // event is current; this drops keyboard focus from the path field.
                if (UnityEngine.Event.current != null) UnityEngine.GUI.FocusControl(null);
            }
            catch (Exception error) { SetDecorationImageMessage(error.Message, true); }
        }

        /// <summary>
        /// Accepts only .png, .jpg and .jpeg, ignoring case: "Photo.JPG" passes, "icon.webp" does
        /// not.
        /// </summary>
        static bool IsImageFile(string path)
        {
            var extension = Path.GetExtension(path);
            return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        private void DrawDecorationImageBrowser()
        {
            if (!decorationImageBrowser) return;
            BeginPanel();
            GUILayout.Label("Choose a local image", heading);
            decorationImageFolderInput = Field("Folder", decorationImageFolderInput);
            GUILayout.BeginHorizontal();
            Button("Open folder", () => OpenDecorationImageBrowser(decorationImageFolderInput));
            Button("Pictures", () => OpenDecorationImageBrowser(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
            // Directory.GetParent returns null at a drive root, so Up does nothing there.
            Button("Up", () => { var parent = Directory.GetParent(decorationImageFolder)?.FullName; if (parent != null) OpenDecorationImageBrowser(parent); });
            Button("Close browser", () => decorationImageBrowser = false);
            GUILayout.EndHorizontal();

            // Changing the search text jumps back to page one, since the old page may be past the
            // end of the filtered list.
            var nextSearch = Field("Search files", decorationImageSearch);
            if (nextSearch != decorationImageSearch) { decorationImageSearch = nextSearch; decorationImagePage = 0; }
            // Folders are listed before images. An empty search matches every name, because
            // IndexOf of an empty string returns 0.
            var entries = (decorationImageFolders.Select(path => (path, folder: true)))
                .Concat(decorationImageFiles.Select(path => (path, folder: false)))
                .Where(entry => Path.GetFileName(entry.path).IndexOf(decorationImageSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Ceiling division into pages of 8, with at least one page: 17 entries give (17 + 7) /
            // 8 = 3 pages.
            var pages = Math.Max(1, (entries.Count + 8 - 1) / 8);
            // The page is clamped again each frame because a new search or folder can shrink the
            // list under the current page.
            decorationImagePage = Math.Max(0, Math.Min(decorationImagePage, pages - 1));
            foreach (var entry in entries.Skip(decorationImagePage * 8).Take(8))
            {
                if (GUILayout.Button(new GUIContent((entry.folder ? "Folder · " : "") + Path.GetFileName(entry.path), entry.path), GUILayout.MinHeight(28)))
                {
                    // After a click reopens a folder or loads an image, break stops drawing the
                    // rest of the old listing's buttons this frame.
                    if (entry.folder) { OpenDecorationImageBrowser(entry.path); break; }
                    decorationImagePath = entry.path; LoadDecorationImage(); break;
                }
            }
            if (entries.Count == 0) GUILayout.Label("No PNG or JPG files match. Open another folder or clear the search.", small);
            if (pages > 1) { GUILayout.BeginHorizontal(); if (GUILayout.Button("Previous", GUILayout.Width(90))) decorationImagePage = Math.Max(0, decorationImagePage - 1); GUILayout.Label("Page " + (decorationImagePage + 1) + " of " + pages, small); if (GUILayout.Button("Next", GUILayout.Width(90))) decorationImagePage = Math.Min(pages - 1, decorationImagePage + 1); GUILayout.EndHorizontal(); }
            if (decorationImageListMessage != "") GUILayout.Label(decorationImageListMessage, small);
            EndPanel();
        }

        void DrawDecorationImageFeedback()
        {
            if (decorationImageMessage != "")
            {
                var style = new GUIStyle(small) { richText = false, wordWrap = true };
                // Error messages get a warm orange tint; other messages keep the small style's
                // color.
                if (decorationImageError) style.normal.textColor = new Color(1f, 0.55f, 0.42f);
                GUILayout.Label(decorationImageMessage, style);
            }
            // Unity's object truth test makes a destroyed preview texture count as missing, so
            // nothing is drawn for it.
            if (decorationImagePreview) { GUI.DrawTexture(GUILayoutUtility.GetRect(140, 140, GUILayout.Height(140), GUILayout.ExpandWidth(true)), decorationImagePreview, ScaleMode.ScaleToFit, true); GUILayout.Label(decorationImagePreview.width + " × " + decorationImagePreview.height + " pixels · ready to save", small); }
        }

        private void DrawInspectionCard()
        {
            // A 32-pixel horizontal margin stays, so on narrow screens the card shrinks below
            // 480.
            var cardWidth = Mathf.Min(480, Screen.width - 32);
            // A finished report takes priority over the hover text; the hover text shows only
            // while no report exists.
            var displayedReport = inspectReport != "" ? inspectReport : inspectHover;
            // The preview is rebuilt only when the source string changes, which avoids
            // re-splitting a long report every frame.
            if (inspectionOverlaySource != displayedReport)
            {
                inspectionOverlaySource = displayedReport;
                inspectionOverlayText = InspectionPreview(displayedReport);
                inspectionBodyDirty = true;
            }
            // The body text is never smaller than 14 points. The style is rebuilt whenever the
            // skin's font or size changes, because the cached height depends on both.
            var fontSize = Math.Max(14, GUI.skin.label.fontSize);
            if (inspectionBody == null || inspectionBody.font != GUI.skin.label.font || inspectionBody.fontSize != fontSize)
            {
                inspectionBody = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = fontSize };
                inspectionBodyDirty = true;
            }
            inspectionBody.normal.textColor = Theme.Text;
            // 52 is the label inset of 36 plus 16 for the vertical scrollbar, so the text width
            // matches the scroll view's content width.
            var contentWidth = cardWidth - 52;
            if (inspectionBodyDirty || inspectionBodyWidth != contentWidth)
            {
                inspectionBodyWidth = contentWidth;
                inspectionBodyHeight = inspectionBody.CalcHeight(new GUIContent(inspectionOverlayText), contentWidth);
                inspectionBodyDirty = false;
            }
            var contentHeight = inspectionBodyHeight;
            var titleHeight = heading.CalcHeight(new GUIContent("World inspector"), cardWidth - 36) + 2;
            var instruction = "Aim to inspect. Esc or F8 returns to the menu.";
            var instructionHeight = small.CalcHeight(new GUIContent(instruction), cardWidth - 36) + 2;
            var contentY = 114 + titleHeight + 8 + instructionHeight + 10;
            // The height fits the text below a card top at y = 100, between 200 and the screen
            // height minus 140. With a 30 px title and a 20 px instruction, contentY = 114 + 30 +
            // 8 + 20 + 10 = 182, and 300 px of text give 300 + 182 - 100 + 20 = 402.
            var cardHeight = Mathf.Min(Screen.height - 140, Mathf.Max(200, contentHeight + contentY - 100 + 20));
            var card = new Rect(16, 100, cardWidth, cardHeight);
            DrawMenuFrame(card);
            GUI.Label(new Rect(34, 114, cardWidth - 36, titleHeight), "World inspector", heading);
            GUI.Label(new Rect(34, 114 + titleHeight + 8, cardWidth - 36, instructionHeight), instruction, small);
            // The scroll area runs from the text top to 14 px above the card bottom, at least 40
            // px tall. In the example above that is 100 + 402 - 182 - 14 = 306, so longer text
            // scrolls.
            var scrollRect = new Rect(34, contentY, cardWidth - 36, Mathf.Max(40, card.yMax - contentY - 14));
            inspectionCardScroll = GUI.BeginScrollView(scrollRect, inspectionCardScroll, new Rect(0, 0, scrollRect.width - 16, contentHeight));
            GUI.Label(new Rect(0, 0, contentWidth, contentHeight), inspectionOverlayText, inspectionBody);
            GUI.EndScrollView();
        }

        private void DrawInspectionTools()
        {
            BeginPanel();
            GUILayout.BeginHorizontal();
            GUILayout.Label("World inspector", heading);
            GUILayout.FlexibleSpace();
            GUILayout.Label(inspectEnabled ? "ACTIVE" : "READY", stateBadge, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            GUILayout.Label("See who owns a build, identify a creature, or check the item in front of you.", small);
            GUILayout.Space(10);
            // GUI.enabled is saved and restored so that the server's AllowInspect policy greys out
            // only the inspect controls, not the rest of the panel.
            bool originallyEnabled = GUI.enabled;
            GUI.enabled = originallyEnabled && p.View.policy.AllowInspect;
            var inspect = MenuToggle(inspectEnabled, "Inspect world objects");
            // The toggle's new value is not stored directly; any change goes through
            // ToggleInspectMode.
            if (inspect != inspectEnabled) ToggleInspectMode();
            if (inspectEnabled) ActionButtons(("Return to inspection", () => Open = false));
            GUI.enabled = originallyEnabled;
            GUILayout.Space(8);
            GUILayout.Label(p.View.policy.AllowInspect ? "Aim at an object while you move normally. Esc or F8 brings you back here." : "Inspection is disabled by the server.", small);
            EndPanel();
            GUILayout.Space(10);
            BeginPanel();
            GUILayout.Label(Inventory == "" ? "What you can inspect" : "Last inspected object", heading);
            if (Inventory == "")
            {
                InspectionDetail("Players", "Name, platform ID and character information");
                InspectionDetail("Buildings", "Owner, creator and object properties");
                InspectionDetail("Creatures & items", "Prefab, position and available details");
            }
            else
            {
                // The parsed lines are cached against the Inventory string and rebuilt only when
                // it changes. At most 80 lines are kept, each cut to 500 characters.
                if (inspectionDetailsSource != Inventory)
                {
                    inspectionDetailsSource = Inventory; inspectionDetails.Clear();
                    using (var reader = new System.IO.StringReader(Inventory))
                    {
                        for (string detailLine; inspectionDetails.Count < 80 && (detailLine = reader.ReadLine()) != null;)
                            inspectionDetails.Add(detailLine.Length > 500 ? detailLine.Substring(0, 500) + "…" : detailLine);
                        // The truncation flag is set only if text remains after the 80th line, so
                        // a report of exactly 80 lines shows no note.
                        inspectionDetailsTruncated = reader.Peek() >= 0;
                    }
                }
                foreach (var line in inspectionDetails)
                {
                    if (string.IsNullOrWhiteSpace(line)) { GUILayout.Space(6); continue; }
                    var colon = line.IndexOf(':');
                    // A colon at index 1 to 63 splits a line into label and value, so "Owner:
                    // 12345" becomes the label "Owner" and the value "12345". A leading colon or a
                    // colon further in leaves the line whole.
                    if (colon > 0 && colon < 64) InspectionDetail(line.Substring(0, colon), line.Substring(colon + 1).Trim());
                    else GUILayout.Label(line.Trim(), GUILayout.MinWidth(0));
                }
                if (inspectionDetailsTruncated) GUILayout.Label("More details are available with Copy details.", small);
                GUILayout.Space(10);
                // Copying uses the full Inventory text, not the trimmed lines shown above.
                ActionButtons(("Copy details", () => GUIUtility.systemCopyBuffer = Inventory));
            }
            EndPanel();
        }

        /// <summary>
        /// Reading stops at 80 lines or once the output reaches 12000 characters. The size is
        /// checked before each line, so the result can pass 12000 by up to one capped line of about
        /// 500 characters.
        /// </summary>
        static string InspectionPreview(string report)
        {
            using (var reader = new System.IO.StringReader(report))
            {
                var output = new StringBuilder();
                var count = 0;
                for (string line; count < 80 && output.Length < 12000 && (line = reader.ReadLine()) != null;)
                {
                    if (count > 0) output.AppendLine();
                    output.Append(line.Length > 500 ? line.Substring(0, 500) + "…" : line);
                    count++;
                }
                // Anything left unread adds a blank line and a notice pointing to the Inspect
                // panel, where the full text can be copied.
                if (reader.Peek() >= 0) output.AppendLine("\nOpen Inspect to copy the full details.");
                return output.ToString();
            }
        }

        private void InspectionDetail(string label, string value)
        {
            GUILayout.BeginHorizontal();
            // The label column takes 32% of the menu width, up to 180 px, so values keep most of
            // the row on narrow menus.
            GUILayout.Label(label, small, GUILayout.Width(Mathf.Min(180f, MenuContentWidth * 0.32f)));
            GUILayout.Label(value, GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }

        internal bool WorldSelectionActive => worldSelectionRig != null;
        /// <summary>
        /// True only while the game window has focus and the right mouse button is held, which is
        /// when the selection camera is being steered.
        /// </summary>
        internal bool WorldSelectionLooking => WorldSelectionActive && Application.isFocused && Input.GetMouseButton(1);

        void BeginWorldSelection()
        {
            // Selection mode starts only for a live local player in normal play, with admin rights
            // and world.edit, and only when no other camera mode or free-fly is active.
            if (!p.View.isAdmin || !p.Can("world.edit") || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !GameCamera.instance || SceneClient.CameraActive || SceneCameraPlacement.Active || GameCamera.InFreeFly()) throw new InvalidOperationException("Return to normal play as an editor admin before entering selection mode.");
            // Any earlier rig is ended without reopening the menu, and placement, inspection and
            // zone viewing are switched off so that only one camera or input mode is active.
            EndWorldSelection(reopen: false); EndPlacement(); inspectEnabled = false; viewingZone = false;
            worldSelectionRig = new SceneCameraRig();
            selectionPosition = worldSelectionRig.Position; selectionAngles = worldSelectionRig.Rotation.eulerAngles;
            // eulerAngles reports pitch in 0..360; DeltaAngle maps it to a signed angle, for
            // example 350 to -10, before it is clamped to ±90.
            selectionAngles.x = Mathf.Clamp(Mathf.DeltaAngle(0, selectionAngles.x), -90, 90); selectionFov = worldSelectionRig.Fov;
            // The start frame is recorded so that an Escape or right-click on the same frame
            // doesn't immediately act inside the new mode.
            selectionFrame = Time.frameCount; selectionReleased = false; Open = false;
            SceneCameraMarkers.Ensure(p);
            p.Status = "Left-click objects to edit. Ctrl/Shift-click selects multiple; right mouse + WASD flies. Esc returns.";
        }

        void EndWorldSelection(bool reopen)
        {
            if (worldSelectionRig == null) return;
            // The field is cleared before Dispose, so a nested call during disposal returns early.
            // The finally block releases input and records the escape frame even if Dispose
            // throws.
            var rig = worldSelectionRig; worldSelectionRig = null;
            try { rig.Dispose(); }
            finally { EscapeFrame = Time.frameCount; ReleaseInput(); if (reopen) { tab = "World"; worldPage = 6; scenePage = 4; Open = true; } }
        }

        /// <summary>
        /// Returns false only when no selection rig exists. Otherwise it returns true, including on
        /// the frames where the mode ends.
        /// </summary>
        bool UpdateWorldSelection()
        {
            if (worldSelectionRig == null) return false;
            try
            {
                // The mode ends without reopening the menu when the rig isn't ready, the player
                // dies or is missing, there is no network instance, or admin rights or world.edit
                // are lost.
                if (!worldSelectionRig.Ready || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !ZNet.instance || !p.View.isAdmin || !p.Can("world.edit")) { EndWorldSelection(false); return true; }
                if (Time.frameCount > selectionFrame && Input.GetKeyDown(KeyCode.Escape)) { EndWorldSelection(reopen: true); return true; }
                // While the window is unfocused the left button must be released again before
                // selectionReleased is set once more.
                if (!Application.isFocused) { selectionReleased = false; return true; }
                if (!Input.GetMouseButton(0)) selectionReleased = true;
                if (Input.GetMouseButton(1) && Time.frameCount > selectionFrame)
                {
                    // Mouse input turns the camera 2 degrees per raw axis unit. Yaw wraps into
                    // 0..360, pitch stays within ±90, and the scroll wheel zooms the field of view
                    // within 20..110.
                    selectionAngles.y = Mathf.Repeat(selectionAngles.y + Input.GetAxisRaw("Mouse X") * 2, 360);
                    selectionAngles.x = Mathf.Clamp(selectionAngles.x - Input.GetAxisRaw("Mouse Y") * 2, -90, 90);
                    selectionFov = Mathf.Clamp(selectionFov - Input.mouseScrollDelta.y * 2, 20, 110);
                    // The base speed is 6 units per second, 24 with Shift, and a quarter of either
                    // with Ctrl, so Shift and Ctrl together give 6.
                    float speed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 24 : 6;
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) speed *= .25f;
                    var move = Quaternion.Euler(selectionAngles) * new Vector3(SelectionAxis(KeyCode.D, KeyCode.A), 0, SelectionAxis(KeyCode.W, KeyCode.S)) + Vector3.up * SelectionAxis(KeyCode.E, KeyCode.Q);
                    // Normalizing combined inputs keeps diagonal or diagonal-plus-vertical
                    // movement from going faster than a single axis.
                    if (move.sqrMagnitude > 1) move.Normalize();
                    var anchor = Player.m_localPlayer.transform.position;
                    // The frame time is capped at 0.05 s, so a hitch moves the camera at most 24 ×
                    // 0.05 = 1.2 units. The result is then kept within 500 units of the player.
                    selectionPosition = anchor + Vector3.ClampMagnitude(selectionPosition + move * speed * Mathf.Min(Time.unscaledDeltaTime, .05f) - anchor, 500);
                }
                worldSelectionRig.Apply(selectionPosition, Quaternion.Euler(selectionAngles), selectionFov);
                // When not steering, the cursor is unlocked and shown so that objects can be
                // clicked.
                if (!Input.GetMouseButton(1)) { ZCursor.LockState = CursorLockMode.None; Cursor.visible = true; }
            }
            catch (Exception error) { p.Status = error.Message; EndWorldSelection(reopen: true); }
            return true;
        }

        /// <summary>
        /// Pressing both keys cancels out to 0.
        /// </summary>
        static float SelectionAxis(KeyCode positive, KeyCode negative) => (Input.GetKey(positive) ? 1 : 0) - (Input.GetKey(negative) ? 1 : 0);

        internal bool CameraMarkerVisible(CameraCue cue, CameraPoint point)
        {
            var world = p.View.world;
            // A marker stays visible unless its cue and point belong to a group whose hideMarkers
            // is true; a point in no group is visible.
            return WorldGroups.GroupFor(world, new WorldObjectRef { kind = "Camera", id = cue.id, pointId = point.id })?.hideMarkers != true;
        }

        void SelectWorldObject(WorldObjectRef item, bool multiple)
        {
            // References to objects no longer in the world are ignored.
            if (!WorldGroups.Exists(p.View.world, item)) return;
            if (!multiple) worldSelection.Clear();
            // In multi-select, clicking an already selected object removes it and clears the
            // target if it was that object, which makes multi-select a toggle.
            if (multiple && worldSelection.Any(x => x.Key == item.Key)) { worldSelection.RemoveAll(x => x.Key == item.Key); if (worldSelectionTarget?.Key == item.Key) worldSelectionTarget = null; return; }
            if (!worldSelection.Any(x => x.Key == item.Key)) worldSelection.Add(Copy(item));
            worldSelectionTarget = Copy(item);
            if (item.kind == "Prop")
            {
                decoration = Copy(p.View.world.decorations.First(x => x.id == item.id));
                // The editor category index is 0 for lights, 1 for images and 2 for every other
                // kind.
                decorationCategory = decoration.kind == "Light" ? 0 : decoration.kind == "Image" ? 1 : 2;
                // If no preset matches the decoration's lightPresetId, lightPreset becomes null.
                lightPreset = p.View.world.lightPresets.Find(x => x.id == decoration.lightPresetId); if (lightPreset != null) lightPreset = Copy(lightPreset);
            }
            else
            {
                sceneCue = Copy(p.View.world.cameraCues.First(x => x.id == item.id));
                // Any reference that is not a Prop is treated as a camera point; a pointId missing
                // from the cue gives an index of -1.
                scenePointIndex = sceneCue.points.FindIndex(x => x.id == item.pointId);
            }
            selectionScroll = Vector2.zero;
            ReleaseInput();
        }
    }
}
