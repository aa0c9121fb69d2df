/*
 * Draws the prop hunt screens of the admin UI: a disguise picker for hiders and an editor that
 * admins use to build prop hunt events. The editor works on a local draft event (propHuntDraft)
 * and, for arena-based events, an arena zone (propHuntArenaZone). Nothing reaches the server until
 * a button sends a save, start, reset, score-clear or delete packet. Arena and scoreboard
 * placement set shared placement fields and close the menu, and the matching Confirm method writes
 * the chosen point and yaw back into the draft and saves it. The scoreboard window is opened
 * separately and closed with Escape through UpdatePropHuntBoard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    void DrawPropHuntChooser(PropHuntView view, float width)
    {
        // Only a joined, unfound hider sees the picker, and only while the phase is Hiding or
        // Hunting; seekers, found props and players who have not joined get nothing drawn.
        if (view is not { joined: true, seeker: false, found: false }
            || view.phase is not ("Hiding" or "Hunting"))
            return;
        SetupPropChoiceStyles();
        BeginPanel();
        // When the view has no current prop, the local costume's prefab is used, then "" if there
        // is no costume; "" later selects the "Waiting for your disguise" label.
        var current = string.IsNullOrEmpty(view.currentProp)
            ? CostumeClient.LocalCostume()?.costume.prefab ?? ""
            : view.currentProp;
        // The card grid appears only until the first prop is chosen and while changes are allowed;
        // otherwise the current disguise and the random button are shown.
        if (!view.initialPropChosen && view.canChangeProp)
        {
            GUILayout.Label("Choose your first disguise", heading);
            GUILayout.Label("Pick one to get started. Later changes are random, so choose wisely. Or choose a chair.", small);
            GUILayout.Space(8);
            // Two columns from a width of 430 up, one below that.
            var columns = width >= 430 ? 2 : 1;
            for (var start = 0; start < view.props.Length; start += columns)
            {
                // The row rect does not exist yet, so card width is estimated from the panel width
                // minus 8 px gaps. For example, width 500 with two columns gives (500 - 8) / 2 =
                // 246, so names wrap in 246 - 102 = 144 px. The row takes the tallest name plus
                // 52, but never less than 96.
                var estimatedCardWidth = (width - 8 * (columns - 1)) / columns;
                var rowHeight = Mathf.Max(96, view.props.Skip(start).Take(columns).Max(prop =>
                    propChoiceName.CalcHeight(new GUIContent(PropLook(prop).name), Mathf.Max(80, estimatedCardWidth - 102)) + 52));
                var row = GUILayoutUtility.GetRect(0, 0, rowHeight, rowHeight, GUILayout.ExpandWidth(true));
                // Card width is recomputed from the real row rect, so the cards fit the layout
                // even if the estimate was slightly off.
                var cardWidth = (row.width - 8 * (columns - 1)) / columns;
                // The bounds check lets a last row with an odd prop count draw a single card.
                for (var column = 0; column < columns && start + column < view.props.Length; column++)
                {
                    var prefab = view.props[start + column];
                    var look = PropLook(prefab);
                    var rect = new Rect(row.x + column * (cardWidth + 8), row.y, cardWidth, row.height);
                    // The button is drawn first with empty content and the icon and labels are
                    // drawn over it, so the whole card is clickable. Clicking only sends a request
                    // carrying "prop:" plus the prefab.
                    if (GUI.Button(rect, GUIContent.none, propChoiceCard))
                        Send(new Packet { op = "costumeRewardUse", id = "prop:" + prefab });
                    DrawPropChoiceIcon(new Rect(rect.x + 12, rect.y + 14, 64, 64), look);
                    // Text starts 88 px in, right of the 64 px icon at x + 12, and 102 leaves a 14
                    // px right margin.
                    GUI.Label(new Rect(rect.x + 88, rect.y + 16, rect.width - 102, rect.height - 52), look.name, propChoiceName);
                    GUI.Label(new Rect(rect.x + 88, rect.yMax - 30, rect.width - 102, 20), "Choose this prop", propChoiceHint);
                }
                GUILayout.Space(8);
            }
        }
        else
        {
            GUILayout.Label("Your disguise", heading);
            var look = PropLook(current);
            var label = current == "" ? "Waiting for your disguise" : look.name;
            // The current card is the name height plus 48, and at least 88 px.
            var cardHeight = Mathf.Max(88, propChoiceName.CalcHeight(new GUIContent(label), Mathf.Max(80, width - 102)) + 48);
            var rect = GUILayoutUtility.GetRect(0, 0, cardHeight, cardHeight, GUILayout.ExpandWidth(true));
            GUI.Box(rect, GUIContent.none, propChoiceCurrent);
            DrawPropChoiceIcon(new Rect(rect.x + 12, rect.y + 12, 64, 64), look);
            GUI.Label(new Rect(rect.x + 88, rect.y + 18, rect.width - 102, rect.height - 48), label, propChoiceName);
            GUI.Label(new Rect(rect.x + 88, rect.yMax - 26, rect.width - 102, 20), "Stay inside the arena", propChoiceHint);
            GUILayout.Space(8);
            var remaining = PropHuntClient.PropChangeCooldownRemaining;
            // Randomizing needs at least two distinct prefabs under ordinal comparison, so a list
            // like ["a", "a"] counts as one and disables the button.
            var canRandomize = view.props.Distinct(StringComparer.Ordinal).Count() > 1;
            // GUI.enabled is saved and restored below so that disabling the button does not leak
            // into later controls.
            var enabled = GUI.enabled;
            GUI.enabled = enabled && canRandomize && view.canChangeProp
                && remaining <= 0 && PropHuntClient.Fresh;
            // The remaining cooldown is rounded up, so 2.3 s reads as "3s".
            if (GUILayout.Button(remaining > 0
                ? "Random disguise  ·  " + Math.Ceiling(remaining) + "s"
                : "R  ·  Random disguise", GUILayout.MinHeight(40)))
                Send(new Packet { op = "costumeRewardUse", id = "prop:random" });
            GUI.enabled = enabled;
            // The hint is chosen in priority order: one prop only, then changes fixed for the
            // phase, then cooldown running, then the default R hint.
            GUILayout.Label(!canRandomize
                ? "This event has one prop. Your disguise stays the same."
                : !view.canChangeProp
                ? "Your disguise stays fixed during this phase."
                : remaining > 0
                ? "Your next change is ready in " + Math.Ceiling(remaining) + " seconds."
                : "Press R while playing to get a random prop. Your next change has a " + view.propChangeCooldownSeconds.ToString("0.#") + " second cooldown.", small);
        }
        EndPanel();
    }
    internal bool HasPropHuntBoard => propHuntBoardOpen;

    void DrawPropHuntTools()
    {
        // Non-admins see only this message and none of the editor.
        if (!p.View.isAdmin)
        {
            GUILayout.Label("Only admins can build prop hunts.");
            return;
        }
        GUILayout.Label("Prop hunt", heading);
        GUILayout.Label("Build an arena, hide as a prop, and let seekers find you with the Pro Hunt Sword.", small);
        // A custom event clears the arena zone, so its saves take the plain path and "Move whole
        // arena" stays hidden. Its board starts at the player's position.
        ActionButtons(("Place ready arena", NewPropHuntArena), ("New custom event", () =>
        {
            propHuntArenaZone = null;
            propHuntDraft = p.NewPropHunt();
            propHuntDraft.boardPosition = Plugin.Data(Player.m_localPlayer.transform.position);
        }));
        if (p.View.world.propHunts.Count > 0)
        {
            GUILayout.Space(8);
            GUILayout.Label("Saved events", small);
            // The summed row heights let BeginBoundedList size the saved-events list.
            var rowsHeight = p.View.world.propHunts.Sum(entry =>
                ListRowHeight(entry.name, navStyle, 34f));
            var rowsBounded = BeginBoundedList(ref propHuntListScroll, rowsHeight, 170);
            foreach (var entry in p.View.world.propHunts)
            {
                if (GUILayout.Button(
                        entry.name,
                        propHuntDraft?.id == entry.id ? navSelected : navStyle,
                        GUILayout.MinHeight(
                            TextButtonHeight(entry.name, MenuContentWidth, 34f, navStyle)),
                        GUILayout.MinWidth(0), GUILayout.ExpandWidth(true)))
                {
                    // Selecting an entry loads it into the draft and looks up the zone named by
                    // its arenaZone. If there is no match, the arena zone stays null and arena
                    // moves are unavailable.
                    propHuntDraft = Copy(entry);
                    propHuntArenaZone = p.View.world.zones
                        .FirstOrDefault(value => value.id == entry.arenaZone);
                    if (propHuntArenaZone != null) propHuntArenaZone = Copy(propHuntArenaZone);
                }
            }
            EndBoundedList(rowsBounded);
        }
        // With no draft, only the intro panel is drawn, so every later line can rely on
        // propHuntDraft being non-null.
        if (propHuntDraft is null)
        {
            GUILayout.Space(12);
            BeginPanel();
            GUILayout.Label("Your first arena", heading);
            GUILayout.Label("Place ready arena creates a zone, scoreboard and four starter props. Move the whole arena whenever you need a new spot.", small);
            EndPanel();
            return;
        }
        GUILayout.Space(10);
        BeginPanel();
        propHuntDraft.name = Field("Event name", propHuntDraft.name);
        // The zone list also offers the arena zone while it is not yet in the world's zones, so a
        // freshly placed, unsaved arena can be picked.
        Pick("Event zone", propHuntDraft.zone, id => propHuntDraft.zone = id,
            p.View.world.zones.Select(zone => (zone.id, zone.name)).Concat(
                propHuntArenaZone is not null && p.View.world.zones.All(value => value.id != propHuntArenaZone.id)
                    ? new[] { (propHuntArenaZone.id, propHuntArenaZone.name) } : Array.Empty<(string, string)>()));
        propHuntDraft.enabled = MenuToggle(propHuntDraft.enabled, "Open for new rounds");
        propHuntDraft.useServerRules = MenuToggle(propHuntDraft.useServerRules, "Follow the live server rules");
        var serverRulesEnforced = p.HuntSetting<bool>("Enforce server defaults");
        // A note and the effective rules are shown when the server enforces its defaults or this
        // event follows them.
        if (serverRulesEnforced || propHuntDraft.useServerRules)
        {
            GUILayout.Label(serverRulesEnforced
                    ? "Server rules are enforced for every event. Change them under F1 > Prop hunt."
                    : "This event follows F1 > Prop hunt. Turn this off to give it its own rules.", small);
            var effective = p.SharedPropHuntRules(propHuntDraft);
            GUILayout.Label("Current prop movement: " + effective.propMovementMultiplier.ToString("0.#")
                    + "× · Change cooldown: " + effective.propChangeCooldownSeconds.ToString("0.#") + "s", small);
        }
        EndPanel();
        // When the server manages the rules, the round, arena, boundary and equipment sections are
        // drawn disabled. GUI.enabled is restored afterwards.
        var managedByServer = serverRulesEnforced || propHuntDraft.useServerRules;
        var contentEnabled = GUI.enabled;
        GUI.enabled = contentEnabled && !managedByServer;
        if (Section("propHunt:round", "Round rules", true))
        {
            BeginPanel();
            propHuntDraft.seekers = (int)SliderNumber("Seekers", propHuntDraft.seekers, 1, 8, 1);
            propHuntDraft.maximumPlayers = (int)SliderNumber("Player limit", propHuntDraft.maximumPlayers, 2, 32, 1);
            // The minimum slider is capped at the current player limit, so the minimum cannot be
            // dragged above the maximum.
            propHuntDraft.minimumPlayers = (int)SliderNumber("Minimum players",
                propHuntDraft.minimumPlayers, 2, propHuntDraft.maximumPlayers, 1);
            propHuntDraft.publicStart = MenuToggle(propHuntDraft.publicStart, "Joined players can start a ready lobby");
            propHuntDraft.readySeconds = Number("Ready countdown (s)", propHuntDraft.readySeconds, 144);
            Pick("Late arrivals", propHuntDraft.lateJoin, value => propHuntDraft.lateJoin = value,
                ("Closed", "Wait for the next round"), ("Spectate", "Join as a spectator"));
            propHuntDraft.hideSeconds = Number("Hide time (s)", propHuntDraft.hideSeconds, 144);
            propHuntDraft.huntSeconds = Number("Hunt time (s)", propHuntDraft.huntSeconds, 144);
            propHuntDraft.whistleSeconds = Number("Whistle interval (s)", propHuntDraft.whistleSeconds, 144);
            propHuntDraft.outsideGraceSeconds = Number("Boundary grace (s)", propHuntDraft.outsideGraceSeconds, 144);
            Pick("Change props", propHuntDraft.propChanges, value => propHuntDraft.propChanges = value,
                ("Anytime", "Throughout the round"), ("Hiding", "During hide time only"), ("Fixed", "Keep the first choice"));
            propHuntDraft.propChangeCooldownSeconds = Number("Prop change cooldown (s)",
                propHuntDraft.propChangeCooldownSeconds, 144);
            GUILayout.Label("Players choose their first prop. Later changes are random. -1 uses the server change cooldown ("
                + p.HuntSetting<float>("Prop change cooldown") + "s).", small);
            GUILayout.Label("-1 uses the server whistle interval (" + p.PropHuntWhistleSeconds.Value
                + "s). 0 is silent. A full round lasts at most " + p.PropHuntMaximumMinutes.Value + " minutes.", small);
            EndPanel();
        }
        if (Section("propHunt:arenaRules", "Arena rules", true))
        {
            BeginPanel();
            GUILayout.Label("These rules apply during a running round. Saved rules are shared with every player.", small);
            propHuntDraft.hideMinimap = MenuToggle(propHuntDraft.hideMinimap, "Hide participants' minimap");
            propHuntDraft.hideMap = MenuToggle(propHuntDraft.hideMap, "Prevent participants from opening the world map");
            propHuntDraft.noStamina = MenuToggle(propHuntDraft.noStamina, "No stamina cost for participants inside the arena");
            propHuntDraft.propMovementMultiplier = SliderNumber("Prop movement ×", propHuntDraft.propMovementMultiplier, 0.1f, 3f, 0.1f);
            GUILayout.Label("Only unfound props inside the arena use this speed. 1× keeps normal movement.", small);
            propHuntDraft.keepEnemiesOut = MenuToggle(propHuntDraft.keepEnemiesOut, "Keep hostile creatures outside the arena");
            propHuntDraft.protectArena = MenuToggle(propHuntDraft.protectArena, "Protect buildings, trees, rocks and pickable props");
            GUILayout.Label("Normal costume rewards keep their normal stamina costs. Arena protection ends with the round.", small);
            EndPanel();
        }
        DrawPropHuntBoundarySettings();
        if (Section("propHunt:weapons", "Seeker equipment", true))
        {
            BeginPanel();
            Pick("Weapons", propHuntDraft.seekerWeapons, value => propHuntDraft.seekerWeapons = value,
                ("Sword", "Pro Hunt Sword"), ("Crossbow", "Pro Hunt Crossbow"), ("Both", "Sword and crossbow"));
            // Crossbow reload and range appear for "Crossbow" and "Both".
            if (propHuntDraft.seekerWeapons != "Sword")
            {
                propHuntDraft.crossbowReloadSeconds = Number("Crossbow reload (s)", propHuntDraft.crossbowReloadSeconds, 144);
                propHuntDraft.crossbowRange = Number("Crossbow range (m)", propHuntDraft.crossbowRange, 144);
            }
            GUILayout.Label("Event weapons only find hidden props. They do not damage players or the arena.", small);
            EndPanel();
        }
        // Re-enabling here keeps the prop list editable even when the rules are server-managed.
        GUI.enabled = contentEnabled;
        if (Section("propHunt:props", "Available props", true, propHuntDraft.props.Count + " models"))
        {
            BeginPanel();
            // Item entries, "Player" and ids starting with "VW_" are left out of the model
            // choices.
            Pick("Add model", propHuntProp, model => propHuntProp = model, p.Catalog.Entries
                .Where(entry => entry.kind != "Item" && entry.id != "Player" && !entry.id.StartsWith("VW_", StringComparison.Ordinal))
                .Select(entry => (entry.id, entry.name)));
            ActionButtons(("Add prop", () =>
            {
                // Adding skips an empty choice and a model already in the list.
                if (propHuntProp != "" && !propHuntDraft.props.Contains(propHuntProp)) propHuntDraft.props.Add(propHuntProp);
            }));
            // The loop runs over a snapshot, because Remove changes the list while the loop is
            // running.
            foreach (var model in propHuntDraft.props.ToArray())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(model, GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));
                var removeWidth = TextButtonWidth("Remove", 86);
                if (GUILayout.Button("Remove", GUILayout.Width(removeWidth),
                        GUILayout.MinHeight(TextButtonHeight("Remove", removeWidth, 30))))
                    propHuntDraft.props.Remove(model);
                GUILayout.EndHorizontal();
            }
            EndPanel();
        }
        if (Section("propHunt:reward", "Winner rewards"))
        {
            BeginPanel();
            // These sections disable their own fields inside the panel, so their headers stay
            // usable; GUI.enabled is put back before the hint label.
            GUI.enabled = contentEnabled && !managedByServer;
            GraphPicker("Reward graph", propHuntDraft.winnerGraph, id => propHuntDraft.winnerGraph = id);
            propHuntDraft.rewardCooldownSeconds = Number("Reward cooldown (s)", propHuntDraft.rewardCooldownSeconds, 144);
            ActionButtons(("Clear reward", () => propHuntDraft.winnerGraph = ""));
            GUI.enabled = contentEnabled;
            GUILayout.Label("Give Kit or Grant Costume rewards each winner once per round. -1 uses the server reward cooldown. Cancelling a round never pays winners.", small);
            EndPanel();
        }
        if (Section("propHunt:hooks", "Event graphs"))
        {
            BeginPanel();
            GUI.enabled = contentEnabled && !managedByServer;
            GraphPicker("Start", propHuntDraft.startGraph, id => propHuntDraft.startGraph = id);
            GraphPicker("Find a prop", propHuntDraft.tagGraph, id => propHuntDraft.tagGraph = id);
            GraphPicker("Caught", propHuntDraft.caughtGraph, id => propHuntDraft.caughtGraph = id);
            GraphPicker("Loss / forfeit", propHuntDraft.loseGraph, id => propHuntDraft.loseGraph = id);
            GraphPicker("Cancelled", propHuntDraft.cancelGraph, id => propHuntDraft.cancelGraph = id);
            GraphPicker("Cleanup", propHuntDraft.cleanupGraph, id => propHuntDraft.cleanupGraph = id);
            GUI.enabled = contentEnabled;
            GUILayout.Label("Start runs for each player after the countdown. Find runs for the seeker per catch; Caught runs for that prop. Loss and Cleanup run once per participant. Cancelled runs on connected participants when a live round stops. Spectators receive no rewards or phase graphs.", small);
            EndPanel();
        }
        if (Section("propHunt:board", "Arena and scoreboard", true))
        {
            BeginPanel();
            propHuntDraft.showBoard = MenuToggle(propHuntDraft.showBoard, "Show the scoreboard in the world");
            propHuntDraft.boardPosition = StepVector("Scoreboard position", propHuntDraft.boardPosition, 0.25f);
            propHuntDraft.boardYaw = StepNumber("Scoreboard facing", propHuntDraft.boardYaw, 5);
            // "Move whole arena" appears only when the event uses the arena zone, the same
            // condition BeginPropHuntArenaPlacement checks.
            if (propHuntArenaZone is not null && propHuntDraft.zone == propHuntArenaZone.id)
                ActionButtons(("Move whole arena", BeginPropHuntArenaPlacement));
            ActionButtons(("Place scoreboard", BeginPropHuntPlacement),
                ("Use my position", () => propHuntDraft.boardPosition = Plugin.Data(Player.m_localPlayer.transform.position)));
            EndPanel();
        }
        // View and Start send only the draft id, so unsaved edits are not part of those requests.
        ActionButtons(("Save event", SavePropHunt), ("View scoreboard", () => Send(new Packet { op = "propHuntView", id = propHuntDraft.id, flag = true })),
            ("Start round", () => Send(new Packet { op = "propHuntStart", id = propHuntDraft.id })));
        GUILayout.BeginHorizontal();
        ConfirmButton("Stop / new lobby", () => Send(new Packet { op = "propHuntReset", id = propHuntDraft.id }));
        ConfirmButton("Delete event", () =>
        {
            Send(new Packet { op = "propHuntDelete", id = propHuntDraft.id });
            // Clearing the draft after delete sends the editor back to the intro panel.
            propHuntDraft = null;
        });
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        if (Section("propHunt:scores", "Clear scores"))
        {
            BeginPanel();
            GUILayout.Label("Stop or finish the round first. These buttons do not remove anyone's reward cooldown.", small);
            GUILayout.BeginHorizontal();
            ConfirmButton("Clear round finds", () => Send(new Packet { op = "propHuntResetRoundScores", id = propHuntDraft.id }));
            ConfirmButton("Clear lifetime leaderboard", () => Send(new Packet { op = "propHuntResetScores", id = propHuntDraft.id }));
            GUILayout.EndHorizontal();
            EndPanel();
        }
        GUILayout.Label("Rules, placement and scores survive a restart. A running round ends on restart.", small);
    }

    /// <summary>
    /// Picks how the draft is sent. If the event uses an arena zone the world does not hold yet,
    /// the arena save sends the zone with it. Otherwise only the event settings are sent, and any
    /// existing zone is left as it is.
    /// </summary>
    void SavePropHunt()
    {
        if (propHuntDraft is null) return;
        if (propHuntArenaZone != null && propHuntDraft.zone == propHuntArenaZone.id
            && p.View.world.zones.All(value => value.id != propHuntArenaZone.id))
        {
            SavePropHuntArena();
            return;
        }
        Send(new Packet { op = "propHuntSave", json = Transport.Json(propHuntDraft) });
    }

    void NewPropHuntArena()
    {
        // Keeps the starter models for which CheckPrefab reports no problem (an empty string). If
        // none pass, for example before the world has loaded, a status message is shown and
        // nothing is created.
        var models = new[] { "piece_chest_wood", "piece_chair", "piece_workbench", "piece_bench01" }
            .Where(model => CostumeModel.CheckPrefab(CostumeModel.FindPrefab(model)) == "").ToArray();
        if (models.Length == 0)
        {
            p.Status = "The starter prop models have not loaded yet. Try after joining the world.";
            return;
        }
        // The arena is created at the player's position, and its id, zone, board pose and props
        // are copied into a fresh draft. The scoreboard visibility comes from the server setting,
        // and placement starts at once so the arena can be moved before it is saved.
        var arena = PropHuntArena.Create(Plugin.Data(Player.m_localPlayer.transform.position), models);
        propHuntDraft = p.NewPropHunt();
        propHuntDraft.id = arena.settings.id;
        propHuntDraft.zone = arena.settings.zone;
        propHuntDraft.arenaZone = arena.settings.arenaZone;
        propHuntDraft.boardPosition = arena.settings.boardPosition;
        propHuntDraft.boardYaw = arena.settings.boardYaw;
        propHuntDraft.props = arena.settings.props;
        propHuntDraft.showBoard = p.HuntSetting<bool>("Show scoreboard");
        propHuntArenaZone = arena.zone;
        BeginPropHuntArenaPlacement();
    }

    void BeginPropHuntArenaPlacement()
    {
        // Leaves without doing anything unless the draft uses the arena zone.
        if (propHuntDraft is null || propHuntArenaZone is null || propHuntDraft.zone != propHuntArenaZone.id) return;
        // Zone placement works on the zone field, so it gets a copy of the arena zone. The flag
        // marks this placement as an arena move rather than a plain zone edit.
        zone = Copy(propHuntArenaZone);
        Place("zone");
        placingPropHuntArena = true;
    }

    void ConfirmPropHuntArenaPlacement()
    {
        // Move updates the draft and arena zone to the placement point and yaw. The zone field is
        // then refreshed from the moved zone, and both are sent through the arena save.
        PropHuntArena.Move(new PropHuntArenaDraft { settings = propHuntDraft, zone = propHuntArenaZone },
            Plugin.Data(placementPoint), yaw);
        zone = Copy(propHuntArenaZone);
        SavePropHuntArena();
    }

    void SavePropHuntArena()
    {
        // Sends the settings and the zone together, whether or not the zone already exists in the
        // world.
        Send(new Packet { op = "propHuntArenaSave", json = Transport.Json(new PropHuntArenaDraft
        {
            settings = propHuntDraft,
            zone = propHuntArenaZone,
        }) });
    }

    void BeginPropHuntPlacement()
    {
        if (propHuntDraft is null) return;
        // Any world selection and earlier placement is ended, and inspection and zone viewing are
        // turned off, before the scoreboard placement state is set up.
        EndWorldSelection(reopen: false);
        EndPlacement();
        inspectEnabled = false;
        viewingZone = false;
        placementAxis = -1;
        placement = "scoreboard";
        placementAnchored = false;
        placementHeight = 0;
        placementValid = false;
        placingClickHeld = true;
        // The ghost starts at the board's saved facing.
        yaw = (float)propHuntDraft.boardYaw;
        ghost = WeaverPropHuntBoard.Preview();
        // When no board preview is available, a plain cube sized 2.2 × 1.8 × 0.15 without a
        // collider stands in as the ghost.
        if (!ghost)
        {
            ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(ghost.GetComponent<Collider>());
            ghost.transform.localScale = new Vector3(2.2f, 1.8f, 0.15f);
        }
        // The ghost stays hidden until placement positions it, and closing the menu hands control
        // to the placement view.
        ghost.SetActive(false);
        Open = false;
    }

    void ConfirmPropHuntPlacement()
    {
        // The placement point and yaw become the board's pose. SavePropHunt may still send an
        // arena save if the arena zone is not yet saved.
        propHuntDraft.boardPosition = Plugin.Data(placementPoint);
        propHuntDraft.boardYaw = yaw;
        SavePropHunt();
    }

    internal void OpenPropHuntBoard()
    {
        propHuntBoardOpen = true;
        Open = false;
        // Centers a 790 × 620 window, shrunk to leave a 10 px margin on small screens. On 1920 ×
        // 1080 it sits at (565, 230); on a 700 px wide screen it starts at x = 10 with a width of
        // 680.
        propHuntBoardWindow = new Rect(Math.Max(10f, (Screen.width - 790) / 2f), Math.Max(10f, (Screen.height - 620) / 2f), Math.Min(790, Screen.width - 20), Math.Min(620, Screen.height - 20));
    }

    bool UpdatePropHuntBoard()
    {
        // Returns true whenever the board was open when called, including the frame on which
        // Escape closes it.
        if (!propHuntBoardOpen) return false;
        if (Input.GetKeyDown(KeyCode.Escape)) ClosePropHuntBoard();
        return true;
    }

}
