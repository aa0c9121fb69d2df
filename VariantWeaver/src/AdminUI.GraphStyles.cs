/*
 * Runs the graph editor's selection, camera and card drawing, and builds the GUI styles and
 * rounded textures those cards use. Keyboard shortcuts, box dragging and pasting all edit the
 * shared selectedNodes set and selectedNode primary id. FocusGraphNodes turns a group of nodes
 * into zoom and pan values. Edits that change the graph call Remember first, so undo holds the
 * graph's JSON from before the change. SetupGraphStyles must run before any card is drawn, because
 * DrawNodeCard resizes fonts on those shared style objects every time it draws a card. A box
 * selection runs as BeginGraphSelection, then UpdateGraphSelection on each drag step, then
 * DrawGraphSelectionBox on repaint.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Does nothing without an open graph or copied nodes, and refuses a paste that would go
        /// past 256 nodes. For example, 250 existing plus 10 copied gives 260, so only the status
        /// message changes. A paste replaces the current selection with the new nodes, offset by 45
        /// units on each axis.
        /// </summary>
        private void PasteGraphSelection()
        {
            if (graph == null || copiedNodes.Count == 0) return;
            if (graph.nodes.Count + copiedNodes.Count > 256)
            {
                p.Status = "The copied nodes would exceed this graph's 256-node limit.";
                return;
            }
            // The snapshot is taken before Paste changes the graph, so one undo removes the whole
            // paste.
            Remember();
            var pasted = VariantWeaver.Core.GraphEditing.Paste(graph, copiedNodes, 45f, 45f);
            selectedNodes.Clear();
            foreach (VariantWeaver.Core.Node node in pasted) selectedNodes.Add(node.id);
            selectedNode = pasted[0].id;
            ResetCardEdit();
            // Fits the view to the pasted nodes but leaves the inspector as it is, because
            // showInspector keeps its default of false.
            FocusGraphNodes(pasted.ToArray());
            p.Status = pasted.Count.ToString() + " nodes pasted. External connections were left empty.";
        }

        /// <summary>
        /// Handles shortcuts only on KeyDown, only while selection tools are enabled, and only when
        /// no control has keyboard focus, so typing in a card field never triggers them. Control or
        /// Command both count as the modifier. Each handled key calls Use so no other code sees it.
        /// </summary>
        private void GraphSelectionKeys(Event e)
        {
            if (!p.ShowGraphSelectionTools.Value || e.type != EventType.KeyDown || GUIUtility.keyboardControl != 0)
                return;
            if ((e.control || e.command) && e.keyCode == KeyCode.A)
            {
                selectedNodes.Clear();
                foreach (VariantWeaver.Core.Node node in graph.nodes) selectedNodes.Add(node.id);
                // An empty graph leaves the primary selection as "" instead of null.
                selectedNode = graph.nodes.FirstOrDefault()?.id ?? "";
                e.Use();
            }
            else if ((e.control || e.command) && e.keyCode == KeyCode.C)
            {
                CopyGraphSelection();
                e.Use();
            }
            else if ((e.control || e.command) && e.keyCode == KeyCode.V)
            {
                PasteGraphSelection();
                e.Use();
            }
            else if (e.keyCode == KeyCode.Delete && SelectedGraphNodes().Length == 1)
            {
                DeleteNode(SelectedGraphNodes()[0]);
                e.Use();
            }
        }

        /// <summary>
        /// With additive set, the current selection is saved in selectionBeforeBox so each drag
        /// update can rebuild the union from it. Without it, the selection is cleared right away.
        /// Start and end begin at the same point, giving a zero-size box. If selection tools are
        /// off, clicking still clears or keeps the selection, but no box is tracked.
        /// </summary>
        private void BeginGraphSelection(Vector2 point, bool additive)
        {
            selectionBeforeBox.Clear();
            if (additive) foreach (string id in selectedNodes) selectionBeforeBox.Add(id);
            else { selectedNodes.Clear(); selectedNode = ""; }
            selectionStart = selectionEnd = point;
            boxSelecting = p.ShowGraphSelectionTools.Value;
        }

        /// <summary>
        /// Rebuilds the selection from scratch on every drag step, as the saved set plus every node
        /// whose card overlaps the box. A node the box passed over and then left is therefore
        /// dropped again.
        /// </summary>
        private void UpdateGraphSelection(Vector2 point)
        {
            selectionEnd = point;
            selectedNodes.Clear();
            foreach (string id in selectionBeforeBox) selectedNodes.Add(id);
            Rect box = SelectionBox();
            foreach (VariantWeaver.Core.Node node in graph.nodes)
            {
                if (box.Overlaps(NodeRect(node))) selectedNodes.Add(node.id);
            }
            selectedNode = selectedNodes.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Orders the corners so dragging up or left still gives a positive size. For example,
        /// start (100,50) and end (40,80) give x from 40 to 100 and y from 50 to 80.
        /// </summary>
        private Rect SelectionBox() => Rect.MinMaxRect(Mathf.Min(selectionStart.x, selectionEnd.x), Mathf.Min(selectionStart.y, selectionEnd.y), Mathf.Max(selectionStart.x, selectionEnd.x), Mathf.Max(selectionStart.y, selectionEnd.y));

        private void DrawGraphSelectionBox()
        {
            // Draws only during Repaint, so layout and input passes draw nothing.
            if (!boxSelecting || Event.current.type != EventType.Repaint) return;
            Rect box = SelectionBox();
            Color old = GUI.color;
            // Fills the box with the accent color at 16% alpha, then restores GUI.color before
            // drawing the four 1-pixel edges.
            GUI.color = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, .16f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = old;
            Color line = Theme.Accent;
            Line(box.min, new Vector2(box.xMax, box.y), line, 1);
            Line(new Vector2(box.xMax, box.y), box.max, line, 1);
            Line(box.max, new Vector2(box.x, box.yMax), line, 1);
            Line(new Vector2(box.x, box.yMax), box.min, line, 1);
        }

        private void MoveGraphSelection(Vector2 delta)
        {
            foreach (VariantWeaver.Core.Node node in SelectedGraphNodes())
            {
                // The delta is in screen pixels, so dividing by zoom turns it into graph units. At
                // zoom 0.75, a 30 px drag moves a node 40 units. Positions are kept within ±99000.
                node.x = Mathf.Clamp(node.x + delta.x / zoom, -99000f, 99000f);
                node.y = Mathf.Clamp(node.y + delta.y / zoom, -99000f, 99000f);
            }
        }

        /// <summary>
        /// Ignores ids that are not in the open graph. A found node is selected, centered with the
        /// inspector opened, and highlighted until 4 seconds of unscaled time have passed.
        /// </summary>
        private void FocusGraphNode(string id)
        {
            VariantWeaver.Core.Node n = graph?.Find(id);
            if (n == null) return;
            SelectGraphNode(id);
            FocusGraphNodes(new[] { n }, true);
            // The highlights map stores an expiry time, not a duration.
            highlights[id] = Time.unscaledTime + 4;
        }

        private void FocusGraphNodes(VariantWeaver.Core.Node[] nodes, bool showInspector = false)
        {
            if (nodes.Length == 0) return;
            // Builds the bounding box from node positions plus each card's width and height, so
            // the whole card fits, not just its corner.
            float left = nodes.Min(n => n.x), top = nodes.Min(n => n.y);
            float right = nodes.Max(n => n.x + CardWidth(n)), bottom = nodes.Max(n => n.y + CardHeight(n));
            // Takes the smaller of the width and height fit ratios, with a 60 px margin. The
            // extent never counts as less than 320×180, and the result stays between 0.75 and 1.
            // For example, on a 1000×700 canvas a 1200×300 box gives min(940/1200, 640/300) =
            // 0.783.
            zoom = Mathf.Clamp(Mathf.Min((canvasSize.x - 60) / Mathf.Max(320, right - left), (canvasSize.y - 60) / Mathf.Max(180, bottom - top)), .75f, 1);
            // Puts the box's center at the canvas center: the pan is half the canvas minus the
            // scaled center.
            pan = new Vector2(canvasSize.x / 2f - (left + right) / 2 * zoom, canvasSize.y / 2f - (top + bottom) / 2 * zoom);
            // Clearing fitGraph stops the whole-graph fit from overriding this focus.
            fitGraph = false;
            if (showInspector) inspectorOpen = true;
            ResetCardEdit();
            GUIUtility.keyboardControl = 0;
        }

        private void SetupGraphStyles()
        {
            // The shared rounded texture is 32 pixels; the 8 px radius matches the 8 px style
            // borders so the corners nine-slice without stretching.
            const int size = 32;
            var texture = RoundedTexture(size, 8f);
            graphShape = new GUIStyle { border = new RectOffset(8, 8, 8, 8) };
            graphShape.normal.background = texture;
            graphHeader = GraphLabel(13, new Color(.055f, .065f, .08f), FontStyle.Bold);
            graphTitle = GraphLabel(14, new Color(.93f, .95f, .98f), FontStyle.Bold);
            graphPreview = GraphLabel(11, new Color(.65f, .72f, .79f));
            graphPort = GraphLabel(12, Color.white);
            graphOverviewTitle = GraphLabel(11, new Color(.78f, .83f, .88f), FontStyle.Bold);
            // A 24 px texture with a 12 px radius is fully rounded, so the pins are circles.
            var pin = RoundedTexture(24, 12f);
            pinStyle = new GUIStyle();
            pinStyle.normal.background = pin;
            pinStyle.hover.background = pin;
            pinStyle.active.background = pin;
            cardLabel = GraphLabel(12, new Color(.91f, .95f, .97f));
            cardInput = new GUIStyle
            {
                font = InputFont(), fontSize = 13, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(7, 7, 3, 3), border = new RectOffset(5, 5, 5, 5),
                clipping = TextClipping.Clip, richText = false
            };
            cardInput.normal.background = RoundedTexture(20, 5f);
            cardInput.normal.textColor = new Color(.035f, .055f, .065f);
            // The focused background keeps the normal text color, so focusing a field changes only
            // its border and fill.
            cardInput.focused.background = FocusedCardTexture();
            cardInput.focused.textColor = cardInput.normal.textColor;
            // The GUIStyle copy constructor takes cardInput as it stands at this point, so
            // cardInput's font, padding and backgrounds must be set first.
            cardArea = new GUIStyle(cardInput)
            {
                alignment = TextAnchor.UpperLeft, wordWrap = true,
                padding = new RectOffset(8, 8, 7, 7)
            };
            // Copies cardInput with its rounded input textures, then replaces the normal and hover
            // backgrounds with flat colored ones.
            cardSelect = new GUIStyle(cardInput);
            cardSelect.normal.background = Texture(new Color(.06f, .09f, .12f));
            cardSelect.normal.textColor = new Color(.94f, .97f, 1f);
            cardSelect.hover.background = Texture(new Color(.12f, .22f, .27f));
            cardSelect.hover.textColor = Color.white;
            cardSelect.active.background = cardSelect.hover.background;
            cardCheck = GraphLabel(11, Color.white);
            dropdownButton = new GUIStyle(cardSelect) { fontSize = 13, padding = new RectOffset(8, 8, 3, 3) };
            dropdownInput = new GUIStyle(cardInput) { fontSize = 13 };
            nodeShortcut = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(8, 8, 5, 5)
            };
            // Gives all four button states the same rounded texture and dark text, so hover, press
            // and focus show no skin change.
            foreach (GUIStyleState state in new[] { nodeShortcut.normal, nodeShortcut.hover, nodeShortcut.active, nodeShortcut.focused })
            {
                state.background = texture;
                state.textColor = new Color(.035f, .05f, .065f);
            }
            graphLibraryButton = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 5, 5),
                border = new RectOffset(8, 8, 8, 8)
            };
            graphLibraryButton.normal.background = TintedRoundedTexture(new Color(.11f, .15f, .19f));
            graphLibraryButton.hover.background = TintedRoundedTexture(new Color(.16f, .23f, .27f));
            graphLibraryButton.active.background = graphLibraryButton.hover.background;
            graphLibraryButton.normal.textColor = new Color(.9f, .94f, .96f);
            // Copies the library button's look and overrides only the normal background and text
            // color.
            graphLibrarySelected = new GUIStyle(graphLibraryButton);
            graphLibrarySelected.normal.background = TintedRoundedTexture(new Color(.12f, .29f, .3f));
            graphLibrarySelected.normal.textColor = Color.white;
        }

        /// <summary>
        /// Creates a new rounded mask each call and swaps its white for the given color. Each
        /// pixel's alpha becomes the color's alpha times the mask's alpha. For example, an opaque
        /// color over a mask pixel of 0.5 gives 0.5.
        /// </summary>
        private Texture2D TintedRoundedTexture(Color color)
        {
            Texture2D shape = RoundedTexture(32, 8f);
            Color[] pixels = shape.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                float a = pixels[i].a;
                pixels[i] = color;
                pixels[i].a *= a;
            }
            shape.SetPixels(pixels);
            shape.Apply();
            return shape;
        }

        /// <summary>
        /// Colors a 2-pixel band on every side teal and the inside near-white. Each pixel keeps the
        /// mask's alpha, so the rounded corners stay transparent.
        /// </summary>
        private Texture2D FocusedCardTexture()
        {
            const int size = 20;
            Texture2D texture = RoundedTexture(size, 5f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color c = texture.GetPixel(x, y);
                    bool edge = x < 2 || x >= size - 2 || y < 2 || y >= size - 2;
                    Color highlighted = edge
                        ? new Color(.02f, .48f, .43f)
                        : new Color(.95f, 1f, 1f);
                    highlighted.a = c.a;
                    texture.SetPixel(x, y, highlighted);
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Swaps the skin's cursor and selection colors only while this field is drawn. The finally
        /// block restores them even if a GUI call throws.
        /// </summary>
        private string CardText(Rect rect, string value, int limit, GUIStyle style,
            string control, bool multiline = false)
        {
            GUISettings settings = GUI.skin.settings;
            Color oldCursor = settings.cursorColor, oldSelection = settings.selectionColor;
            settings.cursorColor = Theme.Text;
            settings.selectionColor = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, .4f);
            try
            {
                Event e = Event.current;
                // Tab, or Enter without Shift, in the focused field drops focus and clears pending
                // and active card focus. The event is consumed before the text control sees it, so
                // Shift+Enter still reaches a multiline area.
                if (GUI.enabled && GUI.GetNameOfFocusedControl() == control && e.type == EventType.KeyDown &&
                    (e.keyCode == KeyCode.Tab || (!e.shift && (e.keyCode == KeyCode.Return ||
                        e.keyCode == KeyCode.KeypadEnter))))
                {
                    GUI.FocusControl(null);
                    GUIUtility.keyboardControl = 0;
                    pendingCardFocus = activeCardControl = "";
                    e.Use();
                }
                // Computed before the field is drawn, because a left click inside the rect may be
                // consumed by the text control.
                bool autoFocus = GUI.enabled && Event.current.type == EventType.MouseDown &&
                    Event.current.button == 0 && rect.Contains(Event.current.mousePosition);
                // The name must be set just before the control so GetNameOfFocusedControl can
                // match it on later events.
                GUI.SetNextControlName(control);
                string next = multiline ? GUI.TextArea(rect, value, limit, style) : GUI.TextField(rect, value, limit, style);
                // Focus asked for by EditConversationText is applied only on Repaint, once the
                // named control exists in this frame.
                bool restoreFocus = pendingCardFocus == control && Event.current.type == EventType.Repaint;
                if (autoFocus || restoreFocus)
                {
                    GUI.FocusControl(control);
                    activeCardControl = control;
                    if (restoreFocus)
                    {
                        // Places the cursor in the editor state for the current keyboard control.
                        // A value of -1 means the end of the text, and a -1 selection collapses
                        // onto the cursor. Other values are clamped; for example, cursor 25 in 10
                        // characters becomes 10.
                        TextEditor editor = (TextEditor)GUIUtility.GetStateObject(
                            typeof(TextEditor), GUIUtility.keyboardControl);
                        editor.cursorIndex = pendingCardCursor < 0
                            ? next.Length : Mathf.Clamp(pendingCardCursor, 0, next.Length);
                        editor.selectIndex = pendingCardSelection < 0
                            ? editor.cursorIndex : Mathf.Clamp(pendingCardSelection, 0, next.Length);
                        // Pending values are cleared so the cursor placement happens only once.
                        pendingCardCursor = pendingCardSelection = -1;
                        pendingCardFocus = "";
                    }
                }
                return next;
            }
            finally
            {
                settings.cursorColor = oldCursor;
                settings.selectionColor = oldSelection;
            }
        }

        /// <summary>
        /// In compact mode, sets zoom to 1 and pans so the node's corner sits 30 px from the canvas
        /// origin. It then requests focus on the card field named from the node id and the field
        /// label: "NPC text" for Dialogue, "Response" for every other kind.
        /// </summary>
        private void EditConversationText(Node node)
        {
            SelectGraphNode(node.id);
            if (CompactNodes)
            {
                zoom = 1f;
                pan = new Vector2(30f - node.x, 30f - node.y);
            }
            pendingCardFocus = "vw_card_" + node.id + "_" +
                (node.kind == "Dialogue" ? "NPC text" : "Response");
        }

        /// <summary>
        /// Uses the skin's label font, or the skin font when the label has none. Rich text is off,
        /// so markup in node text is shown as typed.
        /// </summary>
        private GUIStyle GraphLabel(int size, Color color, FontStyle weight = FontStyle.Normal)
        {
            return new GUIStyle
            {
                font = GUI.skin.label.font ? GUI.skin.label.font : GUI.skin.font,
                fontSize = size, fontStyle = weight, alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip, richText = false, normal = { textColor = color }
            };
        }

        /// <summary>
        /// Builds a white square whose alpha traces a rounded rectangle. dx and dy are positive
        /// only within radius of an edge. Alpha is radius minus the distance from the corner
        /// circle, plus 0.5, which gives about a 1-pixel soft edge. For size 32 and radius 8, pixel
        /// (0,0) has distance 10.6, so alpha is 0; pixel (16,16) has distance 0, so alpha is 1.
        /// </summary>
        private Texture2D RoundedTexture(int size, float radius)
        {
            var texture = KeepUiAsset(new Texture2D(size, size, TextureFormat.RGBA32, false));
            texture.filterMode = FilterMode.Bilinear;
            // Clamp wrapping keeps bilinear sampling from bleeding opposite edges into the
            // nine-sliced corners.
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Max(radius - (x + .5f), x + .5f - (size - radius));
                    float dy = Mathf.Max(radius - (y + .5f), y + .5f - (size - radius));
                    float distance = new Vector2(Mathf.Max(0, dx), Mathf.Max(0, dy)).magnitude;
                    texture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(radius - distance + .5f)));
                }
            }
            texture.Apply();
            return texture;
        }

        private void GraphShape(Rect rect, Color color)
        {
            // Tints the shared white shape through GUI.color and restores the color afterwards.
            Color old = GUI.color; GUI.color = color;
            GUI.Box(rect, GUIContent.none, graphShape);
            GUI.color = old;
        }

        private void DrawNodeCard(Node node, Rect rect, bool hot)
        {
            // Cards are drawn in layers: a 35% black shadow offset (2,3), a border that is green
            // when hot and accent when selected, a body 1.5 px in blended 90% toward the
            // background, and a header in the node's full color.
            if (OverviewNodes) { DrawOverviewNode(node, rect, hot); return; }
            GraphShape(new Rect(rect.x + 2, rect.y + 3, rect.width, rect.height), new Color(0, 0, 0, .35f));
            GraphShape(rect, hot ? new Color(.3f, 1f, .45f) : IsNodeSelected(node) ? Theme.Accent : Theme.Border);
            GraphShape(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3, rect.height - 3),
                Color.Lerp(NodeColor(node), Theme.Background, .9f));
            float header = NodeHeaderHeight;
            GraphShape(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3, header), NodeColor(node));
            // Font sizes scale with zoom but have a floor. At zoom 0.75, 13 becomes 9.75, rounds
            // to 10, and stays 10. The styles are shared, so each card sets them before use.
            graphHeader.fontSize = Mathf.Max(10, Mathf.RoundToInt(13 * zoom));
            string family = NodeCatalog.Get(node.kind)?.Family ?? "Node";
            graphHeader.alignment = TextAnchor.MiddleCenter;
            // A Dialogue card outside compact mode leaves 104×zoom on the right for the Append
            // toggle; other cards leave 36×zoom. The entry node gets a leading bullet.
            GUI.Label(new Rect(rect.x + 22 * zoom, rect.y + 2, rect.width - (node.kind == "Dialogue" && !CompactNodes ? 104 : 36) * zoom, header),
                new GUIContent((graph.entry == node.id ? "• " : "") + family, NodeCatalog.Name(node.kind) + "\n" + NodePreview(node)), graphHeader);
            if (CompactNodes)
            {
                graphPreview.fontSize = 11;
                graphPreview.normal.textColor = new Color(.94f, .97f, 1f);
                graphPreview.wordWrap = true;
                string label = NodeHint(node) + (node.kind == "Dialogue" || node.kind == "Option"
                    ? "\nDouble-click to edit at full size." : "");
                // In compact mode the card shows only summary text, with the hint as its tooltip,
                // and returns before any editable fields are drawn.
                GUI.Label(new Rect(rect.x + 8, rect.y + header + 7, rect.width - 38, Mathf.Max(20, rect.height - header - 17)),
                    new GUIContent(NodePresentation.Compact(node, p.View.world, graph), label), graphPreview);
                return;
            }
            graphTitle.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * zoom));
            graphPreview.fontSize = Mathf.Max(10, Mathf.RoundToInt(11 * zoom));
            cardInput.fontSize = cardArea.fontSize = cardSelect.fontSize = Mathf.Max(10, Mathf.RoundToInt(13 * zoom));
            cardLabel.fontSize = Mathf.Max(10, Mathf.RoundToInt(12 * zoom));
            // The toggle changes the node through EditCard with the label "Append".
            if (node.kind == "Dialogue" && GUI.Button(new Rect(rect.xMax - 79 * zoom, rect.y + 4 * zoom, 70 * zoom, 23 * zoom),
                new GUIContent((node.append ? "☑" : "☐") + " Append", "Keep the previous speech in this conversation."), cardCheck))
                EditCard(node, "Append", () => node.append = !node.append, true);
            DrawCardFields(node, rect);
            if (node.kind == "Start" || node.kind == "Random")
            {
                graphPreview.wordWrap = true;
                GUI.Label(new Rect(rect.x + 14 * zoom, rect.y + 45 * zoom, rect.width - 78 * zoom, 90 * zoom),
                    node.kind == "Start" ? "The conversation starts here." : "One connected path is chosen at random.\n\n" + Ports(node) + " paths", graphPreview);
            }
            // The resize grip appears only on Comment nodes when uniform node size is off.
            if (node.kind == "Comment" && !p.UniformNodeSize.Value)
            {
                Rect grip = new Rect(rect.xMax - 23 * zoom, rect.yMax - 23 * zoom, 20 * zoom, 20 * zoom);
                GUI.Label(grip, "◢", graphTitle);
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && grip.Contains(Event.current.mousePosition) && GUI.enabled)
                {
                    // Snapshots before resizing starts, so one undo reverses the whole drag. The
                    // click is consumed so no other control takes it.
                    Remember(); resizingNode = node.id; Event.current.Use();
                }
            }
        }

        /// <summary>
        /// Draws a square of NodePinSize centered on the point, tinted through backgroundColor.
        /// Returns true on the frame the pin is clicked.
        /// </summary>
        private bool NodePin(Vector2 point, Color color, string tooltip = "")
        {
            float size = NodePinSize;
            Rect rect = new Rect(point.x - size / 2, point.y - size / 2, size, size);
            Color old = GUI.backgroundColor;
            GUI.backgroundColor = color;
            bool pressed = GUI.Button(rect, new GUIContent("", tooltip), pinStyle);
            GUI.backgroundColor = old;
            return pressed;
        }

        public void Highlight(string graphId, string nodeId)
        {
            // Ignored unless the id matches the open graph. The highlight lasts 1.5 seconds.
            if (graph?.id == graphId) highlights[nodeId] = Time.unscaledTime + 1.5f;
        }
        private void OpenGraph(string id)
        {
            // Drafts are searched before published graphs, so a draft with the same id is the one
            // opened.
            VariantWeaver.Core.Graph found = p.View.world.drafts.Find(g => g.id == id) ??
                p.View.world.graphs.Find(g => g.id == id);
            if (found == null) return;
            // Runs before the graph field is replaced, so it still sees the outgoing graph.
            BeforeGraphSwitch();
            RememberGraphNavigation(id);
            graph = GraphForEditing(found);
            RestorePendingLayout();
            ResetGraphSelection();
            pendingCardFocus = "";
            cardDropdown = null;
            linkFrom = "";
            // History is cleared so undo never restores another graph's JSON.
            undo.Clear();
            redo.Clear();
            RestoreGraphBinding();
            // Runs after the clear, so any conversion it makes becomes the only undo entry.
            PrepareDialogueOptions();
            fitGraph = true;
            tab = "Weaver";
        }

        /// <summary>
        /// ExpandDialogueOptions reports a count. A positive value pushes the JSON from before the
        /// change so undo reverts the move. A negative value means older replies stayed where they
        /// were, and the message points to a lack of node space. Zero does nothing.
        /// </summary>
        private void PrepareDialogueOptions()
        {
            string before = Transport.Json(graph, false);
            int moved = VariantWeaver.Core.GraphConnections.ExpandDialogueOptions(graph);
            if (moved > 0)
            {
                undo.Push(before);
                redo.Clear();
                fitGraph = true;
                p.Status = "Older replies moved into Option nodes in this draft. Save or publish to keep them.";
            }
            else if (moved < 0)
            {
                p.Status = "Older replies are preserved. Free some node space to turn them into Option nodes.";
            }
        }
        /// <summary>
        /// Clears the cached card layouts and pushes the current graph JSON. Clearing redo means
        /// any new edit drops the redo branch.
        /// </summary>
        private void Remember()
        {
            if (graph == null) return;
            cardLayouts.Clear();
            undo.Push(Transport.Json(graph, false)); redo.Clear();
        }
    }
}
