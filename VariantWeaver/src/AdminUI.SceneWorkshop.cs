/*
 * Draws the scene workshop pages of the admin window with immediate-mode GUI. The pages are
 * ready-made setups, camera shots with a drag-to-reorder timeline and timed cues, and audio
 * tracks. Edits go into drafts held in fields (setupPlan, sceneCue, sceneTrack) that last across
 * frames, and they reach the server only when a button calls Send or p.Net.Request. DrawSceneTools
 * picks the page from scenePage. DrawCameraTools draws the shot fields, then DrawCameraTimeline,
 * then DrawTimelineCues. Camera placement runs through a SceneCameraPlacement callback that first
 * checks the same draft is still open.
 */
using System;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    void DrawSceneSetups()
    {
        GUILayout.Label("Ready-made scene setups", heading);
        GUILayout.Label("These create ordinary published graphs, editable drafts and a linked zone. Nothing is hidden in a special template " +
            "format.", small);
        // Each button replaces any plan in progress. Music zone sets only the position and leaves
        // kind, name and priority to the plan's defaults. Boss introduction sets kind
        // "BossIntroduction" and priority 20. When there is no local player, the position is the
        // default value.
        ActionButtons(("Music zone", () => setupPlan = new()
        {
            position = Player.m_localPlayer ? Plugin.Data(Player.m_localPlayer.transform.position) : default
        }), ("Boss introduction", () => setupPlan = new()
        {
            kind = "BossIntroduction", name = "Boss introduction", priority = 20,
            position = Player.m_localPlayer ? Plugin.Data(Player.m_localPlayer.transform.position) : default
        }));
        // Nothing below is drawn until a plan exists. Because the plan is a field, values typed in
        // one frame remain in the next.
        if (setupPlan == null) return; BeginPanel();
        GUILayout.Label(setupPlan.kind == "MusicZone" ? "Create a music zone" : "Create a boss introduction", heading);
        setupPlan.name = Field("Name", setupPlan.name);
        setupPlan.position = StepVector("Zone / new spawner centre", setupPlan.position);
        WorkshopButton("Use my position", () =>
        {
            if (Player.m_localPlayer) setupPlan.position = Plugin.Data(Player.m_localPlayer.transform.position);
        });
        setupPlan.radius = SliderNumber("Zone radius (m)", setupPlan.radius, 2, 100, 1);
        // The stepped value is rounded, then held to -100..100. For example, 150.6 becomes 151 and
        // then 100.
        setupPlan.priority = Mathf.Clamp(Mathf.RoundToInt(StepNumber("Zone priority", setupPlan.priority)), -100, 100);
        Pick("Audio track", setupPlan.track, v => setupPlan.track = v,
            p.View.world.audioTracks.Select(x => (x.id, x.name)));
        setupPlan.loop = MenuToggle(setupPlan.loop, "Loop this setup's music");
        setupPlan.customFades = MenuToggle(setupPlan.customFades, "Override this setup's fade settings");
        if (setupPlan.customFades)
        {
            setupPlan.fadeIn = SliderNumber("Fade in seconds", setupPlan.fadeIn, 0, 30, .25f);
            setupPlan.fadeOut = SliderNumber("Fade out seconds", setupPlan.fadeOut, 0, 30, .25f);
        }
        GUILayout.Label("Different fade or loop settings create a separate track-settings record pointing to the same media file. The file is not uploaded again.", small);
        if (setupPlan.kind == "BossIntroduction")
        {
            Pick("Camera shot", setupPlan.camera, v => setupPlan.camera = v,
                p.View.world.cameraCues.Select(x => (x.id, x.name)));
            // The entry with an empty id stands for a new spawner. The empty check below tests for
            // exactly this entry to show the creature and count fields.
            Pick("Spawner", setupPlan.spawner, v => setupPlan.spawner = v,
                new[] { ("", "Create a new spawner") }.Concat(p.View.world.spawners.Select(x => (x.id, x.name))));
            if (string.IsNullOrEmpty(setupPlan.spawner))
            {
                Pick("Creature", setupPlan.prefab, v => setupPlan.prefab = v,
                    p.Catalog.Entries.Where(x => x.kind == "Creature").Select(x => (x.id, x.name + " · " + x.id)));
                // The count is rounded and held to 1..20, so 0 becomes 1 and 37 becomes 20.
                setupPlan.count = Mathf.Clamp(Mathf.RoundToInt(StepNumber("Count", setupPlan.count)), 1, 20);
            }
            // The cooldown is kept between 1 second and 86400 seconds, which is one day.
            setupPlan.cooldown = Math.Max(1, Math.Min(86400, Number("Cooldown seconds", (float)setupPlan.cooldown)));
            GUILayout.Label("Enter → global cooldown → music → camera shot → trigger spawner. Exit → stop this zone's music. Players who disable " +
                "audio/cameras still continue to the encounter.", small);
        }
        else GUILayout.Label("Enter → play audio. Stay → renew the same track without restarting. Exit → fade out this zone's audio and restore " +
                "any lower-priority zone.", small);
        GUILayout.Label("Creating publishes and enables the zone immediately. Players already inside can trigger it. Check the centre, radius and " +
            "spawner before confirming.", small);
        WorkshopConfirm("Create and enable " + (setupPlan.kind == "MusicZone" ? "music zone" :
                "boss introduction"), () =>
        {
            // The plan is applied to the local world view first. The same plan is then serialized
            // and sent as "createSceneSetup".
            SceneSetups.Create(p.View.world, setupPlan);
            Send(new() { op = "createSceneSetup", json = Transport.Json(setupPlan) });
        });
        EndPanel();
    }
    void DrawCameraTimeline()
    {
        // The duration is shown with at most two decimals, so 12.5 appears as "12.5" and 12 as
        // "12".
        GUILayout.Label("Timeline · " + CameraTimeline.Duration(sceneCue).ToString("0.##") + " seconds", heading);
        GUILayout.Label("Click a camera to edit. Drag a card onto another to reorder; arrow buttons also work. Cue times stay at their absolute position on the timeline.", small);
        // Removal and reordering are only recorded while the cards are drawn. They are applied
        // after the loop, so the point list does not change during drawing.
        int remove = -1; var moveFrom = -1; var moveTo = -1;
        // The card text is built by CameraPointScope (AdminUI.ExportRoutinesAndScopes.cs) from today's camera point fields.
        string CardText(int i) => new CameraPointScope { owner = this }.PointLabel(i);
        // Each card's text height is measured at 178 px wide and 16 px is added. The lane uses the
        // tallest result, with a minimum of 80. For example, heights 40 and 90 give max(80, 56,
        // 106) = 106. DefaultIfEmpty gives 80 when there are no points.
        float laneHeight = Mathf.Max(80, Enumerable.Range(0, sceneCue.points.Count).Select(i =>
            small.CalcHeight(new GUIContent(CardText(i)), 178) + 16).DefaultIfEmpty(80).Max());
        timelineScroll = GUILayout.BeginScrollView(timelineScroll, GUILayout.Height(laneHeight + 50));
        GUILayout.BeginHorizontal();
        for (int i = 0; i < sceneCue.points.Count; i++)
        {
            // Every card reserves a fixed 190 px wide rectangle that is as tall as the lane.
            Rect card = GUILayoutUtility.GetRect(190, laneHeight, GUILayout.Width(190), GUILayout.Height(laneHeight));
            GUI.Box(card, CardText(i), scenePointIndex == i ? playerTabSelected : playerTabStyle);
            Event e = Event.current;
            // A left press on a card selects it and starts a possible drag. Clearing
            // keyboardControl removes focus from any text field, so the selected point's fields
            // show fresh values. e.Use() stops later cards from handling the same press.
            if (e.type == EventType.MouseDown && e.button == 0 && card.Contains(e.mousePosition))
            {
                timelineDrag = i; timelineDragStart = e.mousePosition; timelineDragging = false;
                scenePointIndex = i; GUIUtility.keyboardControl = 0; e.Use();
            }
            if (e.type == EventType.MouseDrag && timelineDrag >= 0)
            {
                // A drag only counts once the mouse has moved more than 5 px (squared distance
                // over 25), so a small wobble stays a click.
                timelineDragging |= (e.mousePosition - timelineDragStart).sqrMagnitude > 25; e.Use();
            }
            // A release over a card reorders only if a real drag happened, moving the dragged
            // index to this card's index. A plain click has already selected the card on press.
            if (e.type == EventType.MouseUp && e.button == 0 && timelineDrag >= 0 && card.Contains(e.mousePosition))
            {
                if (timelineDragging) { moveFrom = timelineDrag; moveTo = i; }
                timelineDrag = -1; timelineDragging = false; e.Use();
            }
            if (i + 1 < sceneCue.points.Count)
                GUILayout.Label("→", GUILayout.Width(20), GUILayout.Height(laneHeight));
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        // A release that no card used, such as one outside all cards, clears the drag state so no
        // stale drag carries into later frames.
        if (Event.current.type == EventType.MouseUp) { timelineDrag = -1; timelineDragging = false; }
        if (scenePointIndex >= 0 && scenePointIndex < sceneCue.points.Count)
        {
            // GUI.enabled is saved here so the move and remove buttons can be disabled one by one,
            // and it is restored before EndHorizontal.
            GUILayout.BeginHorizontal(); bool enabled = GUI.enabled;
            // "Earlier" is disabled on the first card, and every button in this row is disabled
            // while a group locks the shot.
            GUI.enabled = enabled && !ShotLocked(sceneCue) && scenePointIndex > 0;
            if (GUILayout.Button("← Earlier")) { moveFrom = scenePointIndex; moveTo = moveFrom - 1; }
            GUI.enabled = enabled && !ShotLocked(sceneCue) && scenePointIndex < sceneCue.points.Count - 1;
            if (GUILayout.Button("Later →")) { moveFrom = scenePointIndex; moveTo = moveFrom + 1; }
            GUI.enabled = enabled && !ShotLocked(sceneCue);
            if (GUILayout.Button("Remove selected camera")) remove = scenePointIndex;
            GUI.enabled = enabled; GUILayout.EndHorizontal();
        }
        // Moves from both drag and arrow buttons are checked against the lock and applied through
        // WorkshopAction with CameraPointScope.MovePoint.
        if (moveFrom >= 0 && !ShotLocked(sceneCue)) WorkshopAction(
            new CameraPointScope { owner = this, moveFrom = moveFrom, moveTo = moveTo }.MovePoint);
        if (remove >= 0)
        {
            sceneCue.points.RemoveAt(remove);
            // The selection stays at the removed index or falls back to the new last point. With 3
            // points, removing index 2 selects index 1. Removing the only point gives -1, meaning
            // no selection.
            scenePointIndex = Math.Min(remove, sceneCue.points.Count - 1);
        }
    }
    void DrawTimelineCues()
    {
        GUILayout.Label("Music & dialogue cues", heading);
        GUILayout.Label("Dialogue cues display cinematic subtitles. Cues use seconds from the start of the shot, including holds.", small);
        // The duration is computed once per frame and used only for the out-of-range warning
        // below.
        double duration = CameraTimeline.Duration(sceneCue); int remove = -1;
        for (int i = 0; i < sceneCue.cues.Count; i++)
        {
            var cue = sceneCue.cues[i]; BeginPanel();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Cue " + (i + 1), small);
            if (GUILayout.Button("Remove", GUILayout.Width(TextButtonWidth(
                "Remove", 80)))) remove = i;
            GUILayout.EndHorizontal();
            // Negative times are raised to 0.
            cue.at = Math.Max(0, Number("At seconds", cue.at, 144));
            Pick("Action", cue.kind, v => cue.kind = v, ("Audio", "Play music"),
                ("Dialogue", "Dialogue subtitle"), ("StopAudio", "Stop scene audio"));
            // Audio cues choose a track and Dialogue cues get the subtitle controls. StopAudio
            // cues have no further fields.
            if (cue.kind == "Audio") Pick("Audio track", cue.reference, v => cue.reference = v,
                p.View.world.audioTracks.Select(x => (x.id, x.name)));
            else if (cue.kind == "Dialogue") DrawSceneDialogueControls(cue);
            // A cue past the end only gets a warning here, and the cue stays as it is.
            if (cue.at > duration) GUILayout.Label("This cue is beyond the end of the shot. Move it earlier or lengthen the timeline before saving.", small);
            EndPanel();
        }
        // The removal is applied after the loop, for the same reason as in the timeline.
        if (remove >= 0) sceneCue.cues.RemoveAt(remove);
        bool enabled = GUI.enabled;
        // The add buttons are disabled once there are 64 cues or while the shot is locked. The
        // dialogue cue sets only textSpeed 60 and leaves kind at its default.
        GUI.enabled = enabled && sceneCue.cues.Count < 64 && !ShotLocked(sceneCue);
        GUILayout.BeginHorizontal();
        WorkshopButton("+ Music cue", () => sceneCue.cues.Add(new()
        {
            kind = "Audio"
        }));
        WorkshopButton("+ Dialogue cue", () => sceneCue.cues.Add(new()
        {
            textSpeed = 60
        }));
        WorkshopButton("+ Stop audio cue", () => sceneCue.cues.Add(new()
        {
            kind = "StopAudio"
        }));
        GUILayout.EndHorizontal(); GUI.enabled = enabled;
    }
    int WorldPageTabs(int selected)
    {
        // There are nine tabs in three columns. "Scenes" is index 6, which EndSceneInput uses to
        // reopen this page.
        string[] labels = { "Time & weather", "Spawn", "Inspect", "Cleanup", "Encounters", "Props", "Scenes", "Prop hunt", "Events" };
        return EqualColumnTabs(selected, labels, 3, 36);
    }
    void DrawSceneTools()
    {
        GUILayout.Label("Scene workshop", heading);
        GUILayout.Label("Build scenes, reuse shared media, and edit placed objects. Your node toolbar is unchanged.", small);
        // The search field appears only on pages 0 to 2. Setups and Groups have no search.
        scenePage = EqualColumnTabs(scenePage, new[] { "Camera shots", "Audio tracks",
                "Media library", "Setups", "Groups" }, 5, 36);
        if (scenePage < 3) sceneSearch = Field("Search", sceneSearch);
        DrawMediaProgress();
        switch (scenePage)
        {
            case 0: DrawCameraTools(); break;
            case 1: DrawAudioTools(); break;
            case 2: DrawMediaLibrary(); break;
            case 3: DrawSceneSetups(); break;
            case 4: DrawWorldGroups(); break;
        }
    }
    void DrawCameraTools()
    {
        // Clicking a shot replaces the draft with Copy(shot), so unsaved edits to the previous
        // draft are dropped. The first point is selected, or -1 when the shot has none.
        foreach (var shot in p.View.world.cameraCues.Where(x => SceneMatches(x.name)))
            if (GUILayout.Button(shot.name, sceneCue?.id == shot.id ? playerTabSelected : playerTabStyle))
            {
                sceneCue = Copy(shot);
                scenePointIndex = sceneCue.points.Count == 0 ? -1 : 0;
            }
        GUILayout.BeginHorizontal();
        WorkshopButton("New camera shot", () => { sceneCue = new(); scenePointIndex = -1; });
        WorkshopButton("Select objects in world", BeginWorldSelection);
        GUILayout.EndHorizontal();
        if (sceneCue == null) return;
        // The lock state is read once per frame and used for the warning, the placement checks and
        // the save and delete buttons.
        BeginPanel(); bool locked = ShotLocked(sceneCue);
        if (locked) GUILayout.Label("A group locks this shot. Unlock it in Groups before saving changes.", small);
        sceneCue.name = Field("Name", sceneCue.name);
        sceneCameraMarkers = MenuToggle(sceneCameraMarkers,
            "Show camera models, labels and direction arrows");
        SceneCameraMarkers.Ensure(p);
        // The toggle shows the shot's own flag. CameraTimeline.Enable runs only when the toggle is
        // switched from off to on. Switching it off only clears the flag.
        bool useTimeline = MenuToggle(sceneCue.timeline, "Use per-camera timeline");
        if (useTimeline && !sceneCue.timeline) WorkshopAction(() => CameraTimeline.Enable(sceneCue));
        else if (!useTimeline) sceneCue.timeline = false;
        if (!sceneCue.timeline)
        {
            sceneCue.seconds = SliderNumber("Travel seconds", sceneCue.seconds, .1f, 20, .25f);
            sceneCue.holdSeconds = SliderNumber("Final hold seconds", sceneCue.holdSeconds, 0, 30, .25f);
            GUILayout.Label("Legacy timing is preserved. Enable the timeline for separate travel and hold times at every camera.", small);
        }
        sceneCue.stopAudioAtEnd = MenuToggle(sceneCue.stopAudioAtEnd,
            "Stop this scene's timeline audio when it finishes");
        // Placing a camera needs an enabled GUI, an unlocked shot, fewer than 16 points, and a
        // live game camera and local player. Unity objects test false when they are missing.
        bool canPlace = GUI.enabled && !locked && sceneCue.points.Count < 16 &&
            GameCamera.instance && Player.m_localPlayer;
        GUILayout.BeginHorizontal(); bool enabled = GUI.enabled;
        GUI.enabled = canPlace;
        WorkshopButton("Add free camera", () => PlaceSceneCamera(null));
        WorkshopButton("Capture current view", () =>
        {
            // The captured view is appended and selected straight away.
            sceneCue.points.Add(CurrentSceneView());
            scenePointIndex = sceneCue.points.Count - 1;
        }); GUILayout.EndHorizontal();
        GUI.enabled = enabled;
        DrawCameraTimeline();
        if (scenePointIndex >= 0 && scenePointIndex < sceneCue.points.Count)
        {
            var point = sceneCue.points[scenePointIndex];
            GUILayout.Label("Camera " + (scenePointIndex + 1) + " · position and aim", heading);
            CameraPointFields(point, sceneCue.timeline);
            GUILayout.BeginHorizontal();
            GUI.enabled = enabled && !locked;
            WorkshopButton("Place / aim this camera", () => PlaceSceneCamera(point));
            GUI.enabled = enabled;
            WorkshopButton("Look through", () => PreviewSceneCamera(sceneCue, scenePointIndex, true));
            WorkshopButton("Preview from here", () => PreviewSceneCamera(sceneCue, scenePointIndex, false));
            GUILayout.EndHorizontal();
            WorkshopButton("Aim at my character", () =>
            {
                // The aim target is 1.5 m above the player's position. If the squared distance is
                // not above MinZoom, the rotation is left unchanged instead of looking along a
                // near-zero vector.
                if (!Player.m_localPlayer) return; var dir = Player.m_localPlayer.transform.position +
                    Vector3.up * 1.5f - Plugin.Unity(point.position);
                if (dir.sqrMagnitude > MinZoom)
                    point.rotation = Plugin.Data(Quaternion.LookRotation(dir).eulerAngles);
            });
        }
        DrawTimelineCues();
        GUILayout.Label("Free camera: mouse aims; WASD flies; Q/E down/up; Shift faster, Ctrl slower; wheel changes FOV. Left-click places and keeps you flying. Esc finishes. Save shot to persist the draft.", small);
        GUILayout.BeginHorizontal();
        GUI.enabled = enabled && !locked;
        // The whole draft, cameras and cues included, is serialized. The button is disabled while
        // the shot is locked.
        WorkshopButton("Save shot", () => Send(new()
        {
            op = "saveCameraCue",
            json = Transport.Json(sceneCue)
        })); GUI.enabled = enabled;
        WorkshopButton("Preview this draft", () => PreviewSceneCamera(sceneCue, 0, false));
        GUILayout.EndHorizontal();
        GUILayout.Label("Preview uses the current draft, hides the HUD/crosshair and returns with Esc. Cameras must remain within 500 m of the player.", small);
        GUI.enabled = enabled && !locked;
        WorkshopConfirm("Delete shot", () =>
        {
            // Only the id is sent. The local draft and selection are then cleared.
            Send(new()
            {
                op = "deleteCameraCue",
                id = sceneCue.id
            }); sceneCue = null; scenePointIndex = -1;
        });
        GUI.enabled = enabled; EndPanel();
    }

    CameraPoint CurrentSceneView()
    {
        // Callers check GameCamera.instance first. The field of view falls back to 60 when there
        // is no Camera component.
        var camera = GameCamera.instance.transform;
        var lens = GameCamera.instance.GetComponent<Camera>();
        return new()
        {
            position = Plugin.Data(camera.position),
            rotation = Plugin.Data(camera.rotation.eulerAngles),
            fov = lens ? lens.fieldOfView : 60
        };
    }

    void PlaceSceneCamera(CameraPoint existing)
    {
        // The open draft is captured in target so the callback can tell if another shot was opened
        // during placement.
        var target = sceneCue; if (ShotLocked(target)) throw
            new InvalidOperationException("Unlock this camera group before placing points.");
        EndWorldSelection(false);
        // Editing an existing point is still allowed at 16 points. Only adding a new point is
        // refused.
        if (target == null || !GameCamera.instance || (existing == null && target.points.Count >= 16))
            return;
        // Any earlier placement is ended first. The placement starts from the point being edited,
        // or else from the current view.
        EndPlacement(); SceneCameraPlacement.Begin(p, existing ?? CurrentSceneView(), point =>
        {
            // Returning false rejects the click and leaves the replacement draft untouched.
            if (sceneCue != target)
            {
                p.Status = "The camera draft changed. Finish placement and reopen the shot.";
                return false;
            }
            try
            {
                // Store returns the index to select. After the first store, existing is null, so
                // later clicks in the same placement pass null instead of the original point.
                scenePointIndex = CameraDraftPlacement.Store(target, existing, point);
                existing = null;
            }
            catch (InvalidOperationException e)
            {
                // A failed store shows its message as the status and rejects that click.
                p.Status = e.Message; return false;
            }
            p.Status = "Camera placed in this draft. Save shot to keep it on the server."; return true;
        }, () => target.points.Count);
    }

    internal void EndSceneInput(bool reopenEditor = false)
    {
        // The current frame number is stored in EscapeFrame before input is released.
        EscapeFrame = Time.frameCount;
        ReleaseInput();
        if (reopenEditor)
        {
            // This reopens World, page 6 ("Scenes" in WorldPageTabs), on the Camera shots page.
            tab = "World"; worldPage = 6; scenePage = 0; Open = true;
        }
    }

    /// <summary>
    /// Markers get the draft shot only when the marker toggle is on and the user has "world.edit".
    /// In every other case they get null.
    /// </summary>
    internal CameraCue MarkerCameraCue => sceneCameraMarkers && p.Can("world.edit") ? sceneCue : null;

    void DrawAudioTools()
    {
        // Clicking a track replaces the audio draft with Copy(track).
        foreach (var track in p.View.world.audioTracks.Where(x => SceneMatches(x.name)))
            if (GUILayout.Button(track.name, sceneTrack?.id == track.id ? playerTabSelected : playerTabStyle))
                sceneTrack = Copy(track);
        WorkshopButton("New audio track", () => sceneTrack = new()
        {
            name = "New audio track"
        });
        // With no track selected, only the diagnostics are drawn.
        if (sceneTrack == null) { DrawAudioDiagnostics(); return; }
        BeginPanel(); sceneTrack.name = Field("Name", sceneTrack.name);
        DrawTrackMedia(sceneTrack);
        sceneTrack.volume = SliderNumber("Volume", sceneTrack.volume, 0, 1, .05f);
        sceneTrack.seconds = SliderNumber("Play seconds", sceneTrack.seconds, 1, 600, 1);
        sceneTrack.fadeInSeconds = SliderNumber("Fade in seconds", sceneTrack.fadeInSeconds, 0, 30, .25f);
        sceneTrack.fadeOutSeconds = SliderNumber("Fade out seconds", sceneTrack.fadeOutSeconds, 0, 30, .25f);
        // Priority is rounded and held to -100..100, as for zone priority.
        sceneTrack.priority = Mathf.Clamp(Mathf.RoundToInt(StepNumber("Priority", sceneTrack.priority)), -100, 100);
        sceneTrack.loop = MenuToggle(sceneTrack.loop, "Loop until the duration ends");
        GUILayout.Label("Higher priority music takes over; lower priority zone music resumes when it ends. Zone priority is added to track priority. Stop Audio normally affects only its own zone or graph source.", small);
        GUILayout.BeginHorizontal();
        // Preload and preview send the draft's id together with the serialized draft, so they act
        // on the current unsaved edits. Save goes through Send.
        WorkshopButton("Preload this audio", () => p.Net.Request(new()
        {
            op = "preloadAudioTrack",
            id = sceneTrack.id,
            json = Transport.Json(sceneTrack)
        })); WorkshopButton("Save audio", () => Send(new()
        {
            op = "saveAudioTrack",
            json = Transport.Json(sceneTrack)
        })); GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        WorkshopButton("Preview this draft", () => p.Net.Request(new()
        {
            op = "previewAudioTrack",
            id = sceneTrack.id,
            json = Transport.Json(sceneTrack)
        })); WorkshopButton("Stop preview", StopMediaPreview);
        GUILayout.EndHorizontal();
        // After the delete request the draft is cleared. Diagnostics are drawn below the panel
        // either way.
        WorkshopConfirm("Delete audio track", () =>
        {
            Send(new()
            {
                op = "deleteAudioTrack",
                id = sceneTrack.id
            }); sceneTrack = null;
        }); EndPanel(); DrawAudioDiagnostics();
    }
}
