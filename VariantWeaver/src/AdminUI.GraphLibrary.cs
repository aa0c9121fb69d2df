/*
 * Draws the saved-graph library list with its search box and filter tabs, creates and retypes
 * nodes in the open graph, and draws the panel that publishes the open graph and links it to an
 * NPC or a zone event. It also starts new NPC and zone graphs and draws the NPC appearance editor
 * with a rendered, rotatable preview. The methods share AdminUI fields: the open `graph`, the
 * search and filter state, the `bindKind`/`bindTarget`/`bindEvent` link choice, undo and redo
 * stacks, pan and zoom, and the preview's camera, texture and timing fields. All drawing uses
 * Unity's immediate-mode GUI, so these methods run once per GUI event and each Begin call must be
 * matched by an End call in the same pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        // Saved Graph library

        private void DrawGraphLibrary()
        {
            // Drafts come before published graphs, and grouping by id keeps the first copy, so a
            // graph that has both a draft and a published copy is listed once, as its draft. The
            // list is then sorted by full name.
            var graphs = p.View.world.drafts.Concat(p.View.world.graphs).GroupBy(g => g.id).Select(g => g.First()).OrderBy(g => g.name).ToArray();
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search graphs", small, GUILayout.Width(Mathf.Max(100f, small.CalcSize(new GUIContent("Search graphs")).x + 4f)));
            // Input is capped at 120 characters. A changed search resets the scroll to the top, so
            // matches are not hidden below an old scroll offset.
            string newSearch = GUILayout.TextField(graphSearch, 120, GUILayout.MinWidth(140f), GUILayout.MaxWidth(360f));
            if (newSearch != graphSearch) { graphSearch = newSearch; graphListScroll = Vector2.zero; }
            if (GUILayout.Button("Clear", GUILayout.Width(TextButtonWidth("Clear", 68f))))
            {
                graphSearch = "";
                // Taking keyboard focus away from the text field lets it show the cleared value; a
                // focused IMGUI text field can keep displaying its own edit buffer.
                GUIUtility.keyboardControl = 0;
            }
            GUILayout.FlexibleSpace();
            // This counts the deduplicated total, not the rows left after search and filter.
            GUILayout.Label(graphs.Length + " graphs", small);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach (var filter in new[] { "All", "Recent", "Linked", "Drafts" })
            {
                // The active tab is drawn in the selected style. The filter strings double as tab
                // labels and must match the comparisons below exactly.
                var style = graphFilter == filter ? graphLibrarySelected : graphLibraryButton;
                var width = TextButtonWidth(filter, 75f, style);
                if (GUILayout.Button(filter, style, GUILayout.Width(width), GUILayout.MinHeight(TextButtonHeight(filter, width, 26f, style))))
                {
                    graphFilter = filter;
                    graphListScroll = Vector2.zero;
                }
            }

            GUILayout.Label("Use / in names to group graphs", small, GUILayout.MinWidth(0f));
            GUILayout.EndHorizontal();
            // The query is lazy and runs again each time it is enumerated. An empty search matches
            // every name, because IndexOf of "" returns 0. For Recent, entries are sorted by their
            // position in recentGraphs; the filter already requires membership, so no index is -1.
            IEnumerable<Graph> filtered = graphs
                .Where(g => g.name.IndexOf(graphSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(g => graphFilter == "All" || (graphFilter == "Recent" && recentGraphs.Contains(g.id)) || (graphFilter == "Linked" && GraphUses(g.id).Count > 0) || (graphFilter == "Drafts" && p.View.world.drafts.Any(d => d.id == g.id)));
            // Newly opened graphs must stay visible at the top of the Recent
            // tab. Otherwise an unsaved new graph seems to have disappeared.
            if (graphFilter == "Recent") filtered = filtered.OrderBy(g => recentGraphs.IndexOf(g.id));

            // The list height is window height minus 370, clamped to 140–420. For example, a
            // 700-pixel window gives 330, and a 900-pixel window gives 530, clamped to 420.
            graphListScroll = GUILayout.BeginScrollView(graphListScroll, GUILayout.Height(Mathf.Clamp(window.height - 370f, 140f, 420f)));
            string lastLocation = "";
            // Set to true as soon as any row is drawn. The fallback message at the end appears
            // only when it stays false.
            bool empty = false;
            foreach (var entry in filtered)
            {
                empty = true;
                // `graph` is the graph open in the editor and may be null.
                bool current = graph?.id == entry.id;
                var published = p.View.world.graphs.Find(g => g.id == entry.id);
                // The open graph reports its live save state. Other entries show the published
                // revision when a published copy exists, otherwise "Draft".
                string state = current ? GraphSaveLabel(graph) : published != null ? "Published · r" + published.revision : "Draft";
                string location = GraphLocation(entry);
                // A location header is emitted whenever it differs from the previous row's, which
                // groups rows only because the list is sorted by name. The Recent tab is ordered
                // by recency instead, so its headers are skipped.
                if (location != lastLocation && graphFilter != "Recent") { lastLocation = location; GUILayout.Label(lastLocation, small); }
                GUILayout.BeginHorizontal();
                // Keeps only the text after the last slash, trimmed. For example, "Town/Guards/
                // Night shift" becomes "Night shift".
                string shortName = entry.name.Contains("/") ? entry.name.Substring(entry.name.LastIndexOf('/') + 1).Trim() : entry.name;
                string label = (current ? "●  " : "") + shortName;
                var labelStyle = current ? graphLibrarySelected : graphLibraryButton;
                // This width only feeds the height calculation, so long names get taller buttons.
                // About 180 units are set aside for the state label, with a floor of 96.
                float rowTextWidth = Mathf.Max(96f, MenuContentWidth - 180f);
                if (GUILayout.Button(new GUIContent(label, "Open " + entry.name), labelStyle, GUILayout.MinHeight(TextButtonHeight(label, rowTextWidth, 30f, labelStyle)), GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true)))
                {
                    OpenGraph(entry.id); graphView = 1; // Open always starts in the Workspace for fast editing
                }
                GUILayout.Label(state, small, GUILayout.Width(Mathf.Max(120f, small.CalcSize(new GUIContent(state)).x + 6f)), GUILayout.MinHeight(30f));
                GUILayout.EndHorizontal();
            }
            // Distinguishes having no graphs at all from a search or filter that hides every
            // graph.
            if (!empty) GUILayout.Label(graphs.Length == 0 ? "No saved graphs yet." : "No graphs match this view.", small);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }


        private void AddNode(string kind)
        {
            // Unknown kinds are ignored, and a graph is capped at 256 nodes.
            if (graph == null || NodeCatalog.Get(kind) == null) return;
            if (graph.nodes.Count >= 256) { p.Status = "This graph has reached its 256-node limit."; return; }
            // Remember() runs before the change so that undo captures the earlier state. The new
            // node is placed at screen point (100, 70) converted into graph space. For example,
            // pan (-200, 30) at zoom 2 gives x = (100 + 200) / 2 = 150 and y = (70 - 30) / 2 = 20.
            Remember(); var node = NodeCatalog.Create(kind); node.x = (100f - pan.x) / zoom; node.y = (70f - pan.y) / zoom;
            graph.nodes.Add(node); SelectGraphNode(node.id);
        }
        private void ChangeNodeType(Node node, string kind)
        {
            // Retyping keeps the node's id, position and outgoing links; every field set below is
            // replaced with a fresh template's value.
            if (NodeCatalog.Get(kind) == null || node.kind == kind) return;
            Remember();
            var template = NodeCatalog.Create(kind);
            node.kind = kind;
            node.text = template.text;
            // key and reference are cleared and timerSeconds is zeroed rather than taken from the
            // template, so values that belonged to the old kind do not carry over.
            node.key = "";
            node.reference = "";
            node.number = template.number;
            node.sizeDuration = template.sizeDuration;
            node.sizeComparison = template.sizeComparison;
            node.choices = template.choices;
            node.timerSeconds = 0;
            node.timerMode = template.timerMode;
            node.timerUnit = template.timerUnit;
            node.keyScope = template.keyScope;
        }

        /// <summary>
        /// The colour is chosen by catalog family. An unknown kind makes Get return null, and null
        /// propagation then sends it to the grey default.
        /// </summary>
        private static Color NodeColor(Node node) => NodeCatalog.Get(node.kind)?.Family switch
        {
            "Origin Node" => new Color(.27f, .76f, .53f), "Dialogue Node" => new Color(.28f, .67f, .82f),
            "Option Node" => new Color(.27f, .81f, .77f), "Condition Node" => new Color(.88f, .47f, .19f),
            "Action Node" => new Color(.87f, .73f, .27f), "Wait Node" => new Color(.69f, .48f, .73f),
            "Randomiser Node" => new Color(.57f, .31f, .72f), "Bounce Node" => new Color(.78f, .29f, .71f),
            _ => new Color(.55f, .57f, .60f)
        };

        private string NodePreview(Node node)
        {
            return NodePresentation.Preview(node, p.View.world, graph);
        }

        // A graph is only a reusable sheet of paper until it is attached to a
        // world object or a Zone event. Publishing stores the graph and writes
        // the link in one deliberate action.

        private void DrawGraphBinding()
        {
            if (graph == null) return;
            // Runs before any control reads bindTarget, so a deleted NPC or zone is never offered
            // for publishing.
            ValidateBindingTarget();
            // The warning appears only when the entry node is not a Start node but the graph has
            // one.
            bool startsAtOrigin = graph.Find(graph.entry)?.kind == "Start";
            if (!startsAtOrigin && graph.nodes.Any(n => n.kind == "Start"))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Starts at " + NodeCatalog.Name(graph.Find(graph.entry)?.kind ?? "Missing") + ". The Origin is being skipped.", small);
                // The shortcut is offered only when exactly one Start node exists, because Single
                // would throw if there were several.
                if (graph.nodes.Count(n => n.kind == "Start") == 1 && GUILayout.Button("Start from Origin", GUILayout.Width(TextButtonWidth("Start from Origin", 135f)))) { Remember(); graph.entry = graph.nodes.Single(n => n.kind == "Start").id; }
                GUILayout.EndHorizontal();
            }
            // Zone mode needs more width for its extra Event picker. For example, a 900-wide panel
            // is compact for Zone but not for Npc.
            bool compact = ContentPanelWidth < (bindKind == "Zone" ? 1000f : 760f);
            // In wide mode a single row holds the pickers and the button. In compact mode the
            // pickers stack vertically and the row opens at the later BeginHorizontal. Either way,
            // exactly one row is closed after the button.
            if (!compact) GUILayout.BeginHorizontal();
            // Switching the link kind clears the target, because the ids come from a different
            // list.
            Pick("Link to", bindKind, v => { bindKind = v; bindTarget = ""; }, ("Npc", "NPC conversation"), ("Zone", "Zone event"));
            Pick(compact ? (bindKind == "Npc" ? "NPC" : "Zone") : "", bindTarget, v => bindTarget = v,
                bindKind == "Npc" ? p.View.world.npcs.Select(n => (n.id, n.name)) : p.View.world.zones.Select(z => (z.id, z.name)));
            if (compact) GUILayout.BeginHorizontal();
            if (bindKind == "Zone")
                Pick("Event", bindEvent, v => bindEvent = v,
                    ("enter", "Enter"), ("exit", "Exit"), ("stay", "Stay"), ("first", "First occupant"), ("last", "Last occupant"));
            else if (compact) GUILayout.FlexibleSpace();
            // The button is disabled until a target is chosen. The previous enabled state is
            // restored afterward so that later controls are unaffected.
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && bindTarget != "";
            if (GUILayout.Button("Publish & link", GUILayout.Width(TextButtonWidth("Publish & link", 110f)))) ReviewGraphPublish(true);
            GUI.enabled = oldEnabled;
            GUILayout.EndHorizontal();
            // Lists NPCs whose graph is this graph, and zones that use it for any of their five
            // events. A zone that uses it for several events is listed once.
            var links = p.View.world.npcs.Where(n => n.graph == graph.id).Select(n => n.name + " (Talk)")
                .Concat(p.View.world.zones.Where(z => new[] { z.enter, z.exit, z.stay, z.first, z.last }.Contains(graph.id)).Select(z => z.name + " (zone)"));
            GUILayout.Label(links.Any() ? "Linked: " + string.Join(", ", links) : "No NPC or zone linked. Choose a destination above, then Publish & link.", small);
        }

        // Existing bindings edit the saved graph for that world object. A Zone
        // can still contain separate Enter, Exit and Stay graphs while this tab
        // focuses on the Enter graph.

        private void EditNpcGraph()
        {
            if (npc == null) return;
            bindKind = "Npc"; bindTarget = npc.id;
            // An NPC that already has a graph just opens that graph. Otherwise a new two-node
            // conversation is built, after the switch and recovery steps and after selection,
            // undo, redo, pan and zoom are reset.
            if (!string.IsNullOrEmpty(npc.graph)) { OpenGraph(npc.graph); return; }
            BeforeGraphSwitch();
            StartFreshGraphRecovery();
            ResetGraphSelection(); undo.Clear(); redo.Clear(); pan = Vector2.zero; zoom = 1;
            graph = new Graph { name = npc.name + " conversation" };
            // Setting x to 350 places the dialogue node apart from the Start node on the canvas.
            var start = NodeCatalog.Create("Start"); var welcome = NodeCatalog.Create("Dialogue"); welcome.text = "Welcome, traveler."; welcome.x = 350;
            start.next = welcome.id; graph.entry = start.id; graph.nodes.Add(start); graph.nodes.Add(welcome);
            SelectGraphNode(welcome.id); tab = "Weaver";
        }

        private void ValidateBindingTarget()
        {
            if (bindTarget == "") return;
            bool exists = bindKind == "Npc"
                ? p.View.world.npcs.Any(n => n.id == bindTarget)
                : p.View.world.zones.Any(z => z.id == bindTarget);
            // A target that has been deleted is cleared, and the status line tells the user to
            // choose again.
            if (!exists) { bindTarget = ""; p.Status = "The previous link target no longer exists. Select the new NPC or zone, then Publish & link."; }
        }

        private void EditZoneGraph()
        {
            if (zone == null) return;
            bindKind = "Zone"; bindTarget = zone.id; bindEvent = "enter";
            // Only the Enter event is opened here. A zone without an Enter graph gets a new
            // Start-plus-Message graph marked with the ZoneEnter trigger.
            if (!string.IsNullOrEmpty(zone.enter)) { OpenGraph(zone.enter); return; }
            BeforeGraphSwitch();
            StartFreshGraphRecovery();
            ResetGraphSelection(); undo.Clear(); redo.Clear(); pan = Vector2.zero; zoom = 1;
            graph = new Graph { name = zone.name + " event", trigger = "ZoneEnter" };
            var start = NodeCatalog.Create("Start"); var message = NodeCatalog.Create("Message"); message.text = "You entered " + zone.name + "."; message.x = 350;
            start.next = message.id; graph.entry = start.id; graph.nodes.Add(start); graph.nodes.Add(message);
            SelectGraphNode(message.id); tab = "Weaver";
        }



        // The NPC inspector owns appearance.

        private void DrawNpcAppearanceEditor()
        {
            BeginPanel();
            bool previewOn = p.ShowNpcPreview.Value;
            // Side-by-side layout needs at least 1060 of window width: a 280-wide preview column,
            // 12 of spacing and an editor column of at least 280.
            bool sideBySide = previewOn && window.width >= 1060f;
            if (sideBySide)
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(280f));
                DrawNpcAppearancePreview(npc);
                GUILayout.EndVertical();
                GUILayout.Space(12f);
                GUILayout.BeginVertical(GUILayout.MinWidth(280f), GUILayout.ExpandWidth(true));
            }
            GUILayout.Label("Body and pose", heading);
            // The model is stored as an int but picked as a string; a value that does not parse
            // leaves the model unchanged.
            Pick("Body", npc.model.ToString(), v => { if (int.TryParse(v, out int model)) npc.model = model; }, ("0", "Masculine"), ("1", "Feminine"));
            // Scale is clamped to between 0.25 and 10.
            npc.scale = Mathf.Clamp(Number("Scale ×", npc.scale, 144), .25f, 10);
            Pick("Pose", npc.pose, v => npc.pose = v, ("", "Standing"), ("sit", "Sitting"), ("work", "Working"), ("wave", "Wave"));
            if (Section("npc:equipment", "Clothing and equipment"))
            {
                ItemPicker("Hair", npc.hair, v => npc.hair = v); ItemPicker("Beard", npc.beard, v => npc.beard = v);
                ItemPicker("Helmet", npc.helmet, v => npc.helmet = v); ItemPicker("Chest", npc.chest, v => npc.chest = v);
                ItemPicker("Legs", npc.legs, v => npc.legs = v); ItemPicker("Cape", npc.cape, v => npc.cape = v);
                ItemPicker("Left hand", npc.left, v => npc.left = v); ItemPicker("Right hand", npc.right, v => npc.right = v);
            }
            if (Section("npc:colors", "Colors"))
            {
                npc.skin = ColorEditor("Skin", npc.skin, skinSwatches);
                npc.hairColor = ColorEditor("Hair", npc.hairColor, hairSwatches);
            }
            // Writes the same pose field as the Pose picker, allowing any animation state name.
            if (Section("npc:animation", "Custom animation")) npc.pose = Field("State name", npc.pose);
            // Closes the column and row opened for side-by-side layout. Otherwise, when the
            // preview is on, it is drawn below the editor.
            if (sideBySide)
            {
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            else if (previewOn)
            {
                DrawNpcAppearancePreview(npc);
            }
            EndPanel();
        }

        private void DrawNpcAppearancePreview(Npc config)
        {
            // Turning the preview off disposes its resources on the next draw.
            if (!p.ShowNpcPreview.Value) { DisposeNpcPreview(); return; }
            npcPreviewLastDraw = Time.unscaledTime;
            BeginPanel();
            GUILayout.Label("Appearance preview", heading);
            Rect view = GUILayoutUtility.GetRect(220, 260, GUILayout.MinWidth(200), GUILayout.MaxWidth(360), GUILayout.Height(260));
            // Building and rendering happen only during Repaint, so layout and input passes never
            // rebuild the model.
            if (Event.current.type == EventType.Repaint)
            {
                string signature = NpcAppearanceSignature(config);
                // Rebuilds happen only when the appearance signature changes, and no more often
                // than every 0.15 seconds. On failure the signature is still stored, so the same
                // failing look is not retried on every repaint and the error text stays visible.
                if (signature != npcPreviewSignature && Time.unscaledTime >= nextNpcPreviewBuild)
                {
                    nextNpcPreviewBuild = Time.unscaledTime + 0.15f;
                    try { BuildNpcAppearancePreview(config); npcPreviewSignature = signature; npcPreviewError = ""; }
                    catch (Exception ex) { DisposeNpcPreview(); npcPreviewSignature = signature; npcPreviewError = "Preview unavailable: " + ex.Message; p.LogWarning("NPC preview: " + ex.Message); }
                }
                // The camera renders only when a rotation or build has flagged it, and the flag is
                // then cleared.
                if (npcPreviewCamera && npcPreviewRender)
                {
                    FrameNpcAppearancePreview();
                    npcPreviewCamera.Render();
                    npcPreviewRender = false; npcPreviewFrames++;
                }
            }
            if (npcPreviewTexture) GUI.DrawTexture(view, npcPreviewTexture, ScaleMode.ScaleToFit);
            else GUI.Box(view, npcPreviewError == "" ? "Preview loads while editing appearance." : npcPreviewError);
            // A fixed hash gives the preview a stable control id. A left click inside the view
            // captures the mouse so the drag keeps rotating even outside the view.
            int previewControl = GUIUtility.GetControlID("weaver_npc_preview".GetHashCode(), FocusType.Passive, view);
            Event previewEvent = Event.current;
            if (GUI.enabled && previewEvent.type == EventType.MouseDown && previewEvent.button == 0 && view.Contains(previewEvent.mousePosition))
            {
                GUIUtility.hotControl = previewControl; previewEvent.Use();
            }
            if (previewEvent.type == EventType.MouseDrag && GUIUtility.hotControl == previewControl)
            {
                // Rotation is 0.7 degrees per pixel, so a 100-pixel drag turns the model 70
                // degrees.
                npcPreviewYaw += previewEvent.delta.x * .7f; npcPreviewRender = true; previewEvent.Use();
            }
            if (previewEvent.type == EventType.MouseUp && GUIUtility.hotControl == previewControl)
            {
                GUIUtility.hotControl = 0; previewEvent.Use();
            }
            GUILayout.BeginHorizontal();
            // The arrow buttons step the view 30 degrees, and Front resets the yaw to 180.
            if (GUILayout.Button("↶", iconButtonStyle, GUILayout.Width(40f))) { npcPreviewYaw -= 30f; npcPreviewRender = true; }
            if (GUILayout.Button("Front")) { npcPreviewYaw = 180f; npcPreviewRender = true; }
            if (GUILayout.Button("↷", iconButtonStyle, GUILayout.Width(40f))) { npcPreviewYaw += 30f; npcPreviewRender = true; }
            GUILayout.EndHorizontal();
            GUILayout.Label("Drag to rotate · Size × " + config.scale.ToString("0.##") + " · Appearance only", small);
            EndPanel();
        }

        /// <summary>
        /// The signature serialises the NPC's id and its appearance fields. Switching NPC or
        /// changing any of those fields triggers a rebuild; scale is not part of the signature.
        /// </summary>
        private static string NpcAppearanceSignature(Npc n) =>
            Transport.Json(new { n.id, n.model, n.skin, n.hairColor, n.hair, n.beard, n.chest, n.legs, n.helmet, n.cape, n.left, n.right, n.pose }, false);
    }
}
