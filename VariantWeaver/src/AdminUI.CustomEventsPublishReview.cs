/*
 * Draws the admin menu's immediate-mode panels for custom event lobbies and their editor, the
 * dialogue NPC portrait, the graph publish review window, buttons that jump from a graph node to
 * the content it references, and preview test scenarios kept in a local file. Each OnGUI pass
 * redraws from shared fields such as drafts, p.View and the NPC preview state. Server state
 * changes only through packets passed to Send. Publishing takes two steps: ReviewGraphPublish
 * snapshots the draft and builds the packet, and the review window sends it only when the admin
 * confirms. Test scenarios are loaded once on demand, validated as a whole, and written back as a
 * full list through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Valheim.UI;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Lists every event as a nav button and shows a lobby for the selected one. Admins also
        /// get customEventDraft, an in-place editable copy that reaches the server only through
        /// Save. Non-admins, or admins without a draft, stop after the lobby panel.
        /// </summary>
        internal void DrawCustomEventTools()
        {
            GUILayout.Label("Custom events", heading);
            GUILayout.Label("Join an event here, or use its NPC. Admins build phases and attach published graphs.", small);
            // Starts an unsaved draft and clears the lobby selection, so below this only the
            // editor is drawn.
            if (p.View.isAdmin) ActionButtons(("New event", () =>
            {
                customEventDraft = new CustomEventDefinition();
                viewedCustomEvent = "";
                customEventView = null;
            }));
            foreach (var value in p.View.world.customEvents) if (GUILayout.Button(value.name, viewedCustomEvent == value.id ? navSelected : navStyle, GUILayout.MinWidth(0f), GUILayout.MinHeight(TextButtonHeight(value.name, MenuContentWidth, 34f, navStyle))))
            {
                // The cached view belongs to the previous event, so it is dropped and the panel
                // shows the loading text until a new reply fills it.
                viewedCustomEvent = value.id; customEventView = null;
                // The copy keeps edits out of the shared world list until Save sends them.
                if (p.View.isAdmin) customEventDraft = Copy(value);
                // Zero makes the poll check below fire on this same frame.
                nextCustomEventView = 0;
            }
            if (viewedCustomEvent != "")
            {
                // Polls at most every 5 seconds of real time. For example, a request sent at 100.0
                // waits until 105.0. customEventView is filled elsewhere from the reply.
                if (Time.realtimeSinceStartupAsDouble >= nextCustomEventView)
                {
                    nextCustomEventView = Time.realtimeSinceStartupAsDouble + 5;
                    Send(new Packet { op = "customEventView", id = viewedCustomEvent });
                }
                BeginPanel();
                if (customEventView == null) GUILayout.Label("Loading the event lobby…", small);
                else
                {
                    GUILayout.Label(customEventView.name + " · " + customEventView.state, heading);
                    // The timer is rounded up, so 0.2 seconds left shows "1s", and zero or less
                    // shows no timer.
                    GUILayout.Label(customEventView.result + (customEventView.seconds > 0 ? " · " + Math.Ceiling(customEventView.seconds) + "s" : ""));
                    GUILayout.Label(customEventView.players + " / " + customEventView.maximumPlayers + " players" + (customEventView.spectator ? " · You are watching" : customEventView.joined ? " · You are joined" : ""), small);
                    // Whether the button appears comes from the server's canJoin. In Countdown or
                    // Active the same join packet is only relabelled as watching.
                    if (customEventView.canJoin) ActionButtons(((customEventView.state == "Countdown" || customEventView.state == "Active") ? "Watch event" : "Join event", () =>
                    {
                        Send(new Packet { op = "customEventJoin", id = viewedCustomEvent });
                    }));
                    if (customEventView.joined) ActionButtons(("Leave event", () =>
                    {
                        Send(new Packet { op = "customEventLeave", id = viewedCustomEvent });
                    }));
                    // When starting is not allowed, the server's startHint explains why instead of
                    // a button.
                    if (customEventView.canStart) ActionButtons(("Start event", () =>
                    {
                        Send(new Packet { op = "customEventStart", id = viewedCustomEvent });
                    }));
                    else GUILayout.Label(customEventView.startHint, small);
                }
                EndPanel();
            }
            // Everything below is the admin editor and needs a draft.
            if (!p.View.isAdmin || customEventDraft == null) return;
            GUILayout.Space(10f); BeginPanel();
            customEventDraft.name = Field("Event name", customEventDraft.name);
            Pick("Zone", customEventDraft.zone, value => customEventDraft.zone = value, p.View.world.zones.Select(value => (value.id, value.name)));
            customEventDraft.enabled = MenuToggle(customEventDraft.enabled, "Open for new rounds");
            customEventDraft.publicStart = MenuToggle(customEventDraft.publicStart, "Joined players can start a ready lobby");
            customEventDraft.minimumPlayers = (int)SliderNumber("Minimum players", customEventDraft.minimumPlayers, 1, 32, 1);
            // The lower bound is the current minimum, so this slider cannot set the limit below
            // the minimum players.
            customEventDraft.maximumPlayers = (int)SliderNumber("Player limit", customEventDraft.maximumPlayers, customEventDraft.minimumPlayers, 32, 1);
            customEventDraft.readySeconds = Number("Ready countdown (s)", (float)customEventDraft.readySeconds, 144f);
            customEventDraft.outsideGraceSeconds = Number("Boundary grace (s)", (float)customEventDraft.outsideGraceSeconds, 144f);
            // Each pair is (stored value, label), so choosing "Watch this event" stores
            // "Spectate".
            Pick("Late arrivals", customEventDraft.lateJoin, value => customEventDraft.lateJoin = value, ("Closed", "Wait for the next event"), ("Spectate", "Watch this event"));
            Pick("On death", customEventDraft.deathRule, value => customEventDraft.deathRule = value, ("Forfeit", "Remove the player"), ("Cancel", "Cancel the event"));
            Pick("On disconnect", customEventDraft.disconnectRule, value => customEventDraft.disconnectRule = value, ("Forfeit", "Remove the player"), ("Cancel", "Cancel the event"));
            EndPanel(); GUILayout.Space(8f);
            GUILayout.Label("Event phases", heading);
            GUILayout.Label("Phases run in order. Enter and Exit run once for each participant. A graph can advance the phase early.", small);
            // The order of this list is the order in which phases run. Move up and Move down swap
            // neighbours in place. Remove is offered only while more than one phase exists, so
            // this editor never removes the last phase.
            for (var index = 0; index < customEventDraft.phases.Count; index++)
            {
                var phaseIndex = index;
                var phase = customEventDraft.phases[index];
                // The foldout key uses the phase id rather than its position, so its open state
                // follows a phase when it is moved.
                var section = "customPhase:" + phase.id;
                if (Section(section, (index + 1) + ". " + phase.name, true))
                {
                    BeginPanel(); phase.name = Field("Phase name", phase.name);
                    phase.seconds = Number("Duration (s)", (float)phase.seconds, 144f);
                    // The lambdas capture the phase object itself, so a picked graph lands on the
                    // right phase even after a swap.
                    GraphPicker("Enter graph", phase.enterGraph, id => phase.enterGraph = id);
                    GraphPicker("Exit graph", phase.exitGraph, id => phase.exitGraph = id);
                    GUILayout.BeginHorizontal();
                    if (index > 0 && MenuButton("Move up", 30f)) (customEventDraft.phases[index - 1], customEventDraft.phases[index]) = (customEventDraft.phases[index], customEventDraft.phases[index - 1]);
                    if (index < customEventDraft.phases.Count - 1 && MenuButton("Move down", 30f)) (customEventDraft.phases[index + 1], customEventDraft.phases[index]) = (customEventDraft.phases[index], customEventDraft.phases[index + 1]);
                    if (customEventDraft.phases.Count > 1 && MenuButton("Remove phase", 30f)) customEventDraft.phases.RemoveAt(phaseIndex);
                    GUILayout.EndHorizontal();
                    EndPanel();
                }
            }
            // The phase cap comes from the plugin config value CustomEventMaximumPhases.
            if (customEventDraft.phases.Count < p.CustomEventMaximumPhases.Value) ActionButtons(("Add phase", () => customEventDraft.phases.Add(new CustomEventPhase())));
            if (Section("customEvent:hooks", "Result and cleanup graphs", false))
            {
                BeginPanel();
                GraphPicker("Start", customEventDraft.startGraph, id => customEventDraft.startGraph = id);
                GraphPicker("Win", customEventDraft.winGraph, id => customEventDraft.winGraph = id);
                GraphPicker("Loss / forfeit", customEventDraft.loseGraph, id => customEventDraft.loseGraph = id);
                GraphPicker("Cancel", customEventDraft.cancelGraph, id => customEventDraft.cancelGraph = id);
                GraphPicker("Cleanup", customEventDraft.cleanupGraph, id => customEventDraft.cleanupGraph = id);
                GUILayout.Label("Mark Event Winner chooses winners during play. Finish Event or the final phase pays results. Cancellation never pays winners. Cleanup runs once per player who leaves or finishes. Spectators receive no phase graphs.", small);
                EndPanel();
            }
            // Save sends the whole draft as JSON. Next phase and Finish send only the draft's id,
            // never its unsaved edits.
            ActionButtons(("Save event", () => Send(new Packet { op = "customEventSave", json = Transport.Json(customEventDraft) })), ("Next phase", () => Send(new Packet { op = "customEventAdvance", id = customEventDraft.id })), ("Finish event", () => Send(new Packet { op = "customEventFinish", id = customEventDraft.id })));
            GUILayout.BeginHorizontal();
            ConfirmButton("Cancel event", () => Send(new Packet { op = "customEventStop", id = customEventDraft.id }));
            ConfirmButton("Delete event", () =>
            {
                // The local selection is cleared right after sending, without waiting for the
                // server's reply.
                Send(new Packet { op = "customEventDelete", id = customEventDraft.id });
                customEventDraft = null; viewedCustomEvent = ""; customEventView = null;
            });
            GUILayout.EndHorizontal();
            GUILayout.Label("Definitions survive restarts. Running events stop cleanly and do not replay rewards after a restart.", small);
        }

        /// <summary>
        /// A null dialogueNode counts as not asking for a portrait. The packet must also carry an
        /// NPC.
        /// </summary>
        private bool ShowingDialoguePortrait => Dialogue != null && (dialogueNode?.dialoguePortrait ?? false) && Dialogue.dialoguePortraitNpc != null;

        /// <summary>
        /// Disposes the preview only when its signature has the dialogue portrait prefix, so an NPC
        /// preview built for another page survives. It always drops the cached packet and
        /// appearance so the next draw recomputes them.
        /// </summary>
        private void ReleaseDialoguePortrait()
        {
            if (npcPreviewSignature.StartsWith(DialoguePortraitPrefix, StringComparison.Ordinal)) DisposeNpcPreview();
            portraitPacket = null; portraitAppearance = null;
        }

        /// <summary>
        /// Shares the single NPC preview model, camera and texture with other pages, telling them
        /// apart by signature. The model is rebuilt when the appearance signature changes, or when
        /// no texture exists and the retry time has passed.
        /// </summary>
        private void DrawDialoguePortrait(Rect rect)
        {
            if (!ShowingDialoguePortrait) { DrawMenuGlyph(rect, "NPCs"); return; }
            // The appearance is recomputed only when a different packet object arrives, not on
            // every frame.
            if (!ReferenceEquals(portraitPacket, Dialogue)) { portraitPacket = Dialogue; portraitAppearance = Dialogue.dialoguePortraitNpc.Appearance(); }
            npcPreviewLastDraw = Time.unscaledTime;

            var signature = DialoguePortraitPrefix + NpcAppearanceSignature(portraitAppearance);
            // OnGUI runs several event types per frame, so building and rendering only on Repaint
            // keeps this work to once per frame.
            if (Event.current.type == EventType.Repaint)
            {
                if (signature != npcPreviewSignature || (!npcPreviewTexture && Time.unscaledTime >= nextNpcPreviewBuild))
                {
                    try
                    {
                        BuildNpcAppearancePreview(portraitAppearance);
                        npcPreviewYaw = 180; npcPreviewSignature = signature; npcPreviewError = "";
                    }
                    catch (Exception exception)
                    {
                        // The failed signature is stored so the first check does not rebuild on
                        // every repaint. The missing texture triggers a retry 3 seconds later.
                        DisposeNpcPreview(false); npcPreviewSignature = signature;
                        nextNpcPreviewBuild = Time.unscaledTime + 3;
                        // Logs each distinct error message once instead of every retry.
                        if (npcPreviewError != exception.Message) p.LogWarning("NPC portrait: " + exception.Message);
                        npcPreviewError = exception.Message;
                    }
                }
                // The camera renders only when npcPreviewRender requests it, and the flag is then
                // cleared.
                if (npcPreviewCamera && npcPreviewRender) { FrameDialoguePortrait(); npcPreviewCamera.Render(); npcPreviewRender = false; npcPreviewFrames++; }
            }

            GUI.Box(rect, GUIContent.none, menuSkin.box);
            // The texture is used only if it was built for this exact signature. It is inset 2
            // pixels inside the box.
            if (npcPreviewTexture && npcPreviewSignature == signature) GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), npcPreviewTexture, ScaleMode.ScaleToFit);
            else DrawMenuGlyph(rect, "NPCs");
        }

        // Aim at the rendered head.
        private void FrameDialoguePortrait()
        {
            // Fixes the yaw at 180 before aiming. Without a Head joint, the target is the bounds
            // centre raised by 55% of the half-height. The camera sits 8 units along -z from the
            // target and turns to face it.
            npcPreviewModel.transform.localRotation = Quaternion.Euler(0f, 180, 0f);
            var head = FindPreviewJoint(npcPreviewModel.transform, "Head");
            var target = head ? head.position : npcPreviewBounds.center + Vector3.up * npcPreviewBounds.extents.y * 0.55f;
            npcPreviewCamera.orthographicSize = 0.33f;
            npcPreviewCamera.transform.position = target + Vector3.back * 8; npcPreviewCamera.transform.LookAt(target);
        }

        /// <summary>
        /// Height of everything in the review window except the scroll list: heading, hint, button
        /// row, their margins, and 40 extra pixels. The two buttons split the width minus a
        /// 12-pixel gap, at least 60 each, and the taller label sets the row height. For example,
        /// width 584 gives buttons 286 wide.
        /// </summary>
        private float PublishReviewChromeHeight(float width)
        {
            var buttonWidth = Mathf.Max(60, (width - 12f) / 2f);
            var buttonHeight = Mathf.Max(TextButtonHeight("Keep editing", buttonWidth, 36f), TextButtonHeight("Publish revision", buttonWidth, 36f));
            return heading.CalcHeight(new GUIContent("Publish " + publishReviewGraph.name), width) + small.CalcHeight(new GUIContent(PublishReviewHint), width) + buttonHeight + heading.margin.vertical + small.margin.vertical + GUI.skin.button.margin.vertical + 40f;
        }

        // The full draft is snapshotted now so saves in another tab cannot
        // change what the administrator is taking responsibility for.
        private void ReviewGraphPublish(bool link = false)
        {
            // Without a loaded graph or the graphs.publish permission, no review opens.
            if (graph == null || !p.Can("graphs.publish")) return;
            publishReviewGraph = Copy(graph);
            // Only when linking are the binding form's kind, target and event carried in a, b and
            // text; otherwise they are empty strings.
            publishReview = new Packet { op = "publishGraph", json = Transport.Json(publishReviewGraph), a = link ? bindKind : "", b = link ? bindTarget : "", text = link ? bindEvent : "" };
            publishReviewChanges.Clear();
            // Only issues flagged as errors are kept. Any one of them disables the Publish button.
            publishReviewErrors = GraphIssues.Review(publishReviewGraph, p.View.world, p.Catalog.HasItem, p.Catalog.HasPrefab).Where(issue => issue.error).ToList();
            // Compares against the published revision with the same id. If there is none, this is
            // the first publish.
            var old = p.View.world.graphs.Find(value => value.id == graph.id && value.published);
            if (old == null) publishReviewChanges.Add("First published revision · " + graph.nodes.Count + " nodes");
            else
            {
                var oldNodes = old.nodes.ToDictionary(value => value.id);
                // Added means the id exists only in the draft, removed means it exists only in the
                // old revision, and changed means the same id with different JSON. Example: old
                // {a, b} and draft {b edited, c} gives 1 added, 1 removed, 1 changed.
                int added = graph.nodes.Count(value => !oldNodes.ContainsKey(value.id)), removed = old.nodes.Count(value => graph.Find(value.id) == null), changed = graph.nodes.Count(value => oldNodes.TryGetValue(value.id, out var before) && Transport.Json(value) != Transport.Json(before));
                publishReviewChanges.Add(added + " added · " + removed + " removed · " + changed + " changed nodes");
                if (old.entry != graph.entry) publishReviewChanges.Add("Starting node changed");
                if (old.trigger != graph.trigger) publishReviewChanges.Add("Trigger changed to " + graph.trigger);
                if (old.name != graph.name) publishReviewChanges.Add("Renamed from " + old.name);
                if (Transport.Json(old.parameters) != Transport.Json(graph.parameters)) publishReviewChanges.Add("Reusable block values changed");
            }
            foreach (var use in GraphUses(graph.id)) publishReviewChanges.Add("Linked " + use.kind.ToLowerInvariant() + " · " + use.name + " · " + use.detail);
            // Existing hooks are shown with the draft.
            foreach (var definition in p.View.world.customEvents.Where(value => CustomEventRules.Graphs(value).Contains(graph.id))) publishReviewChanges.Add("Event hook · " + definition.name);
            // Matches if any of the prop hunt's seven hook fields holds this graph id.
            foreach (var definition in p.View.world.propHunts.Where(value => new[] { value.winnerGraph, value.startGraph, value.tagGraph, value.caughtGraph, value.loseGraph, value.cancelGraph, value.cleanupGraph }.Contains(graph.id))) publishReviewChanges.Add("Prop hunt hook · " + definition.name);
            // A newly selected stop can be reviewed here, while its row exists.
            if (link) publishReviewChanges.Add("New link · " + (GraphReferences.Targets(p.View.world, bindKind).FirstOrDefault(value => value.id == bindTarget).name ?? bindTarget) + " · " + (bindKind == "Npc" ? "Talk" : bindEvent));
            publishReviewScroll = Vector2.zero;
            // Height estimate: 172 plus 30 per change line plus 32 per error, clamped to 250..540.
            // For example, 5 changes and 1 error give 354. The 620-wide window is centred.
            var height = Mathf.Clamp(172 + publishReviewChanges.Count * 30 + publishReviewErrors.Count * 32, 250, 540);
            publishReviewRect = new Rect((Screen.width - 620) / 2f, (Screen.height - height) / 2f, 620, height);
        }

        private void DrawPublishReview()
        {
            // Closing the menu or losing admin discards a pending review instead of leaving it to
            // send later.
            if (publishReview == null) return;
            if (!Open || !p.View.isAdmin) { publishReview = null; return; }
            // Refits the window every frame: width at most 620 and the screen width minus 24,
            // height at least the chrome plus 140 and at most the screen height minus 24, then
            // clamped fully on screen.
            publishReviewRect.width = Mathf.Min(620, Screen.width - 24);
            var minimum = PublishReviewChromeHeight(publishReviewRect.width - 36f) + 140f;
            publishReviewRect.height = Mathf.Min(Mathf.Max(publishReviewRect.height, minimum), Screen.height - 24);
            publishReviewRect.x = Mathf.Clamp(publishReviewRect.x, 0, Screen.width - publishReviewRect.width);
            publishReviewRect.y = Mathf.Clamp(publishReviewRect.y, 0, Screen.height - publishReviewRect.height);
            publishReviewRect = GUI.Window(934048, publishReviewRect, DrawPublishReviewWindow, "");
            // A fixed window id lets the window be brought in front of other windows every frame.
            GUI.BringWindowToFront(934048);
        }

        private void DrawPublishReviewWindow(int id)
        {
            DrawMenuFrame(new Rect(0f, 0f, publishReviewRect.width, publishReviewRect.height));
            GUILayout.BeginArea(new Rect(18, 16, publishReviewRect.width - 36, publishReviewRect.height - 32));
            GUILayout.Label("Publish " + publishReviewGraph.name, heading);
            GUILayout.Label(PublishReviewHint, small);
            // The list gets whatever height the chrome leaves, but never less than 80.
            var listHeight = Mathf.Max(80f, publishReviewRect.height - PublishReviewChromeHeight(publishReviewRect.width - 36f));
            publishReviewScroll = GUILayout.BeginScrollView(publishReviewScroll, GUILayout.Height(listHeight));
            foreach (var line in publishReviewChanges) GUILayout.Label(line, small, GUILayout.MinWidth(0f));
            foreach (var warning in publishReviewErrors) GUILayout.Label("! " + warning.message, small, GUILayout.MinWidth(0f));
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // Drops the pending packet; the graph draft stays as it is.
            if (GUILayout.Button("Keep editing", GUILayout.MinHeight(36f))) publishReview = null;
            // The previous GUI.enabled is saved and restored, so only this button is disabled
            // while errors exist.
            var enabled = GUI.enabled; GUI.enabled = enabled && publishReviewErrors.Count == 0;
            // Sends the snapshot taken in ReviewGraphPublish, not the current draft. publishReview
            // is cleared first, so the window closes and the packet goes only once.
            if (GUILayout.Button("Publish revision", GUILayout.MinHeight(36f))) { var request = publishReview; publishReview = null; Send(request); }
            GUI.enabled = enabled; GUILayout.EndHorizontal();
            // Only the top 40 pixels drag the window.
            GUILayout.EndArea(); GUI.DragWindow(new Rect(0, 0, publishReviewRect.width, 40));
        }

        // Blocks and events may store one of these kinds. The value can point
        // at content on another page, so this keeps navigation consistent.
        // The inspector owns a private wrapping style instead of replacing
        // the shared button style for every panel and control.
        private void DrawNodeLinkedContent(Node node)
        {
            var kind = GraphReferences.Kind(node); var reference = node.reference;
            // Nothing is drawn without a kind or reference, for parameter tokens, or when the
            // reference is not among the world's targets.
            if (kind == "" || reference == "" || GraphParameters.IsToken(reference)) return;
            var name = GraphReferences.Targets(p.View.world, kind).FirstOrDefault(value => value.id == reference).name; if (name == null) return;
            // The wrapping style is rebuilt only when menuSkin.button becomes a different object.
            // It copies that style with wrapping on and no fixed size.
            if (!ReferenceEquals(linkedContentButtonSource, menuSkin.button)) { linkedContentButtonSource = menuSkin.button; linkedContentButton = new GUIStyle(menuSkin.button) { wordWrap = true, fixedWidth = 0, fixedHeight = 0 }; }
            var label = new GUIContent("Open " + kind.ToLowerInvariant() + " · " + name);
            // Size the whole visible-and-hit rectangle from its actual text,
            // while retaining a minimum height for compact lists.
            var height = Mathf.Max(34f, linkedContentButton.CalcHeight(label, InspectorContentWidth) + 4f);
            // The fixed width keeps the measured height and the drawn rectangle in agreement.
            if (GUILayout.Button(label, linkedContentButton, GUILayout.Width(InspectorContentWidth), GUILayout.Height(height))) OpenLinkedContent(kind, reference);
        }

        /// <summary>
        /// While the inspector is drawing, its active width is used; otherwise the configured
        /// width, capped at the content panel width minus 240 (at least 180). From this, box
        /// padding, scrollbar width (at least 12), scrollbar margins, scroll view padding and 4 are
        /// subtracted, with a floor of 96. Example: 400 configured, panel 1000, padding 10, bar 12,
        /// margin 2, no scroll padding gives 372. Both var patterns always match, so the result is
        /// w.
        /// </summary>
        private float InspectorContentWidth => Mathf.Max(12f, menuSkin.verticalScrollbar.fixedWidth) is var barWidth && Mathf.Max(96f, (drawingInspector && activeInspectorWidth > 0f ? activeInspectorWidth : Mathf.Min(p.GraphInspectorWidth.Value, Mathf.Max(180f, ContentPanelWidth - 240f))) - menuSkin.box.padding.horizontal - barWidth - menuSkin.verticalScrollbar.margin.horizontal - menuSkin.scrollView.padding.horizontal - 4f) is var w ? w : 0f;

        /// <summary>
        /// BeforeGraphSwitch runs before any draft is replaced. Every other kind copies the found
        /// object into that page's draft and switches the tab or sub-page. Focus and scroll are
        /// reset for every kind, including unknown ones.
        /// </summary>
        private void OpenLinkedContent(string kind, string reference)
        {
            BeforeGraphSwitch();
            switch (kind)
            {
                case "Graph": OpenGraph(reference); break;
                case "Npc": npc = Copy(p.View.world.npcs.Find(value => value.id == reference)); tab = "NPCs"; break;
                case "Zone": zone = Copy(p.View.world.zones.Find(value => value.id == reference)); tab = "Zones"; break;
                case "Spawner": spawner = Copy(p.View.world.spawners.Find(value => value.id == reference)); tab = "Spawners"; break;
                case "Chest": chest = Copy(p.View.world.chests.Find(value => value.id == reference)); tab = "Chests"; break;
                case "Kit": kit = Copy(p.View.world.kits.Find(value => value.id == reference)); tab = "Community"; communityPage = "Kits"; break;
                case "Warp": warp = Copy(p.View.world.warps.Find(value => value.id == reference)); tab = "Travel"; break;
                // Camera cues and audio tracks share world page 6 and differ only in scenePage, 0
                // for camera and 1 for audio.
                case "Camera": sceneCue = Copy(p.View.world.cameraCues.Find(value => value.id == reference)); tab = "World"; worldPage = 6; scenePage = 0; break;
                case "Audio": sceneTrack = Copy(p.View.world.audioTracks.Find(value => value.id == reference)); tab = "World"; worldPage = 6; scenePage = 1; break;
                case "PropHunt": propHuntDraft = Copy(p.View.world.propHunts.Find(value => value.id == reference)); tab = "World"; worldPage = 7; break;
                case "Event": customEventDraft = Copy(p.View.world.customEvents.Find(value => value.id == reference)); tab = "World"; worldPage = 8; break;
                case "Costume": costumeRewardDraft = Copy(p.View.world.costumeRewards.Find(value => value.id == reference)); tab = "Costume"; break;
            }
            GUIUtility.keyboardControl = 0; scroll = Vector2.zero;
        }

        /// <summary>
        /// The file lives under BepInEx's config folder.
        /// </summary>
        private string TestScenariosPath => Path.Combine(Paths.ConfigPath, "WeaverEditor", "editor", "test-scenarios.json");

        // Test scenarios are kept on this PC only. A chosen scenario replaces the copied inventory
        // and progress when a preview starts.
        void LoadTestScenarios()
        {
            // Loads once until Reload clears testScenariosLoaded. The whole file is rejected if it
            // is too large, holds too many scenarios, has an invalid scenario or has duplicate
            // ids. A rejection sets testScenarioLoadFailed, which stops saves from overwriting the
            // file.
            if (testScenariosLoaded) return;
            testScenariosLoaded = true; testScenarioLoadFailed = false; testScenarios.Clear();
            try
            {
                var file = new FileInfo(TestScenariosPath); if (!file.Exists) return;
                if (file.Length > MaximumScenarioFileBytes) throw new InvalidOperationException("The local scenario file is too large.");
                // A file that parses to null counts as an empty library.
                var loaded = Transport.Parse<System.Collections.Generic.List<EditorTestScenario>>(File.ReadAllText(file.FullName)) ?? new System.Collections.Generic.List<EditorTestScenario>();
                if (loaded.Count > EditorTestScenarios.MaximumScenarios) throw new InvalidOperationException("Keep at most 64 saved test scenarios.");
                loaded.ForEach(CheckTestScenario);
                if (loaded.Select(scenario => scenario.id).Distinct().Count() != loaded.Count) throw new InvalidOperationException("Saved test scenarios have duplicate IDs.");
                testScenarios.AddRange(loaded);
            }
            catch (Exception error) { testScenarioLoadFailed = true; p.Status = "Could not load local test scenarios: " + error.Message + " The file was kept."; }
        }
        /// <summary>
        /// Throws rather than returning a result. Every caller catches and shows the message in
        /// p.Status.
        /// </summary>
        void CheckTestScenario(EditorTestScenario scenario)
        {
            EditorTestScenarios.Validate(scenario);
            if (ContentTransfer.ByteCount(Transport.Json(scenario)) > MaximumScenarioBytes) throw new InvalidOperationException("Keep each test scenario below 64 KB.");
        }
        /// <summary>
        /// Builds the new list without this id. A save reinserts a copy at its old position, or at
        /// the end if new; a removal just leaves it out. Example: [a, b, c] saving b gives [a, c],
        /// then b at index 1. The in-memory list changes only after the file is written, so a
        /// failure leaves both as they were.
        /// </summary>
        bool StoreTestScenario(EditorTestScenario scenario, bool remove = false)
        {
            if (testScenarioLoadFailed) { p.Status = "Fix or move the existing local scenario file, then reload it first."; return false; }
            try
            {
                if (!remove) CheckTestScenario(scenario);
                var list = testScenarios.Where(value => value.id != scenario.id).ToList();
                // The scenario being saved is excluded from the count, so editing one in a full
                // library still works.
                if (!remove && list.Count >= EditorTestScenarios.MaximumScenarios) throw new InvalidOperationException("The local scenario library is full.");
                int index = testScenarios.FindIndex(value => value.id == scenario.id);
                if (!remove) list.Insert(index < 0 ? list.Count : index, Copy(scenario));
                // A side file replaces the real one, so an interrupted write never leaves half a file.
                Directory.CreateDirectory(Path.GetDirectoryName(TestScenariosPath)); string temporary = TestScenariosPath + ".tmp";
                File.WriteAllText(temporary, Transport.Json(list, true));
                // File.Replace requires the destination to exist, so the first save moves the
                // temporary file instead.
                if (File.Exists(TestScenariosPath)) File.Replace(temporary, TestScenariosPath, null); else File.Move(temporary, TestScenariosPath);
                testScenarios.Clear(); testScenarios.AddRange(list);
                if (!remove) p.Status = "Test scenario saved on this PC. It is never sent to the server.";
                return true;
            }
            catch (Exception error) { p.Status = "Check the test scenario first: " + error.Message; return false; }
        }
        void DrawTestScenarioSelector()
        {
            LoadTestScenarios();
            GUILayout.Label("Preview scenario", heading);
            // The empty id means no scenario, so the preview uses copied progress and inventory.
            Pick("Test scenario", pendingTestScenario?.id ?? "", id => pendingTestScenario = testScenarios.Find(value => value.id == id),
                new[] { ("", "Copied progress and inventory") }.Concat(testScenarios.Select(value => (value.id, value.name))));
            // Only Edit, at index 1, needs a selected scenario. Reload takes effect on the next
            // draw, when LoadTestScenarios runs again.
            ActionButtons(index => index != 1 || pendingTestScenario != null,
                ("New scenario", () => { testScenarioDraft = new EditorTestScenario(); testScenarioEditorOpen = true; }),
                ("Edit scenario", () => { testScenarioDraft = Copy(pendingTestScenario); testScenarioEditorOpen = true; }),
                ("Reload scenarios", () => { testScenariosLoaded = false; pendingTestScenario = null; }));
            if (testScenarioEditorOpen && testScenarioDraft != null) DrawTestScenarioEditor(testScenarioDraft);
        }
        /// <summary>
        /// Edits the draft in place. Each list is looped over a ToArray snapshot, so the × buttons
        /// can remove entries during the loop.
        /// </summary>
        void DrawTestScenarioEditor(EditorTestScenario scenario)
        {
            BeginPanel();
            scenario.name = Field("Scenario name", scenario.name);
            scenario.rewardsFit = MenuToggle(scenario.rewardsFit, "Rewards fit in inventory");
            scenario.teleportAllowed = MenuToggle(scenario.teleportAllowed, "Travel is allowed");
            testScenarioScroll = GUILayout.BeginScrollView(testScenarioScroll, GUILayout.Height(150));
            foreach (var row in scenario.items.ToArray()) TestScenarioRow("Item · " + row.Key + " × " + row.Value, () => scenario.items.Remove(row.Key));
            foreach (var row in scenario.skills.ToArray()) TestScenarioRow("Skill · " + row.Key + " · " + row.Value.ToString("0.#"), () => scenario.skills.Remove(row.Key));
            foreach (var row in scenario.keys.ToArray()) TestScenarioRow("Key · " + row.Key + " × " + row.Value, () => scenario.keys.Remove(row.Key));
            foreach (var quest in scenario.quests.ToArray()) TestScenarioRow("Quest · " + quest.name + " · " + quest.state + " · stage " + quest.stage, () => scenario.quests.Remove(quest));
            foreach (var role in scenario.roles.ToArray()) TestScenarioRow("Role · " + role, () => scenario.roles.Remove(role));
            GUILayout.EndScrollView();
            // One amount serves as item count, skill level and key count.
            testAmount = Number("Amount or level", testAmount);
            ItemPicker("Item", testItem, value => testItem = value);
            testSkill = Field("Skill", testSkill);
            testKey = Field("Personal key", testKey);
            // Offers each distinct key of GiveQuest nodes across all graphs, labelled by the first
            // such node's text.
            Pick("Quest", testQuest, value => testQuest = value, p.View.world.graphs.SelectMany(g => g.nodes).Where(n => n.kind == "GiveQuest" && n.key != "").GroupBy(n => n.key).Select(g => (g.Key, g.First().text)));
            var chosen = scenario.quests.Find(quest => quest.key == testQuest);
            // State and stage are editable only for a quest already added to the scenario. The
            // stage is clamped to 1..17.
            if (chosen != null)
            {
                Pick("Quest state", chosen.state, value => chosen.state = value, ("active", "Active"), ("complete", "Complete"), ("expired", "Expired"), ("cooldown", "Cooldown"), ("reset", "Reset"));
                chosen.stage = Mathf.Clamp((int)Number("Quest stage", chosen.stage), 1, 17);
            }
            // Admin is left out of the choices, and a role already present is not added twice.
            Pick("Add role", "", role => { if (!scenario.roles.Contains(role)) scenario.roles.Add(role); }, p.View.world.roles.Where(r => r.name != "Admin").Select(r => (r.name, r.name)));
            // Item and key amounts are truncated and clamped to 0..100000; skill levels are
            // clamped to 0..100 as floats. For example, 250.7 gives 250 items or skill level 100.
            // Skill names are trimmed.
            ActionButtons(("Set item", () => { if (testItem != "") scenario.items[testItem] = Mathf.Clamp((int)testAmount, 0, 100000); }),
                ("Set skill", () => { if (testSkill.Trim() != "") scenario.skills[testSkill.Trim()] = Mathf.Clamp(testAmount, 0, 100); }),
                ("Set key", () => { if (EditorTestScenarios.ValidKey(testKey)) scenario.keys[testKey] = Mathf.Clamp((int)testAmount, 0, 100000); else p.Status = "Check the item counts, skill levels, personal keys and non-admin roles."; }),
                ("Add quest", () =>
                {
                    var start = p.View.world.graphs.SelectMany(g => g.nodes).FirstOrDefault(n => n.kind == "GiveQuest" && n.key == testQuest);
                    // Adds a quest only if its key is not in the scenario yet, copying the node's
                    // objectives.
                    if (start != null && chosen == null) scenario.quests.Add(new EditorTestQuest { key = start.key, name = start.text, instruction = start.reference, objectives = start.questObjectives.Select(o => o.Copy()).ToList() });
                }));
            // On a successful save, the stored copy becomes the preview's scenario and the editor
            // closes. A failed save keeps the editor open.
            ActionButtons(("Save scenario", () => { if (StoreTestScenario(scenario)) { pendingTestScenario = testScenarios.Find(value => value.id == scenario.id); testScenarioEditorOpen = false; } }),
                ("Close", () => { testScenarioEditorOpen = false; testScenarioDraft = null; }));
            // Delete is offered only for scenarios already saved in the library.
            if (testScenarios.Any(value => value.id == scenario.id))
                ConfirmButton("Delete scenario", () => { if (StoreTestScenario(scenario, true)) { if (pendingTestScenario?.id == scenario.id) pendingTestScenario = null; testScenarioEditorOpen = false; testScenarioDraft = null; } });
            EndPanel();
        }
        void TestScenarioRow(string text, Action remove)
        {
            GUILayout.BeginHorizontal(); GUILayout.Label(text, small);
            if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(28))) remove();
            GUILayout.EndHorizontal();
        }
        // Checked before a preview is requested, so a broken scenario never half-applies.
        bool PrepareTestScenario()
        {
            // With no scenario chosen, the preview uses copied progress, so there is nothing to
            // check.
            if (pendingTestScenario == null) return true;
            try { CheckTestScenario(pendingTestScenario); return true; }
            catch (Exception error) { p.Status = "Check the test scenario first: " + error.Message; return false; }
        }
        void ApplyTestScenario(PreviewSeed seed)
        {
            // The player is remembered so Save as test scenario can capture from the same player
            // later.
            previewScenarioPlayer = seed.player;
            if (pendingTestScenario != null) EditorTestScenarios.Apply(pendingTestScenario, preview, seed.player);
        }
        void DrawPreviewScenarioSave()
        {
            GUILayout.Label(pendingTestScenario == null ? "Copied progress and inventory" : "Test scenario: " + pendingTestScenario.name, small);
            if (!GUILayout.Button("Save as test scenario", GUILayout.Width(TextButtonWidth("Save as test scenario", 160)))) return;
            // The library is loaded first so the save is checked against the file's current
            // contents.
            LoadTestScenarios();
            // The capture keeps the current scenario's name, or else uses "Preview" plus the local
            // date and time. On success the saved copy becomes the selected scenario.
            try { var captured = EditorTestScenarios.Capture(preview, previewScenarioPlayer, pendingTestScenario?.name ?? "Preview " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")); if (StoreTestScenario(captured)) pendingTestScenario = testScenarios.Find(value => value.id == captured.id); }
            catch (Exception error) { p.Status = "Check the test scenario first: " + error.Message; }
        }
        void ResetTestScenarioUI()
        {
            // Clears the selection, the draft and all editor inputs. The amount goes back to 1.
            testScenarioEditorOpen = false; testScenarioDraft = pendingTestScenario = null; testScenarioScroll = Vector2.zero;
            previewScenarioPlayer = testItem = testSkill = testKey = testQuest = ""; testAmount = 1f;
        }
    }
}
