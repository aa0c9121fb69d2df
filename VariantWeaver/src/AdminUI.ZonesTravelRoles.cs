/*
 * Draws the admin panel's pages for event zones, travel points, community settings, roles, history
 * and mod discovery with Unity's immediate-mode GUI, and projects zone boundaries onto the screen
 * as line overlays. Each page reads the client's world view from p.View and edits a local copy
 * held in a field (zone, warp, notice, role, kit). Changes stay in that copy until a Save or
 * Delete button sends a Packet, usually carrying the copy as JSON. Need and p.Can gate pages and
 * controls by permission name. CatalogPicker keeps a cache of catalog choices grouped by kind and
 * rebuilds it when the catalog's entry list is replaced by a different instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
using static VariantWeaver.Transport;

namespace VariantWeaver;

/// <summary>One modular, permission-aware Weaver panel for admins and community moderators.</summary>
public sealed partial class AdminUI
{
    /// <summary>
    /// Zone editor; everything below the browser only draws once a zone copy is selected.
    /// </summary>
    void Zones()
    {
        if (!Need("zones.edit")) return;
        GUILayout.Label("Event zones", heading);
        Button("New zone", () => SelectZone(new Zone()));
        // The browser selects a copy of the matching saved zone, so the fields below change that
        // copy and not the list in p.View.
        EntityBrowser("Zone", zone?.id, id => SelectZone(Copy(p.View.world.zones.First(z => z.id == id))));
        if (zone == null) return;
        GUILayout.BeginHorizontal();
        GUILayout.Label(zone.name, heading);
        GUILayout.FlexibleSpace();
        // The label gets the edited copy's current JSON, so what it shows follows unsaved edits.
        GUILayout.Label(SavedLabel("zone", zone.id, Json(zone, false)), small);
        GUILayout.EndHorizontal();
        if (Section("zone:shape", "Zone shape", true, zone.shape))
        {
            BeginPanel();
            zone.name = Field("Name", zone.name); zone.enabled = MenuToggle(zone.enabled, "Enabled");
            // Only "Sphere" maps to tab 0; any other stored shape opens on the Box tab and is
            // written back as "Box" unless Sphere is picked.
            zone.shape = EqualColumnTabs(zone.shape == "Sphere" ? 0 : 1, new[] { "Sphere", "Box" }, maxPerRow: 2) == 0 ? "Sphere" : "Box";
            // A sphere keeps its radius in size.x and copies it to all three axes, so radius 5
            // becomes (5, 5, 5); switching to Box then starts from a 5×5×5 box.
            if (zone.shape == "Sphere") { float r = Number("Radius (m)", zone.size.x); zone.size = new Vec(r, r, r); }
            else zone.size = Vector("Width / height / depth (m)", zone.size);
            EndPanel();
        }
        // Occupancy comes from server status matched by id; when nothing matches, the occupancy
        // line below is skipped.
        ZoneStatus info = p.View.zoneStatus.Find(s => s.id == zone.id);
        // The inside/outside test runs locally against the edited copy, so unsaved shape, size or
        // position changes alter this message.
        GUILayout.Label(zone.Contains(Plugin.Data(Player.m_localPlayer.transform.position)) ? "You are inside this zone." : "You are outside this zone.", heading);
        if (info != null) GUILayout.Label($"{info.occupants} players inside · {info.last}", small);
        // The summary counts the event slots whose value is not the empty string, out of five.
        if (Section("zone:events", "Events", true, new[] { zone.enter, zone.exit, zone.stay, zone.first, zone.last }.Count(x => x != "") + " linked"))
        {
            BeginPanel();
            if (new[] { zone.enter, zone.exit, zone.stay, zone.first, zone.last }.All(string.IsNullOrEmpty))
                GUILayout.Label("Save this zone, then create or select an Enter event.", small);
            GraphPicker("Enter", zone.enter, v => zone.enter = v);
            GraphPicker("Exit", zone.exit, v => zone.exit = v);
            GraphPicker("Stay", zone.stay, v => zone.stay = v);
            GraphPicker("First occupant", zone.first, v => zone.first = v);
            GraphPicker("Last occupant", zone.last, v => zone.last = v);
            GUILayout.BeginHorizontal();
            Button(zone.enter == "" ? "Create Enter event" : "Edit Enter event", EditZoneGraph);
            // Try sends only the zone id, so the server acts on the saved zone and unsaved edits
            // here have no effect on it.
            Button("Try saved Enter event", () => p.Net.Request(new Packet { op = "tryZone", id = zone.id }));
            GUILayout.EndHorizontal();
            GUILayout.Label("Try respects the saved zone's cooldown. Walk out and back in to trigger Enter normally.", small);
            EndPanel();
        }
        if (Section("zone:trigger", "Trigger settings", false, $"Cooldown · {zone.cooldown:0.###} s"))
        {
            BeginPanel();
            zone.cooldown = Number("Cooldown (s)", zone.cooldown);
            zone.interval = Number("Stay interval (s)", zone.interval);
            // Rounded to a whole number and clamped to −100…100; for example 137.6 becomes 138 and
            // then 100.
            zone.audioPriority = Mathf.Clamp(Mathf.RoundToInt(StepNumber("Music priority", zone.audioPriority, 1)), -100, 100);
            GUILayout.Label("Added to a track's priority. Higher-priority zones take over without stopping unrelated sources.", small);
            // The cast truncates toward zero, so an entered 3.9 is stored as 3.
            zone.maxOccupants = (int)Number("Occupant limit", zone.maxOccupants);
            zone.once = MenuToggle(zone.once, "Fire each event once per player"); zone.ignoreAdmins = MenuToggle(zone.ignoreAdmins, "Ignore server admins");
            EndPanel();
        }
        if (Section("zone:rules", "Area rules", false, zone.keepEnemiesOut ? "Ordinary enemies kept outside" : "Ordinary enemies allowed"))
        {
            BeginPanel();
            zone.keepEnemiesOut = MenuToggle(zone.keepEnemiesOut, "Keep ordinary enemies out");
            GUILayout.Label("Always active while this zone is enabled. Players, tamed creatures and WeaverEditor or Odin Hates Litter encounters are allowed. Ward ownership and permissions stay unchanged.", small);
            EndPanel();
        }
        if (Section("zone:placement", "Placement", false, ""))
        {
            BeginPanel();
            zone.position = Vector("Center", zone.position);
            // Rotation is offered for boxes only; the overlay draws spheres without using yaw.
            if (zone.shape == "Box") zone.yaw = Number("Rotation", zone.yaw);
            Button("View zone · Esc to return", ViewZone);
            EndPanel();
        }
        DrawEntityDependencies("Zone", zone.id, new[] { (zone.enter, "Enter"), (zone.exit, "Exit"), (zone.stay, "Stay"), (zone.first, "First occupant"), (zone.last, "Last occupant") });
        GUILayout.BeginHorizontal();
        Button("Place in world", () => Place("zone"));
        // Only the local copy moves; the new position is kept only after Save zone.
        Button("Use my position", () => zone.position = Plugin.Data(Player.m_localPlayer.transform.position));
        Button("Save zone", () => Send(new Packet { op = "saveZone", json = Json(zone, false) }));
        GUILayout.EndHorizontal();
        // Asks the server for a fresh hello reply, which is how zone status and the world view are
        // refreshed here.
        Button("Refresh status", () => p.Net.Request(new Packet { op = "hello", number = 9 }));
        // The duplicate gets a new id and a " copy" name suffix and is only selected; nothing is
        // sent until it is saved.
        Button("Duplicate zone", () => { var c = Copy(zone); c.id = Id.New(); c.name += " copy"; SelectZone(c); });
        // The selection is cleared right after the delete request, so the editor closes without
        // waiting for a reply.
        ConfirmButton("Delete zone", () => { Send(new Packet { op = "deleteZone", id = zone.id }); zone = null; });
    }

    void WorldTools()
    {
        if (Need("world.edit")) DrawWorldTools();
    }

    /// <summary>
    /// The travel list and Travel buttons are shown to everyone who opens the page; creating,
    /// editing and portal controls need world.edit.
    /// </summary>
    void Travel()
    {
        BeginPanel();
        GUILayout.Label("Named travel points · /warp", heading);
        GUILayout.Label(p.View.policy.PublicTravel
            ? "Public warps appear in /warp. Portal-only points stay off that list; their enabled physical portals still work for everyone."
            : "Public travel is disabled in the server configuration. Enable Public travel to allow /warp and WeaverEditor portals.", small);
        DrawTravelRules();
        foreach (var w in p.View.world.warps)
        {
            GUILayout.BeginHorizontal();
            // Clicking a name loads a copy of that warp into the editor, even if the editor
            // section is not shown for this user.
            if (GUILayout.Button(w.name + (w.isPublic ? "  ·  Public /warp" : "  ·  Portal only"))) warp = Copy(w);
            // Travel sends only the warp id; the server performs the move.
            if (GUILayout.Button("Travel", GUILayout.Width(TextButtonWidth("Travel", 80)))) p.Net.Request(new Packet { op = "warp", id = w.id });
            GUILayout.EndHorizontal();
        }
        if (p.Can("world.edit"))
        {
            // A new warp starts at the local player's current position and is not sent until Save
            // warp.
            Button("New warp here", () => warp = WarpAccess.NewPublic(Plugin.Data(Player.m_localPlayer.transform.position)));
            if (warp != null)
            {
                warp.name = Field("Name", warp.name);
                warp.isPublic = MenuToggle(warp.isPublic, "Show in /warp for everyone");
                GUILayout.Label(warp.isPublic
                    ? "Everyone can use /warp and any enabled physical portal linked here. Editing remains restricted."
                    : "Hidden from /warp. Enabled physical portals still work for everyone, including new players without a role.", small);
                warp.cooldown = Number("Cooldown", warp.cooldown);
                warp.position = Vector("Destination", warp.position);
                Button("Save warp", () => Send(new Packet { op = "saveWarp", json = Json(warp, false) }));
                ConfirmButton("Delete warp", () => { Send(new Packet { op = "deleteWarp", id = warp.id }); warp = null; });
            }
        }
        EndPanel();
        // Portal controls are drawn after the panel is closed so they sit outside it.
        if (p.Can("world.edit")) DrawWarpPortals();
    }

    void Community()
    {
        // Tabs are built from permissions in a fixed order: Welcome and Schedules need
        // community.edit, Kits needs kits.edit.
        bool community = p.Can("community.edit"), kits = p.Can("kits.edit");
        if (!community && !kits) { GUILayout.Label("This section requires community.edit or kits.edit."); return; }
        var domains = new List<string>();
        if (community) domains.Add("Welcome");
        if (kits) domains.Add("Kits");
        if (community) domains.Add("Schedules");
        // A background refresh should select and show a picked kit. It must not constantly
        // return an editor that is open on another tab to Kits.
        if (kits && kit != null && lastCommunityKitId != kit.id)
        {
            communityPage = "Kits";
            lastCommunityKitId = kit.id;
        }
        // Falls back when the current page is not allowed; for example with kits.edit only and no
        // kit selected, the list is just "Kits" and the page becomes "Kits".
        if (!domains.Contains(communityPage)) communityPage = kits && kit != null ? "Kits" : domains[0];
        int index = EqualColumnTabs(domains.IndexOf(communityPage), domains.ToArray(), maxPerRow: 3);
        // On a tab change the scroll is reset and keyboard focus cleared so a text field from the
        // previous page does not keep focus.
        if (domains[index] != communityPage)
        {
            communityPage = domains[index];
            scroll = Vector2.zero;
            GUI.FocusControl(null);
        }
        GUILayout.Space(8);
        // The kit editor draws its own page, so the shared heading and panel below are skipped.
        if (communityPage == "Kits")
        {
            DrawKitEditor();
            return;
        }
        if (communityPage == "Welcome")
        {
            GUILayout.Label("Welcome and announcements", heading);
            if (Section("community:welcome", "Welcome and rules", true, ""))
            {
                BeginPanel();
                welcome = Field("Welcome", welcome);
                rules = GUILayout.TextArea(rules, GUILayout.Height(90));
                // The welcome text travels in field a and the rules text in field text of one
                // saveCommunity packet.
                Button("Save welcome / rules", () => Send(new Packet { op = "saveCommunity", a = welcome, text = rules }));
                EndPanel();
            }
            if (Section("community:announce", "Announcements", false, ""))
            {
                BeginPanel();
                announcement = Field("Announcement", announcement);
                // Announce now sends the current text at once; it is not stored as a schedule.
                Button("Announce now", () => p.Net.Request(new Packet { op = "announce", text = announcement }));
                EndPanel();
            }
            return;
        }

        GUILayout.Label("Scheduled announcements and graphs", heading);
        BeginPanel();
        // A new schedule starts with the text from the announcement field.
        Button("New schedule", () => notice = new Notice { text = announcement });
        // The height estimate builds exactly the same row labels as the buttons below, so the
        // measured rows match the drawn rows; 180 is passed to BeginBoundedList as its limit.
        float listHeight = p.View.world.notices.Sum(entry =>
            ListRowHeight((entry.enabled ? "On" : "Off") + " · " + (entry.text != "" ? entry.text : "Graph event") + " · " + entry.interval + "s"));
        bool scheduleListHasMore = BeginBoundedList(ref scheduleListScroll, listHeight, 180);
        foreach (var entry in p.View.world.notices)
            if (MenuButton((entry.enabled ? "On" : "Off") + " · " + (entry.text != "" ? entry.text : "Graph event") + " · " + entry.interval + "s"))
                notice = Copy(entry);
        EndBoundedList(scheduleListHasMore);
        if (p.View.world.notices.Count == 0)
            GUILayout.Label("No schedules yet. Create one for recurring messages or graph events.", small);
        if (notice != null)
        {
            notice.enabled = MenuToggle(notice.enabled, "Schedule enabled");
            notice.text = Field("Message", notice.text);
            notice.interval = Number("Interval (s)", (float)notice.interval);
            // Without graphs.run the graph picker is hidden and the schedule keeps whatever graph
            // it already had.
            if (p.Can("graphs.run")) GraphPicker("Run graph", notice.graph, v => notice.graph = v);
            GUILayout.Label("Scheduled graphs have no player target. Use announcements, spawns, global variables and world actors. Timers restart with the server.", small);
            Button("Save schedule", () => Send(new Packet { op = "saveNotice", json = Json(notice, false) }));
            ConfirmButton("Delete schedule", () => { Send(new Packet { op = "deleteNotice", id = notice.id }); notice = null; });
        }
        EndPanel();
    }

    /// <summary>
    /// Role editor plus player-to-role assignment; both need roles.edit.
    /// </summary>
    void Roles()
    {
        if (!Need("roles.edit")) return;
        GUILayout.Label("Roles and individual permissions", heading);
        foreach (var r in p.View.world.roles) if (GUILayout.Button(r.name)) role = Copy(r);
        roleName = Field("New role", roleName);
        // Create role only makes a local Role from the name field; Save role sends it.
        Button("Create role", () => role = new Role { name = roleName });
        if (role != null)
        {
            role.name = Field("Role name", role.name);
            // Each capability is added or removed only when its toggle changes, so redrawing every
            // frame never adds duplicates.
            foreach (var capability in Permissions.All)
            {
                bool has = role.capabilities.Contains(capability);
                bool pressed = MenuToggle(has, capability);
                if (pressed && !has) role.capabilities.Add(capability);
                else if (!pressed && has) role.capabilities.Remove(capability);
            }
            Button("Save role", () => Send(new Packet { op = "saveRole", json = Json(role, false) }));
        }
        GUILayout.Space(12);
        Pick("Player identity", assignIdentity, v => assignIdentity = v, p.View.world.players.Select(x => (x.identity, $"{x.name} · {x.identity}")));
        Pick("Role", assignRole, v => assignRole = v, p.View.world.roles.Select(r => (r.name, r.name)));
        // One packet carries the identity in a and the role name in b; the button says it assigns
        // or removes, and the choice is not made in this method.
        Button("Assign / remove role", () => Send(new Packet { op = "assignRole", a = assignIdentity, b = assignRole }));
        foreach (var a in p.View.world.assignments) GUILayout.Label($"{a.identity} → {a.role}");
    }

    void History()
    {
        if (!Need("history.view")) return;
        DrawStorageOverview();
        DrawWorldUndo();
        DrawFilteredHistory();
    }

    /// <summary>Optional/runtime-added prefabs and configuration gaps.</summary>
    void Mods()
    {
        DrawIntegrationStatus();
        GUILayout.Label("Runtime content discovery", heading);
        GUILayout.Label("The catalog reads ObjectDB and ZNetScene after mods register their assets. Registrations are checked every 10 seconds; use Rescan for same-count replacements.");
        // Rebuilds the catalog on demand and reports the new entry count in the status line.
        Button("Rescan registered content", () => { p.Catalog.Refresh(); p.Status = $"Catalog refreshed: {p.Catalog.Entries.Count} assets."; });
        GUILayout.Label("Origin labels are hints from custom components where available. The game does not record the author of every prefab.", small);
        search = Field("Filter mods", search);
        foreach (var mod in p.Catalog.Mods.Where(s => s.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
            GUILayout.Label(mod, small);
    }

    /// <summary>Shows saved zone shapes in the world while detached from the GUI renderer.</summary>
    private void DrawZoneOverlays(bool allSaved = false)
    {
        // Needs a main camera and zones.edit; otherwise nothing is drawn.
        Camera cam = Utils.GetMainCamera();
        if (!cam || !p.Can("zones.edit")) return;
        // With allSaved set no zone is treated as selected, so only saved zones appear.
        Zone selected = allSaved ? null : zone;
        // While a zone is being placed, its copy is drawn at the ghost's position and current yaw.
        if (placement == "zone" && ghost && zone != null)
        {
            // Preview unsaved editor changes, position and rotation without adding a second boundary set.
            selected = Copy(zone);
            selected.position = Plugin.Data(ghost.transform.position);
            selected.yaw = yaw;
        }
        // Saved zones except the selected id come first, then the selected copy is added, so it is
        // drawn once with its edited values; disabled zones show only in allSaved mode or when
        // selected, and only within 400 m of the camera (squared distance below 160,000).
        foreach (var z in p.View.world.zones.Where(z => selected == null || z.id != selected.id)
                                            .Concat(selected == null ? Array.Empty<Zone>() : new[] { selected })
                                            .Where(z => (allSaved || z.enabled || z == selected)
                                                     && z.position.DistanceSquared(Plugin.Data(cam.transform.position)) < 400 * 400d))
        {
            Vector3 c = Plugin.Unity(z.position);
            // Enabled zones are drawn in teal and disabled ones in orange.
            Color col = z.enabled ? new Color(0.1f, 1f, 0.8f, 0.85f) : new Color(1, .65f, .2f, .85f);
            Vector3 top = cam.WorldToScreenPoint(c);
            // z above 0 means the center is in front of the camera; the name is hidden otherwise.
            if (top.z > 0)
            {
                string title = z.name + (z.enabled ? "" : " (disabled)");
                float h = heading.CalcHeight(new GUIContent(title), 240) + 2;
                // The title is centered in a 240-pixel box above the point; y is flipped because
                // screen points start at the bottom while GUI rectangles start at the top.
                GUI.Label(new Rect(top.x - 120, Screen.height - top.y - h, 240, h), title, heading);
            }
            if (z.shape == "Sphere")
            {
                // A sphere is drawn as three circles in the XZ, XY and YZ planes, each of 48
                // segments of 7.5° scaled by the radius in size.x.
                for (int ring = 0; ring < 3; ring++)
                    for (int i = 0; i < 48; i++)
                    {
                        float a = i * Mathf.PI * 2f / 48f, b = (i + 1) * Mathf.PI * 2f / 48f;
                        Vector3 first = ring == 0 ? new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) : ring == 1 ? new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) : new Vector3(0, Mathf.Cos(a), Mathf.Sin(a));
                        Vector3 second = ring == 0 ? new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)) : ring == 1 ? new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0) : new Vector3(0, Mathf.Cos(b), Mathf.Sin(b));
                        WorldLine(cam, c + first * z.size.x, c + second * z.size.x, col);
                    }
                continue;
            }
            // Corner index bits pick the sides: bit 1 for x, bit 2 for y, bit 4 for z; for example
            // corner 5 is (+x, −y, +z) before rotation by yaw.
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = c + Quaternion.Euler(0, z.yaw, 0) * new Vector3(
                    (i & 1) == 0 ? -z.size.x / 2 : z.size.x / 2,
                    (i & 2) == 0 ? -z.size.y / 2 : z.size.y / 2,
                    (i & 4) == 0 ? -z.size.z / 2 : z.size.z / 2);
            // Each corner links to the corner with one more bit set, so every edge is drawn once:
            // 8 corners × 3 bits halved gives 12 edges, such as 0–1, 0–2 and 0–4.
            for (int i = 0; i < 8; i++)
                foreach (int mask in new[] { 1, 2, 4 })
                    if ((i & mask) == 0) WorldLine(cam, corners[i], corners[i | mask], col);
        }
    }

    private void WorldLine(Camera cam, Vector3 a, Vector3 b, Color color)
    {
        Vector3 s1 = cam.WorldToScreenPoint(a), s2 = cam.WorldToScreenPoint(b);
        // A segment is dropped when either end is behind the camera, which avoids mirrored lines
        // from points with negative depth.
        if (s1.z <= 0 || s2.z <= 0) return;
        Line(new Vector2(s1.x, Screen.height - s1.y), new Vector2(s2.x, Screen.height - s2.y), color);
    }

    private static void Line(Vector2 a, Vector2 b, Color color, float width = 2f)
    {
        // Drawing only during Repaint keeps layout and input events from drawing the textures as
        // well.
        if (Event.current.type != EventType.Repaint) return;
        Matrix4x4 oldMatrix = GUI.matrix; Color old = GUI.color; GUI.color = color;
        // Nearly horizontal or vertical lines, within MinZoom pixels, are drawn as plain
        // rectangles without rotating the GUI matrix.
        if (Mathf.Abs(a.y - b.y) < MinZoom)
            GUI.DrawTexture(new Rect(Mathf.Min(a.x, b.x), a.y - width / 2f, Mathf.Abs(b.x - a.x), width), Texture2D.whiteTexture);
        else if (Mathf.Abs(a.x - b.x) < MinZoom)
            GUI.DrawTexture(new Rect(a.x - width / 2f, Mathf.Min(a.y, b.y), width, Mathf.Abs(b.y - a.y)), Texture2D.whiteTexture);
        else
        {
            // Other lines rotate the GUI around point a to the line's angle and draw a rectangle
            // as long as the segment, then restore the matrix so later GUI calls are not rotated.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width / 2f, (b - a).magnitude, width), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
        }
        // The tint is restored in every branch so the line color does not leak into other
        // controls.
        GUI.color = old;
    }

    /// <summary>The governing ObjectDB picker: parent, search, columns and keyboard input are one component.</summary>
    private void CatalogPicker(string label, string value, Action<string> select, string kind)
    {
        // The cache is rebuilt only when Entries is a different list instance; a list changed in
        // place keeps the old choices.
        if (!ReferenceEquals(pickerCatalogSource, p.Catalog.Entries))
        {
            pickerCatalogSource = p.Catalog.Entries;
            catalogChoices.Clear();
            catalogLabels.Clear();
            foreach (var entry in pickerCatalogSource)
            {
                if (!catalogChoices.TryGetValue(entry.kind, out var choices))
                {
                    choices = new List<(string Value, string Label)>();
                    catalogChoices[entry.kind] = choices;
                }
                string entryLabel = PickerLabel(entry.name) + " · " + entry.id;
                choices.Add((entry.id, entryLabel));
                // Labels are keyed by id alone, so a later entry with the same id overwrites the
                // earlier label.
                catalogLabels[entry.id] = entryLabel;
            }
        }
        // An unknown kind leaves choiceList null, and an empty list is then passed to the picker.
        catalogChoices.TryGetValue(kind, out var choiceList);

        // Empty values show "Select…", known ids show their catalog label, and anything else shows
        // the raw value.
        string currentLabel = string.IsNullOrEmpty(value) ? "Select…" :
            catalogLabels.TryGetValue(value, out string catalogLabel) ? catalogLabel : value;
        string stackButtonLabel = currentLabel;
        // Only a unique ObjectDB id has a readable suffix. Ordinary text that merely ends
        // with the value must be displayed unchanged.
        string suffix = " · " + value;
        // For example, with value "Wood" and label "Wood · Wood", the button shows "Wood"; if
        // nothing is left before the suffix, the value itself is shown.
        if (!string.IsNullOrEmpty(value) && stackButtonLabel.EndsWith(suffix, StringComparison.Ordinal))
        {
            string name = stackButtonLabel.Substring(0, stackButtonLabel.Length - suffix.Length).Trim();
            stackButtonLabel = name == "" ? value : name;
        }

        GUILayout.BeginHorizontal();
        // Keep value labels aligned instead of varying by the length of the current label.
        GUILayout.Label(label, GUILayout.Width(144));
        // The button gets the short label and the full label; a click opens the picker list for
        // this kind, with select as its callback.
        if (PickerButton(stackButtonLabel, currentLabel)) OpenPicker(label, select, choiceList ?? new List<(string Value, string Label)>());
        GUILayout.EndHorizontal();
    }
}
