/*
 * Draws graph wires into a cached offscreen texture and runs the grave recovery admin page. For
 * wires, each repaint collects the visible strokes, compares them with the list last painted,
 * redraws the render texture only when something changed, and then draws the texture over the
 * canvas. For graves, RefreshGraves starts a token-tagged scan, ReceiveGraveRecovery merges
 * batches with a matching token into graveRows, and FilteredGraveRows serves a cached, filtered
 * and sorted view that DrawGraveRecovery pages through. While graveActionToken is non-empty, the
 * page blocks new scans, selection and moves until a final status reply arrives or 45 seconds
 * pass.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Centres the node's card at zoom 1 and cancels any auto-fit, link drag, node drag and
        /// keyboard focus; a null node does nothing. Each axis offset is max(24, (canvas − card) /
        /// 2) − node position. For example, an 800-wide canvas and a 200-wide card give pan.x = 300
        /// − node.x. A card wider than the canvas is pinned 24 pixels from the left edge instead.
        /// </summary>
        private void FocusGraphCard(Node node)
        {
            if (node == null) return;
            SelectGraphNode(node.id);
            zoom = 1f;
            pan = new Vector2(Mathf.Max(24f, (canvasSize.x - CardWidth(node)) / 2f) - node.x,
                Mathf.Max(24f, (canvasSize.y - CardHeight(node)) / 2f) - node.y);
            fitGraph = false;
            linkFrom = "";
            dragNode = "";
            GUIUtility.keyboardControl = 0;
        }

        private void DrawOverviewNode(Node node, Rect rect, bool hot)
        {
            // In overview mode a card is a filled rectangle with a tooltip. The node's details
            // live in the tooltip, so small cards stay readable on hover.
            Color old = GUI.color;
            bool selected = IsNodeSelected(node);
            // A hot card gets a green outline, which takes priority over the accent outline for
            // selection. The outline is a rectangle 1 pixel larger on every side, drawn under the
            // fill.
            if (selected || hot)
            {
                GUI.color = hot ? Color.green : Theme.Accent;
                GUI.DrawTexture(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f), Texture2D.whiteTexture);
            }
            // The fill mixes the node colour toward the background: 12% for a selected card and
            // 35% otherwise. Unselected cards therefore look more muted.
            GUI.color = Color.Lerp(NodeColor(node), Theme.Background, selected ? .12f : .35f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // The colour is restored before the labels so the text is not tinted by the fill.
            GUI.color = old;
            string preview = NodeCatalog.Name(node.kind) + "\n" + NodePreview(node) + "\nDouble-click to edit.";
            // A header fits only on cards at least 78×30. Smaller cards get an empty label that
            // still carries the tooltip.
            if (rect.width >= 78f && rect.height >= 30f)
            {
                graphHeader.fontSize = 10;
                GUI.Label(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, Mathf.Min(30f, rect.height - 6f)), new GUIContent(NodeCatalog.Name(node.kind), preview), graphHeader);
            } else GUI.Label(rect, new GUIContent("", preview), graphHeader);
        }

        private void DrawCanvasWireLayer(Vector2 size)
        {
            // Wires are only gathered and painted on Repaint events. A zero or negative canvas
            // size skips drawing entirely.
            if (Event.current.type != EventType.Repaint || size.x <= 0f || size.y <= 0f) return;
            canvasWires.Clear();
            Rect clip = new Rect(Vector2.zero, size);
            // Wires whose source or target sits in a hidden section are skipped. A target with no
            // canvas node still gets a short reddish stub 65 pixels to the right of the port, so a
            // broken link stays visible.
            foreach (Node from in graph.nodes)
            {
                if (GraphSectionHidden(from)) continue;
                for (int port = 0; port < Ports(from); port++)
                {
                    foreach (string targetId in GraphConnections.Targets(from, port))
                    {
                        if (string.IsNullOrEmpty(targetId)) continue;
                        Vector2 output = OutputPoint(from, port);
                        // The target is looked up twice. The canvas node supplies the wire's
                        // position, while the graph node decides whether the target's section is
                        // hidden.
                        Node targetNode = CanvasNode(targetId);
                        Node original = graph.Find(targetId);
                        if (original != null && GraphSectionHidden(original)) continue;
                        Vector2 input = targetNode != null ? InputPoint(targetNode) : output + new Vector2(65f, 0f);
                        Color color = targetNode != null ? GraphWireColor(from, port, targetId) : new Color(1f, .35f, .28f);
                        QueueCanvasWire(clip, output, input, color);
                    }
                }
            }
            // A link being dragged is drawn from its port to the mouse. It is drawn only if that
            // port index still exists on the source node.
            if (linkFrom != "")
            {
                Node from = CanvasNode(linkFrom);
                if (from != null && linkPort < Ports(from)) QueueCanvasWire(clip, OutputPoint(from, linkPort), Event.current.mousePosition, Theme.Accent);
            }
            // If the material or texture cannot be created, no wires are drawn this frame. The
            // next repaint tries again.
            if (!EnsureWireLayer(size)) return;

            // The texture is repainted only when it is marked dirty or the stroke list differs
            // from the last painted one in length or in any element. A static graph therefore
            // costs only a texture draw per frame.
            bool changed = wireLayerDirty || paintedWires.Count != canvasWires.Count;
            for (int index = 0; !changed && index < canvasWires.Count; index++) changed = !canvasWires[index].Matches(paintedWires[index]);
            if (changed)
            {
                PaintWireLayer(clip);
                paintedWires.Clear();
                paintedWires.AddRange(canvasWires);
                wireLayerDirty = false;
            }
            // The cached texture is drawn on every repaint, whether or not it was just repainted.
            GUI.DrawTexture(clip, wireLayer);
        }

        private void QueueCanvasWire(Rect clip, Vector2 from, Vector2 to, Color color)
        {
            // Curves that CurveVisible rejects never enter the list. Off-screen wires therefore
            // cannot trigger a repaint.
            if (!CurveVisible(clip, from, to)) return;
            canvasWires.Add(new WireStroke { from = from, to = to, color = color });
        }

        /// <summary>
        /// Lazily creates the material and texture, and marks the layer dirty whenever its contents
        /// would be stale. Returns false when the shader is missing or the texture cannot be
        /// created.
        /// </summary>
        private bool EnsureWireLayer(Vector2 size)
        {
            if (!wireMaterial)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader) return false;
                wireMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // The material blends by source alpha and disables culling, depth writes and depth
                // testing, so every wire triangle is drawn on top of the others.
                wireMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                wireMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                wireMaterial.SetInt("_Cull", (int)CullMode.Off);
                wireMaterial.SetInt("_ZWrite", 0);
                wireMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
            }

            int maxTexture = SystemInfo.maxTextureSize;
            // Texture size is the canvas size rounded up and clamped to 1..maxTextureSize. For
            // example, 640.3×480 becomes 641×480.
            int width = Mathf.Clamp(Mathf.CeilToInt(size.x), 1, maxTexture);
            int height = Mathf.Clamp(Mathf.CeilToInt(size.y), 1, maxTexture);
            // The texture is recreated when it is missing, when its pixel size changes, or when
            // IsCreated reports that its GPU contents were lost.
            if (!wireLayer || wireLayer.width != width || wireLayer.height != height || !wireLayer.IsCreated())
            {
                ReleaseWireTexture();
                wireLayer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                { name = "WeaverEditor graph connections", hideFlags = HideFlags.HideAndDontSave };
                wireLayer.filterMode = FilterMode.Bilinear; wireLayer.wrapMode = TextureWrapMode.Clamp;
                if (!wireLayer.Create())
                {
                    ReleaseWireTexture();
                    return false;
                }
                wireLayerDirty = true;
            }
            // The raw float size is compared, so a sub-pixel resize also forces a repaint even
            // when the texture is kept. Zoom changes force one too, because WireReach depends on
            // zoom.
            if (!wireLayerSize.Equals(size)) { wireLayerSize = size; wireLayerDirty = true; }
            if (wireLayerZoom != zoom) { wireLayerZoom = zoom; wireLayerDirty = true; }
            return true;
        }

        private void PaintWireLayer(Rect clip)
        {
            // The active render texture and GL matrix are saved and restored in finally blocks, so
            // a failure during drawing does not leave later rendering pointed at the wire layer.
            RenderTexture previous = RenderTexture.active;
            GL.PushMatrix();
            try
            {
                RenderTexture.active = wireLayer;
                // The layer is cleared to transparent so wires that disappeared leave nothing
                // behind.
                GL.Clear(false, true, Color.clear);
                // Top 0 and bottom height flip the Y axis so GL pixel coordinates match GUI
                // coordinates, where Y grows downward.
                GL.LoadPixelMatrix(0f, clip.width, clip.height, 0f);
                wireMaterial.SetPass(0);
                GL.Begin(GL.TRIANGLES);
                try
                {
                    foreach (WireStroke wire in canvasWires)
                    {
                        GL.Color(wire.color);
                        Vector2 last = wire.from;
                        // The overview deliberately uses thinner cables at every zoom.
                        for (int segment = 1; segment <= WireSegments; segment++)
                        {
                            Vector2 next = WirePoint(wire.from, wire.to, segment / (float)WireSegments);
                            // Each wire is drawn as WireSegments straight quads along the curve,
                            // with a half-width of 0.5 in overview mode and 1 otherwise.
                            EmitWireSegment(clip, last, next, OverviewNodes ? .5f : 1f);
                            last = next;
                        }
                    }
                }
                finally { GL.End(); }
            }
            finally { GL.PopMatrix(); RenderTexture.active = previous; }
        }

        /// <summary>
        /// The control-point reach is the larger of two values: 50 scaled by zoom up to zoom 0.5,
        /// and 40% of the horizontal gap. At zoom 1 with a 300-pixel gap this gives max(50, 120) =
        /// 120. At zoom 0.25 with a 20-pixel gap it gives max(25, 8) = 25.
        /// </summary>
        private float WireReach(Vector2 from, Vector2 to)
        {
            return Mathf.Max(50f * Mathf.Min(1f, zoom / .5f), Mathf.Abs(to.x - from.x) * .4f);
        }

        /// <summary>
        /// Evaluates a cubic Bézier curve at t in 0..1. The first control point lies to the right
        /// of the output and the second to the left of the input, so wires leave and enter ports
        /// horizontally. t = 0 returns from and t = 1 returns to.
        /// </summary>
        private Vector2 WirePoint(Vector2 from, Vector2 to, float t)
        {
            float reach = WireReach(from, to);
            Vector2 c1 = from + Vector2.right * reach, c2 = to - Vector2.right * reach;
            float u = 1f - t;
            return u * u * u * from + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * to;
        }

        private static void EmitWireSegment(Rect clip, Vector2 from, Vector2 to, float halfWidth)
        {
            // The segment is clipped to the canvas first. Near-zero segments are skipped, which
            // avoids normalising a zero vector.
            if (!ClipWireSegment(clip, ref from, ref to)) return;
            Vector2 along = to - from;
            if (along.sqrMagnitude < .000001f) return;
            // The perpendicular offset turns the segment into a quad made of two triangles. For
            // example, (0,0)–(10,0) with half-width 1 gives corners at y = −1 and y = +1.
            Vector2 side = new Vector2(-along.y, along.x).normalized * halfWidth;
            WireVertex(from - side); WireVertex(from + side); WireVertex(to + side);
            WireVertex(from - side); WireVertex(to + side); WireVertex(to - side);
        }

        private static void WireVertex(Vector2 point) { GL.Vertex3(point.x, point.y, 0f); }

        // Liang-Barsky clipping keeps a long wire that only briefly enters the canvas
        // from emitting geometry outside it.
        private static bool ClipWireSegment(Rect clip, ref Vector2 from, ref Vector2 to)
        {
            // enter and leave bound the kept part of the segment as fractions of delta, starting
            // at the whole 0..1 range. Each edge test can only narrow that range or reject the
            // segment.
            Vector2 delta = to - from; float enter = 0f, leave = 1f;
            if (!ClipWireEdge(-delta.x, from.x - clip.xMin, ref enter, ref leave)
                || !ClipWireEdge(delta.x, clip.xMax - from.x, ref enter, ref leave)
                || !ClipWireEdge(-delta.y, from.y - clip.yMin, ref enter, ref leave)
                || !ClipWireEdge(delta.y, clip.yMax - from.y, ref enter, ref leave)) return false;
            // to is computed before from is overwritten, because both ends must be measured from
            // the original start point.
            to = from + delta * leave;
            from = from + delta * enter;
            return true;
        }

        /// <summary>
        /// Narrows the kept range for one clip edge. A segment parallel to the edge is kept only if
        /// it lies inside that edge. A negative direction means the segment is entering, so the
        /// crossing raises enter. A positive direction means it is leaving, so the crossing lowers
        /// leave. A range that would become empty returns false. For example, x from −10 to 10
        /// against xMin 0 gives direction −20 and distance −10, so the crossing is 0.5 and enter
        /// becomes 0.5.
        /// </summary>
        private static bool ClipWireEdge(float direction, float distance, ref float enter, ref float leave)
        {
            if (Mathf.Abs(direction) < .000001f) return distance >= 0f;
            float crossing = distance / direction;
            if (direction < 0f) { if (crossing > leave) return false; enter = Mathf.Max(enter, crossing); }
            else { if (crossing < enter) return false; leave = Mathf.Min(leave, crossing); }
            return true;
        }

        private void ReleaseWireTexture()
        {
            // Frees the GPU memory and destroys the object. The field is set to null so
            // EnsureWireLayer creates a new texture on the next repaint.
            if (wireLayer)
            {
                wireLayer.Release();
                UnityEngine.Object.Destroy(wireLayer);
                wireLayer = null;
            }
        }

        private void DisposeGraphWires()
        {
            ReleaseWireTexture();
            if (wireMaterial) { UnityEngine.Object.Destroy(wireMaterial); wireMaterial = null; }
            // The layer is marked dirty so a later repaint redraws everything instead of trusting
            // the cleared painted list.
            canvasWires.Clear(); paintedWires.Clear(); wireLayerDirty = true;
        }

        // Grave recovery has its own request tokens, its own row cache and its own scroll
        // position. The shared page's generic scan/action flags therefore remain untouched.
        public void ResetGraveRecoveryState()
        {
            graveRows.Clear(); InvalidateGraveRows(); graveOwnerCharacters.Clear(); graveRecoveryState = new GraveRecoveryState();
            graveScanToken = ""; graveSelectedKey = ""; graveSearch = ""; graveProfileAccount = ""; graveProfileName = "";
            // The destination mode falls back to "here", the first choice offered in
            // DrawSelectedGrave.
            graveDestinationMode = "here"; graveDestinationPosition = default(Vec);
            gravePointId = ""; gravePointName = ""; gravePointPosition = default(Vec); graveStatus = "";
            graveActionToken = "";
            gravePendingOperation = "";
            graveActionStarted = 0d;
            graveScanning = false; graveScanComplete = false; graveScanTruncated = false; graveScanned = 0;
            gravePage = 0; graveMovePage = 0; gravePointPage = 0;
            graveScroll = Vector2.zero; graveConfirmation = null;
        }

        public void ReceiveGraveRecovery(Packet packet)
        {
            if (packet == null) return;
            // Without the graves permission, any incoming packet wipes the grave state instead of
            // being applied.
            if (!p.Can("players.graves")) { ResetGraveRecoveryState(); return; }
            try
            {
                switch (packet.op)
                {
                    case "graveScanBatch":
                    {
                        // Batches are accepted only for the current, non-empty scan token. Batches
                        // from an older or restarted scan are dropped.
                        if (packet.token != graveScanToken || graveScanToken.Length == 0) return;
                        // A flagged batch reports a failed scan. Scanning stops without being
                        // marked complete, and the packet text becomes the status.
                        if (packet.flag) { graveScanning = false; graveScanComplete = false; graveStatus = packet.text; return; }
                        GraveScanBatch batch = Transport.Parse<GraveScanBatch>(packet.json);
                        if (batch == null) return;
                        foreach (GraveReference grave in batch.graves ?? new List<GraveReference>())
                        {
                            if (grave == null) continue;
                            // Rows are keyed by GraveKey, so a grave reported again replaces its
                            // earlier entry instead of adding a duplicate.
                            graveRows[GraveKey(grave)] = grave;
                        }
                        InvalidateGraveRows();
                        // The scanned count only rises, so a batch arriving late cannot lower the
                        // progress shown. The truncated flag stays set once any batch reports it.
                        graveScanned = Math.Max(graveScanned, batch.scanned);
                        graveScanning = !batch.complete;
                        graveScanComplete = batch.complete;
                        graveScanTruncated |= batch.truncated;
                        // When the scan completes, a selection that no longer matches any row is
                        // cleared.
                        if (batch.complete && !graveRows.ContainsKey(graveSelectedKey)) graveSelectedKey = "";
                        break;
                    }
                    case "graveRecoveryState":
                        GraveRecoveryState state = Transport.Parse<GraveRecoveryState>(packet.json);
                        // An unreadable state reply keeps the previous recovery state.
                        if (state != null) graveRecoveryState = state;
                        break;
                    case "graveRecoveryStatus":
                        // A status carrying the current scan token ends that scan without
                        // completing it.
                        if (packet.token == graveScanToken && graveScanToken.Length > 0)
                        {
                            graveScanning = false; graveScanComplete = false; graveStatus = packet.text ?? "";
                            break;
                        }
                        // A status without a token is a plain message and leaves any pending
                        // action alone.
                        if (string.IsNullOrEmpty(packet.token)) { graveStatus = packet.text ?? ""; break; }
                        // A status for a different action token is a stale reply and is ignored.
                        if (!string.IsNullOrEmpty(packet.token) && packet.token != graveActionToken) break;
                        // A "pending" status only updates the message, so the action stays
                        // blocking.
                        if (packet.a == "pending") { graveStatus = packet.text ?? ""; break; }
                        string finishedOperation = gravePendingOperation;
                        graveActionToken = ""; gravePendingOperation = ""; graveStatus = packet.text ?? "";
                        // A final status with flag false after a graveMove or graveUndo starts a
                        // fresh scan, so the listed positions are reloaded.
                        if (!packet.flag && (finishedOperation == "graveMove" || finishedOperation == "graveUndo")) RefreshGraves();
                        break;
                }
            }
            catch (Exception)
            {
                // Any exception while reading a reply stops the scan indicator and shows a retry
                // message. Existing rows and tokens are kept.
                graveScanning = false; graveStatus = "The grave reply could not be read. Refresh to try again.";
            }
        }

        private void DrawGraveRecovery()
        {
            if (!Need("players.graves")) return;
            // After 45 seconds without a final reply, the pending action is abandoned locally,
            // which unlocks the page. The scan is marked incomplete, so moves stay disabled until
            // a new refresh completes.
            if (GraveActionPending && p.Now - graveActionStarted > 45d)
            {
                graveActionToken = ""; gravePendingOperation = ""; graveScanComplete = false; graveConfirmation = null;
                graveStatus = "The server reply did not arrive. Refresh graves and check recent moves before trying again. The recovery may have finished.";
            }
            GUILayout.Label("Grave recovery", heading);
            GUILayout.Label("Find an existing grave, then choose where to move it. One grave at a time. No grave cloning.", AdminDetailStyle);
            GUILayout.BeginHorizontal();
            bool enabled = GUI.enabled;
            // Refreshing and clearing the player filter are disabled while an action is pending.
            GUI.enabled = enabled && !GraveActionPending;
            if (MenuButton(graveScanning ? "Restart refresh" : "Refresh graves")) RefreshGraves();
            if (!string.IsNullOrEmpty(graveProfileAccount) && MenuButton("Clear player filter"))
            {
                graveProfileAccount = ""; graveProfileName = ""; graveOwnerCharacters.Clear(); InvalidateGraveRows(); gravePage = 0; graveScroll = Vector2.zero;
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(graveProfileAccount)) GUILayout.Label("Player: " + graveProfileName + " · " + graveProfileAccount, AdminDetailStyle);
            // Only one progress line is shown: scanning first, then complete. The hint appears
            // only when no scan has started.
            if (graveScanning) GUILayout.Label("Scanning world · " + graveScanned + " graves found…", AdminDetailStyle);
            else if (graveScanComplete) GUILayout.Label("Scan complete · " + graveRows.Count + " graves found.", AdminDetailStyle);
            else if (graveScanToken.Length == 0) GUILayout.Label("Refresh when you need the list. Scans run in small batches.", AdminDetailStyle);
            if (graveScanTruncated) GUILayout.Label("This scan reached its limit. The server did not return every grave.", AdminDetailStyle);
            if (!string.IsNullOrEmpty(graveStatus)) GUILayout.Label(graveStatus, AdminDetailStyle);
            if (GraveActionPending)
            {
                GUILayout.Label("Waiting for the server to finish this recovery action…", AdminDetailStyle);
                // A softer warning appears after 30 seconds, before the 45-second cut-off.
                if (p.Now - graveActionStarted > 30d) GUILayout.Label("The reply is taking longer than usual. Refresh after it arrives to check the saved result.", AdminDetailStyle);
            }
            // Only graveMove confirmations are drawn here.
            if (graveConfirmation != null && graveConfirmation.request.op == "graveMove") DrawGraveConfirmation();

            string search = Field("Search graves", graveSearch);
            // A new search invalidates the cached rows and returns to the first page at the top.
            if (search != graveSearch) { graveSearch = search; InvalidateGraveRows(); gravePage = 0; graveScroll = Vector2.zero; }
            List<GraveReference> matching = FilteredGraveRows();
            DrawAdminPageControls(ref gravePage, matching.Count, PlayerPageSize);
            graveScroll = GUILayout.BeginScrollView(graveScroll, GUILayout.Height(AdminListHeight));
            // Paging skips page × PlayerPageSize rows. With a page size of 20, page 2 shows rows
            // 40 to 59.
            foreach (GraveReference grave in matching.Skip(gravePage * PlayerPageSize).Take(PlayerPageSize))
            {
                string key = GraveKey(grave);
                GUI.backgroundColor = key == graveSelectedKey ? Theme.Accent : Color.white;
                string row = GraveDeathTime(grave.deathTicks) + " · " + GravePosition(grave.position) + " · " + GraveContents(grave);
                // Clicks are ignored while an action is pending. Choosing a grave also drops any
                // open confirmation.
                if (AdminListButton(GraveOwner(grave), row) && !GraveActionPending) { graveSelectedKey = key; graveConfirmation = null; }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndScrollView();
            if (graveScanComplete && matching.Count == 0) GUILayout.Label("No graves match this search. The grave may already have been emptied or removed.", AdminDetailStyle);

            GraveReference selectedGrave;
            // The detail panel appears only while the selected key is still in graveRows.
            if (graveRows.TryGetValue(graveSelectedKey, out selectedGrave)) DrawSelectedGrave(selectedGrave);
            DrawRecoveryPoints();
            DrawGraveMoves();
        }

        private bool GraveActionPending { get { return !string.IsNullOrEmpty(graveActionToken); } }

        /// <summary>
        /// Does nothing without permission or while an action is pending. A new token makes batches
        /// from the previous scan stale, and the rows are cleared before the state and scan
        /// requests are sent.
        /// </summary>
        private void RefreshGraves()
        {
            if (!p.Can("players.graves") || GraveActionPending) return;
            graveScanToken = Guid.NewGuid().ToString("N"); graveRows.Clear(); InvalidateGraveRows(); graveScanning = true;
            graveScanComplete = false; graveScanTruncated = false; graveScanned = 0; gravePage = 0;
            graveScroll = Vector2.zero; graveConfirmation = null;
            p.Net.Request(new Packet { op = "graveState" });
            p.Net.Request(new Packet { op = "graveScan", token = graveScanToken });
        }

        private bool MatchesGraveFilter(GraveReference grave)
        {
            // With a player filter set, a grave passes if either its canonical account matches or
            // its owner character belongs to the profile. The search text is then matched against
            // a joined string of the displayed fields.
            if (!string.IsNullOrEmpty(graveProfileAccount)
                && PlayerProfiles.CanonicalAccount(grave.account) != graveProfileAccount
                && !graveOwnerCharacters.Contains(grave.ownerCharacter)) return false;
            return AdminContains(grave.ownerName + " " + grave.ownerCharacter + " " + grave.account + " "
                + GravePosition(grave.position) + " " + GraveKey(grave) + " " + GraveDeathTime(grave.deathTicks) + " " + GraveContents(grave), graveSearch);
        }

        /// <summary>
        /// Bumping the generation invalidates the cache even if FilteredGraveRows later rebuilds
        /// the same reference.
        /// </summary>
        private void InvalidateGraveRows() { graveRowsGeneration++; cachedGraveRows = null; }

        private List<GraveReference> FilteredGraveRows()
        {
            // The cached list is reused only if the row generation, search text, account filter
            // and character set all match the snapshot taken at build time.
            if (cachedGraveRows != null && cachedGraveGeneration == graveRowsGeneration
                && cachedGraveSearch == graveSearch && cachedGraveAccount == graveProfileAccount
                && graveOwnerCharacters.SetEquals(cachedGraveCharacters)) return cachedGraveRows;
            cachedGraveGeneration = graveRowsGeneration; cachedGraveSearch = graveSearch; cachedGraveAccount = graveProfileAccount;
            // A copy of the character set is stored, because the live set is edited in place and
            // must be compared against the state used for the build.
            cachedGraveCharacters.Clear(); cachedGraveCharacters.UnionWith(graveOwnerCharacters);
            // Rows are sorted newest death first, with ties broken by key in ordinal order, so
            // equal rows keep a stable order across rebuilds.
            cachedGraveRows = graveRows.Values.Where(MatchesGraveFilter).OrderByDescending(x => x.deathTicks)
                .ThenBy(x => GraveKey(x), StringComparer.Ordinal).ToList();
            return cachedGraveRows;
        }

        private void OpenProfileGraves(VariantWeaver.Core.PlayerProfile profile)
        {
            if (!p.Can("players.graves")) return;
            playersPage = "Graves";
            // If the profile's account does not canonicalise to anything, its identity is used
            // instead.
            graveProfileAccount = PlayerProfiles.CanonicalAccount(profile.account);
            if (graveProfileAccount.Length == 0) graveProfileAccount = PlayerProfiles.CanonicalAccount(profile.identity);
            graveProfileName = ProfileName(profile); graveOwnerCharacters.Clear();
            foreach (long character in profile.characters ?? new List<long>()) graveOwnerCharacters.Add(character);
            InvalidateGraveRows(); graveSearch = ""; gravePage = 0; graveScroll = Vector2.zero; graveSelectedKey = ""; graveConfirmation = null;
            // A scan starts automatically only if none has been started yet. An existing list is
            // simply filtered.
            if (graveScanToken.Length == 0) RefreshGraves();
        }

        private void DrawSelectedGrave(GraveReference grave)
        {
            GUILayout.Space(8f);
            if (!Section("graves:selected", "Selected grave", true, GraveOwner(grave))) return;
            BeginPanel();
            DrawAdminValue("Owner", GraveOwner(grave));
            DrawAdminValue("Platform ID", grave.account);
            // A character ID of 0 is shown as not recorded.
            DrawAdminValue("Character ID", grave.ownerCharacter == 0 ? "Not recorded" : grave.ownerCharacter.ToString(CultureInfo.InvariantCulture));
            DrawAdminValue("World death time", GraveDeathTime(grave.deathTicks));
            DrawAdminValue("Position", GravePosition(grave.position));
            DrawAdminValue("Contents", GraveContents(grave));
            // An item count below zero means the server has not loaded the grave's inventory.
            if (grave.itemCount < 0) GUILayout.Label("The server has not loaded this grave's inventory. It may still contain items.", AdminDetailStyle);
            if (grave.busy) GUILayout.Label("This grave was busy during the scan. Close its inventory before moving it. The server will check again.", AdminDetailStyle);
            bool enabled = GUI.enabled;
            // Destination controls are locked while an action is pending or a confirmation is
            // open, so the destination cannot change under a confirmation.
            GUI.enabled = enabled && !GraveActionPending && graveConfirmation == null;
            Pick("Destination", graveDestinationMode, mode => graveDestinationMode = mode,
                new[] { ("here", "Here"), ("coordinates", "Coordinates"), ("point", "Saved recovery point") });
            if (graveDestinationMode == "coordinates") graveDestinationPosition = GraveCoordinates("Destination coordinates", graveDestinationPosition);
            else if (graveDestinationMode == "point") Pick("Recovery point", gravePointId, id => gravePointId = id,
                from x in graveRecoveryState.points ?? new List<GraveRecoveryPoint>() where x != null select (x.id, x.name));
            else if (graveDestinationMode == "here")
            {
                string here = Player.m_localPlayer ? GravePosition(Plugin.Data(Player.m_localPlayer.transform.position)) : "Join as a player first.";
                GUILayout.Label("Here: " + here, AdminDetailStyle);
            }
            Vec destination; string destinationLabel;
            bool ready = GraveDestination(out destination, out destinationLabel);
            // Moving also requires a completed scan and a destination that GraveDestination
            // accepts.
            GUI.enabled = enabled && !GraveActionPending && graveConfirmation == null && graveScanComplete && ready;
            // The move packet carries the scan token as its id, the grave as JSON, the destination
            // mode, the point id and the resolved position. It is handed to
            // PrepareGraveConfirmation with the prompt text instead of being sent directly.
            if (MenuButton("Move selected grave", 30f)) PrepareGraveConfirmation(new Packet
            {
                op = "graveMove", id = graveScanToken, json = Transport.Json(grave), a = graveDestinationMode, b = gravePointId, position = destination
            }, "Move " + GraveOwner(grave) + "'s grave from " + GravePosition(grave.position) + " to " + destinationLabel + "? Its contents stay with the grave.");
            GUI.enabled = enabled;
            if (!string.IsNullOrEmpty(graveStatus)) GUILayout.Label(graveStatus, AdminDetailStyle);
            if (!graveScanComplete) GUILayout.Label("Wait for the scan to finish before moving a grave.", AdminDetailStyle);
            EndPanel();
        }

        /// <summary>
        /// Resolves the chosen mode into a position and a label. It returns false when there is no
        /// local player for "here", when no point matches gravePointId, when the mode is unknown,
        /// or when the position is not finite.
        /// </summary>
        private bool GraveDestination(out Vec position, out string label)
        {
            position = graveDestinationPosition; label = "";
            if (graveDestinationMode == "here")
            {
                if (!Player.m_localPlayer) return false;
                position = Plugin.Data(Player.m_localPlayer.transform.position);
                label = "Here (" + GravePosition(position) + ")";
                return position.Finite;
            }
            if (graveDestinationMode == "coordinates") { label = GravePosition(position); return position.Finite; }
            if (graveDestinationMode != "point") return false;
            GraveRecoveryPoint point = (graveRecoveryState.points ?? new List<GraveRecoveryPoint>()).FirstOrDefault(x => x != null && x.id == gravePointId);
            if (point == null) return false;
            position = point.position; label = point.name + " (" + GravePosition(position) + ")";
            return position.Finite;
        }

        private Vec GraveCoordinates(string label, Vec value)
        {
            // Panels at least 420 wide use a single vector field. Narrower panels stack separate
            // X, Y and Z fields.
            if (ContentPanelWidth >= 420f) return Vector(label, value);
            GUILayout.Label(label, AdminDetailStyle);
            value.x = Number("X", value.x, 24f); value.y = Number("Y", value.y, 24f); value.z = Number("Z", value.z, 24f);
            return value;
        }
    }
}
