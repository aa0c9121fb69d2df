/*
 * Draws the admin window's spawner editor, world tools pages, storage overview, undo list and
 * cleanup panel, and runs the in-world spawner egg markers, marker labels and aim-to-inspect mode.
 * Edits change only the selected `spawner` object until a Send or p.Net.Request packet carries
 * them to the server. Replies come back through ShowStorageSummary, ShowInspection and fields such
 * as spawnerStatusText and CleanupPreview. Periodic work in UpdateEggs and UpdateInspectMode is
 * throttled against p.Now. Entering world markers or inspect mode closes the window and ends
 * placement, and Escape from either mode reopens the World tab.
 */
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
        /// Picking an entry in the browser selects the result of Copy on the matching world
        /// spawner, so the fields below edit that selection until Save sends it as JSON. First
        /// throws if the id is not in p.View.world.spawners.
        /// </summary>
        private void Spawners()
        { if (!Need("spawners.edit")) return; GUILayout.Label("Creature and boss spawners", heading); GUILayout.Label("Egg markers are visible in this tab or with World markers enabled. Changes affect future spawns. Each spawner keeps its own cooldown and living-creature limit.", small); Button("New spawner", delegate { SelectSpawner(new Spawner()); }); EntityBrowser("Spawner", spawner?.id, id => SelectSpawner(Copy(p.View.world.spawners.First(s => s.id == id)))); if (spawner == null) return; GUILayout.BeginHorizontal(); GUILayout.Label(spawner.name, heading); GUILayout.FlexibleSpace(); GUILayout.Label(SavedLabel("spawner", spawner.id, Transport.Json(spawner, false)), small); GUILayout.EndHorizontal();
            // The live status is shown only when its id matches the selected spawner, so a reply
            // for a previously selected spawner is not shown against this one.
            BeginPanel(); GUILayout.Label(spawnerStatusId == spawner.id ? spawnerStatusText : "Live status appears after saving.", small, GUILayout.MinHeight(36f)); EndPanel();
            if (Section("spawner:creature", "Creature", true, spawner.prefab)) { BeginPanel(); spawner.name = Field("Spawner name", spawner.name); spawner.enabled = MenuToggle(spawner.enabled, "Spawner enabled"); Pick("Creature / boss", spawner.prefab, v => spawner.prefab = v, p.Catalog.Entries.Where(e => e.kind == "Creature").Select(e => (e.id, e.name + " · " + e.id))); spawner.displayName = Field("Creature name", spawner.displayName); EndPanel(); }
            // Level is truncated from the float field and is not clamped here, despite the 1–10
            // label.
            if (Section("spawner:stats", "Appearance and stats", false, "Level " + spawner.level + " · size ×" + spawner.scale.ToString("0.##"))) { BeginPanel(); spawner.scale = Number("Size ×", spawner.scale); spawner.maxHealth = Number("Health", spawner.maxHealth); GUILayout.Label("Health 0 uses normal health. A positive value sets exact maximum health, including star level.", small); spawner.damage = Number("Damage ×", spawner.damage); spawner.level = (int)Number("Level (1–10)", spawner.level); GUILayout.Label("Level 1 is zero stars; level 2 is one star. Modded creatures may behave differently.", small); EndPanel(); }
            // Count and maximum alive are truncated to int. Cooldown is passed to Number as float,
            // so very fine fractions of the stored value may not survive an edit.
            if (Section("spawner:trigger", "Spawn settings", true, spawner.count + " creatures · " + spawner.cooldown.ToString("0.###") + " s cooldown")) { BeginPanel(); spawner.count = (int)Number("Spawn count", spawner.count); spawner.maxAlive = (int)Number("Maximum alive", spawner.maxAlive); spawner.radius = Number("Spawn radius", spawner.radius); spawner.cooldown = Number("Cooldown (s)", (float)spawner.cooldown); GUILayout.Label("A graph, zone or Spawn now triggers this spawner. Cooldown 0 removes the delay. Maximum alive still limits the group.", small); EndPanel(); }
            DrawSpawnerPatrol();
            // Kit selection appears only for Add or Replace. The edit button opens a copy of the
            // kit on the Community tab and resets scroll so the kit editor starts at the top.
            if (Section("spawner:loot", "Loot", false, spawner.lootMode)) { BeginPanel(); Pick("Loot mode", spawner.lootMode, v => spawner.lootMode = v, new[] { "Default", "Add", "Replace" }.Select(s => (s, s))); if (spawner.lootMode != "Default") { Pick("Loot kit", spawner.lootKit, v => spawner.lootKit = v, p.View.world.kits.Select(k => (k.id, k.name))); var reward = p.View.world.kits.FirstOrDefault(k => k.id == spawner.lootKit); if (reward != null) { GUILayout.Label(reward.items.Count + " entries · " + KitEditing.Total(reward) + " items", small); if (p.Can("kits.edit")) Button("Edit loot kit", delegate { SelectKit(Copy(reward)); tab = "Community"; scroll = Vector2.zero; }); } } GUILayout.Label("Add keeps the creature's normal drops. Replace uses the kit's quantities instead.", small); EndPanel(); }
            if (Section("spawner:placement", "Placement", false, "")) { BeginPanel(); spawner.position = Vector("Position", spawner.position); spawner.yaw = Number("Rotation", spawner.yaw); EndPanel(); }
            DrawEntityDependencies("Spawner", spawner.id);
            // Trigger sends only the saved id, so unsaved edits do not affect that spawn.
            // Duplicate gives the copy a fresh id and resets nextAllowed to 0, leaving it unsaved
            // until Save. Delete clears the selection as soon as the packet is sent.
            GUILayout.BeginHorizontal(); Button("Place egg in world", delegate { Place("spawner"); }); Button("Use my position", delegate { spawner.position = Plugin.Data(Player.m_localPlayer.transform.position); }); Button("Save spawner", delegate { Send(new Packet { op = "saveSpawner", json = Transport.Json(spawner, false) }); }); GUILayout.EndHorizontal(); Button("Trigger saved spawner now", delegate { p.Net.Request(new Packet { op = "triggerSpawner", id = spawner.id }); }); Button("Duplicate", delegate { var c = Copy(spawner); c.id = Id.New(); c.name += " copy"; c.nextAllowed = 0; SelectSpawner(c); }); ConfirmButton("Delete spawner", delegate { Send(new Packet { op = "deleteSpawner", id = spawner.id }); spawner = null; }); }
        private void QuestJournal()
        { DrawVikingQuests(); }
        private string QuestCountdown(double expires)
        {
            // Remaining time is corrected by serverClockOffset, rounded up and clamped at 0. For
            // example, 3725.2 s becomes 3726 and shows "01:02:06", while 90000 s shows "1d
            // 01:00:00". Anything at or below zero shows "Timer ended".
            double seconds=Math.Max(0,Math.Ceiling(expires-p.Now-serverClockOffset)); if(seconds==0)return"Timer ended"; TimeSpan t=TimeSpan.FromSeconds(seconds); return(t.Days>0?t.Days+"d ":"")+t.Hours.ToString("00")+":"+t.Minutes.ToString("00")+":"+t.Seconds.ToString("00");
        }
        private void ClearEggs()
        {
            // The Unity truth test skips markers whose GameObject is already destroyed.
            foreach (var e in eggMarkers.Values) if (e) UnityEngine.Object.Destroy(e);
            eggMarkers.Clear();
            // Clearing the selection and status, and zeroing nextSpawnerStatus, lets the next
            // selected spawner request its status right away without showing an old reply.
            spawner = null;
            spawnerStatusId = "";
            spawnerStatusText = "";
            nextSpawnerStatus = 0;
        }
        private void UpdateEggs()
        {
            // && binds tighter than ||, so markers show with spawner edit permission and either
            // world markers on or the window open on the Spawners tab.
            bool visible = p.Can("spawners.edit") && (worldMarkers || Open && tab == "Spawners");
            // While the Spawners tab shows a selected spawner, status is requested at most once
            // every 2 seconds.
            if (Open && tab == "Spawners" && p.Can("spawners.edit") && spawner != null && p.Now >= nextSpawnerStatus)
            { nextSpawnerStatus = p.Now + 2; p.Net.Request(new Packet { op = "spawnerStatus", id = spawner.id }); }
            // Iterates a ToArray snapshot because removing from eggMarkers while enumerating it
            // would throw. Markers for spawners no longer in the world are destroyed.
            foreach (var pair in eggMarkers.ToArray())
                if (!p.View.world.spawners.Any(s => s.id == pair.Key))
                { if (pair.Value) UnityEngine.Object.Destroy(pair.Value); eggMarkers.Remove(pair.Key); }
            foreach (var s in p.View.world.spawners)
            {
                // Markers are created only while visible. Once created they are kept and just
                // deactivated when hidden.
                if (!eggMarkers.TryGetValue(s.id, out var egg) && visible)
                {
                    egg = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // Removing the collider keeps the marker out of physics and out of the inspect
                    // raycast.
                    egg.name = "WeaverEditor spawner marker"; UnityEngine.Object.Destroy(egg.GetComponent<Collider>());
                    egg.transform.localScale = new Vector3(.55f, .85f, .55f);
                    // If the shader is not found, the primitive keeps its default material.
                    var sh = Shader.Find("Sprites/Default"); if (sh) egg.GetComponent<Renderer>().material = new Material(sh) { color = new Color(1, .72f, .16f, .8f) };
                    eggMarkers[s.id] = egg;
                }
                // egg is null when no marker was created because markers were hidden. The marker
                // follows the spawner's current position, raised 0.5 m.
                if (egg) { egg.SetActive(visible); egg.transform.position = Plugin.Unity(s.position) + Vector3.up * .5f; }
            }
        }
        public void ShowStorageSummary(string json)
        { storageSummary = Transport.Parse<StorageSummary>(json); }
        /// <summary>
        /// Under 1 MiB the size shows in KB with one decimal, otherwise in MB with two. For
        /// example, 512000 shows "500.0 KB" and 3145728 shows "3.00 MB".
        /// </summary>
        private static string StorageSize(int bytes)
        { return bytes < 1048576 ? (bytes / 1024.0).ToString("0.0") + " KB" : (bytes / 1048576.0).ToString("0.00") + " MB"; }
        private void DrawStorageOverview()
        {
            // The section header shows the total size once a summary has arrived, and the whole
            // section needs history view permission.
            if (!p.Can("history.view") || !Section("history:storage", "World storage", false, storageSummary == null ? "" : StorageSize(storageSummary.total))) return;
            BeginPanel();
            // While no summary has arrived, the request is repeated at most every 5 seconds, and
            // only while this section is open.
            if (storageSummary == null && p.Now - storageRequested > 5)
            { storageRequested = p.Now; p.Net.Request(new Packet { op = "storageInfo" }); }
            if (storageSummary != null)
            {
                GUILayout.Label(StorageSize(storageSummary.total) + " of " + StorageSize(storageSummary.limit), heading);
                foreach ((string name, int bytes) in new[]
                {
                    ("Published graphs", storageSummary.graphs), ("Drafts", storageSummary.drafts),
                    ("Earlier revisions", storageSummary.history), ("World objects and player state", storageSummary.other)
                })
                { GUILayout.BeginHorizontal(); GUILayout.Label(name); GUILayout.FlexibleSpace(); GUILayout.Label(StorageSize(bytes)); GUILayout.EndHorizontal(); }
                GUILayout.Label(storageSummary.revisions + " earlier revisions. Cleanup keeps " + storageSummary.retain + " per graph and backs up the full world first.", small);
                // Cleanup is offered only when the server's summary sets canPrune.
                if (storageSummary.canPrune) ConfirmButton("Back up and clean old revisions", delegate { Send(new Packet { op = "pruneHistory" }); });
            }
            // Refresh keeps the current summary on screen until the reply replaces it through
            // ShowStorageSummary.
            Button("Refresh storage", delegate { storageRequested = p.Now; p.Net.Request(new Packet { op = "storageInfo" }); });
            EndPanel();
        }
        /// <summary>
        /// Turning markers on ends inspect mode, zone viewing and placement and closes the window.
        /// Input is released in either direction.
        /// </summary>
        private void ToggleWorldMarkers()
        { if (!CanViewWorldMarkers) return; worldMarkers = !worldMarkers; if (worldMarkers) { inspectEnabled = false; viewingZone = false; EndPlacement(); Open = false; p.Net.Request(new Packet { op = "hello", number = 9 }); } ReleaseInput(); }
        /// <summary>
        /// MenuToggle returns the clicked state, so a value different from worldMarkers means the
        /// user toggled it.
        /// </summary>
        private void WorldMarkerButton()
        { if (CanViewWorldMarkers && MenuToggle(worldMarkers, "Show world markers for zones and spawners") != worldMarkers) ToggleWorldMarkers(); }
        /// <summary>
        /// Records the current frame in EscapeFrame, then reopens the window on the World tab.
        /// </summary>
        private void ReturnFromWorldMarkers()
        { EscapeFrame = Time.frameCount; tab = "World"; Open = true; }
        private void DrawWorldMarkers()
        {
            // Zone overlays draw whenever markers are viewed, but spawner labels also need a main
            // camera and spawner edit permission.
            if (!ViewingWorldMarkers) return; DrawZoneOverlays(true); Camera c = Utils.GetMainCamera();
            if (c && p.Can("spawners.edit")) foreach (Spawner s in p.View.world.spawners)
            {
                Vector3 world = Plugin.Unity(s.position) + Vector3.up;
                // Squared distance avoids a square root. Spawners more than 400 m from the camera
                // get no label.
                if ((world - c.transform.position).sqrMagnitude > 400f * 400f) continue;
                // A z at or below 0 means the point is behind the camera.
                Vector3 point = c.WorldToScreenPoint(world); if (point.z <= 0) continue;
                // Disabled spawners are marked in the label text.
                string text = "Spawner: " + s.name + (s.enabled ? "" : " (disabled)"); float height = heading.CalcHeight(new GUIContent(text), 300f) + 2f;
                // GUI y runs downward from the top, so the screen y is flipped. The 300-wide label
                // is centred on the point with its bottom edge at it.
                GUI.Label(new Rect(point.x - 150f, Screen.height - point.y - height, 300f, height), text, heading);
            }
            DrawTopNotice("World markers ON · Zones and spawner eggs\nMove and look normally · Esc returns to WeaverEditor", 560f, 30f, false);
        }
        private void CleanupTools()
        {
            BeginPanel(); GUILayout.Label("Nearby cleanup", heading); GUILayout.Label("Preview what will be removed before confirming.", small);
            // Tab 0 maps to "Items" and any other tab to "Creatures".
            cleanupKind = EqualColumnTabs(cleanupKind == "Items" ? 0 : 1, new[] { "Dropped items", "Creatures" }) == 0 ? "Items" : "Creatures";
            cleanupRadius = Number("Radius (m)", cleanupRadius);
            // The preview request sends the kind, radius and player position.
            Button("Preview nearby cleanup", delegate { p.Net.Request(new Packet { op = "cleanupPreview", a = cleanupKind, value = cleanupRadius, position = Plugin.Data(Player.m_localPlayer.transform.position) }); });
            // Confirm sends only the preview's id, so the selection is the previewed set, and the
            // preview is cleared once sent.
            if (CleanupPreview != null) { GUILayout.Label(CleanupPreview.text, small); ConfirmButton("Remove previewed entities", delegate { p.Net.Request(new Packet { op = "cleanupConfirm", id = CleanupPreview.id }); CleanupPreview = null; }); GUILayout.Label("Removal has no automatic undo. Only the entities in this preview are eligible.", small); }
            EndPanel();
        }
        /// <summary>
        /// Enabling inspect clears the previous target, hover and report, and zeroes nextInspect so
        /// the first raycast runs immediately.
        /// </summary>
        private void ToggleInspectMode()
        { if (!p.Can("world.edit") || !p.View.policy.AllowInspect) return; inspectEnabled = !inspectEnabled; if (inspectEnabled) { EndPlacement(); viewingZone = false; inspectTarget = inspectHover = inspectReport = ""; nextInspect = 0; Open = false; } ReleaseInput(); }
        /// <summary>
        /// Replies for an object no longer aimed at are dropped. CRLF and lone CR are normalised to
        /// LF.
        /// </summary>
        public void ShowInspection(string id, string text)
        { if (inspectEnabled && id == inspectTarget) { inspectReport = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); Inventory = inspectReport; } }
        private bool UpdateInspectMode()
        {
            // Losing permission or policy switches inspect mode off.
            if (!p.Can("world.edit") || !p.View.policy.AllowInspect) { inspectEnabled = false; return false; }
            if (!Inspecting) return false;
            // Escape reopens the World tab on page 2, the inspection tools. Returning true signals
            // the caller that Escape was consumed.
            if (Input.GetKeyDown(KeyCode.Escape)) { EscapeFrame = Time.frameCount; tab = "World"; worldPage = 2; Open = true; return true; }
            // Raycasting runs at most every 0.3 s.
            if (p.Now < nextInspect) return false; nextInspect = p.Now + .3;
            Camera c = Utils.GetMainCamera(); if (!c) return false;
            // RaycastAll returns hits unordered, so they are sorted nearest first. The local
            // player's own colliders are skipped, and the first hit with a ZNetView in its parents
            // becomes the target, within 100 m, on all layers, ignoring triggers.
            ZNetView hit = null; foreach (var h in Physics.RaycastAll(c.transform.position, c.transform.forward, 100f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            { if (h.collider.GetComponentInParent<Player>() == Player.m_localPlayer) continue; hit = h.collider.GetComponentInParent<ZNetView>(); if (hit) break; }
            // The target key is "UserID:ID" from the ZDO uid. It is empty when nothing networked
            // is aimed at.
            ZDO zdo = hit ? hit.GetZDO() : null; string target = zdo == null ? "" : zdo.m_uid.UserID + ":" + zdo.m_uid.ID;
            // An unchanged target sends no new request. A new target clears the old report before
            // its reply arrives.
            if (target == inspectTarget) return false; inspectTarget = target; inspectReport = "";
            inspectHover = zdo == null ? "Aim at a creature, item or built object." : "Reading object…";
            if (zdo != null) p.Net.Request(new Packet { op = "inspect", id = target });
            return false;
        }
        private void DrawInspectOverlay()
        { if (Inspecting) DrawInspectionCard(); }
        private void DrawWorldTools()
        {
            GUILayout.Label("World", heading); GUILayout.Label("Time and weather, spawning, inspection and cleanup.", small); GUILayout.Space(10);
            WorldMarkerButton();
            worldPage = WorldPageTabs(worldPage); GUILayout.Space(16);
            if (worldPage == 0)
            {
                // Presets are fractions of a day, so 0.25 is 06:00 and 0.75 is 18:00.
                BeginPanel(); GUILayout.Label("Time of day", heading); ActionButtons(("Dawn", delegate { ApplyWorldClock(.25); }), ("Noon", delegate { ApplyWorldClock(.5); }), ("Dusk", delegate { ApplyWorldClock(.75); }), ("Midnight", delegate { ApplyWorldClock(0); }));
                worldClock = Field("Time (HH:mm)", worldClock); Button("Apply time", delegate
                {
                    // Both "8:30" and "08:30" parse. TimeOfDay.TotalDays turns 18:00 into 0.75,
                    // the same scale as the presets.
                    if (!DateTime.TryParseExact(worldClock, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) { p.Status = "Use a time such as 08:30 or 18:00."; return; }
                    p.Net.Request(new Packet { op = "world", a = "time", value = parsed.TimeOfDay.TotalDays });
                }); EndPanel(); GUILayout.Space(10);
                BeginPanel(); GUILayout.Label("Weather", heading);
                // Sending an empty environment name returns the world to natural weather.
                Pick("Environment", weather, v => weather = v, EnvMan.instance.m_environments.Select(e => (e.m_name, e.m_name))); ActionButtons(("Apply weather", delegate { p.Net.Request(new Packet { op = "world", a = "weather", text = weather }); }), ("Natural weather", delegate { p.Net.Request(new Packet { op = "world", a = "weather", text = "" }); })); EndPanel(); return;
            }
            if (worldPage == 1)
            {
                if (Need("items.spawn"))
                {
                    // Changing kind clears the prefab, since the old id belongs to the other
                    // kind's list.
                    BeginPanel(); GUILayout.Label("Spawn near you", heading); Pick("Kind", worldSpawnKind, v => { worldSpawnKind = v; worldPrefab = ""; }, ("Creature", "Creatures"), ("Building", "Objects"));
                    Pick("Choose", worldPrefab, v => worldPrefab = v, p.Catalog.Entries.Where(e => e.kind == worldSpawnKind).Select(e => (e.id, e.name + " · " + e.id)));
                    // Count is clamped to 1–20.
                    worldSpawnCount = Mathf.Clamp((int)Number("Count", worldSpawnCount), 1, 20);
                    // The button is disabled until a prefab is chosen, and the previous
                    // GUI.enabled state is restored afterwards.
                    GUILayout.Label("Spawns four meters in front of you. Use Spawners for saved encounters and loot settings.", small); bool enabled = GUI.enabled; GUI.enabled = enabled && worldPrefab != ""; Button("Spawn selected", delegate { p.Net.Request(new Packet { op = "spawn", a = worldPrefab, number = worldSpawnCount, position = Plugin.Data(Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 4) }); }); GUI.enabled = enabled; EndPanel(); return;
                }
            }
            else if (worldPage == 2) { DrawInspectionTools(); return; }
            else if (worldPage == 3) { CleanupTools(); return; }
            else if (worldPage == 4) { DrawEncounterBuilder(); return; }
            else if (worldPage == 5) { DrawWorldDecorations(); return; }
            else if (worldPage == 6) { DrawSceneTools(); return; }
            else if (worldPage == 7) { DrawPropHuntTools(); return; }
            else { DrawCustomEventTools(); return; }
        }
        /// <summary>
        /// Converts the day fraction back to HH:mm so the text field matches the preset, for
        /// example 0.75 gives "18:00".
        /// </summary>
        private void ApplyWorldClock(double time) { worldClock = DateTime.Today.AddDays(time).ToString("HH:mm", CultureInfo.InvariantCulture); p.Net.Request(new Packet { op = "world", a = "time", value = time }); }
        private void DrawWorldUndo()
        {
            GUILayout.Label("Undo world changes", heading); GUILayout.Label("Recover the last 30 NPC, zone, spawner and chest edits. Rewards, enemies and player progress are kept.", small);
            // Edits are listed newest first by reversing the stored order. Each Undo button sends
            // that edit's id.
            foreach (var edit in p.View.world.edits.AsEnumerable().Reverse())
            { GUILayout.BeginHorizontal(); GUILayout.Label(edit.label, small); if (GUILayout.Button("Undo", GUILayout.Width(TextButtonWidth("Undo", 70)))) Send(new Packet { op = "undoWorld", id = edit.id }); GUILayout.EndHorizontal(); }
            GUILayout.Space(14);
        }
    }
}
