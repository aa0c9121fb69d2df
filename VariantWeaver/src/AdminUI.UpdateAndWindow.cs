/*
 * Runs the admin editor each frame: Update handles input and world placement, and Draw renders the
 * IMGUI windows. Update walks a priority chain in which camera modes, world selection, notes,
 * boards, teleport requests and vendors can each claim the frame and stop the rest, and Escape
 * then closes the topmost open layer. Place, EndPlacement and EnsurePlacementDraft share the
 * placement kind, ghost, yaw and click-held state that Update reads to raycast from the screen
 * centre and send the draft to be saved. Draw builds the numberScope key prefix and swaps in the
 * menu skin before DrawMenu and DrawWindow lay out the tabs, and Number combines that prefix with
 * a per-draw counter to keep each field's edit text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;
using static Terminal;
using UnityEngine.Networking;
namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Per-frame input handler. Every early return below ends the frame's work, so a step
        /// placed after one of them only runs when nothing earlier has claimed the frame.
        /// </summary>
        public void Update()
        {
            if (UpdatePlayerMenuPreview()) return;
            UpdateZoneWalls(); TickMediaUI();
            // While a scene camera, camera placement or spectate view is active, any placement in
            // progress is cancelled and the quest tracker is hidden, so nothing is placed from the
            // wrong viewpoint.
            if (SceneClient.CameraActive || SceneCameraPlacement.Active || AdminSpectateClient.Active)
            {
                if (Placing) EndPlacement();
                if (questTracker != null) questTracker.Hide();
                return;
            }
            // If the object being placed has been removed or replaced since placement started,
            // EnsurePlacementDraft stops placement and this frame does nothing more.
            if (Placing && !EnsurePlacementDraft()) return;
            if (UpdateWorldSelection()) return;
            TickLightPlacement();
            if (UpdateWorldNote()) return;
            if (UpdatePropHuntBoard()) return;
            if (UpdateTeleportRequest()) return;
            UpdateNpcPreviewVisibility();
            if (UpdateVendor()) return;
            TickGraphRecovery();
            UpdateQuestTracker();
            TickQuestHud(); UpdatePreview(); if (!CanViewWorldMarkers) worldMarkers = false; UpdateEggs();
            UpdateInventoryRequest();
            // Zone viewing ends on its own if the menu reopens, the zones.edit permission is lost
            // or the zone is cleared.
            if (viewingZone && (Open || !p.Can("zones.edit") || zone == null)) viewingZone = false;
            // Key handling below only runs while the game window has focus.
            if (!Application.isFocused || UpdateInspectMode()) return;
            if (viewingZone && Input.GetKeyDown(KeyCode.Escape)) { ReturnFromZoneView(); return; }
            if (ViewingWorldMarkers && Input.GetKeyDown(KeyCode.Escape)) { ReturnFromWorldMarkers(); return; }
            DialogueKeys();
            // Escape closes only the topmost layer: the inventory layer first, then the card
            // dropdown, then the picker, and the whole menu only when none of these is open. It is
            // skipped while a dialogue is showing.
            if (Open && Dialogue == null && Input.GetKeyDown(KeyCode.Escape))
            {
                // Records the frame in which Escape was used by this menu.
                EscapeFrame = Time.frameCount;
                if (inventoryOpen)
                {
                    // CloseInventoryAdminLayer returns false when it had nothing to close, and
                    // then the inventory window itself is closed and reset.
                    if (!CloseInventoryAdminLayer()) { inventoryOpen = false; ResetInventoryAdmin(); }
                    resetGuiFocus = true;
                }
                else if (cardDropdown != null) { cardDropdown = null; resetGuiFocus = true; }
                else if (picker != null) { picker = null; resetGuiFocus = true; }
                else { Open = false; }
                return;
            }
            // An empty placement string means nothing is being placed, so the placement controls
            // below are skipped.
            if (placement == "") return;
            if (Input.GetKeyDown(KeyCode.Escape)) { EscapeFrame = Time.frameCount; EndPlacement(); Open = true; return; }
            // With Shift held, each press of Q or E turns the ghost by a fixed 15 degrees. Without
            // Shift, holding the key turns it at 60 degrees per second using unscaled time, so it
            // still turns while time scale is zero; at 60 fps that is about 1 degree per frame.
            if (Input.GetKey(KeyCode.LeftShift))
            {
                if (Input.GetKeyDown(KeyCode.Q)) yaw -= 15f;
                if (Input.GetKeyDown(KeyCode.E)) yaw += 15f;
            }
            else
            {
                if (Input.GetKey(KeyCode.Q)) yaw -= 60f * Time.unscaledDeltaTime;
                if (Input.GetKey(KeyCode.E)) yaw += 60f * Time.unscaledDeltaTime;
            }
            Camera cam = Utils.GetMainCamera();
            if (!cam) return;
            // Casts from the centre of the screen, not from the mouse, up to 150 units, against
            // world and building layers only.
            Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
            bool hit = Physics.Raycast(
                ray,
                out RaycastHit hitInfo,
                150f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"));
            // && binds tighter than ||, so a placement pinned to an anchor keeps its point when
            // the ray misses, but only if the previous frame was valid. Once a frame turns
            // invalid, the anchor is ignored until the ray hits again.
            if (hit || placementAnchored && placementValid)
            {
                placementPoint = PlacementPosition(hit ? hitInfo.point : placementAnchor);
                placementValid = true;
                // Vendor placement is limited to 12 units from the local player. A point further
                // away hides the ghost and shows a status message instead of allowing the click.
                if (vendorPlacementActive && Vector3.Distance(Player.m_localPlayer.transform.position, placementPoint) > 12f)
                {
                    placementValid = false; if (ghost) ghost.SetActive(false);
                    p.Status = "Move closer. Place your vendor within 12 metres."; return;
                }
                if (ghost)
                {
                    ghost.SetActive(true);
                    // Lifts the ghost so its centre sits above the surface. An NPC rises by its
                    // scale, and a chest by 0.35 × scale, for example 0.7 for a chest of scale 2.
                    // Other kinds sit at the point itself.
                    ghost.transform.position = placementPoint + (placement == "npc" ? Vector3.up * npc.scale : placement == "chest" ? Vector3.up * 0.35f * chest.scale : Vector3.zero);
                    ghost.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                }
                // placingClickHeld is set by Place, so the click that started placement cannot
                // also place the object. It is cleared once the mouse button is released.
                if (!PlacementHandles && !placingClickHeld && Input.GetMouseButtonDown(0))
                {
                // Light-preset and vendor placements finish through their own confirm methods and
                // return, skipping the duplicate/end step below.
                if (lightPresetPlacement) { ConfirmLightPresetPlacement(); return; }
                if (vendorPlacementActive) { ConfirmVendorPlacement(); return; }
                // NPCs, spawners, chests and the fallback zone case store the point and yaw on the
                // draft and send it as a save packet. The remaining kinds go to their own confirm
                // methods.
                if (placement == "npc") { npc.position = Plugin.Data(placementPoint); npc.yaw = yaw; Send(new Packet(){ op = "saveNpc", json = Transport.Json(npc, false) }); }
                else if (placement == "spawner") { spawner.position = Plugin.Data(placementPoint); spawner.yaw = yaw; Send(new Packet(){ op = "saveSpawner", json = Transport.Json(spawner, false) }); }
                else if (placement == "chest") { chest.position = Plugin.Data(placementPoint); chest.yaw = yaw; Send(new Packet(){ op = "saveChest", json = Transport.Json(chest, false) }); }
                else if (placement == "decoration") ConfirmDecorationPlacement();
                else if (placement == "scoreboard") ConfirmPropHuntPlacement();
                else if (placement == "portal") ConfirmWarpPortalPlacement();
                else if (placingPropHuntArena) ConfirmPropHuntArenaPlacement();
                else { zone.position = Plugin.Data(placementPoint); zone.yaw = yaw; Send(new Packet(){ op = "saveZone", json = Transport.Json(zone, false) }); }
                    // Holding Shift on the click keeps placement running for another copy.
                    // Otherwise placement ends and the menu reopens.
                    if (Input.GetKey(KeyCode.LeftShift)) DuplicatePlacement(); else { EndPlacement(); Open = true; }
                }
            }
            else
            {
                placementValid = false;
                if (ghost) ghost.SetActive(false);
            }
            // Only a full release of the left button re-arms placement clicks.
            if (!Input.GetMouseButton(0)) placingClickHeld = false;
        }

        /// <summary>
        /// Starts placing an object of the given kind. It ends any earlier placement first, so its
        /// ghost is destroyed, then closes the menu and starts from the draft's saved yaw.
        /// </summary>
        void Place(string kind)
        {
            inspectEnabled = false; viewingZone = false; EndPlacement(); placementAnchored = false; placementHeight = 0f; placementAxis = -1; placement = kind; Open = false; placingClickHeld = true; yaw = kind == "chest" ? chest.yaw : kind == "spawner" ? spawner.yaw : kind == "npc" ? npc.yaw : zone.yaw;
            ghost = GameObject.CreatePrimitive(kind == "chest" ? PrimitiveType.Capsule : kind == "spawner" ? PrimitiveType.Cylinder : kind == "npc" ? PrimitiveType.Capsule : zone.shape == "Sphere" ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            // The primitive comes with a collider on the Default layer, which the placement
            // raycast includes. Removing it stops the ray from hitting the ghost itself.
            UnityEngine.Object.Destroy(ghost.GetComponent<Collider>());
            // A sphere zone treats size.x as a radius, so a zone with size.x of 5 gets a ghost 10
            // units across. Other zones use their full size vector.
            ghost.transform.localScale = kind == "chest" ? new Vector3(1.0f, 0.7f, 0.6f) * chest.scale : kind == "spawner" ? new Vector3(.55f, .85f, .55f) : kind == "npc" ? new Vector3(.6f, 1f, .6f) * npc.scale : zone.shape == "Sphere" ? Vector3.one * zone.size.x * 2f : Plugin.Unity(zone.size);
            var shader = Shader.Find("Sprites/Default");
            // The ghost is tinted translucent only when the shader can be found. Otherwise it
            // keeps the primitive's default material.
            if (shader) ghost.GetComponent<Renderer>().material = new Material(shader) { color = new Color(0.1f, 0.9f, 0.8f, 0.2f) };
            // The ghost stays hidden until Update finds a valid point for it.
            ghost.SetActive(false);
            // Zone ghosts are never rendered. While placing a zone, DrawMenu draws zone overlays
            // instead.
            if (kind == "zone") ghost.GetComponent<Renderer>().enabled = false;
        }

        /// <summary>
        /// Resets all placement state, including the light and vendor modes, and destroys the
        /// ghost. Setting resetGuiFocus makes the next DrawMenu clear IMGUI hot and keyboard
        /// control.
        /// </summary>
        void EndPlacement()
        {
            placingPropHuntArena = false;
            EndLightPlacement();
            vendorPlacementActive = false; vendorPlacementShop = ""; vendorPlacementDeed = null;
            placement = ""; placementValid = false; placementAnchored = false; placementHeight = 0f; placementAxis = -1; placingClickHeld = false; resetGuiFocus = true;
            if (ghost) UnityEngine.Object.Destroy(ghost); ghost = null;
        }
        /// <summary>
        /// Checks that the draft for the current placement kind still exists. Any kind not listed
        /// here counts as invalid. A light-preset placement also needs a Light decoration with a
        /// preset id.
        /// </summary>
        bool EnsurePlacementDraft()
        {
            if (!Placing) return false;
            bool draftValid = placement == "npc" ? npc != null :
                placement == "chest" ? chest != null :
                placement == "spawner" ? spawner != null :
                placement == "zone" ? zone != null :
                placement == "decoration" ? decoration != null :
                placement == "portal" ? warpPortal != null :
                placement == "scoreboard" ? propHuntDraft != null : false;
            bool lightAvailable = !(lightPresetPlacement && (placement != "decoration" || decoration?.kind != "Light" || string.IsNullOrEmpty(decoration.lightPresetId)));
            if (draftValid && lightAvailable) return true;
            EndPlacement(); Open = true;
            p.Status = "Placement stopped because its draft changed. Select the object and place it again.";
            return false;
        }

        /// <summary>
        /// Hides the menu so the selected zone can be walked around. Without a zone or the
        /// zones.edit permission nothing happens.
        /// </summary>
        void ViewZone()
        {
            if (zone != null && p.Can("zones.edit"))
            {
                inspectEnabled = false;
                EndPlacement(); viewingZone = true; Open = false;
            }
        }

        /// <summary>
        /// Returns to the Zones tab with the menu open, and records the Escape frame like the other
        /// Escape paths.
        /// </summary>
        void ReturnFromZoneView()
        {
            viewingZone = false;
            EscapeFrame = Time.frameCount;
            tab = "Zones";
            Open = true;
        }

        /// <summary>
        /// Draws with the menu skin and restores the previous skin in finally, even if draw throws.
        /// </summary>
        internal void DrawOverlay(Action draw)
        {
            Setup();
            GUISkin save = GUI.skin;
            GUI.skin = menuSkin;
            try { draw(); }
            finally { GUI.skin = save; }
        }
        public void Draw()
        {
            if (SceneClient.CameraActive || SceneCameraPlacement.Active || AdminSpectateClient.Active) return;
            // numberIndex restarts each draw. numberScope joins the tab, pages and selected ids,
            // so numeric edit state is keyed per screen and per selected object, and half-typed
            // text is not carried over to another selection.
            numberIndex = 0;
            numberScope = tab + ":" + worldPage + ":" + scenePage + ":" + scenePointIndex + ":" + decorationCategory + ":" + sceneCue?.id + ":" + sceneTrack?.id + ":" + lightPreset?.id + ":" + decoration?.id + ":" + npc?.id + ":" + spawner?.id + ":" + warp?.id + ":" + chest?.id + ":" + zone?.id + ":" + kit?.id + ":" + warpPortal?.id + ":" + propHuntDraft?.id + ":" + groupDraft?.id + ":" + selectedMedia + ":" + worldSelectionTarget?.Key;
            // Stored edit states are cleared in bulk once there are more than 4096, which keeps
            // the cache from growing without limit as scopes change.
            if (numberText.Count > 4096) numberText.Clear();
            Setup();
            GUISkin save = GUI.skin;
            GUI.skin = menuSkin;
            try
            {
            // These views are exclusive: the first active one is drawn alone and the main menu is
            // skipped.
            if (PlayerMenuPreviewActive || PlayerMenuPreviewPending) { DrawPlayerMenuPreview(); return; }
            if (WorldSelectionActive) { DrawWorldSelection(); return; }
            if (HasWorldNote) { DrawWorldNote(); return; }
            if (HasPropHuntBoard) { DrawPropHuntBoard(); return; }
            if (HasTeleportRequest) { DrawTeleportRequest(); return; }
            if (HasVendor) { DrawVendor(); return; }
            DrawMenu();
            }
            finally { GUI.skin = save; }
        }

        void DrawMenu()
        {
            numberIndex = 0;
            if (PlayerMenuPreviewActive || PlayerMenuPreviewPending) { DrawPlayerMenuPreview(); return; }
            DrawInspectOverlay(); DrawQuestTracker(); DrawWorldMarkers();
            // Clearing both controls drops focus from any text field that was active when a layer
            // closed or placement ended.
            if (resetGuiFocus) { GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0; resetGuiFocus = false; }
            DrawPlacementControls();
            DrawPlacementFacing();
            if (viewingZone && zone != null)
            {
                DrawZoneOverlays(false);
                DrawTopNotice("Viewing zone: " + zone.name + " · " + (zone.enabled ? "Enabled" : "Disabled") + "\nMove and look normally · Esc returns to WeaverEditor", 600f, 30f, false);
            }
            else if (placement == "zone") DrawZoneOverlays(false);
            if (Open && ShowingPlayerMenu) DrawPlayerMenu();
            if (Open && !ShowingPlayerMenu)
            {
                // Restores the window rect saved before fullscreen. This runs before the sizing
                // below, so the restored position is still clamped to the screen.
                if (restoreWindowPending) { window = restoredWindow; restoreWindowPending = false; }
                if (fullscreen) window = new Rect(8f, 8f, Screen.width - 16f, Screen.height - 16f);
                else { window.width = Mathf.Min(1320f, Screen.width - 30f); window.height = Mathf.Min(850f, Screen.height - 30f); window.x = Mathf.Clamp(window.x, 0f, Screen.width - window.width); window.y = Mathf.Clamp(window.y, 0f, Screen.height - window.height); }
                // The main window is disabled while a picker, dialogue, inventory or publish
                // review is open above it. The previous enabled state is restored right after.
                bool mainInteractive = GUI.enabled; GUI.enabled = mainInteractive && picker == null && Dialogue == null && !inventoryOpen && publishReview == null;
                window = GUI.Window(934011, window, DrawWindow, "");
                GUI.enabled = mainInteractive;
                if (picker != null)
                {
                    ClampPicker(); bool pickerInteractive = GUI.enabled; GUI.enabled = pickerInteractive && Dialogue == null;
                    pickerRect = GUI.Window(PickerWindowId, pickerRect, DrawPicker, ""); GUI.enabled = pickerInteractive;
                    // Keeps the picker above the main window.
                    GUI.BringWindowToFront(PickerWindowId);
                }
                if (tab == "Zones") DrawZoneOverlays(false);
                // The inventory window is sized and clamped the same way, with a 960×650 cap, and
                // brought to the front.
                if (inventoryOpen) { inventoryRect.width = Mathf.Min(960, Screen.width - 32); inventoryRect.height = Mathf.Min(650f, Screen.height - 40f); inventoryRect.x = Mathf.Clamp(inventoryRect.x, 0f, Screen.width - inventoryRect.width); inventoryRect.y = Mathf.Clamp(inventoryRect.y, 0f, Screen.height - inventoryRect.height); inventoryRect = GUI.Window(934014, inventoryRect, DrawInventoryWindow, ""); GUI.BringWindowToFront(934014); }
            }
            if (Dialogue != null) DrawConversation();
            if (ClientActions.Duty) DrawAdminDutyBadge();
            DrawPreview(); DrawPublishReview();
        }

        /// <summary>
        /// Builds the main window: a header, a sidebar of tabs, the content panel for the current
        /// tab, and a status bar. It disables its contents under the same modal layers as DrawMenu.
        /// </summary>
        void DrawWindow(int id)
        {
            bool mainContentEnabled = GUI.enabled; GUI.enabled = mainContentEnabled && picker == null && Dialogue == null && !inventoryOpen && publishReview == null;
            DrawMenuFrame(new Rect(0, 0, window.width, window.height));
            GUILayout.BeginArea(new Rect(18, 12, window.width - 36, window.height - 24));
            GUILayout.BeginHorizontal();
            Rect brand = GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f));
            DrawNavigationIcon(brand, "Weaver", true);
            GUILayout.Label("WeaverEditor", title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(fullscreen ? "Restore" : "Fullscreen", GUILayout.Width(TextButtonWidth(fullscreen ? "Restore" : "Fullscreen", 95f, null)))) ToggleFullscreen();
            if (GUILayout.Button("Refresh", GUILayout.Width(TextButtonWidth("Refresh", 85f, null)))) p.Net.Request(new Packet{ op = "hello", number = 9 });
            if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(32))) Open = false;
            GUILayout.EndHorizontal();
            GUILayout.Label("Admin tools  /  " + (tab == "Weaver" ? "WeaverEditor" : tab), small);
            GUILayout.Space(10);
            float statusHeight = AdminStatusHeight;
            GUILayout.BeginHorizontal(GUILayout.Height(AdminBodyHeight));
            float sidebarWidth = SidebarWidth;
            GUILayout.BeginVertical(framedPanel, GUILayout.Width(sidebarWidth));
            // Measures the version label so the tab list can take the rest of the sidebar height,
            // with a minimum of 60.
            float versionHeight = small.CalcHeight(new GUIContent(p.Info.Metadata.Version.ToString()), sidebarWidth - framedPanel.padding.horizontal) + small.margin.vertical;
            float navigationHeight = Mathf.Max(60f, AdminBodyHeight - framedPanel.padding.vertical - framedPanel.margin.vertical - versionHeight - 6f);
            navigationScroll = GUILayout.BeginScrollView(navigationScroll, false, false, GUIStyle.none, menuSkin.verticalScrollbar, GUILayout.Width(sidebarWidth - framedPanel.padding.horizontal), GUILayout.Height(navigationHeight));
            // The Costume tab needs admin.powers and the Content tab needs an admin view. Section
            // headers are placed before the first tab of each group.
            foreach (string item in tabs.Where(name => name != "Costume" || p.Can("admin.powers")).Where(name => name != "Content" || p.View.isAdmin))
            {
                if (item == "Dashboard") GUILayout.Label("HOME", small);
                else if (item == "NPCs") GUILayout.Label("WORLD", small);
                else if (item == "Quests") GUILayout.Label("CONTROL", small);
                else if (item == "Community") GUILayout.Label("SERVER", small);
                // Switching tab clears focus, scroll and search, and calls BeforeGraphSwitch
                // first.
                if (NavigationButton(item, item == "Weaver" ? "WeaverEditor" : item, tab == item)) { BeforeGraphSwitch(); GUI.FocusControl(null); tab = item; scroll = Vector2.zero; search = ""; }
            }
            GUI.backgroundColor = Color.white; GUILayout.EndScrollView();
            GUILayout.Label(p.Info.Metadata.Version.ToString(), small);
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            GUILayout.BeginVertical(framedPanel, GUILayout.ExpandHeight(true));
            if (tab == "Weaver")
            {
                // The Weaver page gets an outer scroll view unless it shows the graph view with no
                // quest builder open and its header, footer and 124 extra units fit inside
                // GraphBodyBudget.
                bool weaverScrolls = questBuilderOpen || graphView != 1 || graph == null || graphHeaderHeight + graphFooterHeight + 124 > GraphBodyBudget();
                // weaverPageScrolling is true only while DrawWeaver runs, and the finally resets
                // it even if drawing throws.
                weaverPageScrolling = weaverScrolls;
                try
                {
                    if (weaverScrolls) scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, menuSkin.verticalScrollbar, GUILayout.Height(GraphBodyBudget()));
                    DrawWeaver();
                    if (weaverScrolls) GUILayout.EndScrollView();
                }
                finally { weaverPageScrolling = false; }
            }
            else
            {
                scroll = GUILayout.BeginScrollView(scroll);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Other tabs draw in a centred column at least 120 wide.
                GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(120f, ContentPanelWidth - 24f)));
                switch (tab)
                {
                case "Dashboard": Dashboard(); break;
                case "Players": Players(); break;
                case "Costume": DrawCostume(); break;
                case "Items": Items(); break;
                case "NPCs": Npcs(); break;
                case "My Vendors": DrawMyVendors(); break;
                case "Zones": Zones(); break;
                case "Spawners": Spawners(); break;
                case "Chests": Chests(); break;
                case "Quests": QuestJournal(); break;
                case "Content": DrawContentWorkshop(); break;
                case "World": WorldTools(); break;
                case "Travel": Travel(); break;
                case "Community": Community(); break;
                case "Community hub": DrawSocialMenu(false); break;
                case "Roles": Roles(); break;
                case "History": History(); break;
                case "Mods": Mods(); break;
                case "Settings": DrawSettings(); break;
                }
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.EndScrollView();
                DrawCommunityFooter();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal(GUI.skin.box);
            GUILayout.Label(p.Status ?? "", small, GUILayout.MinHeight(statusHeight));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            // The drag strip covers the top 45 units but leaves out the right 300, where the
            // header buttons sit. Windows cannot be dragged in fullscreen or while disabled.
            if (GUI.enabled && !fullscreen) GUI.DragWindow(new Rect(0, 0, window.width - 300, 45));
            GUI.enabled = mainContentEnabled;
        }
        /// <summary>
        /// Saves the window before going fullscreen, because DrawMenu overwrites the window rect
        /// every frame while fullscreen is on. Leaving fullscreen sets a flag so the next DrawMenu
        /// puts the saved rect back.
        /// </summary>
        void ToggleFullscreen()
        {
            if (!fullscreen) restoredWindow = window; else restoreWindowPending = true;
            fullscreen = !fullscreen;
        }

        /// <summary>
        /// Returns whether the player holds the capability, and shows a notice in its place when
        /// they do not.
        /// </summary>
        bool Need(string cap)
        {
            if (p.Can(cap)) return true;
            GUILayout.Label("This section requires " + cap + ". Ask your server owner to grant it.");
            return false;
        }
        /// <summary>
        /// Text row where a null value is shown and returned as an empty string.
        /// </summary>
        string Field(string label, string value)
        {
            bool vertical = BeginFieldRow(label, 144f)
                ; value = GUILayout.TextField(value ?? "", GUILayout.MinWidth(0f)); EndFieldRow(vertical); return value;
        }
        /// <summary>
        /// Passes through the float version, so the value is narrowed to float precision.
        /// </summary>
        double Number(string label, double value, float labelWidth = 144f) => Number(label, (float)value, labelWidth);
        float Number(string label, float value, float labelWidth = 144f)
        {
            // The key combines scope, label and call order, so numeric fields must be drawn in the
            // same order every frame. Drawing one conditionally moves the keys of the fields after
            // it.
            string key = "weaver_number_" + numberScope + "_" + label + "_" + numberIndex++;
            if (!numberText.TryGetValue(key, out NumericEditState stored)) numberText[key] = stored = new NumericEditState();
            bool focused = GUI.GetNameOfFocusedControl() == key;
            // When a field that was being edited loses focus, its text is committed on the next
            // Repaint.
            if (stored.Editing && !focused && Event.current.type == EventType.Repaint) stored.Commit(value);
            stored.Synchronize(value);
            bool vertical = BeginFieldRow(label, labelWidth);
            Rect field = GUILayoutUtility.GetRect(new GUIContent("0"), GUI.skin.textField, GUILayout.MinWidth(48f), GUILayout.ExpandWidth(true));
            Event current = Event.current;
            // Enter, keypad Enter and Tab commit the text. Enter also drops focus and uses up the
            // event, while Tab leaves the event alone so focus can move on.
            if (focused && current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Tab))
            {
                stored.Commit(value);
                if (current.keyCode != KeyCode.Tab) { GUI.FocusControl(null); GUIUtility.keyboardControl = 0; current.Use(); }
            }
            NormalizeNumericKey(focused);
            GUI.SetNextControlName(key);
            // Input is limited to 48 characters.
            string text = GUI.TextField(field, stored.Text, 48);
            EndFieldRow(vertical); if (GUI.GetNameOfFocusedControl() == key) stored.Editing = true;
            if (text != stored.Text)
            {
                stored.Editing = true; stored.Edit(text); GUI.changed = true;
                Font measurement = GUI.skin.textField.font;
                // Dynamic fonts are asked to build glyphs for the new text so it can be drawn
                // straight away.
                if (measurement && measurement.dynamic) measurement.RequestCharactersInTexture(text, GUI.skin.textField.fontSize, GUI.skin.textField.fontStyle);
            }
            // While editing, returns the parsed text. Text that does not parse returns the
            // caller's value unchanged.
            return stored.Editing && NumericText.TryFloat(stored.Text, out float parsed) ? parsed : value;
        }
        static void NormalizeNumericKey(bool focused)
        {
            Event current = Event.current;
            // Unity's IMGUI often emits no committed text event for the
            // number-pad decimal key. Preserve its intent when the field is focused.
            if (!focused || current.type != EventType.KeyDown || current.character != 0
                || current.control || current.command || current.alt) return;
            // Only applies with no modifier held and no character already set. Giving the event a
            // '.' lets the following TextField insert it.
            if (current.keyCode == KeyCode.KeypadPeriod) current.character = '.';
        }
        Vec Vector(string label, Vec value)
        {
            // X, Y and Z go on one line when the content area is at least 360 wide, and stack
            // otherwise.
            GUILayout.Label(label); bool horizontal = MenuContentWidth >= 360f;
            if (horizontal) GUILayout.BeginHorizontal();
            value.x = Number("X", value.x, 20f); value.y = Number("Y", value.y, 20f); value.z = Number("Z", value.z, 20f);
            if (horizontal) GUILayout.EndHorizontal(); return value;
        }
        void Button(string label, Action action)
        {
            // Width is capped at the content width, and the height grows, from 34, to fit text
            // that wraps at that width.
            float buttonWidth = Mathf.Min(MenuContentWidth, TextButtonWidth(label, 110f, null));
            if (GUILayout.Button(label, GUILayout.Width(buttonWidth), GUILayout.MinHeight(TextButtonHeight(label, buttonWidth, 34f, null)))) action();
        }
        void Pick(string label, string value, Action<string> selected, params IEnumerable<(string id, string name)> items)
        {
            // The items are turned into a list only once, so the lookup and the picker share it.
            var options = items as IList<(string id, string name)> ?? items.ToList();
            var current = options.FirstOrDefault(x => x.id == value);
            bool vertical = BeginFieldRow(label, 144f);
            // An id with no match gives a default tuple whose name is null, so the raw value is
            // shown. An empty value shows "Select…".
            string text = string.IsNullOrEmpty(value) ? "Select…" : PickerLabel(current.name ?? value);
            if (PickerButton(text, null)) OpenPicker(label, selected, options);
            EndFieldRow(vertical);
        }
        void ItemPicker(string label, string value, Action<string> select)
        {
            // Item choices come from CatalogPicker with the "Item" category.
            CatalogPicker(label, value, select, "Item");
        }
        void GraphPicker(string label, string value, Action<string> select)
        {
            // Each graph is listed by name and revision, for example "Intro  r3".
            Pick(label, value, select, p.View.world.graphs.Select(g => (g.id, g.name + "  r" + g.revision)));
        }
    }
}
