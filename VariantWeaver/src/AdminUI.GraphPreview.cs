/*
 * Editor-side support for node graphs: opening the record behind a graph use, marking bad or
 * dangling wires, a minimap for panning, a simulated preview run and multi-node selection tools. A
 * preview is a request and reply: StartPreview sends the graph and a source id under a fresh
 * token, and LoadPreview builds a GraphPreview only from the reply that carries that token. It
 * then fills the preview from the seed and from the local player's inventory, keys and known
 * recipes. UpdatePreview ticks the simulation each frame, and DrawPreview shows either a
 * player-view notice or the debugger window. The minimap handler and drawer use the same
 * bounds-to-rectangle mapping, and selectedNode plus selectedNodes drive highlighting, copy,
 * branch and align.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    /// <summary>
    /// Moves the editor to the tab for the use's kind and works on a Copy of the matching world
    /// entry rather than the list item itself. An unknown kind leaves the tab unchanged but still
    /// resets scroll.
    /// </summary>
    private void OpenGraphUse(EntityUse use)
    {
        // Clearing keyboard focus stops a text field focused on the previous screen from keeping
        // input after the switch.
        GUIUtility.keyboardControl = 0;
        switch (use.kind)
        {
            case "Npc":
                npc = Copy(p.View.world.npcs.Find(value => value.id == use.id));
                tab = "NPCs";
                break;
            case "Zone":
                zone = Copy(p.View.world.zones.Find(value => value.id == use.id));
                tab = "Zones";
                break;
            case "Chest":
                chest = Copy(p.View.world.chests.Find(value => value.id == use.id));
                tab = "Chests";
                break;
            case "Notice":
                notice = Copy(p.View.world.notices.Find(value => value.id == use.id));
                tab = "Community";
                break;
            // FocusGraphNode runs after OpenGraph, so focusing targets the graph that was just
            // opened.
            case "Graph":
                OpenGraph(use.id);
                FocusGraphNode(use.node);
                break;
        }
        scroll = Vector2.zero;
    }


    /// <summary>
    /// invalidGraphWires is keyed as "sourceId:targetId", so a wire from node "a" to "b" turns red
    /// when "a:b" is in the set. Otherwise it takes the port's own color.
    /// </summary>
    private Color GraphWireColor(Node source, int port, string target)
    {
        return invalidGraphWires.Contains($"{source.id}:{target}") ? new Color(1, .35f, .28f) : PortColor(source, port);
    }
    /// <summary>
    /// Marks each connection on this port whose target id is not empty and not found in the graph,
    /// so a dangling link stays visible. It draws only on Repaint, and several missing targets on
    /// one port share the same spot.
    /// </summary>
    private void DrawMissingWires(Node node, int port)
    {
        if (Event.current.type != EventType.Repaint) return;
        foreach (var target in GraphConnections.Targets(node, port).Where(id => !string.IsNullOrEmpty(id) && graph.Find(id) == null))
        {
            var end = OutputPoint(node, port) + new Vector2(65, 0);
            graphPort.normal.textColor = new Color(1, .55f, .4f);
            GUI.Label(new Rect(end.x - 3, end.y - 12, 18, 24), "×", graphPort);
        }
    }
    /// <summary>
    /// The 180×138 panel sits 10 px in from the bottom-right corner (190−180, 148−138), but never
    /// less than 6 px from the top-left when the canvas is small.
    /// </summary>
    private Rect GraphMinimapRect() => new(Mathf.Max(6, canvasSize.x - 190), Mathf.Max(6, canvasSize.y - 148), 180, 138);
    /// <summary>
    /// Leaves 8 px on the sides and bottom and 28 px at the top for the title row.
    /// </summary>
    private Rect GraphMinimapContentRect(Rect rect) => new(rect.x + 8, rect.y + 28, rect.width - 16, rect.height - 36);
    /// <summary>
    /// Needs the setting on, a non-empty graph and a canvas of at least 220×160. Even then it
    /// appears only when some node card reaches past a canvas edge, since a fully visible graph has
    /// nothing to navigate to.
    /// </summary>
    private bool GraphMinimapVisible()
    {
        if (!p.ShowGraphMinimap.Value || graph == null || graph.nodes.Count == 0 || canvasSize.x < 220 || canvasSize.y < 160) return false;
        foreach (var node in graph.nodes)
        {
            var rect = NodeBounds(node);
            if (rect.x < 0 || rect.y < 0 || rect.xMax > canvasSize.x || rect.yMax > canvasSize.y) return true;
        }
        return false;
    }
    /// <summary>
    /// Graph-space box around every card, padded 35 on each side. Nodes at x 100 and 500 with
    /// 200-wide cards give left 65 and right 735. An empty graph falls back to 320×200.
    /// </summary>
    private Rect GraphWorldBounds()
    {
        if (graph.nodes.Count == 0) return new Rect(0, 0, 320, 200);
        var left = graph.nodes.Min(n => n.x) - 35;
        var top = graph.nodes.Min(n => n.y) - 35;
        return Rect.MinMaxRect(left, top, graph.nodes.Max(n => n.x + CardWidth(n)) + 35, graph.nodes.Max(n => n.y + CardHeight(n)) + 35);
    }
    /// <summary>
    /// Any left press or drag inside the panel is consumed and reported as handled, so the canvas
    /// behind it does not also select or pan. Only clicks inside the content area move the view.
    /// </summary>
    private bool HandleGraphMinimap(Event e)
    {
        if (!GraphMinimapVisible()) return false;
        var rect = GraphMinimapRect();
        if (e.type is EventType.MouseDown or EventType.MouseDrag && e.button == 0 && rect.Contains(e.mousePosition))
        {
            var content = GraphMinimapContentRect(rect);
            if (content.Contains(e.mousePosition))
            {
                var bounds = GraphWorldBounds();
                // A uniform scale fits the whole bounds box into the content area, and origin
                // centers it. Content 164×102 and bounds 700×350 give scale min(0.234, 0.291) =
                // 0.234.
                var scale = Mathf.Min(content.width / bounds.width, content.height / bounds.height);
                var origin = content.center - bounds.size * scale / 2;
                // Inverts the minimap mapping to get the clicked graph-space point. Screen
                // position is world·zoom + pan, so this pan puts that point at the canvas center.
                var world = (e.mousePosition - origin) / scale + bounds.position;
                pan = canvasSize / 2 - world * zoom;
                fitGraph = false;
                GUIUtility.keyboardControl = 0;
            }
            e.Use();
            return true;
        }
        return false;
    }
    /// <summary>
    /// Draws only on Repaint. It uses the same bounds, scale and origin as HandleGraphMinimap, so
    /// clicks land where the marks are drawn.
    /// </summary>
    private void DrawGraphMinimap()
    {
        if (!GraphMinimapVisible() || Event.current.type != EventType.Repaint) return;
        var rect = GraphMinimapRect();
        var content = GraphMinimapContentRect(rect);
        GraphShape(rect, Theme.Background);
        GUI.Label(new Rect(rect.x + 8, rect.y + 3, rect.width - 16, 22),
            new GUIContent($"Overview · {graph.nodes.Count} {(graph.nodes.Count == 1 ? "node" : "nodes")}", "Click the overview to move around the graph."),
            graphOverviewTitle);
        var bounds = GraphWorldBounds();
        var scale = Mathf.Min(content.width / bounds.width, content.height / bounds.height);
        var origin = content.center - bounds.size * scale / 2;


        // Maps a card's top-left into the minimap and keeps each mark at least 3 px, so very small
        // cards stay visible. Selected nodes are drawn in white.
        void Mark(Node node)
        {
            var point = origin + (new Vector2(node.x, node.y) - bounds.position) * scale;
            var color = IsNodeSelected(node) ? Color.white : NodeColor(node);
            color.a = 0.7f;
            GraphShape(new Rect(point.x, point.y, Mathf.Max(3, CardWidth(node) * scale), Mathf.Max(3, CardHeight(node) * scale)), color);
        }
        // The primary selected node is drawn last, so it lies on top of any marks that overlap it.
        foreach (var node in graph.nodes) if (node.id != selectedNode) Mark(node);
        var selected = graph.Find(selectedNode);
        if (selected != null) Mark(selected);
        // The canvas's top-left in graph space is −pan/zoom and its size is canvasSize/zoom. That
        // rectangle is scaled into the minimap and then clipped to the content area.
        var view = new Rect(origin.x + (-pan.x / zoom - bounds.x) * scale, origin.y + (-pan.y / zoom - bounds.y) * scale,
            canvasSize.x / zoom * scale, canvasSize.y / zoom * scale);
        view = Rect.MinMaxRect(Mathf.Max(content.x, view.x), Mathf.Max(content.y, view.y), Mathf.Min(content.xMax, view.xMax), Mathf.Min(content.yMax, view.yMax));
        // If the view lies entirely outside the graph bounds, clipping leaves a width or height of
        // zero or less, and no outline is drawn.
        if (view.width > 0 && view.height > 0)
        {
            var color = Theme.Accent;
            Line(view.min, new Vector2(view.xMax, view.y), color, 1); Line(new Vector2(view.xMax, view.y), view.max, color, 1);
            Line(view.max, new Vector2(view.x, view.yMax), color, 1); Line(new Vector2(view.x, view.yMax), view.min, color, 1);
        }
    }
    /// <summary>
    /// Does nothing if the test scenario can't be prepared or no graph is open. Clearing preview
    /// makes the window show its loading state until the reply arrives.
    /// </summary>
    private void StartPreview(bool asPlayer)
    {
        if (!PrepareTestScenario()) return;
        if (graph == null) return;
        preview = null;
        previewAsPlayer = asPlayer;
        previewWindow = true;
        // The run's source is the bound target if one is set. Otherwise it is the first NPC using
        // this graph, then the first zone naming it in any of its five hooks, and finally the
        // literal "preview".
        var source = bindTarget != "" ? bindTarget : p.View.world.npcs.Find(n => n.graph == graph.id)?.id
            ?? p.View.world.zones.Find(z => new[] { z.enter, z.exit, z.stay, z.first, z.last }.Contains(graph.id))?.id ?? "preview";
        // A new token for each start means a reply to an earlier request no longer matches
        // previewRequestId and is dropped by LoadPreview.
        previewRequestId = Id.New();
        p.Net.Request(new Packet { op = "previewState", json = Transport.Json(graph, false), a = source, token = previewRequestId });
    }
    public void LoadPreview(string json, string requestId = "")
    {
        if (requestId != previewRequestId) return;
        var seed = Transport.Parse<PreviewSeed>(json);
        preview = new GraphPreview(seed.world, seed.now);
        preview.SeedPlayerSizes(seed.player, seed.playerPosition, seed.playerSizeZones);
        var inventory = Player.m_localPlayer.GetInventory();
        // Items are counted by drop prefab name, summing stacks across slots. Items without a drop
        // prefab are skipped, and Coins is then replaced by the value from PreviewCount.
        foreach (var group in inventory.GetAllItems().Where(i => i.m_dropPrefab).GroupBy(i => i.m_dropPrefab.name))
            preview.Items[group.Key] = group.Sum(i => i.m_stack);
        preview.Items["Coins"] = ClientActions.PreviewCount(inventory, "Coins");
        // Each issued key found in the inventory adds one to its "type:binding" count, so two
        // matching keys of one binding count as 2.
        foreach (var issue in seed.keys)
            if (KeyItems.Find(inventory, issue.type, issue.binding, new[] { issue.token }) != "")
            {
                var key = issue.type + ":" + issue.binding;
                preview.Keys[key] = preview.Keys.TryGetValue(key, out var old) ? old + 1 : 1;
            }
        // Covers every distinct item named by a HasRecipe node in any graph of the seeded world.
        // An item is recorded only when its prefab exists and the local player knows its recipe.
        foreach (var item in seed.world.graphs.SelectMany(g => g.nodes).Where(n => n.kind == "HasRecipe").Select(n => n.reference).Distinct())
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (prefab && Player.m_localPlayer.IsRecipeKnown(prefab.m_itemData.m_shared.m_name)) preview.Recipes.Add(item);
        }
        foreach (var pair in seed.alive) preview.Alive[pair.Key] = pair.Value;
        // Each traced node is highlighted in the editor. In player mode, a run that closes its
        // dialogue also ends the conversation on screen.
        preview.OnTrace = (run, node, result) =>
        {
            Highlight(run.graph.id, node?.id ?? ""); if (run.closedDialogue && previewAsPlayer) EndConversation(run.id);
        };
        // Speech becomes a real dialogue only in player mode. The debugger window reads
        // preview.Speech itself.
        preview.OnSpeech = (run, node) => { if (previewAsPlayer) ShowPreviewSpeech(run, node); };
        // Called after items, keys, recipes and alive counts are filled in.
        ApplyTestScenario(seed);
        // The run starts at the source NPC's position, or at the player's current position when
        // the source is not an NPC.
        preview.Engine.Start(seed.graph, seed.player, 0, seed.source,
            seed.world.npcs.Find(n => n.id == seed.source)?.position ?? Plugin.Data(Player.m_localPlayer.transform.position));
        // Debugger mode starts paused for stepping. Player mode runs at once and hides the editor
        // and the preview window.
        preview.Engine.Paused = !previewAsPlayer;
        if (previewAsPlayer) { Open = false; previewWindow = false; }
        p.Status = pendingTestScenario == null
            ? "Preview uses copied progress and inventory. World actions are simulated."
            : $"Preview uses {pendingTestScenario.name}. World actions are simulated.";
    }

    private void ShowPreviewSpeech(Run run, Node node)
    {
        // Works on a copy so that choices and expanded text don't alter the graph's node.
        var display = Copy(node);
        display.choices = preview.Engine.Replies(run);
        QuestDialogueCards.Decorate(preview.World, preview.Engine, run, display, rank => preview.HasRole(run.player, rank));
        // Subtracts the time since the dialogue opened from each reply's delay, floored at 0: a
        // delay of 5 with 2 elapsed leaves 3.
        foreach (var choice in display.choices) choice.delay = Math.Max(0, choice.delay - (preview.Now - run.dialogueAt));
        var speaker = preview.World.npcs.Find(value => value.id == run.source); var npcName = speaker?.name ?? "Player preview";
        var playerName = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "Viking";
        display.text = DialogueFormatting.Expand(display.text, playerName, npcName);
        foreach (var choice in display.choices) choice.text = DialogueFormatting.Expand(choice.text, playerName, npcName);
        // The "preview" tag in field a lets StopPreview and DrawPreview recognize this dialogue
        // and close it.
        ShowDialogue(new Packet { a = "preview", id = run.id, token = run.waiting, b = npcName, text = display.text, json = Transport.Json(display, false),
            dialoguePortraitNpc = display.dialoguePortrait ? DialoguePortraitNpc.From(speaker) : null });
    }
    /// <summary>
    /// Closes any preview dialogue, discards the simulation and returns to the editor's Weaver tab.
    /// </summary>
    private void StopPreview()
    {
        if (Dialogue?.a == "preview") EndConversation(Dialogue.id);
        previewRequestId = "";
        preview = null;
        previewWindow = false;
        previewAsPlayer = false;
        Open = true;
        tab = "Weaver";
        ReleaseInput();
    }
    private void UpdatePreview()
    {
        if (preview == null) return;
        // Esc ends a player preview only when no dialogue is open. EscapeFrame records the frame
        // on which the key was used.
        if (previewAsPlayer && Dialogue == null && Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeFrame = Time.frameCount;
            StopPreview();
            return;
        }
        // A paused engine is still ticked, but with zero elapsed time, so simulated time does not
        // advance.
        preview.Tick(preview.Engine.Paused ? 0 : Time.unscaledDeltaTime);
        // Once every run is done, control goes back to the debugger window. All is also true when
        // there are no runs.
        if (previewAsPlayer && preview.Engine.Runs.All(r => r.done))
        {
            previewAsPlayer = false;
            previewWindow = true;
            Open = true;
            p.Status = "Preview finished. Live inventory and world were unchanged.";
        }
    }
    private void DrawPreview()
    {
        if (previewAsPlayer)
        {
            DrawTopNotice("PLAYER PREVIEW · Simulated rewards and world actions · Esc returns to WeaverEditor", 630, 8, false);
            // Any node waiting for a simulated outcome sends player mode back to the debugger
            // window, where it can be resolved, and closes the preview dialogue.
            if (preview is { Waiting: { Count: > 0 } })
            {
                previewAsPlayer = false;
                previewWindow = true;
                Open = true;
                if (Dialogue?.a == "preview") { EndConversation(Dialogue.id); return; }
            }
            return;
        }
        if (!previewWindow) return;
        // The window is capped at 590×650 or the screen less 30 px, and its position is clamped so
        // it stays fully on screen.
        previewRect.width = Mathf.Min(590, Screen.width - 30); previewRect.height = Mathf.Min(650, Screen.height - 30);
        previewRect.x = Mathf.Clamp(previewRect.x, 0, Screen.width - previewRect.width);
        previewRect.y = Mathf.Clamp(previewRect.y, 0, Screen.height - previewRect.height);
        previewRect = GUI.Window(934019, previewRect, DrawPreviewWindow, "");
        GUI.BringWindowToFront(934019);
    }
    private void DrawPreviewWindow(int id)
    {
        DrawMenuFrame(new Rect(0, 0, previewRect.width, previewRect.height));
        GUILayout.BeginArea(new Rect(16, 12, previewRect.width - 32, previewRect.height - 24));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Graph debugger", heading);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close", GUILayout.Width(TextButtonWidth("Close", 65))))
            StopPreview();
        GUILayout.EndHorizontal();
        if (preview == null)
        {
            GUILayout.Label("Loading preview… " + p.Status, small);
            // The drag strip stops 100 px short of the right edge, so the Close button still takes
            // clicks.
            GUILayout.EndArea(); GUI.DragWindow(new Rect(0, 0, previewRect.width - 100, 38)); return;
        }
        GUILayout.Label("Ordinary player · copied inventory and progress · no live changes", small);
        GUILayout.BeginHorizontal();
        // Step always pauses first. A false result means nothing can advance until a reply, timer
        // or event.
        if (GUILayout.Button("Step")) { preview.Engine.Paused = true; if (!preview.Engine.StepOnce()) p.Status = "Waiting for a reply, timer or simulated event."; }
        if (GUILayout.Button(preview.Engine.Paused ? "Run" : "Pause")) preview.Engine.Paused = !preview.Engine.Paused;
        if (GUILayout.Button("Skip wait")) preview.SkipWait();
        if (GUILayout.Button("+60 seconds")) preview.Tick(60);
        GUILayout.EndHorizontal();
        previewScroll = GUILayout.BeginScrollView(previewScroll);
        GUILayout.Label("Scenario", heading);
        DrawPreviewScenarioSave();
        preview.RewardsFit = MenuToggle(preview.RewardsFit, "Rewards fit in inventory");
        preview.TeleportAllowed = MenuToggle(preview.TeleportAllowed, "Travel is allowed");
        GUILayout.BeginHorizontal();
        previewItem = GUILayout.TextField(previewItem);
        previewCount = Number("Count", previewCount, 144);
        if (GUILayout.Button("Set item"))
            preview.Items[previewItem] = Mathf.Clamp((int)previewCount, 0, 100000);
        GUILayout.EndHorizontal();
        GUILayout.Label("Item counts change only in this preview. Space and travel checks above are simulated assumptions.", small);
        if (preview.Speech != null && preview.SpeechNode != null)
        {
            GUILayout.Space(8);
            GUILayout.Label(preview.SpeechNode.text, GUI.skin.box);
            var choices = preview.Engine.Replies(preview.Speech);
            for (var i = 0; i < choices.Count; i++)
            {
                var enabled = GUI.enabled;
                // A reply is disabled until ReplyReady allows it, and the previous GUI.enabled is
                // restored for the controls that follow.
                GUI.enabled = enabled && preview.Engine.ReplyReady(preview.Speech, i);
                if (GUILayout.Button(choices[i].text)) preview.Reply(i);
                GUI.enabled = enabled;
            }
        }
        // Iterates over a snapshot because Resolve can change Waiting during the loop.
        foreach (var wait in preview.Waiting.ToArray())
        {
            GUILayout.Label($"{NodeCatalog.Name(wait.node.kind)} · {wait.node.reference}", small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(wait.node.kind == "HandoffQuest" ? "Talk to next NPC" : wait.node.kind == "PlayUrlAudio" ? "Finish audio" : "Enemies cleared")) preview.Resolve(wait, true);
            if (GUILayout.Button("Simulate failure")) preview.Resolve(wait, false);
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(10);
        GUILayout.Label("Execution", heading);
        // Shows the newest 30 log lines first.
        foreach (var line in preview.Log.AsEnumerable().Reverse().Take(30)) GUILayout.Label(line, small);
        GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.DragWindow(new Rect(0, 0, previewRect.width - 100, 38));
    }

    /// <summary>
    /// A node counts as selected if it is the primary selection or is in the multi-selection set.
    /// </summary>
    private bool IsNodeSelected(Node node) => selectedNode == node.id || selectedNodes.Contains(node.id);
    private Node[] SelectedGraphNodes() => graph?.nodes.Where(IsNodeSelected).ToArray() ?? new Node[0];
    /// <summary>
    /// Clears selection, dragging, validation results and card editing. The inspector's default
    /// open state is applied only the first time.
    /// </summary>
    private void ResetGraphSelection()
    {
        selectedNodes.Clear();
        selectedNode = "";
        boxSelecting = false;
        dragNode = "";
        graphIssues.Clear(); invalidGraphWires.Clear(); validationOpen = false; ResetCardEdit();
        if (!inspectorInitialized)
        {
            inspectorOpen = p.GraphInspectorDefaultOpen.Value;
            inspectorInitialized = true;
        }
    }
    /// <summary>
    /// A non-additive call replaces the selection. An additive call toggles the id, and removing
    /// the primary promotes the first remaining entry, or "" if none is left.
    /// </summary>
    private void SelectGraphNode(string id, bool additive = false)
    {
        if (!additive) selectedNodes.Clear();
        if (additive && selectedNodes.Contains(id))
        {
            selectedNodes.Remove(id);
            if (selectedNode == id) selectedNode = selectedNodes.FirstOrDefault() ?? "";
        }
        else
        {
            selectedNodes.Add(id);
            selectedNode = id;
        }
    }
    private void DrawGraphSelectionTools()
    {
        var inspectorLabel = inspectorOpen ? "Hide inspector" : "Show inspector";
        // Moves the align buttons to a second row when the summed button widths plus 124 px of
        // label and spacing exceed the panel width.
        var actionsNeedsWrap = TextButtonWidth(inspectorLabel, 115) + TextButtonWidth("Select branch", 100)
            + TextButtonWidth("Copy", 50) + TextButtonWidth("Paste", 50) + TextButtonWidth("Align row", 75)
            + TextButtonWidth("Align column", 90) + 24 + 100 > ContentPanelWidth;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(inspectorLabel, GUILayout.Width(TextButtonWidth(inspectorLabel, 115))))
        {
            inspectorOpen = !inspectorOpen;
            GUIUtility.keyboardControl = 0;
        }
        if (p.ShowGraphSelectionTools.Value)
        {
            var count = SelectedGraphNodes().Length;
            GUILayout.Label(new GUIContent(count == 0 ? "Select nodes" : $"{count} selected",
                "Shift-click nodes or drag empty space to select them. Double-click a compact node to edit. Middle-drag to pan; scroll to zoom."),
                small, GUILayout.MinWidth(0));
            GUILayout.FlexibleSpace();
            var enabled = GUI.enabled;
            // Branch and Copy need at least one selected node, Paste needs copied nodes and the
            // align buttons need two or more.
            GUI.enabled = enabled && count > 0;
            if (GUILayout.Button("Select branch", GUILayout.Width(TextButtonWidth("Select branch", 100)))) SelectBranch();
            if (GUILayout.Button("Copy", GUILayout.Width(TextButtonWidth("Copy", 50)))) CopyGraphSelection();
            GUI.enabled = enabled && copiedNodes.Count > 0;
            if (GUILayout.Button("Paste", GUILayout.Width(TextButtonWidth("Paste", 50)))) PasteGraphSelection();
            if (actionsNeedsWrap)
            {
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
            }
            GUI.enabled = enabled && count > 1;
            if (GUILayout.Button("Align row", GUILayout.Width(TextButtonWidth("Align row", 75))))
            { Remember(); GraphEditing.Align(SelectedGraphNodes(), horizontal: true); SaveNodeLayout(); }
            if (GUILayout.Button("Align column", GUILayout.Width(TextButtonWidth("Align column", 90))))
            { Remember(); GraphEditing.Align(SelectedGraphNodes(), horizontal: false); SaveNodeLayout(); }
            GUI.enabled = enabled;
        }
        GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Replaces the selection with the branch reached from the primary node, while selectedNode
    /// stays the same.
    /// </summary>
    private void SelectBranch()
    {
        selectedNodes.Clear();
        foreach (var id in GraphEditing.Branch(graph, selectedNode)) selectedNodes.Add(id);
        p.Status = $"{selectedNodes.Count} nodes selected. Drag a title to move the branch.";
    }
    /// <summary>
    /// Stores the results of Copy rather than the graph's own node objects.
    /// </summary>
    private void CopyGraphSelection()
    {
        copiedNodes.Clear();
        foreach (var node in SelectedGraphNodes()) copiedNodes.Add(Copy(node));
        p.Status = $"{copiedNodes.Count} nodes copied. Internal connections will be kept when pasted.";
    }
}
