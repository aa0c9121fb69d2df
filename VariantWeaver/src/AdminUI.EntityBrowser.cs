/*
 * Draws admin-panel widgets for browsing saved entities of one kind, listing an entity's graph
 * connections, editing RGB colours and NPC patrol routes, and caching graph card data. The browser
 * keeps search, filter, sort and scroll state per kind in entityBrowsers, filters and orders the
 * rows from EntityRows, and draws only the rows inside its scroll viewport. Clicking a browser row
 * hands its id to the caller's select callback, while connection rows go through OpenEntityUse,
 * which switches tab and loads the matching world object. CardItems and LayoutFor rebuild their
 * caches when the catalog list, graph, world or counts change, and ResetCardEdit clears that cache
 * along with in-progress card editing state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws a collapsible, searchable list of one kind's saved entities inside a section whose
        /// summary shows the saved count and, when current matches a row, that row's name.
        /// </summary>
        private void EntityBrowser(string kind, string current, Action<string> select)
        {
            // State is created once per kind and kept across frames, so the search text, filter,
            // sort and scroll position survive redraws.
            if (!entityBrowsers.TryGetValue(kind, out EntityBrowserState state)) entityBrowsers[kind] = state = new EntityBrowserState();
            var rows = EntityRows(kind).ToArray();
            // This is null when current matches no row, which drops the " · name" part from the
            // section summary.
            string selected = rows.FirstOrDefault(row => row.id == current)?.name;
            string headingKey = "browser:" + kind;
            string title;
            switch (kind)
            {
                case "Kit": title = "kits"; break;
                case "Zone": title = "zones"; break;
                case "Chest": title = "chests"; break;
                case "Npc": title = "NPCs"; break;
                // Any other kind, including "Spawner", gets the spawners title.
                default: title = "spawners"; break;
            }
            if (!Section(headingKey, "Browse " + title, string.IsNullOrEmpty(current), rows.Length + " saved" + (selected == null ? "" : " · " + selected))) return;
            BeginPanel();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", small, GUILayout.Width(35f));
            string foundQuery = GUILayout.TextField(state.search, 120, GUILayout.MinWidth(100f));
            // Changing the query scrolls back to the top so a shorter result list is not left
            // scrolled past its end.
            if (foundQuery != state.search) { state.search = foundQuery; state.scroll = Vector2.zero; }
            if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(30f)))
            { state.search = ""; state.scroll = Vector2.zero; GUIUtility.keyboardControl = 0; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Kits get no Enabled or Disabled options, and each option string serves as both value
            // and label.
            Pick("Show", state.filter, value => { state.filter = value; state.scroll = Vector2.zero; },
                (kind == "Kit" ? new[] { "All", "Linked", "Unlinked" } : new[] { "All", "Enabled", "Disabled", "Linked", "Unlinked" }).Select(value => (value, value)));
            Pick("Sort", state.sort, value => { state.sort = value; state.scroll = Vector2.zero; }, new[] { ("Name", "Name"), ("Nearest", "Nearest") });
            GUILayout.EndHorizontal();
            // Without a local player, distances are measured from a default Vec.
            var origin = Player.m_localPlayer ? Plugin.Data(Player.m_localPlayer.transform.position) : new Vec();
            // The search is a case-insensitive substring match over name and detail, and an empty
            // search matches every row. Because && binds tighter than ||, each clause pairs one
            // filter value with its test, so an unknown filter value matches nothing.
            var visibleRows = rows.Where(r =>
                (r.name + " " + r.detail).IndexOf(state.search, StringComparison.OrdinalIgnoreCase) >= 0 &&
                (state.filter == "All" || state.filter == "Enabled" && r.enabled || state.filter == "Disabled" && !r.enabled ||
                state.filter == "Linked" && r.links > 0 || state.filter == "Unlinked" && r.links == 0)).ToArray();
            // Rows with no known position get double.MaxValue so they sort after every located
            // row, and equal distances fall back to name order.
            var filtered = (state.sort == "Nearest"
                ? visibleRows.OrderBy(r => r.located ? r.position.DistanceSquared(origin) : double.MaxValue).ThenBy(r => r.name, StringComparer.OrdinalIgnoreCase)
                : visibleRows.OrderBy(r => r.name, StringComparer.OrdinalIgnoreCase)).ToArray();
            // Row height follows the menu font but never goes below 47; for example, font size 20
            // gives 19 * 2 + 20 = 58.
            float rowHeight = Mathf.Max(47f, (p.MenuFontSize.Value - 1) * 2f + 20f);
            // The viewport shows 3 to 15 rows, as set, but shrinks to fit a shorter list and keeps
            // at least one row. For example, a setting of 8 with 47-pixel rows and 2 matches gives
            // min(376, 94) = 94.
            float visibleHeight = Mathf.Min(Mathf.Clamp(p.EntityBrowserRows.Value, 3, 15) * rowHeight,
                Mathf.Max(rowHeight, filtered.Length * rowHeight));
            var viewport = GUILayoutUtility.GetRect(1f, visibleHeight, GUILayout.ExpandWidth(true));
            // The content width leaves 20 pixels for the vertical scrollbar, and the content is
            // never shorter than the viewport.
            state.scroll = GUI.BeginScrollView(viewport, state.scroll,
                new Rect(0f, 0f, Mathf.Max(1f, viewport.width - 20f), Mathf.Max(visibleHeight, filtered.Length * rowHeight)));
            // The row style is rebuilt only when the font size setting changes.
            if (entityRowStyle == null || entityRowStyle.fontSize != p.MenuFontSize.Value - 1)
                entityRowStyle = new GUIStyle(GUI.skin.button)
                { alignment = TextAnchor.MiddleLeft, fontSize = p.MenuFontSize.Value - 1, wordWrap = false, padding = new RectOffset(12, 10, 5, 5) };
            // Only rows that overlap the viewport are drawn. For example, scroll.y 100 with
            // 47-pixel rows and a 376-pixel viewport gives firstRow 2 and lastRow 2 + 8 + 1 = 11,
            // capped at the row count.
            int firstRow = Mathf.Max(0, Mathf.FloorToInt(state.scroll.y / rowHeight));
            int lastRow = Mathf.Min(filtered.Length, firstRow + Mathf.CeilToInt(visibleHeight / rowHeight) + 1);
            for (int i = firstRow; i < lastRow; i++)
            {
                var r = filtered[i];
                Color oldColor = GUI.backgroundColor;
                // The background tint is restored after the button, so the accent colour only
                // marks the current row.
                GUI.backgroundColor = r.id == current ? Theme.Accent : Color.white;
                string status = (kind == "Kit" ? "" : r.enabled ? "Enabled · " : "Disabled · ") + (r.links > 0 ? (r.links + " linked") : "Unlinked");
                if (r.located && p.ShowEntityDistances.Value)
                    status += " · " + Math.Sqrt(r.position.DistanceSquared(origin)).ToString("0", CultureInfo.InvariantCulture) + " m";
                // Each button has two lines: the name, then the detail and status, joined by " · "
                // only when the detail is non-empty.
                string line = (r.id == current ? "●  " : "") + r.name + "\n" + r.detail + (r.detail == "" ? "" : " · ") + status;
                // Buttons are placed by absolute position in scroll-content coordinates, with a
                // 3-pixel gap between rows and 22 pixels kept clear for the scrollbar.
                if (GUI.Button(new Rect(0f, i * rowHeight, viewport.width - 22f, rowHeight - 3f), new GUIContent(line, r.name), entityRowStyle))
                { GUIUtility.keyboardControl = 0; select(r.id); }
                GUI.backgroundColor = oldColor;
            }
            GUI.EndScrollView();
            if (filtered.Length == 0)
                GUILayout.Label(rows.Length == 0 ? "Nothing saved yet. Create one above." : "No matches. Change the search or filter.", small);
            EndPanel();
        }
        /// <summary>
        /// Lists the (graph id, node) pairs this entity runs, plus the entities that use it. A null
        /// outgoing counts as empty, and pairs with an empty graph id are dropped.
        /// </summary>
        private void DrawEntityDependencies(string kind, string id, params IEnumerable<(string graph, string node)> outgoing)
        {
            if (!p.ShowDependencies.Value) return;
            var uses = EntityUses(kind, id); var links = (outgoing ?? Array.Empty<(string graph, string node)>()).Where(x => x.graph != "").ToArray();
            if (!Section("dependencies:" + kind, "Connections", false, links.Length + " outgoing · " + uses.Count + " used by")) return;
            BeginPanel();
            // Estimates the button width inside the panel minus the scrollbar, so wrapped row
            // heights can be measured before anything is drawn.
            float connectionWidth = Mathf.Max(80f, MenuContentWidth - framedPanel.padding.horizontal -
                GUI.skin.verticalScrollbar.fixedWidth - GUI.skin.verticalScrollbar.margin.horizontal -
                GUI.skin.button.margin.horizontal);
            // This total must match what the loops below draw, so it looks up graphs in the same
            // order, saved graphs and then drafts, and measures the same labels.
            float contentHeight = links.Sum(link =>
                {
                    Graph target = p.View.world.graphs.FirstOrDefault(g => g.id == link.graph) ??
                        p.View.world.drafts.FirstOrDefault(g => g.id == link.graph);
                    return ListRowHeight(link.node + " → " + (target?.name ?? "Missing graph"),
                        null, 30f, connectionWidth);
                }) +
                uses.Sum(use => ListRowHeight(use.name + " · " + use.detail, null, 30f, connectionWidth));
            // Each visible heading adds its line height, vertical margins and 4 pixels.
            if (links.Length > 0) contentHeight += heading.lineHeight + heading.margin.vertical + 4f;
            if (uses.Count > 0) contentHeight += heading.lineHeight + heading.margin.vertical + 4f;
            // The list grows to its content height up to 230 pixels, and the returned flag must be
            // passed to EndBoundedList.
            bool listing = BeginBoundedList(ref dependencyScroll, contentHeight, 230f);
            if (links.Length > 0) GUILayout.Label("Runs", heading);
            foreach (var (graphId, node) in links)
            {
                Graph target = p.View.world.graphs.FirstOrDefault(g => g.id == graphId) ??
                    p.View.world.drafts.FirstOrDefault(g => g.id == graphId);
                // The button is disabled when the graph is missing or the user lacks graphs.edit,
                // and GUI.enabled is restored after each button.
                bool old = GUI.enabled; GUI.enabled = old && target != null && p.Can("graphs.edit");
                if (GUILayout.Button(node + " → " + (target?.name ?? "Missing graph"), GUILayout.MinWidth(0f)))
                    OpenEntityUse(new EntityUse { kind = "Graph", id = graphId });
                GUI.enabled = old;
            }
            if (uses.Count > 0) GUILayout.Label("Used by", heading);
            foreach (var use in uses)
            {
                bool old = GUI.enabled; GUI.enabled = old && CanOpenEntity(use.kind);
                if (GUILayout.Button(use.name + " · " + use.detail, GUILayout.MinWidth(0f))) OpenEntityUse(use);
                GUI.enabled = old;
            }
            if (links.Length == 0 && uses.Count == 0) GUILayout.Label("No saved links use this object yet.", small);
            EndBoundedList(listing);
            EndPanel();
        }
        /// <summary>
        /// Maps an entity kind to the permission needed to open it; any other kind, including
        /// "Notice", falls back to community.edit.
        /// </summary>
        private bool CanOpenEntity(string kind) => p.Can(kind == "Spawner" ? "spawners.edit" : kind == "Chest" ? "chests.edit" : kind == "Zone" ? "zones.edit" : kind == "Npc" ? "npcs.edit" : kind == "Graph" ? "graphs.edit" : "community.edit");
        /// <summary>
        /// Switches to the tab for the entity's kind and loads a Copy of the world object whose id
        /// matches. An unknown kind changes nothing except the reset below.
        /// </summary>
        private void OpenEntityUse(EntityUse use)
        {
            switch (use.kind)
            {
                case "Graph": OpenGraph(use.id); tab = "Weaver"; if (use.node != "") FocusGraphNode(use.node); break;
                case "Npc": SelectNpc(Copy(p.View.world.npcs.FirstOrDefault(n => n.id == use.id))); tab = "NPCs"; break;
                case "Zone": SelectZone(Copy(p.View.world.zones.FirstOrDefault(z => z.id == use.id))); tab = "Zones"; break;
                case "Chest": SelectChest(Copy(p.View.world.chests.FirstOrDefault(c => c.id == use.id))); tab = "Chests"; break;
                case "Spawner": SelectSpawner(Copy(p.View.world.spawners.FirstOrDefault(s => s.id == use.id))); tab = "Spawners"; break;
                case "Notice": notice = Copy(p.View.world.notices.FirstOrDefault(n => n.id == use.id)); tab = "Community"; break;
            }
            // The page scroll and keyboard focus are reset so the new tab starts at the top with
            // no field still focused.
            scroll = Vector2.zero; GUIUtility.keyboardControl = 0;
        }
        /// <summary>
        /// Shows a clamped preview box, swatch buttons and red, green and blue sliders, then
        /// returns the edited value for the caller to store. A swatch click replaces the value
        /// before the sliders are drawn, so they show the new colour in the same frame.
        /// </summary>
        private Vec ColorEditor(string label, Vec value, Color[] swatches)
        {
            GUILayout.Label(label, heading);
            GUILayout.BeginHorizontal();
            var oldColor = GUI.color;
            GUI.color = new Color(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y), Mathf.Clamp01(value.z));
            GUILayout.Box("", GUILayout.Width(48f), GUILayout.Height(25f));
            GUI.color = oldColor;
            for (int i = 0; i < swatches.Length; i++)
            {
                Color swatch = swatches[i];
                var oldBackground = GUI.backgroundColor; GUI.backgroundColor = swatch;
                if (GUILayout.Button(new GUIContent(" ", "Use this color"), GUILayout.Width(28f), GUILayout.Height(25f)))
                    value = new Vec(swatch.r, swatch.g, swatch.b);
                GUI.backgroundColor = oldBackground;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            value.x = ColorChannel("Red", value.x); value.y = ColorChannel("Green", value.y); value.z = ColorChannel("Blue", value.z);
            return value;
        }
        private float ColorChannel(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, small, GUILayout.Width(50f));
            float result = GUILayout.HorizontalSlider(value, 0f, 1f);
            // Shows the channel on a 0–255 scale; for example, 0.2 shows as 51.
            GUILayout.Label(Mathf.RoundToInt(result * 255f).ToString(CultureInfo.InvariantCulture), small, GUILayout.Width(35f));
            GUILayout.EndHorizontal();
            return result;
        }
        private void DrawNpcRoutineEditor()
        {
            npc.greeting = Field("Nearby greeting", npc.greeting);
            // The radius and cooldown fields appear only while a greeting is set.
            if (npc.greeting != "") { npc.greetRadius = Number("Greet radius", npc.greetRadius, 144f); npc.greetCooldown = Number("Greet cooldown", npc.greetCooldown, 144f); }
            GUILayout.Label("Patrol points · " + npc.patrol.Count + " / 32", small);
            GUILayout.Label("Walk between points, then return home. Talking pauses the patrol.", small);
            GUILayout.BeginHorizontal();
            // The number of patrol points is capped at 32. The point is the local player's current
            // position.
            if (GUILayout.Button("Add my position") && npc.patrol.Count < 32) npc.patrol.Add(Plugin.Data(Player.m_localPlayer.transform.position));
            // Does nothing when the path is already empty.
            if (GUILayout.Button("Remove last") && npc.patrol.Count > 0) npc.patrol.RemoveAt(npc.patrol.Count - 1);
            if (GUILayout.Button("Clear path")) npc.patrol.Clear();
            GUILayout.EndHorizontal();
            if (npc.patrol.Count > 0)
            {
                // Every point row is assumed to be as tall as the row for the last point.
                float pointHeight = VectorRowHeight("Point " + npc.patrol.Count);
                // The visible list height stays between 180 and 300 pixels, whatever the point
                // height.
                float patrolHeight = Mathf.Clamp(pointHeight * 3f + 8f, 180f, 300f);
                bool listing = BeginBoundedList(ref patrolScroll, npc.patrol.Count * pointHeight + 4f, patrolHeight);
                // Each point is written back every frame, so edits take effect at once.
                for (int i = 0; i < npc.patrol.Count; i++) npc.patrol[i] = Vector("Point " + (i + 1), npc.patrol[i]);
                EndBoundedList(listing);
                npc.patrolSpeed = Number("Walk m/s", npc.patrolSpeed, 144f); npc.patrolWait = Number("Pause (s)", npc.patrolWait, 144f);
            }
        }
        /// <summary>
        /// Returns catalog items as (id, "name · id") pairs. The list is rebuilt only when the
        /// catalog list instance or its count changes.
        /// </summary>
        private List<(string, string)> CardItems()
        {
            if (!ReferenceEquals(itemCatalog, p.Catalog.Entries) || itemCatalogCount != p.Catalog.Entries.Count)
            {
                itemCatalog = p.Catalog.Entries; itemCatalogCount = itemCatalog.Count;
                cardItems = itemCatalog.Where(e => e.kind == "Item").Select(e => (e.id, e.name + " · " + e.id)).ToList();
            }
            return cardItems;
        }
        private CardLayout LayoutFor(Node n)
        {
            // The whole cache is dropped when the graph, world or catalog instance changes, or
            // when the catalog or node count changes.
            if (!ReferenceEquals(layoutGraph, graph) || !ReferenceEquals(layoutWorld, p.View.world) ||
                !ReferenceEquals(layoutCatalog, p.Catalog.Entries) || layoutCatalogCount != p.Catalog.Entries.Count ||
                layoutCount != (graph?.nodes.Count ?? 0))
            {
                cardLayouts.Clear();
                layoutGraph = graph; layoutWorld = p.View.world; layoutCatalog = p.Catalog.Entries;
                layoutCatalogCount = layoutCatalog.Count; layoutCount = graph?.nodes.Count ?? 0;
            }
            // This marks a Bounce node with a non-zero number; it forms part of the cache key
            // below.
            bool landing = n.kind == "Bounce" && n.number != 0;
            float noteHeight = n.kind == "Comment" ? n.height : 0f;
            // A node's layout is remeasured only when its kind, key scope, landing flag or comment
            // height changes, so other edits reuse the cached fields.
            if (!cardLayouts.TryGetValue(n, out var layout) || layout.kind != n.kind || layout.scope != n.keyScope ||
                layout.landing != landing || layout.noteHeight != noteHeight)
            {
                var fields = BuildCardFields(n);
                // Height is 44 plus each field's height plus 6, at least 160; for example, three
                // 30-pixel fields give 44 + 108 = 152, so 160 is used.
                layout = new CardLayout { kind = n.kind, scope = n.keyScope, landing = landing, noteHeight = noteHeight,
                    fields = fields, height = Mathf.Max(160f, 44f + fields.Sum(f => f.height + 6f)) };
                cardLayouts[n] = layout;
            }
            return layout;
        }
        /// <summary>
        /// Clears the layout cache and all in-progress card editing; -1 and "" mean none pending.
        /// </summary>
        private void ResetCardEdit()
        {
            cardLayouts.Clear(); pendingCardCursor = pendingCardSelection = -1;
            pendingCardFocus = ""; activeCardControl = ""; cardDropdown = null; cardNumbers.Clear();
            lastCardEdit = linkFrom = dragNode = resizingNode = ""; GUIUtility.keyboardControl = 0;
        }
        /// <summary>
        /// While the named control has focus and a buffered text exists for it, that text is shown
        /// instead of value.
        /// </summary>
        private string NumberText(string control, string value)
        { return GUI.GetNameOfFocusedControl() == control && cardNumbers.TryGetValue(control, out var text) ? text : value; }
        /// <summary>
        /// Fields come from LayoutFor, so they are rebuilt only when its cache is invalid.
        /// </summary>
        private List<CardField> CardFields(Node n) => LayoutFor(n).fields;
    }
}
