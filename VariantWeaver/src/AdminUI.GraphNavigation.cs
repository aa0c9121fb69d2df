/*
 * Draws the graph editor's node card fields and their pop-up option list, plus the graph header:
 * back/forward history, the recent-graph list, undo/redo and save buttons, the setup panel,
 * validation issues and the "Used by" list. Card rows change values only through EditCard. Opening
 * a dropdown stores its field, node, anchor and items in shared fields, and DrawCardDropdown draws
 * it later from that state. Layout saves are queued in pendingLayouts and sent as a "graphLayout"
 * request. LayoutSaved applies the returned layout and drops the queued entry when it matches.
 * Usage counts come from a reference index that is rebuilt only when the world object or its
 * revision changes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Rows start 38*zoom below the card top, and each row moves down by (height + 6)*zoom. At
        /// zoom 1, rows of height 22, 60 and 22 start at offsets 38, 66 and 132. The 12*zoom inset
        /// and 72*zoom width cut leave a right margin. dropdownOffset is added only to the anchor
        /// passed to OpenCardDropdown.
        /// </summary>
        private void DrawCardFieldRows(Node node, Rect rect, Vector2 dropdownOffset)
        {
            float y = rect.y + 38 * zoom;
            foreach (CardField field in CardFields(node))
            {
                Rect r = new Rect(rect.x + 12 * zoom, y, rect.width - 72 * zoom, field.height * zoom);
                // Selection happens on MouseDown inside the row, before the row's control handles
                // the event, so clicking any field also selects its node.
                if (GUI.enabled && Event.current.type == EventType.MouseDown
                    && r.Contains(Event.current.mousePosition))
                {
                    SelectGraphNode(node.id, false);
                }
                // The name is unique per node and field label. It is used for focus checks and as
                // the key into cardNumbers.
                string control = "vw_card_" + node.id + "_" + field.label;
                // A null value becomes "" so the change checks below compare strings rather than
                // null.
                string old = field.read() ?? "";
                if (field.area)
                {
                    // The 20*zoom heading is taken from the top of the area, so the card's total
                    // row height stays the same.
                    if (field.label == "Instructions")
                    {
                        GUI.Label(new Rect(r.x, r.y, r.width, 20 * zoom), "Instructions", cardLabel);
                        r.y += 20 * zoom;
                        r.height -= 20 * zoom;
                    }
                    // The Option check comes first, so an Instructions field on an Option node
                    // gets 250, not 256.
                    string val = CardText(r, old, node.kind == "Option" ? 250
                        : field.label == "Instructions" ? 256 : 4000, cardArea, control, true);
                    // The write runs inside EditCard's callback and only when the text actually
                    // changed, so an unchanged frame records nothing.
                    if (val != old) EditCard(node, field.label, () => field.write(val), false);
                }
                else
                {
                    // The Type field has no side label, and its box spans the full row; other
                    // fields get an 85*zoom label and a box starting 87*zoom in.
                    if (field.label != "Type")
                        GUI.Label(
                            new Rect(r.x, r.y, 85 * zoom, r.height),
                            new GUIContent(field.label, field.label), cardLabel);
                    Rect box = field.label == "Type"
                        ? new Rect(r.x, r.y, r.width, r.height - 3 * zoom)
                        : new Rect(r.x + 87 * zoom, r.y, r.width - 87 * zoom, r.height - 3 * zoom);
                    if (field.options != null)
                    {
                        List<(string value, string label)> items = field.Options();
                        // A value with no matching option yields the default tuple, whose label is
                        // null. The button then shows "Select…" for an empty value or the raw
                        // value otherwise, for example "guard".
                        string current = items.FirstOrDefault(x => x.value == old).label ?? (old == "" ? "Select…" : old);
                        // The button text is empty and carries only the tooltip. The visible text
                        // is drawn separately so it can be fitted to the width left of the arrow.
                        if (GUI.Button(box, new GUIContent("", current), cardSelect))
                        {
                            SelectGraphNode(node.id, false);
                            OpenCardDropdown(new Rect(box.position + dropdownOffset, box.size),
                                node, field, items);
                        }
                        // 28*zoom is kept free at the right edge for the ▾ glyph drawn below.
                        float arrow = 28f * zoom;
                        float textW = box.width - arrow;
                        string label = field.Display(current, textW, cardLabel);
                        GUI.Label(new Rect(box.x + 6 * zoom, box.y, textW, box.height),
                            new GUIContent(label, current), cardLabel);
                        GUI.Label(new Rect(box.xMax - 20 * zoom, box.y, 18 * zoom, box.height), "▾", cardLabel);
                    }
                    else
                    {
                        // Number fields show the text from NumberText for this control rather than
                        // the raw stored value. Whether the control has focus is passed to
                        // NormalizeNumericKey before CardText handles the event.
                        string shown = field.number ? NumberText(control, old) : old;
                        if (field.number) NormalizeNumericKey(GUI.GetNameOfFocusedControl() == control);
                        string val = CardText(box, shown, field.number ? 48 : 256, cardInput, control, false);
                        // The typed text is kept under the control name even when it is not a
                        // valid number, so the next frame shows what was typed.
                        if (field.number) cardNumbers[control] = val;
                        // This compares with the shown text, not the stored value, so reformatting
                        // by NumberText alone does not cause an edit.
                        if (val != shown) EditCard(node, field.label, () => field.write(val), false);
                        // The write has already happened even when parsing fails. An invalid
                        // number only gets a red underline and a tooltip over the box.
                        if (field.number && !NumericText.TryDouble(val, out _))
                        {
                            Line(new Vector2(box.x, box.yMax - 1), new Vector2(box.xMax, box.yMax - 1),
                                new Color(1f, 0.35f, 0.25f), 2f);
                            GUI.Label(box, new GUIContent("", "Enter a valid number."), cardLabel);
                        }
                    }
                }
                y += (field.height + 6f) * zoom;
            }
        }

        private void OpenCardDropdown(Rect anchor, Node node, CardField field,
            List<(string value, string label)> items)
        {
            // These fields are the only link to DrawCardDropdown. A non-null cardDropdown means
            // the list is open.
            cardDropdown = field;
            dropdownNode = node;
            dropdownAnchor = anchor;
            // The items are copied, so inserting "None" does not change the caller's list.
            dropdownItems = new List<(string value, string label)>(items);
            if (field.allowNone) dropdownItems.Insert(0, ("", "None"));
            dropdownScroll = Vector2.zero;
            dropdownSearch = "";
            // A null filter cache forces DrawCardDropdown to rebuild the filtered list on its next
            // call.
            filteredDropdownItems = null;
            filteredDropdownSearch = "";
            GUIUtility.keyboardControl = 0;
        }

        private void DrawCardDropdown()
        {
            if (cardDropdown == null) return;
            // The check is by reference. If the node is removed, or undo/redo replaces the graph
            // with newly parsed objects, Find no longer returns this instance and the list closes.
            if ((object)graph?.Find(dropdownNode.id) != dropdownNode) { cardDropdown = null; return; }
            float width = Mathf.Min(330f, canvasSize.x - 12f);
            // Height is 56 plus 30 per item, capped at 260 and at the canvas. For example, 5 items
            // give 206 and 10 items give 260.
            float height = Mathf.Min(260, 56 + System.Math.Max(1, dropdownItems.Count) * 30);
            height = Mathf.Min(height, canvasSize.y - 12f);
            float x = Mathf.Clamp(dropdownAnchor.x, 6f, canvasSize.x - width - 6f);
            float y = dropdownAnchor.yMax + 3f;
            // The panel sits 3 below the anchor, but flips above it when it would cross the bottom
            // margin. It is never placed above y = 6.
            if (y + height > canvasSize.y - 6f) y = Mathf.Max(6f, dropdownAnchor.y - height - 3f);
            Rect panel = new Rect(x, y, width, height);
            Event ev = Event.current;
            // A click outside closes the list and is consumed, so it does not also act on the
            // canvas beneath.
            if (ev.type == EventType.MouseDown && !panel.Contains(ev.mousePosition))
            { cardDropdown = null; ev.Use(); return; }
            GraphShape(panel, Theme.Background);
            GUI.Label(new Rect(x + 10f, y + 6f, width - 42f, 22f), cardDropdown.label, graphTitle);
            if (GUI.Button(new Rect(x + width - 36f, y + 3f, 30f, 30f), "×", iconButtonStyle))
            { cardDropdown = null; return; }
            float top = y + 34f;
            // The search field appears only for lists longer than 8 entries. Shorter lists keep an
            // empty search, which matches every label.
            if (dropdownItems.Count > 8)
            {
                dropdownSearch = CardText(new Rect(x + 8f, top, width - 16f, 26f), dropdownSearch, 256,
                    dropdownInput, "vw_card_search", false);
                top += 32f;
            }
            // The filter is rebuilt only when the search text changes. Scrolling is reset each
            // time, so the old offset cannot point past a shorter list.
            if (filteredDropdownItems == null || filteredDropdownSearch != dropdownSearch)
            {
                filteredDropdownSearch = dropdownSearch;
                filteredDropdownItems = dropdownItems.Where(v =>
                    v.label.IndexOf(dropdownSearch, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                dropdownScroll = Vector2.zero;
            }
            List<(string value, string label)> visible = filteredDropdownItems;
            Rect view = new Rect(x + 6f, top, width - 12f, y + height - top - 6f);
            dropdownScroll = GUI.BeginScrollView(view, dropdownScroll,
                new Rect(0, 0, width - 32f, System.Math.Max(1, visible.Count) * 30));
            // Only rows near the view are drawn. With scroll 95 and view height 200, first = 3 - 1
            // = 2 and last = min(count, 2 + 7 + 3) = 12.
            int first = Mathf.Max(0, Mathf.FloorToInt(dropdownScroll.y / 30f) - 1);
            int last = Mathf.Min(visible.Count, first + Mathf.CeilToInt(view.height / 30f) + 3);
            for (int i = first; i < last; i++)
            {
                var entry = visible[i];
                Color old = GUI.backgroundColor;
                if (entry.value == cardDropdown.read()) GUI.backgroundColor = Theme.Accent;
                if (GUI.Button(new Rect(0, i * 30, width - 34f, 28f), new GUIContent(
                    cardDropdown.Display(entry.label, width - 34f, dropdownButton), entry.label), dropdownButton))
                {
                    // The field is captured before cardDropdown is cleared, so EditCard and its
                    // write still reach it. The loop then breaks because the list is closed.
                    CardField field = cardDropdown; cardDropdown = null;
                    EditCard(dropdownNode, field.label, () => field.write(entry.value), true);
                    GUIUtility.keyboardControl = 0;
                    GUI.backgroundColor = old; break;
                }
                GUI.backgroundColor = old;
            }
            if (visible.Count == 0) GUI.Label(new Rect(4, 0, width - 38f, 28f), "No matches", graphPreview);
            GUI.EndScrollView();
            // Events inside the panel are consumed after drawing so they do not fall through to
            // the graph canvas.
            if (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp
                || ev.type == EventType.ScrollWheel) ev.Use();
        }

        private void SaveNodeLayout()
        {
            if (graph == null) return;
            // Only graphs already in drafts or published graphs are sent. A new unsaved graph
            // keeps its arrangement locally and gets a status hint instead.
            if (!p.View.world.drafts.Concat(p.View.world.graphs).Any(g => g.id == graph.id))
            {
                p.Status = "Nodes arranged. Save a draft to keep this new graph.";
                return;
            }
            GraphLayout layout = GraphLayout.Capture(graph);
            // The layout is queued before the request and replaces any earlier queued layout for
            // the same graph.
            pendingLayouts[graph.id] = layout;
            p.Net.Request(new Packet { op = "graphLayout", id = graph.id, json = Transport.Json(layout, false) });
        }

        public void LayoutSaved(string id, string json, bool notify = true)
        {
            GraphLayout layout = Transport.Parse<GraphLayout>(json);
            // The layout is applied to every draft or published graph with this id, not only the
            // one open in the editor.
            foreach (Graph owned in p.View.world.drafts.Concat(p.View.world.graphs).Where(g => g.id == id)) layout.Apply(owned);
            // The queued entry is dropped only when its JSON equals the received JSON. A newer
            // arrangement queued after this request stays queued.
            if (pendingLayouts.TryGetValue(id, out GraphLayout pending) && Transport.Json(pending, false) == json)
                pendingLayouts.Remove(id);
            if (notify) p.Status = "Node positions saved.";
        }

        private void RestorePendingLayout()
        {
            // Reapplies a layout that has not been confirmed yet to the open graph.
            if (graph != null && pendingLayouts.TryGetValue(graph.id, out GraphLayout layout)) layout.Apply(graph);
        }

        private void ResetGraphNavigationState()
        {
            recentGraphs.Clear();
            graphBack.Clear();
            graphForward.Clear();
            copiedNodes.Clear();
            selectedNodes.Clear();
            graphIssues.Clear();
            invalidGraphWires.Clear();
            cardFieldScroll.Clear();
            boxSelecting = false;
            inspectorInitialized = false;
            validationOpen = false;
            graphUsesOpen = false;
            graphSetupOpen = false;
            // A null world and revision -1 make the next GraphUses call rebuild the index.
            graphUsageWorld = null;
            graphUsageIndex = null;
            graphUsageRevision = -1;
        }

        private List<EntityUse> GraphUses(string id)
        {
            WorldData world = p.View.world;
            // The index covers the whole world, so it is rebuilt only when the world object or its
            // revision changes, not on every draw.
            if (graphUsageWorld != world || graphUsageRevision != world.revision)
            {
                graphUsageWorld = world;
                graphUsageRevision = world.revision;
                graphUsageIndex = EntityReferences.Build(world);
            }
            // Keys have the form "Graph:" + id. A graph with no entry gets a new empty list.
            return graphUsageIndex.TryGetValue("Graph:" + id, out List<EntityUse> uses)
                ? uses : new List<EntityUse>();
        }

        private string GraphLocation(Graph current)
        {
            // The folder is the name up to the last slash: "Quests/Intro/Start" gives
            // "Quests/Intro", and "Quests / Start" trims to "Quests". A name without a slash falls
            // back to "Graphs".
            return current.name.Contains("/")
                ? current.name.Substring(0, current.name.LastIndexOf('/')).Trim()
                : "Graphs";
        }

        private void RememberGraphNavigation(string id)
        {
            // The back stack grows only when switching to a different graph outside NavigateGraph.
            // A fresh switch clears the forward stack, as in a browser history.
            if (!navigatingGraph && graph != null && graph.id != id)
            {
                graphBack.Push(graph.id);
                graphForward.Clear();
            }
            // Remove then Insert keeps each id once, with the newest first. With a limit of 5 and
            // 6 entries, RemoveRange(5, 1) drops the oldest.
            recentGraphs.Remove(id);
            recentGraphs.Insert(0, id);
            if (recentGraphs.Count > p.RecentGraphCount.Value)
                recentGraphs.RemoveRange(p.RecentGraphCount.Value, recentGraphs.Count - p.RecentGraphCount.Value);
        }

        private void NavigateGraph(bool forward)
        {
            var direction = forward ? graphForward : graphBack;
            var opposite = forward ? graphBack : graphForward;
            // Ids of graphs no longer in drafts or published graphs are popped and skipped, so one
            // click moves to the nearest graph that still exists.
            while (direction.Count > 0)
            {
                string id = direction.Pop();
                if (!p.View.world.drafts.Concat(p.View.world.graphs).Any(g => g.id == id)) continue;
                if (graph != null) opposite.Push(graph.id);
                // While the flag is set, RememberGraphNavigation makes no back-stack push and no
                // forward-stack clear, so only the push onto the opposite stack above records the
                // move. The finally block resets the flag even if OpenGraph throws.
                navigatingGraph = true;
                try { OpenGraph(id); }
                finally { navigatingGraph = false; }
                break;
            }
        }

        private void DrawGraphNavigation()
        {
            string label = graphView == 0 ? "Graphs  ▴" : "Graphs  ▾";
            // The sum estimates the width of the whole header row. When the panel is narrower, the
            // save controls move to a second, right-aligned row below.
            bool wide = ContentPanelWidth >= GraphSaveControlsWidth() + TextButtonWidth(label, 100f, graphLibraryButton) + 64f + 90f + 100f + 140f + 24f;
            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            // Each history button is enabled only when its stack has entries, and the outer
            // enabled state is restored afterwards.
            GUI.enabled = wasEnabled && graphBack.Count > 0;
            if (GUILayout.Button(new GUIContent("‹", "Previous graph"), iconButtonStyle,
                GUILayout.Width(TextButtonWidth("‹", 28f, iconButtonStyle)), GUILayout.MinHeight(28f)))
                NavigateGraph(false);
            GUI.enabled = wasEnabled && graphForward.Count > 0;
            if (GUILayout.Button(new GUIContent("›", "Next graph"), iconButtonStyle,
                GUILayout.Width(TextButtonWidth("›", 28f, iconButtonStyle)), GUILayout.MinHeight(28f)))
                NavigateGraph(true);
            GUI.enabled = wasEnabled;
            float graphW = TextButtonWidth(label, 100f, graphLibraryButton);
            if (GUILayout.Button(label, graphLibraryButton, GUILayout.Width(graphW),
                GUILayout.MinHeight(TextButtonHeight(label, graphW, 28f, graphLibraryButton)))) graphView = 1 - graphView;
            if (graph != null)
            {
                string folder = GraphLocation(graph) + " /";
                float width = Mathf.Min(90f, Mathf.Ceil(small.CalcSize(new GUIContent(folder)).x) + 4f);
                GUILayout.Label(new GUIContent(FittedPickerLabel(folder, width, small), folder), small,
                    GUILayout.Width(width));
                graph.name = GUILayout.TextField(graph.name, GUILayout.MinWidth(100));
                string save = GraphSaveLabel(graph);
                // Long save states are shortened to a fixed word. The full text stays in the
                // tooltip.
                string saveLabel = save.StartsWith("Recovered") ? "Recovered draft"
                    : save.StartsWith("Unsaved") ? "Unsaved" : save.StartsWith("Checking") ? "Checking…" : save;
                GUILayout.Label(new GUIContent(saveLabel, save), small,
                    GUILayout.Width(Mathf.Max(85f, small.CalcSize(new GUIContent(saveLabel)).x + 8f)), GUILayout.MinHeight(28f));
                if (wide) DrawGraphSaveControls();
            }
            GUILayout.EndHorizontal();
            if (graph != null && !wide)
            {
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                DrawGraphSaveControls();
                GUILayout.EndHorizontal();
            }
        }

        private float GraphSaveControlsWidth()
        {
            // This must add up the same buttons that DrawGraphSaveControls draws, including
            // Validate only when validation is shown, or the wide/narrow choice goes wrong.
            return TextButtonWidth("Undo", 50f)
                + TextButtonWidth("Redo", 50f)
                + (p.ShowGraphValidation.Value ? TextButtonWidth("Validate", 65f) + 4f : 0f)
                + TextButtonWidth("Save draft", 80f)
                + TextButtonWidth("Publish", 65f) + 16f;
        }

        private void DrawGraphSaveControls()
        {
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && undo.Count > 0;
            if (GUILayout.Button("Undo", GUILayout.Width(TextButtonWidth("Undo", 50f))))
            { redo.Push(Transport.Json(graph, false)); graph = Transport.Parse<Graph>(undo.Pop()); ResetCardEdit(); SaveNodeLayout(); }
            GUI.enabled = wasEnabled && redo.Count > 0;
            if (GUILayout.Button("Redo", GUILayout.Width(TextButtonWidth("Redo", 50f))))
            { undo.Push(Transport.Json(graph, false)); graph = Transport.Parse<Graph>(redo.Pop()); ResetCardEdit(); SaveNodeLayout(); }
            GUI.enabled = wasEnabled;
            if (p.ShowGraphValidation.Value && GUILayout.Button("Validate", GUILayout.Width(TextButtonWidth("Validate", 65f)))) ValidateGraph();
            if (GUILayout.Button("Save draft", GUILayout.Width(TextButtonWidth("Save draft", 80f)))) SaveGraphDraft();
            if (GUILayout.Button("Publish", GUILayout.Width(TextButtonWidth("Publish", 65f)))) PublishCurrentGraph();
        }

        private void DrawGraphSetup()
        {
            string setupLabel = (graphSetupOpen ? "▾  " : "▸  ") + "Setup and links";
            float secondaryWidth = TextButtonWidth("Export", 65f)
                + TextButtonWidth("Import", 65f) + TextButtonWidth("Revisions", 80f) + 12f;
            // When the toggle, the Export/Import/Revisions buttons and about 160 for the summary
            // do not fit, those buttons wrap onto their own right-aligned row.
            bool stackSecondary = TextButtonWidth(setupLabel, 140f, graphLibraryButton) + secondaryWidth + 160f > ContentPanelWidth;
            GUILayout.BeginHorizontal();
            float toggleW = TextButtonWidth(setupLabel, 140f, graphLibraryButton);
            if (GUILayout.Button(setupLabel, graphLibraryButton, GUILayout.Width(toggleW),
                GUILayout.MinHeight(TextButtonHeight(setupLabel, toggleW, 28f, graphLibraryButton)))) graphSetupOpen = !graphSetupOpen;
            // This reads graph.id without a null check, so it needs an open graph.
            List<EntityUse> uses = GraphUses(graph.id);
            GUILayout.Label(graph.trigger + " · " + uses.Count + " saved links", small,
                GUILayout.MinWidth(0));
            GUILayout.FlexibleSpace();
            if (stackSecondary) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); }
            if (GUILayout.Button("Export", GUILayout.Width(TextButtonWidth("Export", 65f)))) ExportGraph();
            if (GUILayout.Button("Import", GUILayout.Width(TextButtonWidth("Import", 65f)))) ImportGraph();
            if (GUILayout.Button("Revisions", GUILayout.Width(TextButtonWidth("Revisions", 80f)))) PickHistory();
            GUILayout.EndHorizontal();
            if (graphSetupOpen)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                // The setup area takes 30% of the body budget, kept between 140 and 230.
                float setupHeight = Mathf.Clamp(GraphBodyBudget() * .30f, 140f, 230f);
                graphSetupScroll = GUILayout.BeginScrollView(graphSetupScroll, false, false, GUIStyle.none,
                    GUI.skin.verticalScrollbar, GUILayout.Height(setupHeight));
                // Each pair is a stored trigger value and the text shown for it.
                Pick("Starts from", graph.trigger, v => graph.trigger = v,
                    ("Manual", "Linked NPC / zone / manual"), ("Interact", "Linked NPC"),
                    ("ZoneEnter", "Linked zone"), ("PlayerJoin", "Player joins"),
                    ("PlayerLeave", "Player leaves"), ("ServerStart", "Server starts"));
                DrawGraphBinding();
                DrawGraphParameters();
                DrawGraphSections();
                DrawTestScenarioSelector();
                GUILayout.Space(4);
                GUILayout.Label("Delete this graph after removing its saved links.", small);
                ConfirmButton("Delete graph", DeleteCurrentGraph);
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
            }
            if (resolvingImport) DrawImportLinks();
            // A non-empty linkFrom means a wire drag is in progress, so the hint is shown under
            // the setup area.
            if (linkFrom != "") GUILayout.Label("Select an input pin to connect. Right-click cancels.", small);
        }

        private void DrawGraphIssues()
        {
            if (!p.ShowGraphValidation.Value || !validationOpen) return;
            int errors = graphIssues.Count(i => i.error);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(errors != 0 ? errors + " errors · click a row to find the node" : "No errors · " + graphIssues.Count + " hints",
                heading);
            if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(28))) validationOpen = false;
            GUILayout.EndHorizontal();
            float issueWidth = Mathf.Max(80f, MenuContentWidth - GUI.skin.box.padding.horizontal - 24f);
            // Text and row heights are computed once per draw, so the bounded list knows its total
            // height before drawing rows. An issue whose node is not found gets no kind prefix.
            var rows = graphIssues.Select(issue =>
            {
                Node target = graph.Find(issue.node);
                string text = (issue.error ? "!  " : "›  ")
                    + (target == null ? "" : NodeCatalog.Name(target.kind) + ": ") + issue.message;
                return (issue, target, text, height: ListRowHeight(text, graphLibraryButton, 30f, issueWidth));
            }).ToArray();
            // The list height is the tallest row kept between 80 and 180, or 80 when there are no
            // issues.
            float wanted = rows.Length == 0 ? 80f : Mathf.Clamp(rows.Max(row => row.height), 80f, 180f);
            bool scrolls = BeginBoundedList(ref validationScroll, rows.Sum(row => row.height), wanted);
            foreach (var row in rows)
            {
                Color old = GUI.contentColor;
                GUI.contentColor = row.issue.error ? new Color(1, .62f, .48f) : Theme.Muted;
                // A click focuses the node only when it was found. Issues without a node are shown
                // but do nothing when clicked.
                if (GUILayout.Button(new GUIContent(row.text, row.issue.message
                    + "\nClick to select and center this node."), graphLibraryButton,
                    GUILayout.MinWidth(0)) && row.target != null)
                    FocusGraphNode(row.target.id);
                GUI.contentColor = old;
            }
            if (graphIssues.Count == 0) GUILayout.Label("Graph structure and content references are valid.", small);
            EndBoundedList(scrolls);
            GUILayout.EndVertical();
        }

        private void DrawGraphUsage()
        {
            if (graph == null || !p.ShowDependencies.Value) return;
            List<EntityUse> uses = GraphUses(graph.id);
            // The count is shown even while collapsed. It uses the same cached index as the setup
            // summary.
            if (GUILayout.Button((graphUsesOpen ? "▾  " : "▸  ") + "Used by · " + uses.Count, graphLibraryButton)) graphUsesOpen = !graphUsesOpen;
            if (!graphUsesOpen) return;
            float wanted = AdminListRowsHeight(uses.Count);
            // The list grows with the number of rows and scrolls once it passes 140.
            bool scrolls = BeginBoundedList(ref graphUsesScroll, wanted, 140f);
            foreach (EntityUse use in uses)
                if (AdminListButton(use.name, use.detail)) OpenGraphUse(use);
            if (uses.Count == 0) GUILayout.Label("This graph has no saved links yet.", small);
            EndBoundedList(scrolls);
        }

    }
}
