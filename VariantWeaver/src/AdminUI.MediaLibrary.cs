/*
 * Runs the admin editor's light-placement round trip and its shared media library panel. Placement
 * and library edits go out as packets carrying an id or token, and the matching Receive method
 * drops any reply that does not match. A media import starts in BrowseMedia, which uses the native
 * picker on Windows and the path field elsewhere. TickMediaUI collects the finished picker task
 * and passes the path to ImportMediaPath, which hands the asset to whichever draft opened the
 * library through a one-shot callback. mediaGeneration is the shared guard: ResetMediaUI bumps it
 * so earlier callbacks do nothing. The rest sizes IMGUI rows and panels and draws top-of-screen
 * notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Returns early unless a draft exists, preset placement is active and no request is
        /// pending. An empty lightPlacementId means nothing is in flight, so repeated clicks send
        /// at most one request until a reply or the timeout clears it.
        /// </summary>
        void ConfirmLightPresetPlacement()
        {
            if (!EnsurePlacementDraft() || !lightPresetPlacement || lightPlacementId != "") return;
            lightPlacementId = Id.New(); lightPlacementToken = Id.New();
            // This send time is what TickLightPlacement measures its 20-second timeout against.
            lightPlacementSent = Time.unscaledTime;
            // Keep the menu's initial placement click from also becoming the first
            // selected light. The player must deliberately click again for selection.
            placingClickHeld = true;
            p.Status = "Saving light placement…";
            // The reply is matched on both this id and this token. The yaw is rounded to an
            // integer before sending.
            Send(new Packet { op = "worldLightPlace", id = lightPlacementId,
                token = lightPlacementToken, a = decoration.lightPresetId,
                position = Plugin.Data(placementPoint),
                number = Mathf.RoundToInt(yaw) });
        }
        /// <summary>
        /// Clearing the id and token lets the next placement be confirmed. placingClickHeld is set
        /// again so the click that triggered the reply is not treated as a selection.
        /// </summary>
        public void ReceiveLightPlacement(Packet packet)
        {
            // Ignore any response from a since-closed dialog or stale connection.
            if (packet.id != lightPlacementId || packet.token != lightPlacementToken) return;
            lightPlacementId = ""; lightPlacementToken = ""; placingClickHeld = true;
            p.SetStatus(packet.text, packet.textPresented || packet.authoredText);
            // Only when the reply's flag is set are the anchor, height and axis state reset, with
            // placementAxis going back to -1.
            if (packet.flag)
            {
                placementAnchored = false; placementHeight = 0; placementAxis = -1;
            }
        }
        /// <summary>
        /// Uses unscaled time so a changed Time.timeScale does not stretch the 20-second wait. On
        /// timeout it ends placement, reopens the menu and sends a hello request with number 9.
        /// </summary>
        void TickLightPlacement()
        {
            if (lightPlacementId == "" ||
                Time.unscaledTime - lightPlacementSent < 20f) return;
            EndPlacement();
            Open = true;
            p.Status =
                "No placement confirmation. Refresh the list before placing again; the last light may have been saved.";
            p.Net.Request(new Packet { op = "hello", number = 9 });
        }
        /// <summary>
        /// With the id and token cleared, any late reply fails ReceiveLightPlacement's check and is
        /// ignored.
        /// </summary>
        void EndLightPlacement()
        {
            lightPresetPlacement = false;
            lightPlacementId = "";
            lightPlacementToken = "";
        }

        /// <summary>
        /// The picker task is polled here rather than continued, so the result callback runs from
        /// this method's caller.
        /// </summary>
        void TickMediaUI()
        {
            if (nativeMediaDialog?.IsCompleted == true)
            {
                // Both fields are cleared before the result is handled. BrowseMedia throws while
                // nativeMediaDialog is set, so a callback that starts another browse needs this
                // order.
                var task = nativeMediaDialog; var callback = nativeMediaResult;
                nativeMediaDialog = null; nativeMediaResult = null;
                // A faulted task reports its base exception's message. A cancelled task or an
                // empty path counts as a cancelled selection, and only a real path reaches the
                // callback.
                if (task.IsFaulted)
                    p.Status = "Could not open the file browser: " +
                               task.Exception!.GetBaseException().Message;
                else if (task.IsCanceled || string.IsNullOrEmpty(task.Result))
                    p.Status = "File selection cancelled.";
                else WorkshopAction(() => callback?.Invoke(task.Result));
            }
            // These values are the ones OpenMediaLibrary sets, so thumbnails are held only while
            // the library page is showing.
            if (!Open || tab != "World" || worldPage != 6 || scenePage != 2)
                if (mediaThumbnails.Count > 0) ReleaseMediaThumbnails();
        }
        /// <summary>
        /// Incrementing mediaGeneration makes every captured picker or import callback return
        /// early. The picker task itself is left to finish, and TickMediaUI then finds a null
        /// callback and invokes nothing.
        /// </summary>
        void ResetMediaUI()
        {
            mediaGeneration++; nativeMediaResult = null; mediaChosen = null; mediaChooserKind = "";
            selectedMedia = ""; libraryEditToken = ""; ReleaseMediaThumbnails();
        }
        /// <summary>
        /// Each cached entry is handed back to WorldImageCache before both collections are emptied.
        /// </summary>
        void ReleaseMediaThumbnails()
        {
            foreach (var entry in mediaThumbnails.Values) WorldImageCache.Release(entry);
            mediaThumbnails.Clear(); mediaThumbnailsDrawn.Clear();
        }
        /// <summary>
        /// Throws if a picker or import is already running, so only one selection is in progress at
        /// a time.
        /// </summary>
        void BrowseMedia(string kind, MediaAsset replace = null,
            Action<MediaAsset> completed = null)
        {
            if (nativeMediaDialog != null || MediaClient.Busy)
                throw new InvalidOperationException(
                    "Finish or cancel the current file selection/import first.");
            // Off Windows there is no native picker. A replacement only selects the asset, so the
            // path-based replace button in the library panel acts on it. A new import opens the
            // library with the completion callback.
            if (Application.platform != RuntimePlatform.WindowsPlayer &&
                Application.platform != RuntimePlatform.WindowsEditor)
            {
                if (replace != null)
                {
                    selectedMedia = replace.id;
                    p.Status = "Native Browse is available on Windows. Paste the replacement's full local file path above and choose Replace everywhere using the file path above.";
                }
                else
                {
                    OpenMediaLibrary(kind, completed);
                    p.Status = "Native Browse is available on Windows. Paste a full local file path below and choose Import file.";
                }
                return;
            }
            // The generation, Copy(replace) and the name are captured now, so editing the import
            // name field while the browser is open does not change what gets imported.
            var generation = mediaGeneration; var replacing = replace == null ? null : Copy(replace);
            var name = replacing?.name ?? mediaName;
            nativeMediaResult = path =>
            {
                // The path is dropped if the UI was reset since browsing began or
                // p.Can("world.edit") now returns false.
                if (generation != mediaGeneration || !p.Can("world.edit")) return;
                ImportMediaPath(path, kind, name, replacing, completed);
            };
            nativeMediaDialog = NativeMediaPicker.Browse(kind);
            p.Status = $"Choose a {kind.ToLowerInvariant()} file in the Windows file browser.";
        }
        /// <summary>
        /// The generation check runs when the import completes, not when it starts, so a reset
        /// during a long upload discards the result.
        /// </summary>
        void ImportMediaPath(string path, string kind, string name, MediaAsset replace,
            Action<MediaAsset> completed)
        {
            var generation = mediaGeneration;
            MediaClient.Import(p, path, kind, name, replace, asset =>
            {
                if (generation != mediaGeneration) return;
                // A successful import is a proper selection, not merely a server-side
                // upload. Selecting it also allows one-click rename or safe replace.
                selectedMedia = asset.id; mediaRename = asset.name;
                // A draft whose mediaId already equals the asset's id is refreshed from it. After
                // a replace, this is how the open track or decoration picks up the new bytes.
                if (sceneTrack?.mediaId == asset.id) MediaRules.Apply(asset, sceneTrack);
                if (decoration?.mediaId == asset.id) MediaRules.Apply(asset, decoration);
                completed?.Invoke(asset);
            });
        }
        /// <summary>
        /// Points navigation at the page TickMediaUI checks, clears the search and goes to page 0.
        /// Chooser mode is on only when a callback is given, and its kind decides which assets get
        /// a Use button.
        /// </summary>
        void OpenMediaLibrary(string kind, Action<MediaAsset> completed = null)
        {
            tab = "World"; worldPage = 6; scenePage = 2; sceneSearch = ""; mediaPage = 0;
            mediaKind = kind;
            mediaChooserKind = completed == null ? "" : kind; mediaChosen = completed;
            Open = true;
        }
        /// <summary>
        /// The bar's fill is (width − 4) × progress, floored at 0. For example, a 304-wide rect at
        /// progress 0.5 fills 150 pixels.
        /// </summary>
        void DrawMediaProgress()
        {
            if (nativeMediaDialog != null)
                GUILayout.Label("Waiting for the system file browser…", small);
            if (!MediaClient.Busy) return;
            GUILayout.Label(MediaClient.ImportStatus, small);
            var bar = GUILayoutUtility.GetRect(100, 16, GUILayout.ExpandWidth(true));
            GUI.Box(bar, "");
            var color = GUI.color; GUI.color = Theme.Accent;
            GUI.DrawTexture(new Rect(bar.x + 2, bar.y + 2, Math.Max(0, (bar.width - 4) * MediaClient.ImportProgress), 12), Texture2D.whiteTexture);
            // Restoring GUI.color keeps later controls from being tinted with the accent.
            GUI.color = color;
            WorkshopButton("Cancel media import", () => MediaClient.CancelImport(p));
        }
        void DrawMediaLibrary()
        {
            GUILayout.Label("Host / server media library", heading);
            GUILayout.Label("Browse opens your PC's file explorer. The selected file is uploaded once to this world's host or dedicated server and shared with authorized players. Images and songs reuse the same file; they are not embedded in world JSON.", small);
            if (!string.IsNullOrEmpty(mediaChooserKind))
            { GUILayout.Label("Choose a " + mediaChooserKind.ToLowerInvariant() + " for the open editor draft.", small); WorkshopButton("Cancel selection", () => { mediaChosen = null; mediaChooserKind = ""; }); }
            // Maps the stored kind string to a tab index: "Image" is 1, "Audio" is 2, and anything
            // else, including "All", is 0.
            var oldKind = mediaKind == "Image" ? 1 : mediaKind == "Audio" ? 2 : 0;
            var newKind = EqualColumnTabs(oldKind,
                new[] { "All media", "Images", "Audio" }, 3, 36);
            if (newKind != oldKind)
            { mediaKind = newKind == 2 ? "Audio" : newKind == 1 ? "Image" : "All"; mediaPage = 0; }
            mediaName = Field("Import name", mediaName);
            // Import controls are disabled for non-admins and while a picker or import is busy.
            // The previous GUI.enabled is saved so it can be restored after them.
            var enabled = GUI.enabled; GUI.enabled = enabled && p.View.isAdmin && nativeMediaDialog == null && !MediaClient.Busy;
            GUILayout.BeginHorizontal();
            WorkshopButton("Browse / Import image…", () => BrowseMedia("Image", null, ImportChosen));
            WorkshopButton("Browse / Import audio…", () => BrowseMedia("Audio", null, ImportChosen));
            GUILayout.EndHorizontal();
            mediaPath = Field("Local file path", mediaPath);
            // The kind comes from the extension after trimming whitespace and surrounding quotes,
            // so a pasted "song.ogg" in quotes still yields ".ogg". The untrimmed path is what
            // gets imported.
            WorkshopButton("Import file from path", () => { var kind = MediaRules.Kind(System.IO.Path.GetExtension(mediaPath.Trim().Trim('"'))); ImportMediaPath(mediaPath, kind, mediaName, null, ImportChosen); });
            GUI.enabled = enabled;
            GUILayout.Label("Windows Browse supports PNG/JPG and MP3/OGG/WAV. Other platforms can use a full file path. OGG must be Vorbis. Images follow the server's image limits; audio is at most " + AudioLimits.FileMb(p) + " MiB. Uploads have a bounded server storage quota.", small);
            // Filters by kind tab and search text, then sorts by name ignoring case, which fixes
            // the paging order.
            var assets = p.View.world.mediaAssets.Where(x => (mediaKind == "All" || x.kind == mediaKind) && SceneMatches(x.name)).OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToArray();
            // Four assets per page, so the last page index is (n − 1) / 4. Nine assets give pages
            // 0 to 2 and a shown count of (9 + 3) / 4 = 3. With no assets, Max keeps the page at 0
            // and the shown count at 1.
            mediaPage = Mathf.Clamp(mediaPage, 0, Math.Max(0, (assets.Length - 1) / 4));
            GUILayout.BeginHorizontal();
            var navigationWidth = Mathf.Max(TextButtonWidth("← Previous", 110), TextButtonWidth("Next →", 110));
            if (GUILayout.Button("← Previous", GUILayout.Width(navigationWidth))) mediaPage = Math.Max(0, mediaPage - 1);
            GUILayout.Label("Page " + (mediaPage + 1) + " / " + Math.Max(1, (assets.Length + 3) / 4) + " · " + assets.Length + " files", small);
            if (GUILayout.Button("Next →", GUILayout.Width(navigationWidth))) mediaPage = Math.Min(Math.Max(0, (assets.Length - 1) / 4), mediaPage + 1);
            GUILayout.EndHorizontal();
            // The drawn set is rebuilt on every draw so the cleanup after the loop can tell which
            // thumbnails left the visible page.
            mediaThumbnailsDrawn.Clear();
            foreach (var asset in assets.Skip(mediaPage * 4).Take(4))
            {
                BeginPanel();
                GUILayout.BeginHorizontal();
                if (asset.kind == "Image") DrawMediaThumbnail(asset, 108, 72);
                GUILayout.BeginVertical();
                if (GUILayout.Button(asset.name, selectedMedia == asset.id ? playerTabSelected : playerTabStyle))
                {
                    selectedMedia = asset.id;
                    mediaRename = asset.name;
                }
                GUILayout.Label(asset.kind + " · " + asset.extension + " · " + WorldImageRules.FormatBytes(asset.bytes) + " · " + MediaUses(asset.id) + " references", small);
                GUILayout.BeginHorizontal();
                if (asset.kind == "Audio") WorkshopButton("Preview 30 seconds", () => p.Net.Request(new Packet { op = "previewMediaAudio", id = asset.id }));
                if (mediaChosen != null && asset.kind == mediaChooserKind) WorkshopButton("Use this " + asset.kind.ToLowerInvariant(), () => ChooseMedia(asset));
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                EndPanel();
            }
            // Any cached thumbnail not drawn this pass is released. ToArray snapshots the keys
            // first because removing from a dictionary while enumerating it would throw.
            foreach (var key in mediaThumbnails.Keys.Where(x => !mediaThumbnailsDrawn.Contains(x)).ToArray()) { WorldImageCache.Release(mediaThumbnails[key]); mediaThumbnails.Remove(key); }
            mediaLastDraw = Time.frameCount;
            if (assets.Length == 0) GUILayout.Label("No matching media yet. Import a file above.", small);
            // Looked up in the full list, not the filtered page, so the selection panel stays
            // visible after filtering or paging.
            var selected = p.View.world.mediaAssets.Find(x => x.id == selectedMedia);
            if (selected != null)
            {
                BeginPanel();
                GUILayout.Label("Selected: " + selected.name, heading);
                GUILayout.Label("Revision " + selected.revision + " · SHA-256 " + selected.hash, small);
                mediaRename = Field("Library name", mediaRename);
                GUI.enabled = enabled && p.View.isAdmin && !MediaClient.Busy && nativeMediaDialog == null;
                WorkshopButton("Rename library entry", () => EditLibrary("mediaRename", selected.id, mediaRename));
                // Passing the selected asset makes the import a replacement that keeps its library
                // identity rather than a new entry.
                WorkshopConfirm("Replace everywhere (" + MediaUses(selected.id) + " references)…", () => BrowseMedia(selected.kind, selected));
                // Keeps the selected entry's name and kind but takes the file from the path field.
                WorkshopConfirm("Replace everywhere using the file path above", () => ImportMediaPath(mediaPath, selected.kind, selected.name, Copy(selected), null));
                WorkshopConfirm("Delete unused library entry", () => EditLibrary("mediaDelete", selected.id, ""));
                GUI.enabled = enabled;
                GUILayout.Label("Replace keeps the library identity and updates all saved tracks/images using it. A currently playing clip finishes with its existing bytes; the next playback uses the replacement. Deleting an entry does not delete old blobs needed by world backups.", small);
                EndPanel();
            }
            WorkshopButton("Stop library / track preview", StopMediaPreview);
            GUILayout.Label(MediaClient.ImportStatus, small);
        }
        /// <summary>
        /// Counts references across audio tracks and decorations together, and both counts are
        /// shown beside the replace action.
        /// </summary>
        int MediaUses(string id) => p.View.world.audioTracks.Count(x => x.mediaId == id) + p.View.world.decorations.Count(x => x.mediaId == id);
        /// <summary>
        /// Hands an import to the open chooser only when its kind matches. Otherwise the import
        /// just becomes the selection.
        /// </summary>
        void ImportChosen(MediaAsset asset) { if (mediaChosen != null && asset.kind == mediaChooserKind) ChooseMedia(asset); }
        void ChooseMedia(MediaAsset asset)
        {
            // The callback is cleared before it runs, so a chooser fires at most once, and it
            // receives Copy(asset).
            var callback = mediaChosen; mediaChosen = null; mediaChooserKind = "";
            WorkshopAction(() => callback?.Invoke(Copy(asset)));
        }
        void DrawMediaThumbnail(MediaAsset asset, float width, float height)
        {
            // The file is marked drawn before acquisition. If AcquireMedia throws, nothing is
            // cached, the message is shown, and acquisition is retried on the next draw.
            var fileName = MediaRules.FileName(asset); mediaThumbnailsDrawn.Add(fileName);
            if (!mediaThumbnails.TryGetValue(fileName, out var entry))
            {
                try { entry = WorldImageCache.AcquireMedia(asset); mediaThumbnails[fileName] = entry; }
                catch (Exception exception)
                { GUILayout.Label(ActionMessages.Present(exception.Message, ""), small, GUILayout.Width(width)); return; }
            }
            var rect = GUILayoutUtility.GetRect(width, height, GUILayout.Width(width), GUILayout.Height(height));
            // An entry without a texture shows its DisplayError inside the thumbnail rect instead.
            if (entry.texture) GUI.DrawTexture(rect, entry.texture, ScaleMode.ScaleToFit, true);
            else GUI.Label(rect, entry.DisplayError, new GUIStyle(small) { wordWrap = true });
        }
        void EditLibrary(string operation, string id, string text)
        {
            // A new token replaces the previous one, so only the reply to the latest rename or
            // delete updates the status.
            libraryEditToken = Id.New();
            Send(new Packet { op = operation, id = id, text = text, token = libraryEditToken });
        }
        internal void ReceiveLibraryStatus(Packet packet)
        {
            // Replies whose token does not match the latest edit are ignored, and a matched reply
            // clears the token.
            if (packet.token != libraryEditToken) return;
            libraryEditToken = "";
            p.SetStatus(packet.text, packet.textPresented || packet.authoredText);
        }
        /// <summary>
        /// Each stop request carries a new id from Id.New().
        /// </summary>
        void StopMediaPreview() => SceneClient.Execute(p, new Packet { a = "StopUrlAudio", b = "preview", id = Id.New() });

        /// <summary>
        /// The library route also sets sceneTrack and scenePage 1 to return to the track editor,
        /// because OpenMediaLibrary moved scenePage to 2. The browse route leaves navigation alone.
        /// </summary>
        void DrawTrackMedia(AudioTrack target)
        {
            var asset = p.View.world.mediaAssets.Find(x => x.id == target.mediaId);
            GUILayout.Label(!string.IsNullOrEmpty(target.mediaId) ? "Source: server library · " + (asset?.name ?? "Missing media") : "Source: direct Internet URL", small);
            GUILayout.BeginHorizontal();
            WorkshopButton("Choose from media library", () => OpenMediaLibrary("Audio", asset =>
            {
                MediaRules.Apply(asset, target); sceneTrack = target; scenePage = 1;
                p.Status = "Audio selected. Save audio to keep the track settings.";
            }));
            WorkshopButton("Browse / Import audio…", () => BrowseMedia("Audio", null, asset =>
            {
                MediaRules.Apply(asset, target);
                p.Status = "Uploaded audio selected. Save this track.";
            }));
            GUILayout.EndHorizontal();
            // Switching to a URL clears the media id, hash, extension and byte count, so the track
            // no longer references the library.
            if (string.IsNullOrEmpty(target.mediaId)) target.url = Field("Audio URL", target.url);
            else WorkshopButton("Switch this draft to a direct URL", () => { target.mediaId = ""; target.mediaHash = ""; target.mediaExtension = ""; target.mediaBytes = 0; });
            GUILayout.Label("Shared files use the player's Server media audio setting. Internet URLs require Internet audio opt-in. Neither setting changes which encounter nodes execute.", small);
        }
        /// <summary>
        /// This mirrors DrawTrackMedia for decorations. Choosing from the library returns to
        /// worldPage 5 with decorationCategory 1, and switching to a URL also clears the image
        /// data, hash and uploaded flag.
        /// </summary>
        void DrawImageMedia(WorldDecoration target)
        {
            var asset = p.View.world.mediaAssets.Find(x => x.id == target.mediaId);
            GUILayout.Label(!string.IsNullOrEmpty(target.mediaId) ? "Source: server library · " + (asset?.name ?? "Missing media") : "Source: existing upload or approved image URL", small);
            GUILayout.BeginHorizontal();
            WorkshopButton("Choose from media library", () => OpenMediaLibrary("Image", asset =>
            {
                MediaRules.Apply(asset, target); decoration = target; decorationCategory = 1; worldPage = 5;
                p.Status = "Image selected. Save the placement to apply it.";
            }));
            WorkshopButton("Browse / Import image…", () => BrowseMedia("Image", null, asset =>
            {
                MediaRules.Apply(asset, target);
                p.Status = "Uploaded image selected. Save the placement to apply it.";
            }));
            GUILayout.EndHorizontal();
            if (string.IsNullOrEmpty(target.mediaId)) target.imageUrl = Field("Approved URL", target.imageUrl);
            else WorkshopButton("Switch this draft to an approved URL", () =>
            { target.mediaId = ""; target.mediaExtension = ""; target.mediaBytes = 0; target.imageData = ""; target.imageHash = ""; target.uploaded = false; });
            DrawMediaProgress();
        }

        /// <summary>
        /// Wraps the status text at the window width minus 68 plus 4 pixels, never below 32.
        /// </summary>
        float AdminStatusHeight =>
            Mathf.Max(32, small.CalcHeight(new GUIContent(p.Status ?? ""), window.width - 68) + 4);

        /// <summary>
        /// Adds the taller of the title and Fullscreen button, the wrapped role line, box and label
        /// margins, a fixed 42 and the panel margin, with a floor of 142.
        /// </summary>
        float AdminChromeHeight
        {
            get
            {
                var title = Mathf.Max(28,
                    this.title.CalcHeight(new GUIContent("WeaverEditor"), 220) +
                    this.title.margin.vertical,
                    GUI.skin.button.CalcHeight(new GUIContent("Fullscreen"), 110) +
                    GUI.skin.button.margin.vertical);
                var role = small.CalcHeight(new GUIContent("Admin tools / " + tab),
                    Mathf.Max(120, window.width - 36)) + small.margin.vertical;
                var paddings = GUI.skin.box.padding.vertical + GUI.skin.box.margin.vertical +
                    small.margin.vertical;
                return Mathf.Max(142, title + role + paddings + 42 + framedPanel.margin.vertical);
            }
        }

        /// <summary>
        /// The body gets whatever the chrome and status leave, but never less than 180.
        /// </summary>
        float AdminBodyHeight => Mathf.Max(180, window.height - AdminChromeHeight - AdminStatusHeight);

        /// <summary>
        /// The inspector width wins when drawingInspector is set. Otherwise the player or admin
        /// panel width less its margin is used, never below 120.
        /// </summary>
        float MenuContentWidth
        {
            get
            {
                if (drawingInspector) return InspectorContentWidth;
                return ShowingPlayerMenu
                    ? Mathf.Max(120, playerWindow.width - 76)
                    : Mathf.Max(120, ContentPanelWidth - 40);
            }
        }

        /// <summary>
        /// Returns whether a scroll view was opened, and the caller must pass that to
        /// EndBoundedList. When the content fits, the position is reset to zero so a later scroll
        /// view starts at the top.
        /// </summary>
        bool BeginBoundedList(ref Vector2 position, float contentHeight, float maximumHeight)
        {
            if (contentHeight <= maximumHeight)
            {
                position = Vector2.zero;
                return false;
            }
            // Rebuild as a scroll view the moment the measured content proves too tall.
            position = GUILayout.BeginScrollView(position, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.Height(maximumHeight));
            return true;
        }

        static void EndBoundedList(bool scrolling)
        {
            if (scrolling) GUILayout.EndScrollView();
        }

        /// <summary>
        /// Without an explicit width it wraps at the menu width minus 24, never below 80, and adds
        /// the style's vertical margin.
        /// </summary>
        float ListRowHeight(string text, GUIStyle style = null, float minimumHeight = 30,
            float availableWidth = 0)
        {
            style = style ?? GUI.skin.button;
            var width = availableWidth > 0
                ? availableWidth
                : Mathf.Max(80, MenuContentWidth - 24); // conservative scroll-view allowance
            return TextButtonHeight(text, width, minimumHeight, style) + style.margin.vertical;
        }

        /// <summary>
        /// Field rows count once when the content width is at least 360 and three times below that.
        /// At 400 the label is followed by one field row, and at 300 by three.
        /// </summary>
        float VectorRowHeight(string label)
        {
            var labelStyle = GUI.skin.label;
            var fieldStyle = GUI.skin.textField;
            var fieldHeight = Mathf.Max(labelStyle.CalcHeight(new GUIContent("X"), 20),
                fieldStyle.CalcHeight(new GUIContent("0"), 80));
            fieldHeight += Mathf.Max(labelStyle.margin.vertical, fieldStyle.margin.vertical);
            return labelStyle.CalcHeight(new GUIContent(label), MenuContentWidth) +
                   labelStyle.margin.vertical +
                   fieldHeight * (MenuContentWidth >= 360 ? 1 : 3);
        }

        /// <summary>
        /// The label is capped at 40% of the width, minimum 28. A label of at least 60 stacks
        /// vertically below 300 width or when under 120 would remain. At 320 wide a 144 label
        /// clamps to 128 and leaves 192, so it stays horizontal, while at 250 it stacks.
        /// EndFieldRow needs the returned value.
        /// </summary>
        bool BeginFieldRow(string label, float labelWidth = 144)
        {
            var available = MenuContentWidth;
            var clampedLabelWidth = Mathf.Min(labelWidth,
                Mathf.Max(28, available * 0.4f));
            var vertical = labelWidth >= 60 &&
                (available < 300 || available - clampedLabelWidth < 120);
            if (vertical) GUILayout.Label(label, GUILayout.Width(available));
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(label, GUILayout.Width(clampedLabelWidth));
            }
            return !vertical;
        }

        void EndFieldRow(bool horizontal)
        {
            if (horizontal) GUILayout.EndHorizontal();
        }

        /// <summary>
        /// MinWidth(0) lets the button shrink, and its minimum height comes from the text wrapped
        /// at the menu content width.
        /// </summary>
        bool MenuButton(string text, float minimumHeight = 30, GUIStyle style = null)
        {
            style = style ?? GUI.skin.button;
            var height = TextButtonHeight(text, MenuContentWidth, minimumHeight, style);
            return GUILayout.Button(text, style, GUILayout.MinWidth(0),
                GUILayout.MinHeight(height));
        }

        /// <summary>
        /// Width stays between 120 and the screen width minus 20. Right-aligned notices keep a
        /// 10-pixel margin, others are centred, and the height is at least 34.
        /// </summary>
        Rect TopNoticeBounds(string text, float preferredWidth, float top, bool alignRight)
        {
            var width = Mathf.Min(Mathf.Max(120, preferredWidth), Mathf.Max(120, Screen.width - 20));
            var measured = Mathf.Ceil(GUI.skin.box.CalcHeight(new GUIContent(text), width)) + 4;
            return new Rect(alignRight
                ? Screen.width - width - 10
                : (Screen.width - width) / 2, top, width, Mathf.Max(34, measured));
        }

        void DrawTopNotice(string text, float preferredWidth, float top = 8, bool alignRight = false)
            => GUI.Box(TopNoticeBounds(text, preferredWidth, top, alignRight), text);

        /// <summary>
        /// The badge is at least 350 wide and grows to fit its text plus 8 pixels.
        /// </summary>
        void DrawAdminDutyBadge()
        {
            var text = "WeaverEditor · ADMIN DUTY  " +
                       (ClientActions.DevCommands ? "DEVCOMMANDS ON" : "SAFE MODE");
            var preferred = GUI.skin.box.CalcSize(new GUIContent(text)).x + 8;
            DrawTopNotice(text, Mathf.Max(350, preferred), alignRight: true);
        }
    }
}
