/*
 * Admin-window code for world decorations. It draws an offscreen portal preview, an editor for
 * image and note decorations beside the light presets, a world-note reader, and an editor for
 * groups of world objects. Edits are held in the decoration and groupDraft drafts and reach the
 * server only as Packets whose op names a save, delete, move or duplicate action. Placement is
 * split across two methods: BeginDecorationPlacement fills the shared placement fields and ghost,
 * and ConfirmDecorationPlacement later sends the placed result. A world note counts as open while
 * its title is non-empty; ShowWorldNote sets it, UpdateWorldNote watches Escape and CloseWorldNote
 * clears it.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using VariantWeaver.Core;
using static VariantWeaver.Plugin;

namespace VariantWeaver {
  public sealed partial class AdminUI {
    /// <summary>
    /// Builds the preview lazily on first draw. A stored error message stops further build attempts
    /// until DisposeWarpPortalPreview clears it back to "".
    /// </summary>
    void DrawWarpPortalPreview(float size = 240f) {
      if(!warpPortalPreviewRoot && warpPortalPreviewError == "") {
        try { BuildWarpPortalPreview(); } catch(Exception ex) { warpPortalPreviewError = ex.Message; }
      }
      Rect target = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
      // IMGUI calls this several times per frame, for Layout and Repaint among others, so the
      // camera renders only once, on the Repaint pass.
      if(warpPortalPreviewCamera && Event.current.type == EventType.Repaint) {
        RenderWarpPortalPreview(warpPortalPreviewYaw);
        GUI.DrawTexture(target, warpPortalPreviewTexture, ScaleMode.ScaleToFit);
      }
      if(warpPortalPreviewError != "")
        GUILayout.Label(warpPortalPreviewError, small);
      GUILayout.BeginHorizontal();
      Button("Front", () => warpPortalPreviewYaw = 0f);
      Button("Angle", () => warpPortalPreviewYaw = 35f);
      GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Any earlier preview is disposed first, so calling this again replaces the objects rather
    /// than leaking them. The root stays inactive while the model, layer and LODs are set up, and
    /// is activated before the bounds are read.
    /// </summary>
    void BuildWarpPortalPreview() {
      DisposeWarpPortalPreview();
      warpPortalPreviewRoot = new GameObject("WeaverEditor portal preview");
      warpPortalPreviewRoot.SetActive(false);
      // Puts the preview model at a fixed spot far below the origin.
      warpPortalPreviewRoot.transform.position = new Vector3(0f, -10000f, 0f);
      warpPortalPreviewModel = RegisterWarpPortal.Visual(warpPortalPreviewRoot);
      // Forces the most detailed LOD so the distance to the preview camera cannot swap in a
      // coarser mesh.
      foreach(LODGroup lod in warpPortalPreviewModel.GetComponentsInChildren<LODGroup>(true)) lod.ForceLOD(0);
      SetNpcPreviewLayer(warpPortalPreviewRoot);
      warpPortalPreviewRoot.SetActive(true);
      warpPortalPreviewModel.SetActive(true);
      // Particle renderers are left out so effect volumes do not widen the framing bounds. Only
      // enabled renderers count.
      Renderer[] renderers = warpPortalPreviewModel.GetComponentsInChildren<Renderer>().Where(x => x.enabled &&
        !(x is ParticleSystemRenderer)).ToArray();
      // With no usable renderer, the bounds fall back to a 4 × 4 × 1 box centred 2 m above the
      // root. Otherwise they start at the first renderer and grow to enclose the rest.
      warpPortalPreviewBounds = renderers.Length == 0
        ? new Bounds(warpPortalPreviewRoot.transform.position + Vector3.up * 2f, new Vector3(4f, 4f, 1f))
        : renderers[0].bounds;
      foreach(Renderer renderer in renderers.Skip(1)) warpPortalPreviewBounds.Encapsulate(renderer.bounds);

      GameObject cameraRoot = new GameObject("Portal preview camera");
      cameraRoot.transform.SetParent(warpPortalPreviewRoot.transform, false);
      warpPortalPreviewCamera = cameraRoot.AddComponent<Camera>();
      // The camera stays disabled so it draws only when RenderWarpPortalPreview calls Render
      // explicitly.
      warpPortalPreviewCamera.enabled = false;
      warpPortalPreviewCamera.orthographic = true;
      warpPortalPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
      warpPortalPreviewCamera.backgroundColor = new Color(.045f, .035f, .022f, 1f);
      warpPortalPreviewCamera.cullingMask = int.MinValue;
      warpPortalPreviewCamera.nearClipPlane = .01f;
      warpPortalPreviewCamera.farClipPlane = 30f;
      warpPortalPreviewCamera.allowHDR = warpPortalPreviewCamera.allowMSAA = false;
      warpPortalPreviewCamera.stereoTargetEye = StereoTargetEyeMask.None;
      // 512×512 with a 16-bit depth buffer. HideAndDontSave keeps the texture out of the hierarchy
      // and out of scene saves, so DisposeWarpPortalPreview must destroy it explicitly.
      warpPortalPreviewTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32) {
        hideFlags = HideFlags.HideAndDontSave
      };
      warpPortalPreviewTexture.Create();
      warpPortalPreviewCamera.targetTexture = warpPortalPreviewTexture;

      GameObject lightRoot = new GameObject("Portal preview light");
      lightRoot.transform.SetParent(warpPortalPreviewRoot.transform, false);
      lightRoot.transform.localRotation = Quaternion.Euler(30f, 145f, 0f);
      Light light = lightRoot.AddComponent<Light>();
      light.type = LightType.Directional;
      light.cullingMask = int.MinValue;
      light.color = new Color(1f, .94f, .8f);
      light.intensity = 1.2f;
      light.shadows = LightShadows.None;
      // Advances each particle system, children included and restarting, by 0.75 s so effects
      // already show in the first rendered frame.
      foreach(ParticleSystem system in warpPortalPreviewModel.GetComponentsInChildren<ParticleSystem>())
        system.Simulate(.75f, true, true, false);
    }

    /// <summary>
    /// Orbits the camera around the bounds centre. At angle 0 it sits 8 m toward −Z and 0.1 m up;
    /// at 35° that offset is rotated about Y. The orthographic size is 0.9 × the extents length,
    /// with a minimum of 1.5. For extents (2, 2, 0.5) the length is √8.25 ≈ 2.87, which gives ≈
    /// 2.58.
    /// </summary>
    void RenderWarpPortalPreview(float angle) {
      if(!warpPortalPreviewCamera) return;
      Vector3 center = warpPortalPreviewBounds.center;
      Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, .1f, -8f);
      warpPortalPreviewCamera.orthographicSize = Mathf.Max(1.5f, warpPortalPreviewBounds.extents.magnitude * .9f);
      warpPortalPreviewCamera.transform.position = center + offset;
      warpPortalPreviewCamera.transform.LookAt(center);
      warpPortalPreviewCamera.Render();
    }

    void DisposeWarpPortalPreview() {
      if(warpPortalPreviewRoot) {
        // Destroy only takes effect at the end of the frame, so the root is deactivated first to
        // stop it rendering or updating until then.
        warpPortalPreviewRoot.SetActive(false);
        UnityEngine.Object.Destroy(warpPortalPreviewRoot);
      }
      warpPortalPreviewRoot = null;
      warpPortalPreviewModel = null;
      warpPortalPreviewCamera = null;
      if(warpPortalPreviewTexture) {
        // Release frees the GPU memory at once. Destroy then removes the texture object itself.
        warpPortalPreviewTexture.Release();
        UnityEngine.Object.Destroy(warpPortalPreviewTexture);
      }
      warpPortalPreviewTexture = null;
      // Clearing the error lets the next DrawWorldDecorations-side draw try BuildWarpPortalPreview
      // again.
      warpPortalPreviewError = "";
    }

    // World notes: plain text only.
    public bool HasWorldNote => worldNoteTitle != "";

    void DrawWorldDecorations() {
      // Two gates: users without the world.edit permission see nothing, and non-admins see only an
      // explanatory panel.
      if(!p.Can("world.edit")) return;
      if(!p.View.isAdmin) {
        BeginPanel(); GUILayout.Label("World decorations", heading);
        GUILayout.Label("Only server admins can place or edit lights, images and notes.", small); EndPanel(); return;
      }
      BeginPanel(); GUILayout.Label("Lights, images and notes", heading);
      GUILayout.Label("Place world decorations. Players can read notes with E.", small);
      WorkshopButton("Select objects in world", BeginWorldSelection);
      // The tab index selects the kind string in the next line by position, so the two arrays must
      // stay in the same order.
      decorationCategory = EqualColumnTabs(decorationCategory, new [] {"Lights", "Images & flags", "Notes"}, 3);
      string kind = new [] {"Light", "Image", "Note"}[decorationCategory];
      decorationSearch = Field("Search", decorationSearch);
      // The Lights tab shows only the presets and returns, so the shared editor below serves the
      // Image and Note kinds.
      if(kind == "Light") {
        DrawLightPresets();
        EndPanel();
        return;
      }
      // Lists decorations of the current kind whose name contains the search text, ignoring case.
      // An empty search matches every name, because IndexOf("") returns 0.
      foreach(var d in p.View.world.decorations.Where(x => x.kind == kind && x.name.IndexOf(decorationSearch, StringComparison.OrdinalIgnoreCase) >= 0))
        if(GUILayout.Button(d.name + (d.enabled ? "" : " · Disabled"))) {
          // The picker is reset before the draft is replaced, so an image preview or file browser
          // from the previous draft does not carry over.
          ResetDecorationImagePicker();
          decoration = Copy(d);
        }
      Button("New " + kind.ToLowerInvariant(), () => {
        ResetDecorationImagePicker();
        // A new draft starts at the local player's position. Its id is whatever WorldDecoration's
        // defaults give it.
        decoration = new WorldDecoration { name = "New " + kind.ToLowerInvariant(), kind = kind,
          position = Data(Player.m_localPlayer.transform.position) };
      });
      // The editor appears only when the draft's kind matches the open tab. Switching tabs hides
      // the draft without discarding it.
      if(decoration == null || decoration.kind != kind) { EndPanel(); return; }
      decoration.name = Field("Name", decoration.name);
      decoration.enabled = MenuToggle(decoration.enabled, "Enabled");
      if(kind == "Light") {
        decoration.color = Vector("Colour RGB (0–1)", decoration.color);
        decoration.intensity = Number("Intensity (0–5)", decoration.intensity);
        decoration.range = Number("Range (1–25 m)", decoration.range);
        decoration.shadows = MenuToggle(decoration.shadows, "Cast shadows (up to eight lights)");
      } else if(kind == "Image") {
        decoration.flag = MenuToggle(decoration.flag, "Tall flag shape");
        decoration.backboard = MenuToggle(decoration.backboard, decoration.flag ? "Show wooden flag pole" : "Show wooden backboard");
        GUILayout.Label("Turn off the backing to show only the image. PNG transparency is preserved.", small);
        DrawImageMedia(decoration);
        GUILayout.Label("Maximum " + WorldImageRules.LimitDescription + (decoration.backboard
          ? ". A broken link keeps the wooden backing."
          : ". With no backing, a missing image is invisible; select it from this list to edit it."), small);
      } else {
        GUILayout.Label("Note text", small);
        decoration.text = GUILayout.TextArea(decoration.text, GUILayout.MinHeight(150));
        GUILayout.Label("Plain text · up to 4000 characters", small);
      }
      // The size slider runs from 0.25 up to WorldImageRules.MaximumScale in steps of 0.1, for
      // both images and notes.
      decoration.scale = SliderNumber("Size", decoration.scale, .25f, WorldImageRules.MaximumScale, .1f);
      decoration.yaw = StepNumber("Facing", decoration.yaw, 5f);
      if(kind == "Image") GUILayout.Label("The gold FRONT arrow points out from the picture side while placing.", small);
      decoration.position = StepVector("Position", decoration.position, .25f);
      GUILayout.BeginHorizontal();
      Button("Place in world", BeginDecorationPlacement);
      Button("Use my position", () => decoration.position = Data(Player.m_localPlayer.transform.position));
      Button("Save " + kind.ToLowerInvariant(), SaveDecoration);
      GUILayout.EndHorizontal();
      // Sends the delete by id and drops the local draft at once, without waiting for the server's
      // reply.
      ConfirmButton("Delete " + kind.ToLowerInvariant(), () => { Send(new Packet { op = "worldDecorationDelete", id = decoration.id }); ResetDecorationImagePicker(); decoration = null; });
      EndPanel();
    }

    /// <summary>
    /// Inside WorkshopAction, WorldGroups.DemandUnlocked runs against the decoration's group lock
    /// before the save packet is built. The JSON carries the whole draft, including imageData.
    /// </summary>
    void SaveDecoration() { if(decoration != null) WorkshopAction(() => {
      WorldGroups.DemandUnlocked(p.View.world, new WorldObjectRef { id = decoration.id });
      Send(new Packet { op="worldDecorationSave", json=Transport.Json(decoration, false) });
    }); }
    /// <summary>
    /// Checks run from cheapest to costliest: draft kind, then path, then existence, then byte
    /// size, then format, then a full decode. Every failure is an exception that the catch turns
    /// into an error message.
    /// </summary>
    void LoadDecorationImage() {
      try {
        if(decoration == null || decoration.kind != "Image") throw new InvalidOperationException("Select an image decoration first.");
        // Surrounding whitespace is trimmed first and then quotes, so a pasted path such as
        // "C:\pics\a.png" with its quotes still resolves.
        string path = decorationImagePath.Trim().Trim('"');
        if(path == "") throw new InvalidOperationException("Choose a PNG/JPG file first.");
        path = System.IO.Path.GetFullPath(path);
        // If the path is a folder, the image browser opens there instead of an error being shown.
        if(System.IO.Directory.Exists(path)) {
          OpenDecorationImageBrowser(path);
          SetDecorationImageMessage("That is a folder. Choose an image file below.");
          return;
        }
        var info = new System.IO.FileInfo(path);
        if(!info.Exists) throw new InvalidOperationException("File not found. Include the filename and .png or .jpg extension.");
        // The size is checked from file metadata before ReadAllBytes, so an oversized file is
        // never loaded into memory.
        if(info.Length > WorldImageRules.MaximumBytes) throw new InvalidOperationException("This file is " +
          WorldImageRules.FormatBytes(info.Length) + ". The limit is " + WorldImageRules.FormatBytes(WorldImageRules.MaximumBytes) + ".");
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        if(!WorldImageRules.ValidImage(bytes, null))
          throw new InvalidOperationException("Use a valid PNG/JPG up to " + WorldImageRules.LimitDescription + ".");
        // LoadImage resizes this 2×2 placeholder to the image's real size. The dimension limit is
        // then checked on the decoded texture.
        Texture2D preview = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try {
          if(!ImageConversion.LoadImage(preview, bytes) || preview.width > WorldImageRules.MaximumDimension ||
            preview.height > WorldImageRules.MaximumDimension) {
            throw new InvalidOperationException("The image could not be read. Choose another PNG or JPG.");
          }
          ClearDecorationImagePreview();
          decorationImagePreview = preview;
          // Setting preview to null hands ownership to decorationImagePreview. The finally block
          // then destroys the texture only when decoding or validation failed.
          preview = null;
        } finally {
          if(preview) UnityEngine.Object.Destroy(preview);
        }
        // The file is embedded as base64 and the URL is cleared, so the file replaces any link.
        // Nothing reaches the server until SaveDecoration runs.
        decoration.imageData = Convert.ToBase64String(bytes);
        decoration.imageUrl = "";
        decorationImagePath = path;
        decorationImageBrowser = false;
        SetDecorationImageMessage(System.IO.Path.GetFileName(path) + " is ready. Click Save image to apply it.");
      } catch(Exception ex) { SetDecorationImageMessage(ex.Message, true); }
    }
    /// <summary>
    /// Refuses to start while the decoration's group is locked. Otherwise it ends any world
    /// selection or earlier placement and resets the shared placement state to a fresh "decoration"
    /// placement, starting from the draft's yaw.
    /// </summary>
    void BeginDecorationPlacement() { if(decoration != null) {
      if(PropLocked(decoration)) { p.Status = "Unlock this object's group before moving it."; return; }
      EndWorldSelection(false);
      EndPlacement(); inspectEnabled=false; viewingZone=false; placementAxis=-1; placement = "decoration";
      placementAnchored = false; placementHeight = 0; placementValid = false; placingClickHeld = true;
      yaw=decoration.yaw;
      ghost = WeaverWorldDecoration.Preview(decoration, decorationImagePreview);
      // Converting the GameObject to bool records whether Preview returned a live model, before
      // ghost is reassigned.
      bool customModel = ghost;
      if(!ghost) {
        // Fallback ghost: a 0.35 m sphere for a light, or a 1.1 × 0.75 × 0.15 box multiplied by
        // the decoration's scale for other kinds.
        ghost = GameObject.CreatePrimitive(decoration.kind=="Light"?PrimitiveType.Sphere:PrimitiveType.Cube);
        // Removes the primitive's default collider, so the ghost adds no physics shape to the
        // scene.
        UnityEngine.Object.Destroy(ghost.GetComponent<Collider>());
        ghost.transform.localScale = decoration.kind=="Light"?Vector3.one*.35f:new Vector3(1.1f,.75f,.15f)*decoration.scale;
      }
      if(decoration.kind == "Light") {
        GameObject lightRoot = new GameObject("Light preview");
        lightRoot.transform.SetParent(ghost.transform, false);
        // A custom model places the preview light at its emitter position. The fallback sphere
        // uses its own centre.
        lightRoot.transform.localPosition = customModel ? WeaverLightVisual.EmitterPosition(WeaverWorldDecoration.ModelAsset(
          decoration)) : Vector3.zero;
        var light=lightRoot.AddComponent<Light>(); light.type=LightType.Point;
        light.color=new Color(decoration.color.x,decoration.color.y,decoration.color.z); light.intensity=decoration.intensity;
        // The preview light follows the draft's colour, intensity, range and enabled flag, but
        // never casts shadows.
        light.enabled = decoration.enabled; light.range=decoration.range; light.shadows=LightShadows.None;
      }
      // The ghost starts hidden and the admin window closes.
      ghost.SetActive(false); Open=false;
    } }
    /// <summary>
    /// Assumes decoration is non-null, as it was when BeginDecorationPlacement started the
    /// placement. The placed point and yaw are written into the draft before it is sent.
    /// </summary>
    void ConfirmDecorationPlacement() {
      decoration.position=Data(placementPoint); decoration.yaw=yaw;
      Send(new Packet { op="worldDecorationSave", json=Transport.Json(decoration, false) });
    }

    public void ShowWorldNote(Packet packet) {
      worldNoteTitle = packet.a;
      worldNoteText = packet.text;
      worldNoteScroll = Vector2.zero;
      // Centres a window of up to 700×460, keeping a 10 px margin. On a 1920×1080 screen it sits
      // at (610, 310) at full size. On a 600 px wide screen x is max(10, −50) = 10 and the width
      // is min(700, 580) = 580.
      worldNoteWindow = new Rect(Mathf.Max(10f, (Screen.width - 700) / 2f), Mathf.Max(10f, (Screen.height - 460) / 2f),
        Mathf.Min(700, Screen.width - 20), Mathf.Min(460, Screen.height - 20));
      Open = false;
    }
    /// <summary>
    /// Returns true while a note is open, so the caller can treat the note as holding input. Escape
    /// closes it.
    /// </summary>
    bool UpdateWorldNote() {
      if(!HasWorldNote) return false;
      if(Input.GetKeyDown(KeyCode.Escape)) CloseWorldNote();
      return true;
    }
    /// <summary>
    /// Clearing the title makes HasWorldNote false. The closing frame is recorded in EscapeFrame.
    /// </summary>
    void CloseWorldNote() { worldNoteTitle = ""; worldNoteText = ""; EscapeFrame = Time.frameCount; ReleaseInput(); }
    void DrawWorldNote() {
      worldNoteWindow = GUI.Window(512507, worldNoteWindow, _ => {
        DrawMenuFrame(new Rect(0, 0, worldNoteWindow.width, worldNoteWindow.height));
        GUILayout.BeginArea(new Rect(18, 16, worldNoteWindow.width-36, worldNoteWindow.height-32));
        GUILayout.BeginHorizontal();
        GUILayout.Label(worldNoteTitle, heading);
        GUILayout.FlexibleSpace();
        float closeWidth = TextButtonWidth("Close", 70);
        if(GUILayout.Button("Close", GUILayout.Width(closeWidth),
          GUILayout.MinHeight(TextButtonHeight("Close", closeWidth)))) CloseWorldNote();
        GUILayout.EndHorizontal();
        GUILayout.Label("WORLD NOTE", small);
        GUILayout.Space(10);
        worldNoteScroll = GUILayout.BeginScrollView(worldNoteScroll);
        // Rich text is off, so markup in the note shows literally. The body font is never smaller
        // than 16.
        GUIStyle body = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false,
          fontSize = Mathf.Max(16, MenuTextSize) };
        GUILayout.Label(worldNoteText, body);
        GUILayout.EndScrollView();
        GUILayout.Label("Esc to close", small);
        GUILayout.EndArea();
        // Only the top 30 px strip of the window acts as a drag handle.
        GUI.DragWindow(new Rect(0, 0, worldNoteWindow.width, 30));
      }, "");
    }

    void DrawWorldGroups() {
      GUILayout.Label("World-object groups", heading);
      GUILayout.Label("Group placed lights, images, notes and camera points. Groups move or duplicate objects together without creating new light types or media files.", small);
      groupSearch = Field("Find group", groupSearch);
      // Shows groups whose name contains the search text, ignoring case, and highlights the one
      // being drafted. Clicking a group replaces the draft with Copy of it.
      foreach(var item in p.View.world.objectGroups.Where(x => x.name.IndexOf(groupSearch,
        StringComparison.OrdinalIgnoreCase) >= 0)) {
        if(GUILayout.Button(item.name + " · " + item.members.Count + " objects" + (item.locked ? " · Locked" : ""),
          groupDraft?.id == item.id ? playerTabSelected : playerTabStyle)) groupDraft = Copy(item);
      }
      GUILayout.BeginHorizontal();
      WorkshopButton("New group", () => groupDraft = new WorldObjectGroup());
      WorkshopButton("Select objects in world", BeginWorldSelection);
      GUILayout.EndHorizontal();
      if(worldSelection.Count > 0) WorkshopButton("New group from " + worldSelection.Count +
        " selected objects", NewGroupFromSelection);
      if(groupDraft == null) return;
      BeginPanel();
      groupDraft.name = Field("Group name", groupDraft.name);
      groupDraft.locked = MenuToggle(groupDraft.locked, "Lock group against editing, moving or deleting its objects");
      groupDraft.hideMarkers = MenuToggle(groupDraft.hideMarkers,
        "Hide this group's editor markers (not the world objects)");
      // The lock state comes from the saved group, not the draft. Ticking Lock affects member
      // editing only after a save. A draft with no saved match gives a null current and locked
      // false.
      WorldObjectGroup current = p.View.world.objectGroups.Find(x => x.id == groupDraft.id);
      bool locked = current?.locked == true;
      if(locked) GUILayout.Label("Save this group unlocked before changing members. A locked camera point locks its entire shot against other edits.", small);
      groupMemberSearch = Field("Find object", groupMemberSearch);
      bool oldEnabled = GUI.enabled;
      GUI.enabled = oldEnabled && !locked;
      groupMemberScroll = GUILayout.BeginScrollView(groupMemberScroll, GUILayout.Height(250));
      int visible = 0;
      foreach(var choice in WorldGroups.Objects(p.View.world)) {
        string label = ObjectLabel(choice);
        if(label.IndexOf(groupMemberSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
        // Counts matches only. The 151st match prints the hint and stops the list, so at most 150
        // rows are drawn.
        if(++visible > 150) {
          GUILayout.Label("Search to narrow the first 150 matching objects.", small);
          break;
        }
        WorldObjectGroup inGroup = WorldGroups.GroupFor(p.View.world, choice);
        bool selected = groupDraft.members.Any(x => x.Key == choice.Key);
        // An object can be toggled only if it is in no group or already in this one. For any other
        // object the row is disabled and names the owning group.
        bool owned = inGroup == null || inGroup.id == groupDraft.id;
        GUI.enabled = oldEnabled && !locked && owned;
        bool value = MenuToggle(selected, label + (owned ? "" : " · In " + inGroup.name));
        if(value != selected) {
          // Members are matched by Key. Adding stops at 600 members, so ticking a row at the cap
          // leaves the list unchanged.
          if(value && groupDraft.members.Count < 600) groupDraft.members.Add(Copy(choice));
          else if(!value) groupDraft.members.RemoveAll(x => x.Key == choice.Key);
        }
      }
      GUILayout.EndScrollView();
      GUI.enabled = oldEnabled;
      GUILayout.Label(groupDraft.members.Count + " members · Each object can belong to one group.", small);
      WorkshopButton("Save group", () => Send(new Packet { op="objectGroupSave", json=Transport.Json(groupDraft, false) }));
      groupOffset = StepVector("Move / duplicate offset (metres)", groupOffset, 1f);
      // Move, duplicate and remove need a saved, unlocked group. They send only its id and offset,
      // so the server acts on its stored members.
      GUI.enabled = oldEnabled && current != null && !locked;
      GUILayout.BeginHorizontal();
      WorkshopConfirm("Move saved group", () => Send(new Packet { op="objectGroupMove", id=groupDraft.id, position=groupOffset }));
      WorkshopConfirm("Duplicate saved group", () => Send(new Packet { op="objectGroupDuplicate", id=groupDraft.id, position=groupOffset }));
      GUILayout.EndHorizontal();
      WorkshopConfirm("Remove group only — keep objects", () => Send(new Packet { op="objectGroupDelete", id=groupDraft.id }));
      GUI.enabled = oldEnabled;
      GUILayout.Label("Save member changes first. Duplicating a complete camera shot copies its cues; selecting only some cameras creates a partial shot without the original cues. Moves are bounded to 500 m per axis.", small);
      EndPanel();
    }

    /// <summary>
    /// Keeps only selected objects that still exist in the world and have no group. If none remain
    /// it throws; otherwise it ends the selection and opens a new draft with those members.
    /// </summary>
    void NewGroupFromSelection() {
      var members = worldSelection.Where(x => WorldGroups.Exists(p.View.world, x) && WorldGroups.GroupFor(
        p.View.world, x) == null).Select(Copy).ToList();
      if(members.Count == 0) throw new InvalidOperationException("Select objects that are not already in another group.");
      EndWorldSelection(false);
      groupDraft = new WorldObjectGroup { members = members };
      tab = "World"; worldPage = 6; scenePage = 4; Open = true;
      p.Status = "Name this group and save it. Objects already in other groups were excluded.";
    }

    /// <summary>
    /// Mirrors every picker message to p.Status. The error flag only marks how the message is
    /// styled.
    /// </summary>
    void SetDecorationImageMessage(string message, bool error = false) {
      decorationImageMessage = message; decorationImageError = error; p.Status = message;
    }
    void ClearDecorationImagePreview() {
      if(decorationImagePreview) UnityEngine.Object.Destroy(decorationImagePreview);
      decorationImagePreview = null;
    }
    /// <summary>
    /// Returns every image-picker field to its empty state and destroys the preview texture. It is
    /// called before any draft swap or delete.
    /// </summary>
    void ResetDecorationImagePicker() {
      ClearDecorationImagePreview();
      decorationImageBrowser = false;
      decorationImageMessage = "";
      decorationImageError = false;
      decorationImageListMessage = "";
      decorationImageSearch = "";
      decorationImagePage = 0;
      decorationImageFiles.Clear();
      decorationImageFolders.Clear();
    }
  }
}
