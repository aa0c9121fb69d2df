/*
 * Draws the admin editor's node inspector and acts on the node graph: deleting nodes, laying them
 * out in columns, exporting, importing and loading earlier revisions. It also culls and hit-tests
 * the canvas cards and shows a player's inventory report. Most methods read and write shared
 * fields of the class, chiefly `graph`, `selectedNode`, the undo and redo stacks, and the canvas
 * caches `visibleCards`, `canvasRects` and `canvasNodes`. `UpdateCanvasVisibility` rebuilds those
 * caches, and `PointerNode` and `CanvasNode` rely on them being current. `Inspector` records undo
 * by serializing the graph before and after each input event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.UI;
using VariantWeaver.Core;
using Type = System.Type;
namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws the settings panel for `selectedNode`. Undo is recorded by diffing a JSON snapshot
        /// taken before the controls run with one taken at the end.
        /// </summary>
        void Inspector()
        {
            Node n = graph.Find(selectedNode);
            if (n == null) { GUILayout.Label("Select a node to edit its settings and connections.", small); return; }
            EventType type = Event.current.type;
            // The snapshot is taken only on mouse and key events, which are the only events that
            // can change values, so the graph is not serialized on every Layout and Repaint pass.
            string before = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.KeyDown ? Transport.Json(graph, false) : null;
            NodeDefinition definition = NodeCatalog.Get(n.kind);
            GUILayout.Label(definition?.Family ?? n.kind, heading, GUILayout.Width(InspectorContentWidth));
            GUILayout.Label(definition?.Help ?? "", small, GUILayout.Width(InspectorContentWidth));
            GUILayout.Label(NodeHint(n), small, GUILayout.Width(InspectorContentWidth));
            DrawNodeLinkedContent(n);
            DrawDialogueAuthoring(n);
            if (n.kind == "PlayUrlAudio") GUILayout.Label(n.waitForAudio ? "Waits until playback ends. Loops stop at the track's play time. Stopped or unavailable audio follows False." : "Continue when playback starts. Loading failures follow False.", small, GUILayout.Width(InspectorContentWidth));
            // Only shown when this Start node is not already the graph's entry.
            if (n.kind == "Start" && graph.entry != n.id && GUILayout.Button("Start from this Origin")) { Remember(); graph.entry = n.id; }
            GUILayout.Label("Edit settings inside the node. Enter or Tab finishes typing; Shift+Enter adds a new line.", small, GUILayout.Width(InspectorContentWidth));
            DrawGraphCallArguments(n);
            DrawGraphParameterBindings(n);
            // With zoom 1, `NodeBounds` puts the node at `pan + n.x`, so this pan places its
            // top-left corner at canvas point (30, 30).
            if (CompactNodes && GUILayout.Button("Edit at full size")) { zoom = 1f; pan = new Vector2(30f - n.x, 30f - n.y); }
            if (n.kind == "Random")
            {
                for (int choice = 0; choice < n.choices.Count; choice++)
                {
                    int index = choice;
                    // Each row edits the label of one random path. The row number shown is one
                    // higher than its index.
                    n.choices[choice].text = Field("Path " + (choice + 1), n.choices[choice].text);
                    GUILayout.BeginHorizontal();
                    // Swaps the path with the one above it. The first row has no Move up button.
                    if (choice > 0 && GUILayout.Button("Move up")) { Remember(); Choice moved = n.choices[choice - 1]; n.choices[choice - 1] = n.choices[choice]; n.choices[choice] = moved; }
                    // The choice list has just changed, so the loop stops here. The horizontal
                    // group is closed first so the layout groups stay balanced for this event.
                    if (GUILayout.Button("Remove")) { Remember(); GraphConnections.RemoveBranch(n, index); GUILayout.EndHorizontal(); break; }
                    GUILayout.EndHorizontal();
                }
                // At most 8 paths. Adding the first path to an empty legacy two-way node creates
                // Path 1 and Path 2 from the existing `next` and `otherwise` targets, so those
                // connections are kept.
                if (n.choices.Count < 8 && GUILayout.Button("Add random path"))
                {
                    if (n.choices.Count == 0) { n.choices.Add(new Choice { text = "Path 1", target = n.next }); n.choices.Add(new Choice { text = "Path 2", target = n.otherwise }); }
                    else n.choices.Add(new Choice { text = "Path " + (n.choices.Count + 1) });
                }
            }
            GUILayout.Space(10); GUILayout.Label("Connections", heading);
            if (n.kind == "Dialogue")
            {
                // The button appears only when some reply other than "Continue" points at a node
                // that `DialogueOptions.FindOption` does not recognise as an Option.
                if (n.choices.Any(c => c.text != "Continue" && DialogueOptions.FindOption(graph, c.target, out _) == null) && GUILayout.Button("Convert old replies to Option nodes")) PrepareDialogueOptions();
                for (int i = 0; i < n.choices.Count; i++)
                {
                    Node option = graph.Find(n.choices[i].target);
                    GUILayout.BeginHorizontal();
                    // The tooltip shows the Option node's text, or the choice's own text when the
                    // target is missing. Clicking focuses the Option node on the canvas.
                    if (GUILayout.Button(new GUIContent("Option " + (i + 1), option?.text ?? n.choices[i].text))) if (option != null) FocusGraphNode(option.id);
                    if (i > 0 && GUILayout.Button("\u2191", iconButtonStyle, GUILayout.Width(28))) { Remember(); Choice moved = n.choices[i - 1]; n.choices[i - 1] = n.choices[i]; n.choices[i] = moved; }
                    // Breaks out for the same reason as the Remove button above: the choices list
                    // has changed.
                    if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(28))) { Remember(); GraphConnections.RemoveBranch(n, i); GUILayout.EndHorizontal(); break; }
                    GUILayout.EndHorizontal();
                }
                // With no options, a Dialogue uses a single Output. Comment nodes, Start nodes and
                // the dialogue node itself are left out of the list.
                if (n.choices.Count == 0) Pick("Output", n.next, v => { Remember(); n.next = v; }, graph.nodes.Where(x => x.kind != "Comment" && x.kind != "Start" && x.id != n.id).Select(x => (x.id, NodeCatalog.Name(x.kind) + " · " + NodePreview(x))));
            }
            else for (int o = 0; o < Ports(n); o++) { int port = o; Pick(PortName(n, o), Target(n, o), v => { Remember(); SetTarget(n, port, v); }, graph.nodes.Where(x => x.kind != "Comment" && x.kind != "Start").Select(x => (x.id, NodeCatalog.Name(x.kind) + " · " + NodePreview(x)))); if (!GraphConnections.SharedOutput(n)) foreach (string target in (port == 0 ? n.nextLinks : n.falseLinks).ToArray()) { GUILayout.BeginHorizontal(); GUILayout.Label("↳ " + NodeCatalog.Name(graph.Find(target)?.kind ?? "Missing"), small); if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(28))) { Remember(); GraphConnections.Disconnect(n, port, target); } GUILayout.EndHorizontal(); } }
            GUILayout.Space(12);
            // Duplicates by reusing the canvas copy and paste path after selecting this node.
            if (GUILayout.Button("Duplicate node")) { SelectGraphNode(n.id, false); CopyGraphSelection(); PasteGraphSelection(); }
            // Returns at once because the node is gone. `DeleteNode` records its own undo through
            // `Remember`, so the snapshot diff below is not needed.
            if (GUILayout.Button("Delete node")) { DeleteNode(n); return; }
            // A snapshot is pushed only if the graph changed and more than half a second has
            // passed since the last push. Example: keystrokes at 0.0s and 0.3s push one snapshot,
            // so a single undo reverts both.
            if (before != null && before != Transport.Json(graph, false) && p.Now - lastEdit > .5) { cardLayouts.Clear(); undo.Push(before); redo.Clear(); lastEdit = p.Now; }
        }

        /// <summary>
        /// Calls `Remember` before changing anything, then removes the node and every reference to
        /// it from the other nodes. The node must belong to the current graph.
        /// </summary>
        void DeleteNode(Node n)
        {
            if (graph == null || n == null || !graph.nodes.Contains(n)) return;
            Remember();
            graph.nodes.Remove(n);
            GraphSections.RemoveMissing(graph);
            foreach (Node other in graph.nodes)
            {
                if (other.next == n.id) other.next = "";
                if (other.otherwise == n.id) other.otherwise = "";
                other.nextLinks.RemoveAll(id => id == n.id);
                other.falseLinks.RemoveAll(id => id == n.id);
                if (other.kind == "Bounce" && other.reference == n.id) other.reference = "";
                // Walks backwards so the indices of branches not yet checked stay valid after
                // `RemoveBranch`.
                for (int i = other.choices.Count - 1; i >= 0; i--) if (other.choices[i].target == n.id) GraphConnections.RemoveBranch(other, i);
            }
            // If the deleted node was the entry, the first remaining Start node becomes the entry,
            // or the entry is cleared when none is left.
            if (graph.entry == n.id) graph.entry = graph.nodes.FirstOrDefault(x => x.kind == "Start")?.id ?? "";
            selectedNodes.Remove(n.id); selectedNode = selectedNodes.FirstOrDefault() ?? ""; ResetCardEdit(); linkFrom = ""; dragNode = "";
            p.Status = "Deleted " + NodeCatalog.Name(n.kind) + ". Undo restores it. The graph is still open.";
        }

        /// <summary>
        /// Checks are ordered from specific kinds to node families, then to whether the node can
        /// fail, so the first match decides the hint.
        /// </summary>
        string NodeHint(Node n)
        {
            if (n.kind == "Comment") return "Hint: this node is for notes only and does not run.";
            if (n.kind == "End") return "Next: this closes the conversation or returns to the calling graph.";
            if (n.kind == "Dialogue") return "Click the node's text to write. Output runs automatically. Options wait for a reply; Conditions can hide an Option. Use Wait before another speech or Close Dialogue.";
            if (n.kind == "Random") return n.choices.Count == 0 ? "Next: connect True and False for a legacy two-way random path, or add random paths." : "Next: connect every Path output to one destination.";
            if (n.kind == "Bounce") return n.number == 0 ? "Next: choose a Land node; the Bounce output jumps there." : "Next: connect Land's output to continue after the jump.";
            if (NodeCatalog.Get(n.kind)?.Family == "Condition Node") return "Next: True runs when the check passes; False runs when it fails.";
            if (NodeCatalog.Get(n.kind)?.Family == "Wait Node") return "Next: enter seconds, then connect the output to the action that follows.";
            if (Fallible(n)) return "True: the action succeeded. False: it could not finish. Several connections run every linked path.";
            return "Next: connect an action, condition or dialogue. Several connections run every linked path.";
        }

        /// <summary>
        /// Writes to a file named with a new Id, so each export goes to a fresh file. References
        /// are attached to the result of `Copy`, not to `graph`.
        /// </summary>
        void ExportGraph()
        {
            string directory = ExportStorage.DirectoryPath(Paths.ConfigPath); Directory.CreateDirectory(directory);
            Graph export = Copy(graph);
            export.references = GraphReferences.Capture(export, p.View.world);
            string file = Path.Combine(directory, "weaver-" + Id.New() + ".json");
            File.WriteAllText(file, Transport.Json(export, false));
            p.Status = "Graph exported to " + file;
        }

        /// <summary>
        /// Lays nodes out in columns by breadth-first distance from the entry. Example: entry→A→B
        /// plus an unlinked node C gives columns 0, 1 and 2, and C lands in column 3, one past the
        /// deepest. If the entry is missing, every node goes into column 0.
        /// </summary>
        void ArrangeGraph()
        {
            Dictionary<string, int> depth = new Dictionary<string, int>();
            Queue<Node> queue = new Queue<Node>();
            Node first = graph.Find(graph.entry);
            if (first != null) { depth[first.id] = 0; queue.Enqueue(first); }
            while (queue.Count > 0)
            {
                Node n = queue.Dequeue();
                foreach (string target in GraphConnections.AllTargets(n))
                {
                    Node next = graph.Find(target);
                    // `target` equals `next.id` here because `next` was found by that id. Each
                    // node keeps the depth from the first time it is reached, which is its
                    // shortest distance.
                    if (next != null && !depth.ContainsKey(next.id)) { depth[target] = depth[n.id] + 1; queue.Enqueue(next); }
                }
            }
            int extra = depth.Count == 0 ? 0 : depth.Values.Max() + 1;
            float x = 30f;
            foreach (IGrouping<int, Node> column in graph.nodes.GroupBy(n => depth.TryGetValue(n.id, out int value) ? value : extra).OrderBy(group => group.Key))
            {
                float y = 30f;
                // Nodes stack from y = 30 with a 65-unit gap. The next column starts 80 units past
                // the widest card in this column.
                foreach (Node n in column) { n.x = x; n.y = y; y += CardHeight(n) + 65f; }
                x += column.Max(CardWidth) + 80f;
            }
            fitGraph = true;
            // Drops keyboard focus and any pending card refocus, because the cards have moved.
            pendingCardFocus = ""; GUIUtility.keyboardControl = 0;
            p.Status = "Nodes arranged. Undo restores the previous layout.";
        }

        /// <summary>
        /// Validation errors are thrown, and `ImportGraph`'s picker shows them as status. On
        /// success the graph becomes an unpublished draft with a new id, revision 0 and a name
        /// suffix. `resolvingImport` turns on `DrawImportLinks`.
        /// </summary>
        void LoadImportedGraph(Graph imported)
        {
            List<string> errors = Nodes.Validate(imported, null, null);
            if (errors.Count > 0) throw new InvalidOperationException(errors[0]);
            BeforeGraphSwitch();
            StartFreshGraphRecovery();
            ResetGraphSelection();
            GraphReferences.Match(imported, p.View.world);
            resolvingImport = true;
            graph = imported;
            graph.id = Id.New();
            graph.published = false;
            graph.revision = 0;
            graph.name += " (imported)";
            selectedNode = ""; undo.Clear(); redo.Clear(); ResetCardEdit();
            // Runs auto layout only when there are two or more nodes and all of them share one
            // position.
            if (graph.nodes.Count > 1 && graph.nodes.Select(n => (n.x, n.y)).Distinct().Count() == 1) ArrangeGraph();
            PrepareDialogueOptions();
            fitGraph = true;
            p.Status = "Imported as a draft. Check content references, then publish and link it.";
        }

        void ImportGraph()
        {
            string directory = ExportStorage.DirectoryPath(Paths.ConfigPath); Directory.CreateDirectory(directory);
            pickItems = Directory.GetFiles(directory, "*.json").Select(f => (f, Path.GetFileName(f))).ToList(); pickSearch = "";
            // Files over 250000 bytes are rejected before they are read. Any exception from
            // parsing or loading becomes the status text.
            picker = file => { try { if (new FileInfo(file).Length > 250000) throw new InvalidOperationException("Import is too large."); LoadImportedGraph(Transport.Parse<Graph>(File.ReadAllText(file))); } catch (Exception exception) { p.Status = exception.Message; } };
        }

        void PickHistory()
        {
            List<Graph> history = p.View.world.history.Where(g => g.id == graph.id).ToList();
            pickItems = history.Select((g, i) => (i.ToString(), g.name + " · revision " + g.revision)).ToList(); pickSearch = "";
            // The picked value is an index into `history`, the revisions with this graph's id. It
            // is range-checked before the chosen revision is loaded as an unpublished draft.
            picker = value => { if (int.TryParse(value, out int selected) && selected >= 0 && selected < history.Count) { BeforeGraphSwitch(); StartFreshGraphRecovery(); Remember(); graph = Copy(history[selected]); graph.published = false; ResetGraphSelection(); ResetCardEdit(); p.Status = "Earlier revision loaded into your draft. Publish to activate it."; PrepareDialogueOptions(); } };
        }

        /// <summary>
        /// Unity IMGUI links keyboard focus to control ids, which depend on which controls are
        /// drawn. When the set of visible cards changes, the focused card field's name, cursor and
        /// selection are saved to the pending fields and focus is dropped. During Layout the stored
        /// `canvasSize` is used once it is known.
        /// </summary>
        void PrepareCanvas(Rect rect)
        {
            Vector2 size = Event.current.type == EventType.Layout && canvasSize.x > 0 ? canvasSize : rect.size;
            if (!UpdateCanvasVisibility(size)) return;
            string focused = GUI.GetNameOfFocusedControl();
            if (string.IsNullOrEmpty(focused) || !focused.StartsWith("vw_card_")) return;
            // The TextEditor state for the focused control holds its cursor and selection indices.
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            pendingCardFocus = ""; pendingCardCursor = pendingCardSelection = -1;
            foreach (Node n in visibleCards)
            {
                if (focused.StartsWith("vw_card_" + n.id + "_")) { pendingCardFocus = focused; pendingCardCursor = editor.cursorIndex; pendingCardSelection = editor.selectIndex; break; }
            }
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Rebuilds the bounds and id lookup for every node that is not hidden, and lists the cards
        /// that overlap the viewport. The viewport is widened by 16 units on each side. Returns
        /// true only when the ordered visible list differs from the previous call.
        /// </summary>
        bool UpdateCanvasVisibility(Vector2 size)
        {
            canvasViewport = new Rect(-16f, -16f, size.x + 32f, size.y + 32f);
            canvasRects.Clear(); canvasNodes.Clear(); visibleCards.Clear();
            foreach (Node n in graph?.nodes ?? Enumerable.Empty<Node>())
            {
                if (n == null || string.IsNullOrEmpty(n.id) || GraphSectionHidden(n)) continue;
                Rect bounds = NodeBounds(n); canvasRects[n] = bounds; canvasNodes[n.id] = n;
                if (bounds.Overlaps(canvasViewport)) visibleCards.Add(n);
            }
            Node selectedCard = visibleCards.Find(n => n.id == selectedNode);
            // Moving the selected card to the end draws it last, on top, and lets `PointerNode`,
            // which scans from the end, hit it first.
            if (selectedCard != null) { visibleCards.Remove(selectedCard); visibleCards.Add(selectedCard); }
            bool changed = visibleCards.Count != previousVisibleCards.Count;
            for (int i = 0; !changed && i < visibleCards.Count; i++) if (visibleCards[i] != previousVisibleCards[i]) changed = true;
            if (changed) { previousVisibleCards.Clear(); previousVisibleCards.AddRange(visibleCards); }
            return changed;
        }

        Node CanvasNode(string id) => string.IsNullOrEmpty(id) || !canvasNodes.TryGetValue(id, out Node n) ? null : n;

        Node PointerNode(Vector2 point)
        {
            if (!canvasViewport.Contains(point)) return null;
            // Scans topmost first, matching the drawing order.
            for (int i = visibleCards.Count - 1; i >= 0; i--) if (canvasRects[visibleCards[i]].Contains(point)) return visibleCards[i];
            return null;
        }

        /// <summary>
        /// Canvas position is `pan` plus graph position times `zoom`. Example: pan.x 10, zoom 0.5
        /// and n.x 200 give x 110.
        /// </summary>
        Rect NodeBounds(Node n) => new Rect(pan.x + n.x * zoom, pan.y + n.y * zoom, CardWidth(n) * zoom, CardHeight(n) * zoom);

        bool CurveVisible(Rect view, Vector2 a, Vector2 b)
        {
            // The box is widened by the wire's horizontal reach at both ends plus a 3-unit margin,
            // so curves that bulge past their endpoints are still treated as visible.
            float reach = WireReach(a, b), left = Mathf.Min(a.x, b.x - reach), right = Mathf.Max(a.x + reach, b.x) + 3;
            return Rect.MinMaxRect(left - 3, Mathf.Min(a.y, b.y) - 3, right, Mathf.Max(a.y, b.y) + 3).Overlaps(view);
        }

        void DrawImportLinks()
        {
            if (!resolvingImport || graph == null) return;
            List<GraphReference> missing = GraphReferences.Missing(graph, p.View.world);
            // Turns itself off once no imported reference is missing.
            if (missing.Count == 0) { resolvingImport = false; p.Status = "All imported world links are resolved. Check the graph, then publish and link it."; return; }
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label("Resolve imported links · " + missing.Count + " remaining", heading);
            importScroll = GUILayout.BeginScrollView(importScroll, GUILayout.Height(88));
            foreach (GraphReference binding in missing)
            {
                GraphReference captured = graph.references?.Find(r => r.node == binding.node && r.field == binding.field);
                // Labels each unresolved binding with the name captured at export, found by node
                // and field. Picking a target records undo and sets it.
                string current = captured?.name; Pick(binding.kind + ": " + (string.IsNullOrEmpty(current) ? "missing" : current), "", id => { Remember(); GraphReferences.Set(graph, binding, id); }, GraphReferences.Targets(p.View.world, binding.kind)
                    .Select(x => (x.Item1, x.Item2)));
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Only unique name matches are linked automatically. Choose the rest here or inside the nodes.", small);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// A reply is used only while the window is still open for the same peer; otherwise it is
        /// ignored. Line endings are normalised before splitting, and the width is reset so it is
        /// measured again.
        /// </summary>
        public void ShowPlayerInventory(long peer, string text)
        {
            if (inventoryOpen && peer == selectedPeer)
            {
                inventoryWaiting = false; inventorySnapshot = null; inventoryAdmin = false;
                inspectedItems = (string.IsNullOrWhiteSpace(text) ? "The player returned an empty report. Refresh to try again." : text).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                inventoryScroll = Vector2.zero; inventoryTextWidth = 0;
            }
        }

        void RequestInventory(long peer)
        {
            ResetInventoryAdmin();
            // Replaces the report with a waiting line and timestamps the request for the timeout
            // check.
            selectedPeer = peer; inventoryOpen = true; inventoryWaiting = true; inventoryRequestedAt = p.Now; resetGuiFocus = true; inspectedItems = new[] { "Waiting for the player's inventory…" }; inventoryScroll = Vector2.zero; inventoryTextWidth = 0;
            p.Net.Request(new Packet { op = "player", a = "Inventory", peer = peer });
        }

        void UpdateInventoryRequest()
        {
            UpdateInventoryAdmin();
            // After 35 seconds without a reply, a message is shown in place of the report, which
            // also clears the waiting state.
            if (inventoryWaiting && p.Now - inventoryRequestedAt > 35) ShowPlayerInventory(selectedPeer, "No inventory reply arrived. The player must be online with WeaverEditor installed. Refresh to retry.");
        }

        void DrawInventoryWindow(int id) { DrawInventoryAdminWindow(); }

        void DrawInventoryReport(Rect position)
        {
            if (inventoryTextStyle == null)
            {
                inventoryTextStyle = new GUIStyle { font = BodyFont, fontSize = p.MenuFontSize.Value, alignment = TextAnchor.UpperLeft, wordWrap = false, richText = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 2, 0) };
                inventoryTextStyle.normal.textColor = Theme.Text;
            }
            if (inventoryTextWidth == 0) foreach (string line in inspectedItems) inventoryTextWidth = Mathf.Max(inventoryTextWidth, inventoryTextStyle.CalcSize(new GUIContent(line)).x + 12);
            float viewWidth = Mathf.Max(position.width - 20, inventoryTextWidth);
            inventoryScroll = GUI.BeginScrollView(position, inventoryScroll, new Rect(0, 0, viewWidth, inspectedItems.Length * 22));
            int first = Mathf.Max(0, (int)(inventoryScroll.y / 22)); int last = Mathf.Min(inspectedItems.Length, first + Mathf.CeilToInt(position.height / 22f) + 1);
            for (int i = first; i < last; i++) GUI.Label(new Rect(4, i * 22, viewWidth - 8, 22), inspectedItems[i], inventoryTextStyle);
            GUI.EndScrollView();
        }

        void SelectKit(Kit selected)
        {
            kit = LocalEntity("Kit", selected?.id, selected, kit?.id, kit);
            // Clears the item search, scroll, amount fields and keyboard focus, so nothing from
            // the previous kit remains.
            communityPage = "Kits"; lastCommunityKitId = kit?.id ?? ""; selectedKitItem = null; kitItemSearch = ""; kitItemScroll = Vector2.zero; kitAmountText.Clear(); GUIUtility.keyboardControl = 0;
        }
    }
}
