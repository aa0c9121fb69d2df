/*
 * Draws the editor panels for a graph's reusable parameters ("block values"), the arguments a Call
 * node passes to another graph, per-node bindings of fields to those parameters, and named
 * sections that group nodes and can be folded on the canvas. It also clears editor state when the
 * open graph is deleted. Parameters are referenced by writing "{param:name}" strings into text or
 * node fields. Every panel reads and writes the shared `graph`, and several also share
 * `p.View.world`, the selection sets, `foldedGraphSections` and `wireLayerDirty`. `Remember()` is
 * called before each structural change to a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
    public sealed partial class AdminUI {
        private void DrawGraphParameters() {
            // Graphs saved without parameters get an empty list, so the count and the loop below
            // can run.
            if (graph.parameters == null) {
                graph.parameters = new List<GraphParameter>();
            }

            bool open = graphParametersOpen;
            // The header shows the fold arrow and the count, for example "▸ Reusable block values
            // · 3".
            string prefix = open ? "▾ " : "▸ ", label = "Reusable block values · ";
            int count = graph.parameters.Count;
            if (GUILayout.Button(prefix + label + count, graphLibraryButton)) {
                graphParametersOpen = !graphParametersOpen;
            }

            if (!graphParametersOpen) {
                return;
            }

            GUILayout.Label(
                "Name the values this graph accepts. Use {param:name} in text, or bind a node value in the inspector.",
                small);
            // The loop runs over a copy, so removing a parameter inside it does not change the
            // list being iterated. The removed entry still finishes drawing its box this frame.
            GraphParameter[] parameters = graph.parameters.ToArray();
            // `count` is reused here as the loop index.
            count = 0;
            for (; count < parameters.Length; count++) {
                GraphParameter parameter = parameters[count];
                GUILayout.BeginVertical(GUI.skin.box);
                parameter.name = Field("Name", parameter.name);
                // The chosen kind is written back through the callback. Each kind name serves as
                // both value and label.
                Pick("Type", parameter.kind, kind => parameter.kind = kind, GraphParameters.Kinds.Select(kind =>
                    new ValueTuple<string, string>(kind, kind)));
                DrawBlockValue("Default", parameter.kind, parameter.defaultValue, value =>
                    parameter.defaultValue = value);
                parameter.required = MenuToggle(parameter.required, "Require a value when this block runs");
                if (GUILayout.Button("Remove value", GUILayout.Width(TextButtonWidth("Remove value", 130f)))) {
                    Remember();
                    graph.parameters.Remove(parameter);
                }

                GUILayout.EndVertical();
            }

            // Adding is capped at 16 parameters. Because of short-circuit evaluation, the button
            // is not drawn once the cap is reached.
            if (graph.parameters.Count < 16 && GUILayout.Button("Add block value")) {
                Remember();
                // This picks the lowest unused numeric suffix. With "value1" and "value3" present,
                // the result is "value2". With none present, it is "value1".
                int i = 1;
                while (graph.parameters.Any(value => value.name == "value" + i)) {
                    i++;
                }
                graph.parameters.Add(new GraphParameter {name = "value" + i});
            }
        }

        /// <summary>
        /// Picks an editor by kind. Reference kinds list world targets, "Item" lists card items,
        /// and "Boolean" offers "true" and "false". Each of these pickers has an empty option
        /// meaning no default. Any other kind gets a plain text field.
        /// </summary>
        private void DrawBlockValue(string label, string kind, string value, Action<string> changed) {
            if (GraphParameters.ReferenceKind(kind)) {
                Pick(label, value, changed, new [] {new ValueTuple<string, string>("", "Use no default")}.Concat(
                    GraphReferences.Targets(p.View.world, kind)));
                return;
            }

            if (kind == "Item") {
                Pick(label, value, changed, new [] {new ValueTuple<string, string>("", "Use no default")}.Concat(
                    CardItems()));
                return;
            }

            if (kind == "Boolean") {
                Pick(label, value, changed, new[] {
                    new ValueTuple<string, string>("", "Use no default"),
                    new ValueTuple<string, string>("true", "True"),
                    new ValueTuple<string, string>("false", "False")
                });
                return;
            }

            // The callback fires only when the text actually changed, so idle frames write nothing
            // back.
            string edited = Field(label, value);
            if (edited != value) {
                changed(edited);
            }
        }

        private void DrawGraphCallArguments(Node node) {
            if (node.kind != "Call") {
                return;
            }

            // The called graph is looked up by the node's `reference` in the world's `graphs`
            // list. If it is not found, or it declares no parameters, the panel is skipped.
            Graph called = p.View.world.graphs.Find(value => value.id == node.reference);
            if (called == null || called.parameters.Count == 0) {
                return;
            }

            GUILayout.Label("Block arguments", heading);
            GUILayout.Label("Leave a value unset to use this block's default. Text accepts {param:name} from this graph.", small);
            // Older nodes may have no argument list, so one is created before lookups and adds.
            if (node.callArguments == null) {
                node.callArguments = new List<GraphArgument>();
            }

            // Each callee parameter gets a toggle, and the toggle is on exactly when an argument
            // with that name exists. Turning it on seeds the value from the callee's default.
            // Turning it off deletes the argument, which leaves the callee's default in force.
            foreach (GraphParameter parameter in called.parameters) {
                GraphArgument current = node.callArguments.Find(value => value.name == parameter.name);
                bool set = MenuToggle(current != null, parameter.name + " · " + parameter.kind);
                if (set && current == null) {
                    Remember();
                    current = new GraphArgument {name = parameter.name, value = parameter.defaultValue};
                    node.callArguments.Add(current);
                } else if (!set && current != null) {
                    Remember();
                    node.callArguments.Remove(current);
                    current = null;
                }

                if (current == null) {
                    continue;
                }

                // After the value editor, a second picker lists this graph's parameters of the
                // same kind. Choosing one stores "{param:name}", so the caller's own value is
                // passed through. Its current value is always "", so it acts as a one-shot action
                // rather than showing a selection.
                DrawBlockValue("Value", parameter.kind, current.value, value => current.value = value);
                Pick("From this graph", "", name => current.value = "{param:" + name + "}", new[] {
                    new ValueTuple<string, string>("", "Choose a block value")
                }.Concat(graph.parameters.Where(value => value.kind == parameter.kind).Select(value =>
                    new ValueTuple<string, string>(value.name, value.name))));
            }

            // Lists arguments whose name matches no callee parameter, for example after the callee
            // renamed one. The copy made by `ToArray` lets the remove button delete entries during
            // the loop.
            foreach (GraphArgument argument in node.callArguments.Where(value =>
                !called.parameters.Any(parameter => parameter.name == value.name)).ToArray()) {
                GUILayout.Label("Unknown argument: " + argument.name, small);
                if (GUILayout.Button("Remove unknown argument")) {
                    node.callArguments.Remove(argument);
                }
            }
        }

        private void DrawGraphParameterBindings(Node node) {
            if (graph.parameters.Count == 0) {
                return;
            }

            // Open state is kept per node id in `parameterNodesOpen`. The local `open` flag is
            // flipped as well, so a click takes effect in the same frame.
            bool open = parameterNodesOpen.Contains(node.id);
            if (GUILayout.Button(open ? "▾ Use block values" : "▸ Use block values", graphLibraryButton)) {
                if (open) {
                    parameterNodesOpen.Remove(node.id);
                } else {
                    parameterNodesOpen.Add(node.id);
                }
                open = !open;
            }
            if (!open) {
                return;
            }

            if (node.parameterBindings == null) {
                node.parameterBindings = new List<GraphParameterBinding>();
            }
            // Offers every number and boolean field except the two narrator fields. A field's type
            // comes from whether it appears in `NumberFields`, and only parameters of that type
            // are listed.
            foreach (string field in GraphParameters.NumberFields.Concat(GraphParameters.BooleanFields)
                .Where(field => field != "dialogueNarrator" && field != "dialogueNarratorSpeed")) {
                string type = GraphParameters.NumberFields.Contains(field) ? "Number" : "Boolean";
                GraphParameterBinding current = node.parameterBindings.Find(value => value.field == field);
                // Any existing binding for this field is removed before adding, so this path keeps
                // at most one binding per field. Choosing the empty option only clears the
                // binding, and the node's own value applies again.
                Pick(field, current?.parameter ?? "", parameter => {
                    Remember();
                    node.parameterBindings.RemoveAll(value => value.field == field);
                    if (parameter != "") {
                        node.parameterBindings.Add(new GraphParameterBinding {field = field, parameter = parameter});
                    }
                }, new[] {new ValueTuple<string, string>("", "Use the node's value")}.Concat(
                    graph.parameters.Where(value => value.kind == type).Select(value =>
                        new ValueTuple<string, string>(value.name, value.name))));
            }

            // The node's main reference picker appears only when `ReferenceType` returns a
            // non-empty kind. Trade and GiveQuest nodes get extra pickers. The reply reward kit
            // and dialogue audio pickers are offered for every node.
            string referenceKind = GraphParameters.ReferenceType(node);
            if (referenceKind != "") {
                ParameterReference("Reference", referenceKind, value => node.reference = value);
            }
            if (node.kind == "Trade") {
                ParameterReference("Payment item", "Item", value => node.key = value);
            }
            if (node.kind == "GiveQuest") {
                ParameterReference("Destination", "Warp", value => node.destination = value);
                ParameterReference("Tracked item", "Item", value => node.objectiveItem = value);
            }
            ParameterReference("Reply reward kit", "Kit", value => node.optionRewardKit = value);
            ParameterReference("Dialogue audio", "Audio", value => node.dialogueAudio = value);
        }

        private void ParameterReference(string label, string kind, Action<string> changed) {
            // If no parameter has the requested kind, the picker is hidden.
            GraphParameter[] matching = graph.parameters.Where(value => value.kind == kind).ToArray();
            if (matching.Length == 0) {
                return;
            }

            // The "{param:name}" text is written straight into the node field, unlike number and
            // boolean bindings, which are stored as `GraphParameterBinding` entries. The shown
            // value is always "", so the picker reads as a placeholder.
            Pick(label + " parameter", "", name => {
                Remember();
                changed("{param:" + name + "}");
            }, new[] {new ValueTuple<string, string>("", "Choose a block value")}.Concat(
                matching.Select(value => new ValueTuple<string, string>(value.name, value.name))));
        }

        private void DrawGraphSections() {
            if (graph.sections == null) {
                graph.sections = new List<GraphSection>();
            }

            bool open = graphSectionsOpen;
            string prefix = open ? "▾ " : "▸ ", label = "Named sections · ";
            int count = graph.sections.Count;
            if (GUILayout.Button(prefix + label + count, graphLibraryButton)) {
                graphSectionsOpen = !graphSectionsOpen;
            }

            if (!graphSectionsOpen) {
                return;
            }

            GUILayout.Label("Select nodes, then assign them to a section. Folding changes your view and keeps every connection.", small);
            // A section that is null or has no node list counts as damaged. While any section is
            // damaged, the actions that change membership are disabled, but Focus and Fold stay
            // usable.
            bool clean = graph.sections.All(section => section?.nodeIds != null);
            if (!clean) {
                GUILayout.Label("Some saved sections need repair. Publish review will show the details.", small);
            }
            // The incoming `GUI.enabled` is saved and restored after each toggle, so a panel that
            // was already disabled stays disabled.
            bool menuEnabled = GUI.enabled;
            // Iterates over a copy so that "Remove" can delete the section during the loop.
            foreach (GraphSection section in graph.sections.ToArray()) {
                if (section == null) {
                    continue;
                }
                GUILayout.BeginVertical(GUI.skin.box);
                section.name = Field("Name", section.name);
                section.color = Field("Color", section.color);
                GUILayout.BeginHorizontal();
                GUI.enabled = menuEnabled && clean;
                if (GUILayout.Button("Assign selection")) {
                    Remember();
                    GraphSections.Assign(graph, section, SelectedGraphNodes().Select(node => node.id));
                }
                GUI.enabled = menuEnabled;
                if (GUILayout.Button("Focus")) {
                    FocusGraphSection(section);
                }
                if (GUILayout.Button(foldedGraphSections.Contains(section.id) ? "Unfold" : "Fold")) {
                    ToggleGraphSection(section);
                }
                GUI.enabled = menuEnabled && clean;
                if (GUILayout.Button("Remove")) {
                    Remember();
                    graph.sections.Remove(section);
                }
                GUI.enabled = menuEnabled;
                GUILayout.EndHorizontal();
                // A section with no node list shows "0 nodes".
                int saved = section.nodeIds?.Count ?? 0;
                GUILayout.Label(saved + " nodes", small);
                GUILayout.EndVertical();
            }
            GUILayout.BeginHorizontal();
            GUI.enabled = menuEnabled && clean;
            // New sections are capped at 32. The section is added to the graph before the selected
            // node ids are assigned to it.
            if (graph.sections.Count < 32 && GUILayout.Button("Section from selection")) {
                Remember();
                GraphSection section = new GraphSection();
                graph.sections.Add(section);
                GraphSections.Assign(graph, section, SelectedGraphNodes().Select(node => node.id));
            }
            if (GUILayout.Button("Remove selection from sections")) {
                Remember();
                // This button passes a null section to `GraphSections.Assign` for the selected
                // node ids.
                GraphSections.Assign(graph, null, SelectedGraphNodes().Select(node => node.id));
            }
            GUI.enabled = menuEnabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A node is hidden when any folded section lists its id. A node in several sections is
        /// hidden if even one of them is folded. A null node, graph or section list gives false.
        /// </summary>
        private bool GraphSectionHidden(Node node) {
            return node != null && graph?.sections != null && graph.sections.Any(section =>
                section != null && foldedGraphSections.Contains(section.id) &&
                (section.nodeIds?.Contains(node.id) ?? false));
        }

        private void ToggleGraphSection(GraphSection section) {
            if (section == null) {
                return;
            }

            // `Add` returns true only when the section was not folded yet. Folding drops its nodes
            // from the multi-selection and clears the primary selection if that node is inside.
            // The second click unfolds it.
            if (foldedGraphSections.Add(section.id)) {
                foreach (string id in section.nodeIds ?? Enumerable.Empty<string>()) {
                    selectedNodes.Remove(id);
                }
                if (section.nodeIds?.Contains(selectedNode) ?? false) {
                    selectedNode = "";
                }
            } else {
                foldedGraphSections.Remove(section.id);
            }
            // Marks the wire layer for redraw and clears keyboard focus, so no text field stays
            // focused across the fold change.
            wireLayerDirty = true;
            GUIUtility.keyboardControl = 0;
        }

        private void FocusGraphSection(GraphSection section) {
            if (section?.nodeIds == null || graph == null) {
                return;
            }
            // Focusing always unfolds the section first. Listed ids that no longer match a node
            // are skipped, and if none match, nothing else changes.
            foldedGraphSections.Remove(section.id);
            Node[] nodes = section.nodeIds
                .Select(graph.Find)
                .Where(node => node != null)
                .ToArray();
            if (nodes.Length == 0) {
                return;
            }
            selectedNodes.Clear();
            foreach (Node node in nodes) {
                selectedNodes.Add(node.id);
            }
            // The first listed node that still exists becomes the primary selection.
            selectedNode = nodes[0].id;
            Rect[] bounds = nodes.Select(NodeBounds).ToArray();
            // Pans so the centre of the nodes' combined bounds lands at the canvas centre. For
            // example, nodes spanning x 100 to 500 give a centre of 300. With a canvas 800 wide,
            // `pan.x` grows by 400 − 300 = 100.
            Vector2 center = new Vector2(
                bounds.Min(rect => rect.xMin) + bounds.Max(rect => rect.xMax),
                bounds.Min(rect => rect.yMin) + bounds.Max(rect => rect.yMax)) / 2;
            pan += canvasSize / 2 - center;
            wireLayerDirty = true;
        }

        private void DrawGraphSectionBounds() {
            if (graph == null) {
                return;
            }

            // A graph with no section list draws nothing. Sections with no list, or whose ids
            // match no node, are skipped.
            foreach (GraphSection section in graph.sections ?? Enumerable.Empty<GraphSection>()) {
                if (section?.nodeIds == null) {
                    continue;
                }
                Node[] nodes = section.nodeIds
                    .Select(graph.Find)
                    .Where(node => node != null)
                    .ToArray();
                if (nodes.Length == 0) {
                    continue;
                }
                Rect[] rectangles = nodes.Select(NodeBounds).ToArray();
                // The frame pads the member nodes by 12 px on the left, right and bottom, and by
                // 30 px on top to leave room for the title.
                Rect bounds = Rect.MinMaxRect(
                    rectangles.Min(rect => rect.xMin) - 12,
                    rectangles.Min(rect => rect.yMin) - 30,
                    rectangles.Max(rect => rect.xMax) + 12,
                    rectangles.Max(rect => rect.yMax) + 12);
                bool folded = foldedGraphSections.Contains(section.id);
                if (folded) {
                    // A folded section shrinks to a 30 px bar whose width is clamped between 180
                    // and 260. A width of 400 becomes 260, and 100 becomes 180.
                    bounds.size = new Vector2(Mathf.Min(260f, Mathf.Max(180f, bounds.width)), 30f);
                }
                Color tint;
                // The colour is parsed as an HTML colour string. An empty or unparsable value
                // falls back to `Theme.Accent`.
                if (!ColorUtility.TryParseHtmlString(section.color, out tint)) {
                    tint = Theme.Accent;
                }
                Color old = GUI.color;
                // Draws a fill at 8% alpha, then four 1 px edges in full tint. `GUI.color` is
                // restored afterwards so later drawing is not tinted.
                GUI.color = new Color(tint.r, tint.g, tint.b, 0.08f);
                GUI.DrawTexture(bounds, Texture2D.whiteTexture);
                GUI.color = tint;
                GUI.DrawTexture(new Rect(bounds.x, bounds.y, bounds.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(bounds.x, bounds.yMax - 1, bounds.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(bounds.x, bounds.y, 1, bounds.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(bounds.xMax - 1, bounds.y, 1, bounds.height), Texture2D.whiteTexture);
                GUI.color = old;
                // The style is rebuilt each frame so the font follows the zoom level, with a floor
                // of 9.
                GUIStyle label = new GUIStyle(small) {
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    fontSize = Mathf.Max(9, Mathf.RoundToInt(MenuTextSize * zoom)),
                    padding = new RectOffset(8, 8, 2, 2)
                };
                label.normal.textColor = tint;
                string title = (folded ? "▸ " : "▾ ") + section.name + " · " + nodes.Length;
                // The title button is at most 260 wide and never wider than the frame, and at
                // least 27 high. The visible text is fitted to that width, the full title becomes
                // the tooltip, and a click toggles folding.
                float labelWidth = Mathf.Min(bounds.width, 260f);
                float labelHeight = Mathf.Max(27f, label.CalcHeight(new GUIContent(title), labelWidth) + 2f);
                if (GUI.Button(new Rect(bounds.x, bounds.y, labelWidth, labelHeight),
                    new GUIContent(FittedPickerLabel(title, labelWidth, label), title), label)) {
                    ToggleGraphSection(section);
                }
            }
        }

        private void ObserveGraphDeletion(Snapshot previous) {
            // Runs only when the previous and current snapshots belong to the same world.
            if (previous?.world == null || p.View.world == null || previous.world.world != p.View.world.world) {
                return;
            }

            string deletedById = "";
            // A pending delete counts as done when the graph existed in the previous snapshot and
            // `ServerDraft` now returns null. Its recovery, baseline and pending-save entries are
            // then dropped.
            if (pendingGraphDelete != "" &&
                FindEditorGraph(previous.world, pendingGraphDelete) != null &&
                ServerDraft(pendingGraphDelete) == null) {
                deletedById = pendingGraphDelete;
                RemoveRecovery(deletedById);
                recoveryBaselines.Remove(deletedById);
                pendingEditorSaves.Remove("graph:" + deletedById);
                pendingGraphDelete = "";
            }

            // If the open graph still has a server draft, or did not exist in the previous
            // snapshot, it has not been deleted and nothing more happens.
            if (graph == null || ServerDraft(graph.id) != null) {
                return;
            }
            Graph before = FindEditorGraph(previous.world, graph.id);
            if (before == null) {
                return;
            }

            string deleted = graph.id;
            // `BeforeGraphSwitch` runs only for a graph deleted from elsewhere whose content
            // differs from the previous snapshot. `hasRecovery` is read after that call, so the
            // status message reflects `recoveryDrafts` as that call leaves it.
            if (deletedById != deleted && GraphContent(graph) != GraphContent(before)) {
                BeforeGraphSwitch();
            }
            bool hasRecovery = recoveryDrafts.ContainsKey(deleted);
            pendingEditorSaves.Remove("graph:" + deleted);
            recoveryBaselines.Remove(deleted);
            ClearDeletedGraph(hasRecovery);
        }

        private static Graph FindEditorGraph(WorldData world, string id) {
            // Drafts are searched before published graphs, so a draft wins when both share an id.
            return world.drafts.FirstOrDefault(row => row.id == id) ??
                world.graphs.FirstOrDefault(row => row.id == id);
        }

        /// <summary>
        /// Drops the open graph's recovery, baseline and pending save before clearing the editor,
        /// so the status never mentions recovered drafts.
        /// </summary>
        private void DeleteUnsavedGraph() {
            string deleted = graph.id;
            RemoveRecovery(deleted);
            recoveryBaselines.Remove(deleted);
            pendingEditorSaves.Remove("graph:" + deleted);
            ClearDeletedGraph(false);
        }

        /// <summary>
        /// Resets every piece of editor state tied to the open graph, including selection and both
        /// undo and redo stacks. The status line says whether local edits were kept in Recovered
        /// drafts.
        /// </summary>
        private void ClearDeletedGraph(bool hasRecovery) {
            graph = null;
            graphView = 0;
            resolvingImport = false;
            ResetGraphSelection();
            undo.Clear();
            redo.Clear();
            // The chained assignment sets all three strings to "".
            graphSaveState = lastGraphJson = observedGraphId = "";
            nextRecoveryScan = 0;
            recoveredGraph = recoveryConflict = false;
            p.Status = hasRecovery ? "Graph deleted. Your local edits are in Recovered drafts." : "Graph deleted.";
        }
    }
}
