/*
 * Draws the graph editor page of the admin window and handles its input. DrawWeaver lays out a
 * header, then either the graph library or the setup panel, the node canvas with an optional
 * inspector, and toolbars for zoom, live runs and previews. DrawCanvas paints the grid, wires and
 * node cards, then turns mouse events into linking, panning, dragging, resizing, box selection and
 * wheel zoom. The port helpers map each node kind to numbered outputs that read and write next,
 * otherwise or a choice target. Header and footer heights measured during Repaint set the canvas
 * height on later frames.
 */
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
	void DrawWeaver()
	{
		// Without the graphs.edit permission nothing below is drawn.
		if (!Need("graphs.edit")) return;
		GUILayout.BeginHorizontal();
		GUILayout.Label("WeaverEditor", heading);
		GUILayout.FlexibleSpace();
		// Only one of the two DrawRecoveryTools calls runs each frame: inline in the header when
		// no graph was recovered, and below the header (further down) when one was.
		if (!recoveredGraph) DrawRecoveryTools();
		if (GUILayout.Button("New graph", GUILayout.Width(TextButtonWidth("New graph", 90))))
		{
			// BeforeGraphSwitch must run while the old graph is still assigned. Clearing undo and
			// redo afterwards stops history from restoring nodes of the previous graph. The new
			// graph holds a single Start node, whose id becomes the entry.
			BeforeGraphSwitch();
			StartFreshGraphRecovery();
			ResetGraphSelection();
			graph = new Graph();
			var start = new Node { kind = "Start", x = 30, y = 100 };
			graph.nodes.Add(start); graph.entry = start.id;
			undo.Clear(); redo.Clear();
		}
		if (GUILayout.Button("Quest builder", GUILayout.Width(TextButtonWidth("Quest builder", 112)))) questBuilderOpen = !questBuilderOpen;
		GUILayout.EndHorizontal();
		// While open, the quest builder replaces the rest of the page.
		if (questBuilderOpen) { DrawQuestBuilder(); return; }
		// GetLastRect is only meaningful during Repaint; other passes get an empty rect, which is
		// read only in the Repaint branch at the end.
		var headerRect = Event.current.type == EventType.Repaint ? GUILayoutUtility.GetLastRect() : default(Rect);
		if (recoveredGraph) DrawRecoveryTools();
		DrawGraphNavigation();
		if (graphView == 0 || graph == null)
		{
			DrawGraphLibrary();
			GUILayout.Label(graph == null ? "Choose a graph or create one. Templates are available in the graph list." : "Choose a graph, or close Graphs to return to your draft.", small);
			return;
		}
		DrawGraphSetup();
		// DrawGraphSetup can leave graph null, so it is checked again before the canvas is used.
		if (graph == null) return;
		DrawNodeShortcuts();
		DrawGraphSelectionTools();
		var canvasHeight = GraphCanvasHeight();
		GUILayout.BeginHorizontal(GUILayout.Height(canvasHeight));
		var canvasRect = GUILayoutUtility.GetRect(200f, 10000f, canvasHeight, canvasHeight, GUILayout.ExpandWidth(true), GUILayout.Height(canvasHeight));
		DrawCanvas(canvasRect);
		if (inspectorOpen)
		{
			// The inspector takes the configured width, but never so much that the canvas loses
			// about 240 px. For example, config 400 and panel 560 give min(400, max(180, 320)) =
			// 320.
			activeInspectorWidth = Mathf.Min((float)p.GraphInspectorWidth.Value, Mathf.Max(180, ContentPanelWidth - 240));
			GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(activeInspectorWidth), GUILayout.Height(canvasHeight));
			inspectorScroll = GUILayout.BeginScrollView(inspectorScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
			GUILayout.BeginVertical(GUILayout.Width(InspectorContentWidth));
			// The finally block clears drawingInspector even if Inspector or DrawGraphUsage
			// throws.
			drawingInspector = true;
			try { Inspector(); DrawGraphUsage(); }
			finally { drawingInspector = false; }
			GUILayout.EndVertical(); GUILayout.EndScrollView(); GUILayout.EndVertical();
		}
		GUILayout.EndHorizontal();
		// These widths decide wrapping. The zoom controls move to a second row when both sets do
		// not fit. The live-test notice moves below the row when it does not fit beside them.
		var toolsWidth = TextButtonWidth("Live test on me", 120) + TextButtonWidth("Fit graph", 80) + TextButtonWidth("Focus", 60) + TextButtonWidth("Arrange", 70) + 18;
		var zoomLabelWidth = Mathf.Max(40, Mathf.Ceil(small.CalcSize(new GUIContent("200%")).x) + 6);
		var zoomControlWidth = TextButtonWidth("−", 28, iconButtonStyle) + TextButtonWidth("+", 28, iconButtonStyle) + TextButtonWidth("100%", 48) + zoomLabelWidth + 16;
		var wrapToolsets = toolsWidth + zoomControlWidth > ContentPanelWidth;
		var wrapTestNotice = wrapToolsets || toolsWidth + zoomControlWidth + small.CalcSize(new GUIContent("Live tests run the published revision and can change the world.")).x + 12 > ContentPanelWidth;
		GUILayout.BeginHorizontal();
		// Requests a live run of this graph id for the local peer.
		if (GUILayout.Button("Live test on me", GUILayout.Width(TextButtonWidth("Live test on me", 120)))) p.Net.Request(new Packet { op = "run", id = graph.id, peer = SelfPeer() });
		if (GUILayout.Button("Fit graph", GUILayout.Width(TextButtonWidth("Fit graph", 80)))) fitGraph = true;
		if (GUILayout.Button(new GUIContent("Focus", "Show the selected node, or the Origin, at editing size."), GUILayout.Width(TextButtonWidth("Focus", 60)))) FocusGraphCard(graph.Find(selectedNode) ?? graph.Find(graph.entry));
		if (GUILayout.Button("Arrange", GUILayout.Width(TextButtonWidth("Arrange", 70)))) { Remember(); ArrangeGraph(); SaveNodeLayout(); }
		if (wrapToolsets) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
		// Zoom steps by a factor of 1.2, anchored at the canvas centre so the middle of the view
		// stays put.
		if (GUILayout.Button("−", iconButtonStyle, GUILayout.Width(TextButtonWidth("−", 28, iconButtonStyle)))) SetZoom(zoom / 1.2f, canvasSize / 2);
		// Below 1% one decimal is shown, so zoom .005 reads "0.5%". Otherwise it shows whole
		// percents.
		var zoomText = (zoom * 100).ToString(zoom < .01f ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + "%";
		GUILayout.Label(zoomText, small, GUILayout.Width(zoomLabelWidth));
		if (GUILayout.Button("+", iconButtonStyle, GUILayout.Width(TextButtonWidth("+", 28, iconButtonStyle)))) SetZoom(zoom * 1.2f, canvasSize / 2);
		if (GUILayout.Button("100%", GUILayout.Width(TextButtonWidth("100%", 48)))) SetZoom(1, canvasSize / 2);
		if (!wrapTestNotice) GUILayout.Label("Live tests run the published revision and can change the world.", small);
		else GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		if (wrapTestNotice) GUILayout.Label("Live tests run the published revision and can change the world.", small);
		var info = p.View.policy.AllowPreview ? "Preview uses isolated state. Debug to test branches and inspect results." : "Graph previews are disabled by the server.";
		var wrapPreview = TextButtonWidth("Debug draft", 120) + TextButtonWidth("Preview as player", 140) + small.CalcSize(new GUIContent(info)).x + 20 > ContentPanelWidth;
		GUILayout.BeginHorizontal();
		var wasEnabled = GUI.enabled;
		// Preview buttons are enabled only when the server policy allows previews and the user has
		// graphs.run. The previous GUI.enabled state is restored right after them.
		GUI.enabled = wasEnabled && p.View.policy.AllowPreview && p.Can("graphs.run");
		if (GUILayout.Button("Debug draft", GUILayout.Width(TextButtonWidth("Debug draft", 120)))) StartPreview(false);
		if (GUILayout.Button("Preview as player", GUILayout.Width(TextButtonWidth("Preview as player", 140)))) StartPreview(true);
		GUI.enabled = wasEnabled;
		if (!wrapPreview) GUILayout.Label(info, small);
		else GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		if (wrapPreview) GUILayout.Label(info, small);
		// At most three runs are listed. Stop sends the text before the first '|' of the run line
		// as the run id.
		foreach (var run in p.View.runs.Take(3))
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(run, small);
			if (GUILayout.Button("Stop", GUILayout.Width(TextButtonWidth("Stop", 55)))) p.Net.Request(new Packet { op = "cancel", id = run.Split('|')[0].Trim() });
			GUILayout.EndHorizontal();
		}
		DrawGraphIssues();
		// Layout rects are valid only in Repaint. The header and footer heights stored here feed
		// GraphCanvasHeight on the next frame, so the canvas settles to fill the body after one
		// repaint.
		if (Event.current.type == EventType.Repaint)
		{
			var footerRect = GUILayoutUtility.GetLastRect();
			graphCanvasBounds = canvasRect;
			graphHeaderHeight = Mathf.Max(0, canvasRect.y - headerRect.y);
			graphFooterHeight = Mathf.Max(0, footerRect.yMax - canvasRect.yMax);
			graphWorkbenchBounds = Rect.MinMaxRect(headerRect.x, headerRect.y, Mathf.Max(canvasRect.xMax, footerRect.xMax), footerRect.yMax);
		}
	}

	float GraphBodyBudget() => AdminBodyHeight - framedPanel.padding.vertical - framedPanel.margin.vertical;

	/// <summary>
	/// The canvas gets whatever is left after the header and footer, floored, but never less than
	/// 120. For example, budget 700 with header 150 and footer 200 gives 350.
	/// </summary>
	float GraphCanvasHeight() => Mathf.Floor(Mathf.Max(120f, GraphBodyBudget() - graphHeaderHeight - graphFooterHeight));

	/// <summary>
	/// Errors that carry a target are also recorded as "node:target" keys in invalidGraphWires. The
	/// validation panel then reopens, scrolled to the top.
	/// </summary>
	void ValidateGraph()
	{
		graphIssues.Clear();
		graphIssues.AddRange(GraphIssues.Review(graph, p.View.world, p.Catalog.HasItem, p.Catalog.HasPrefab));
		invalidGraphWires.Clear();
		foreach (var issue in graphIssues.Where(i => i.error && i.target != ""))
			invalidGraphWires.Add(issue.node + ":" + issue.target);
		validationOpen = true; validationScroll = Vector2.zero;
		validateText = graphIssues.Count == 0 ? "Graph structure and content references are valid." : graphIssues.Count(i => i.error) + " errors, " + graphIssues.Count(i => !i.error) + " hints.";
	}

	static bool Conditional(Node n)
	{
		var k = NodeCatalog.Get(n.kind);
		// Random counts as conditional by name, so a Random without choices still gets True and
		// False ports.
		return k?.Family == "Condition Node" || new[] { "Random", "Repeat" }.Contains(n.kind);
	}
	/// <summary>
	/// These kinds report failure, so they get a second port labelled False.
	/// </summary>
	static bool Fallible(Node n) => new[] { "GiveItem", "TakeItem", "Teleport", "HandoffQuest", "GiveFunds", "TakeFunds", "GiveKit", "Trade",
		"TriggerSpawner", "WaitSpawnerClear", "GiveQuest", "CompleteQuest", "AdvanceQuestStage", "ClaimQuestReward", "GiveKey", "ConsumeKey",
		"GrantRank", "RemoveRank", "SetCheckpoint", "ClearCheckpoint", "CameraCue", "StopCamera", "PlayUrlAudio", "StopUrlAudio",
		"SetSkillLevel", "SetPlayerSize", "GiveWalletFunds", "TakeWalletFunds" }.Contains(n.kind);
	static bool ChoicePorts(Node n) => (n.kind == "Dialogue" || n.kind == "Random") && n.choices.Count > 0;
	/// <summary>
	/// Port count is 0 for End, Comment or a Bounce with number 0. Otherwise it is the choice count
	/// when choices exist, 2 for conditional or fallible kinds, else 1. A Random with three choices
	/// has 3 ports; with none it has 2.
	/// </summary>
	int Ports(Node n) =>
		n.kind is "End" or "Comment" || (n.kind == "Bounce" && n.number == 0) ? 0 :
		ChoicePorts(n) ? n.choices.Count :
		(Conditional(n) || Fallible(n)) ? 2 : 1;

	string PortName(Node n, int port)
	{
		if (ChoicePorts(n))
		{
			// When a choice leads to an Option node, the option's text labels the port instead of
			// the choice text.
			var option = graph?.Find(n.choices[port].target);
			return option?.kind == "Option" ? option.text : n.choices[port].text;
		}
		if (n.kind == "HandoffQuest") return port == 0 ? "At next NPC" : "Already waiting";
		return Conditional(n) || Fallible(n) ? (port == 0 ? "True" : "False") : "Next";
	}
	/// <summary>
	/// Port 0 maps to next and any other port to otherwise, unless the node has choice ports, where
	/// the port indexes choices.
	/// </summary>
	string Target(Node n, int port) => ChoicePorts(n) ? n.choices[port].target : port == 0 ? n.next : n.otherwise;
	void SetTarget(Node n, int port, string id)
	{ if (ChoicePorts(n)) { n.choices[port].target = id; return; }
	  if (port == 0) n.next = id; else n.otherwise = id; }
	void ConnectNode(Node source, int port, Node destination)
	{
		// Refused destinations return before Remember, so no undo entry is pushed for a link that
		// was never made.
		if (destination.kind is "Comment" or "Start")
		{ p.Status = "Choose a node with an input."; return; }
		Remember();
		p.Status = GraphConnections.Connect(source, port, destination.id);
	}

	/// <summary>
	/// The uniform-size setting overrides every per-kind size. Comment cards keep their own size,
	/// clamped to 200–960 by 120–720.
	/// </summary>
	float CardWidth(Node n) => p.UniformNodeSize.Value ? p.NodeCardWidth.Value : n.kind == "Comment" ? Mathf.Clamp(n.width, 200, 960) : 320;
	float CardHeight(Node n) => p.UniformNodeSize.Value ? p.NodeCardHeight.Value : n.kind == "Comment" ? Mathf.Clamp(n.height, 120, 720) : LayoutFor(n).height;
	/// <summary>
	/// While the canvas is drawing, rects cached by PrepareCanvas are used; elsewhere NodeBounds
	/// computes them.
	/// </summary>
	Rect NodeRect(Node n) => drawingCanvas && canvasRects.TryGetValue(n, out var r) ? r : NodeBounds(n);
	bool NodeHeaderHit(Node n, Vector2 point) { var r = NodeRect(n); r.height = NodeHeaderHeight; return r.Contains(point); }
	bool CompactConversationEdit(Node n, Event e) => CompactNodes && n.kind is "Dialogue" or "Option" && e.clickCount >= 2 && NodeRect(n).Contains(e.mousePosition) && !NodeHeaderHit(n, e.mousePosition);
	/// <summary>
	/// The inset is at least half a pin plus 2 px, so the pin stays inside the card at low zoom.
	/// </summary>
	Vector2 InputPoint(Node n) { var r = NodeRect(n); return OverviewNodes ? new Vector2(r.x + 10 * zoom, r.y + NodeHeaderHeight / 2) : new Vector2(r.x + Mathf.Max(10 * zoom, NodePinSize / 2 + 2), r.y + NodeHeaderHeight / 2); }
	/// <summary>
	/// A single or shared output sits at 53% of card height. With two or more ports, port 0 sits at
	/// 36% and every other port at 75%.
	/// </summary>
	Vector2 OutputPoint(Node n, int port) { var r = NodeRect(n); var inset = OverviewNodes ? 12 * zoom : Mathf.Max(12 * zoom, NodePinSize / 2 + 2); return new Vector2(r.xMax - inset, r.y + r.height * (GraphConnections.SharedOutput(n) || Ports(n) == 1 ? .53f : port == 0 ? .36f : .75f)); }
	/// <summary>
	/// The anchor point stays fixed on screen. Zooming 1 to 1.2 about anchor x=100 with pan 0 gives
	/// pan -20, and content x=100 still lands at 100*1.2-20 = 100.
	/// </summary>
	void SetZoom(float value, Vector2 anchor) { float old = zoom; zoom = Mathf.Clamp(value, MinZoom, 2); pan = anchor - (anchor - pan) * (zoom / old); }

	/// <summary>
	/// Fits the bounding box of all cards, treating each card as at least 180 tall, with 30 px
	/// margins, and centres it. Zoom is capped at 1, so fitting never magnifies: an 800 px-wide
	/// view over a 1600-unit graph gives .5.
	/// </summary>
	void FitGraph()
	{
		if (graph.nodes.Count == 0) return;
		var min = new Vector2(graph.nodes.Min(n => n.x), graph.nodes.Min(n => n.y));
		var max = new Vector2(graph.nodes.Max(n => n.x + CardWidth(n)), graph.nodes.Max(n => n.y + Mathf.Max(180, CardHeight(n))));
		float z = Mathf.Min((canvasSize.x - 60f) / Mathf.Max(1f, max.x - min.x), (canvasSize.y - 60f) / Mathf.Max(1f, max.y - min.y));
		zoom = Mathf.Clamp(z, MinZoom, 1f);
		pan = new Vector2((canvasSize.x - (max.x - min.x) * zoom) / 2f - min.x * zoom, (canvasSize.y - (max.y - min.y) * zoom) / 2f - min.y * zoom);
	}

	void DrawCanvas(Rect rect)
	{
		// canvasSize comes from the Repaint pass, so a fit request waits until a later Layout pass
		// after the canvas has a size.
		if (Event.current.type == EventType.Repaint) canvasSize = rect.size;
		if (Event.current.type == EventType.Layout && fitGraph && canvasSize.x > 0) { FitGraph(); fitGraph = false; }
		zoom = Mathf.Clamp(zoom, MinZoom, 2f);
		GUI.BeginGroup(rect);
		GUI.DrawTexture(new Rect(0, 0, rect.width, rect.height), panel);
		PrepareCanvas(rect);
		drawingCanvas = true;
		if (GUI.enabled && cardDropdown == null)
		{
			// The minimap is draggable. Process both shared keyboard and
			// pointer handling before the ordinary canvas can choose a node
			// beneath its fixed screen rectangle.
			HandleGraphMinimap(Event.current);
			// Consume standard selection keys before any ordinary canvas input
			// reads Event.current, so Delete stays within the graph workbench.
			GraphSelectionKeys(Event.current);
		}
		bool wasEnabled = GUI.enabled;
		bool menuOpen = cardDropdown != null;
		// While a card dropdown is open, every card control is disabled so clicks reach only the
		// menu.
		GUI.enabled = wasEnabled && !menuOpen;
		// Grid lines are spaced 32 px and shifted by pan modulo 32, so the grid scrolls with the
		// graph.
		for (float x = pan.x % 32f; x < rect.width; x += 32f) Line(new Vector2(x, 0), new Vector2(x, rect.height), new Color(1, 1, 1, .035f), 1);
		for (float y = pan.y % 32f; y < rect.height; y += 32f) Line(new Vector2(0, y), new Vector2(rect.width, y), new Color(1, 1, 1, .035f), 1);
		DrawCanvasWireLayer(rect.size);
		DrawGraphSectionBounds();
		// The card under the pointer is found once, so during mouse events every other card's
		// controls are disabled.
		var draggedNode = PointerNode(Event.current.mousePosition);
		foreach (var n in visibleCards)
		{
			// A drag belongs to one card. Keep a visible card that slides under
			// the pointer from activating the controls of everything below it.
			bool enabled = GUI.enabled;
			if (Event.current.isMouse && draggedNode != null && draggedNode != n) GUI.enabled = false;
			var r = NodeRect(n);
			// Highlights expire against unscaled time and so keep working while the game is
			// paused.
			bool highlighted = highlights.TryGetValue(n.id, out var until) && until > Time.unscaledTime;
			DrawNodeCard(n, r, highlighted);
			if (OverviewNodes) GUI.enabled = enabled;
			else
			{
				var inputPoint = InputPoint(n);
				// Clicking an input pin completes a pending link from linkFrom and linkPort;
				// without one it selects the node, adding to the selection with Shift.
				if (n.kind is not "Comment" and not "Start" && NodePin(inputPoint, Theme.Muted, ""))
				{
					if (linkFrom != "")
					{
						var source = graph.Find(linkFrom);
						if (source != null) ConnectNode(source, linkPort, n);
						linkFrom = "";
					}
					else SelectGraphNode(n.id, Event.current.shift);
				}
				// A shared output draws one pin for all destinations, but missing-wire markers are
				// still drawn per port below.
				int portCount = GraphConnections.SharedOutput(n) ? 1 : Ports(n);
				for (int port = 0; port < portCount; port++)
				{
					var output = OutputPoint(n, port);
					var outputColor = PortColor(n, port);
					graphPort.fontSize = Mathf.Max(10, Mathf.RoundToInt(12 * zoom));
					graphPort.normal.textColor = outputColor;
					float labelHeight = Mathf.Max(18, 24 * zoom);
					graphPort.alignment = TextAnchor.MiddleRight;
					var label = GraphConnections.SharedOutput(n) ? "Output" : n.kind == "HandoffQuest" ? (port == 0 ? "Arrived" : "Waiting") : PortName(n, port);
					var tooltip = GraphConnections.SharedOutput(n) ? "Connect this output to several destinations." : PortName(n, port);
					if (!CompactNodes) GUI.Label(new Rect(r.xMax - 61 * zoom, output.y + 9 * zoom, 54 * zoom, labelHeight), new GUIContent(label, tooltip), graphPort);
					if (NodePin(output, outputColor, tooltip))
					{
						// Clicking an output pin arms a pending link. Dropping keyboard focus
						// keeps a text field from swallowing the next keys.
						linkFrom = n.id; linkPort = port; SelectGraphNode(n.id, false);
						GUIUtility.keyboardControl = 0;
					}
				}
				for (int port = 0; port < Ports(n); port++) DrawMissingWires(n, port);
				GUI.enabled = enabled;
			}
		}
		DrawGraphSelectionBox();
		DrawGraphMinimap();
		GUI.enabled = wasEnabled;
		DrawCardDropdown();
		// Input handling is skipped when a menu was open at the start or opened while cards were
		// drawn.
		if (menuOpen || cardDropdown != null)
		{
			drawingCanvas = false;
			GUI.EndGroup();
			return;
		}
		if (!GUI.enabled) { drawingCanvas = false; GUI.EndGroup(); return; }
		var e = Event.current;
		if (e.type == EventType.MouseDown && new Rect(0, 0, rect.width, rect.height).Contains(e.mousePosition))
		{
			// Right click cancels a pending link first. Only when no link is pending does it try
			// to remove a wire.
			if (e.button == 1) { if (linkFrom != "") linkFrom = ""; else TryRemoveWire(e.mousePosition, e.button); e.Use(); }
			if (e.button == 2) { panning = true; GUIUtility.keyboardControl = 0; e.Use(); }
			if (e.button == 0)
			{
				var clicked = PointerNode(e.mousePosition);
				if (clicked != null)
				{
					// With selection tools on, Shift adds to the selection and a click on an
					// already selected node only moves the primary selection, keeping the group
					// for dragging.
					if (p.ShowGraphSelectionTools.Value && e.shift) SelectGraphNode(clicked.id, true);
					else if (!IsNodeSelected(clicked) || !p.ShowGraphSelectionTools.Value) SelectGraphNode(clicked.id, false);
					else selectedNode = clicked.id;
					// A double click in compact mode focuses the card and, for Dialogue or Option,
					// opens text editing. Dragging starts only from the header, unless cards are
					// compact.
					if (CompactNodes && e.clickCount >= 2) { FocusGraphCard(clicked); if (clicked.kind is "Dialogue" or "Option") EditConversationText(clicked); }
					else if (CompactConversationEdit(clicked, e)) EditConversationText(clicked);
					else if (CompactNodes || NodeHeaderHit(clicked, e.mousePosition)) { GUIUtility.keyboardControl = 0; Remember(); dragNode = clicked.id; }
					e.Use();
				}
				else
				{
					GUIUtility.keyboardControl = 0;
					// A click on empty canvas starts a box selection, which Shift adds to.
					BeginGraphSelection(e.mousePosition, e.shift);
				}
			}
		}
		if (e.type == EventType.MouseDrag)
		{
			if (e.button == 2 && panning) { pan += e.delta; e.Use(); }
			else if (e.button == 0 && resizingNode != "")
			{
				var n = graph.Find(resizingNode);
				if (n != null)
				{
					// Pointer deltas are divided by zoom so resizing follows the mouse in graph
					// units.
					n.width = Mathf.Clamp(n.width + e.delta.x / zoom, 200, 960);
					n.height = Mathf.Clamp(n.height + e.delta.y / zoom, 120, 720);
					e.Use();
				}
			}
			else if (e.button == 0 && dragNode != "") { MoveGraphSelection(e.delta); e.Use(); }
			else if (e.button == 0 && boxSelecting) { UpdateGraphSelection(e.mousePosition); e.Use(); }
		}
		// Layout is saved only when a drag or resize actually ran. Every pointer mode then resets.
		if (e.type == EventType.MouseUp) { if (dragNode != "" || resizingNode != "") SaveNodeLayout(); dragNode = ""; resizingNode = ""; panning = false; boxSelecting = false; }
		// Each wheel notch scales zoom by 1.18 about the pointer: delta.y 1 gives ×0.847 and -1
		// gives ×1.18.
		if (e.type == EventType.ScrollWheel && new Rect(0, 0, rect.width, rect.height).Contains(e.mousePosition))
		{ SetZoom(zoom * Mathf.Pow(1.18f, -e.delta.y), e.mousePosition); e.Use(); }
		drawingCanvas = false; GUI.EndGroup();
	}

	bool TryRemoveWire(Vector2 point, int button)
	{
		// Right clicks outside the canvas, on the minimap or on any card are left alone. Only
		// empty canvas can remove a wire.
		if (button != 1 || graph == null || !new Rect(Vector2.zero, canvasSize).Contains(point) || (GraphMinimapVisible() && GraphMinimapRect().Contains(point)) || graph.nodes.Any(n => NodeRect(n).Contains(point)))
			return false;
		if (OverviewNodes) { p.Status = "Zoom in or focus a node to edit connections."; return false; }
		foreach (var n in graph.nodes)
			for (int port = 0; port < Ports(n); port++)
				foreach (var target in GraphConnections.Targets(n, port).ToArray())
				{
					var other = graph.Find(target);
					if (other != null && NearCurve(point, OutputPoint(n, port), InputPoint(other)))
					{
						Remember();
						GraphConnections.Disconnect(n, port, target);
						p.Status = "Connection removed. Undo restores it.";
						return true;
					}
				}
		return false;
	}
	/// <summary>
	/// Dialogue outputs are purple, port 1 on other kinds is red, and the rest are green.
	/// </summary>
	static Color PortColor(Node n, int port) => n.kind == "Dialogue" ? new Color(.7f, .55f, 1) : port == 1 ? new Color(1, .4f, .4f) : new Color(.25f, .9f, .65f);
	/// <summary>
	/// Samples the wire at WireSegments + 1 points and tests the click against each straight piece.
	/// Clamping the projection to the piece and a 5 px threshold decide a hit; a zero-length piece
	/// is tested at its start point.
	/// </summary>
	bool NearCurve(Vector2 point, Vector2 a, Vector2 b)
	{
		var previous = a;
		for (int i = 1; i <= WireSegments; i++)
		{
			var next = WirePoint(a, b, i / (float)WireSegments);
			var segment = next - previous;
			float time = segment.sqrMagnitude == 0 ? 0 : Mathf.Clamp01(Vector2.Dot(point - previous, segment) / segment.sqrMagnitude);
			if (Vector2.Distance(point, previous + time * segment) < 5f) return true;
			previous = next;
		}
		return false;
	}
}
