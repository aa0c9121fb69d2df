/*
 * Draws three admin panels: a server map for choosing a building-recovery area, the chest reward
 * dialogue, and the content workshop for exporting and importing packages. The map keeps its view
 * as a centre and span in world metres (buildMapCenter, buildMapSpan). Each frame it clamps that
 * view, handles navigation input and converts world x/z to pixels with BuildMapPoint. It then
 * draws terrain, zone outlines, building cells from buildRecoveryView and the gold selection ring.
 * A map click moves buildCenter and clears the preview. The circle textures are static, built on
 * first use and destroyed by DisposeBuildMap.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using V = VariantWeaver.Core;

namespace VariantWeaver {
  public sealed partial class AdminUI {
    void DrawBuildHeatmap() {
      GUILayout.Label("Server map", heading);
      GUILayout.BeginHorizontal();
      buildShowBuildings = MenuToggle(buildShowBuildings, "Building highlights");
      buildShowZones = MenuToggle(buildShowZones, "Zones");
      GUILayout.EndHorizontal();
      // When BuildRecoveryMap reports no positive span, a 40000 m world is assumed so that zoom
      // limits and metres-per-pixel stay positive.
      float worldSpan = BuildRecoveryMap.WorldSpan;
      if (worldSpan <= 0) worldSpan = 40000f;
      // The view is clamped before any button or drawing uses it, so a centre or span outside the
      // current world is pulled back into range.
      BuildMapNavigation.Clamp(worldSpan, ref buildMapCenter, ref buildMapSpan);
      ActionButtons(("Whole map", () => {
        buildMapCenter = Vector2.zero;
        buildMapSpan = worldSpan;
      }), ("Fit buildings", FitBuildMap), ("Centre on me", () => {
        // This only acts when a local player exists. World z becomes map y, and the span is 2000 m
        // unless the world is smaller.
        if (Player.m_localPlayer) {
          var position = Player.m_localPlayer.transform.position;
          buildMapCenter = new Vector2(position.x, position.z);
          buildMapSpan = Mathf.Min(worldSpan, 2000f);
        }
      }), ("Zoom in", () => buildMapSpan = Mathf.Max(Mathf.Min(100f, worldSpan), buildMapSpan / 2)), ("Zoom out", () => buildMapSpan = Mathf.Min(worldSpan, buildMapSpan * 2)));
      // The map box is 30% of the screen height, kept within 210–350 px; a 1080 px screen gives
      // 324 px.
      var zone = GUILayoutUtility.GetRect(200, Mathf.Clamp(Screen.height * .30f, 210, 350), GUILayout.ExpandWidth(true));
      GUI.Box(zone, GUIContent.none, framedPanel);
      var mapRect = new Rect(zone.x + 4, zone.y + 4, zone.width - 8, zone.height - 8);
      buildMapRect = mapRect;
      // When Handle reports a click, that point becomes the selection centre at y 0. The radius
      // defaults to 100 m if none was set, and the preview is cleared because its cells described
      // the old area.
      if (buildMapNavigation.Handle(mapRect, worldSpan, ref buildMapCenter, ref buildMapSpan, out var selectedPoint)) {
        buildCenter = new V.Vec(selectedPoint.x, 0, selectedPoint.y);
        if (buildRadius == 0f) buildRadius = 100f;
        ClearBuildPreview();
      }
      // This is computed after navigation so that all drawing below uses this frame's zoom.
      float metresPerPixel = BuildMapNavigation.MetresPerPixel(mapRect, buildMapSpan);
      // The terrain texture is only rendered on Repaint events, not on layout or input passes.
      // While Render returns no texture, a loading label is shown instead.
      if (Event.current.type == EventType.Repaint) {
        var terrainMap = buildTerrainMap.Render(mapRect.size, buildMapCenter, buildMapSpan);
        if (terrainMap) GUI.DrawTexture(mapRect, terrainMap, ScaleMode.StretchToFill, false);
        else GUI.Label(mapRect, "The terrain map is loading…", small);
      }
      // Inside the group, coordinates are relative to mapRect's top-left corner and drawing is
      // clipped to it, which is the space BuildMapPoint returns.
      GUI.BeginGroup(mapRect);
      // At most the first 256 zones are drawn. A sphere uses size.x as its pixel radius after
      // scaling; other shapes are drawn as boxes from size.x and size.z.
      if (buildShowZones) foreach (var mapped in p.View.world.zones.Take(256)) {
        var centre = BuildMapPoint(mapped.position, mapRect.size, metresPerPixel);
        if (mapped.shape == "Sphere") DrawBuildMapCircle(centre, mapped.size.x / metresPerPixel, new Color(.35f, .75f, 1, .8f));
        else {
          var halfSize = new Vector2(mapped.size.x, mapped.size.z) / (2f * metresPerPixel);
          var corners = new[] { new Vector2(-halfSize.x, -halfSize.y), new Vector2(halfSize.x, -halfSize.y), new Vector2(halfSize.x, halfSize.y), new Vector2(-halfSize.x, halfSize.y) };
          // The four half-extent corners are rotated about the zone centre by the negated yaw,
          // using the standard 2D rotation.
          float angle = -mapped.yaw * Mathf.Deg2Rad;
          for (int cornerIndex = 0; cornerIndex < corners.Length; cornerIndex++) {
            var corner = corners[cornerIndex];
            corners[cornerIndex] = centre + new Vector2(corner.x * Mathf.Cos(angle) - corner.y * Mathf.Sin(angle), corner.x * Mathf.Sin(angle) + corner.y * Mathf.Cos(angle));
          }
          // Each edge joins corner i to corner i+1, and the modulo closes the outline back to
          // corner 0.
          for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
            DrawBuildMapLine(corners[cornerIndex], corners[(cornerIndex + 1) % 4], new Color(.35f, .75f, 1, .8f));
        }
        // A label is drawn only when the zone centre lies on the map. It is clamped to stay 4 px
        // inside the edges and is at most 220 px wide, with the full name as a tooltip.
        if (centre.x >= 0 && centre.x <= mapRect.width && centre.y >= 0 && centre.y <= mapRect.height) {
          float labelWidth = Mathf.Min(220, mapRect.width - 8);
          float labelHeight = small.lineHeight + small.padding.vertical + 2;
          GUI.Label(new Rect(Mathf.Clamp(centre.x + 5, 4, mapRect.width - labelWidth - 4), Mathf.Clamp(centre.y + 3, 4, mapRect.height - labelHeight - 4), labelWidth, labelHeight), new GUIContent(FittedPickerLabel(mapped.name, labelWidth, small), mapped.name), small);
        }
      }
      // Dot size and colour scale with each cell's count relative to the busiest cell. With
      // maxCount 16, a count of 4 gives sqrt(0.25) = 0.5, so the dot is 15 px wide and a quarter
      // of the way from green to red; the busiest cell is 22 px and fully red.
      if (buildShowBuildings && buildRecoveryView.cells.Count > 0) {
        int maxCount = buildRecoveryView.cells.Max(cell => cell.count);
        foreach (var cell in buildRecoveryView.cells) {
          var point = BuildMapPoint(cell.position, mapRect.size, metresPerPixel);
          // Cells more than 20 px outside the map are skipped, which still lets dots on the edge
          // draw partly.
          if (point.x < -20 || point.y < -20 || point.x > mapRect.width + 20 || point.y > mapRect.height + 20) continue;
          float size = Mathf.Clamp(8 + 14 * Mathf.Sqrt((float)cell.count / maxCount), 8, 22);
          var colour = Color.Lerp(new Color(.3f, .8f, .3f, .85f), new Color(1, .25f, .08f, .95f), (float)cell.count / maxCount);
          DrawBuildMapCircle(point, size / 2, colour, true);
        }
      }
      // The 14 px crosshair is always drawn at buildCenter. The gold ring appears only for a
      // positive radius, scaled to pixels.
      var selectedLocation = BuildMapPoint(buildCenter, mapRect.size, metresPerPixel);
      if (buildRadius > 0) DrawBuildMapCircle(selectedLocation, buildRadius / metresPerPixel, new Color(1, .8f, .25f));
      DrawBuildMapLine(selectedLocation - Vector2.right * 7, selectedLocation + Vector2.right * 7, Color.white);
      DrawBuildMapLine(selectedLocation - Vector2.up * 7, selectedLocation + Vector2.up * 7, Color.white);
      GUI.EndGroup();
      GUILayout.Label("Click: select area · Drag: pan · Scroll: zoom · N ↑", small);
      GUILayout.Label("Buildings: green to red · Zones: blue · Selection: gold", small);
    }

    /// <summary>
    /// The confirmation text is cleared, and a fresh view keeps only the progress fields (busy,
    /// recoveries, checked and total counts, phase). Cells and the previous selection are not
    /// carried over, so the heatmap empties until a new view arrives.
    /// </summary>
    void ClearBuildPreview() {
      buildConfirm = "";
      buildRecoveryView = new V.BuildRecoveryView { busy = buildRecoveryView.busy, recoveries = buildRecoveryView.recoveries, checkedObjects = buildRecoveryView.checkedObjects, totalObjects = buildRecoveryView.totalObjects, phase = buildRecoveryView.phase };
    }

    /// <summary>
    /// True when the player scope matches and the radius is within 0.01 m. When the radius is
    /// non-zero, the centre's x and z must also match within 0.01; a zero radius ignores the
    /// centre.
    /// </summary>
    bool BuildPreviewMatches() => buildAllPlayers == buildRecoveryView.allPlayers && (buildAllPlayers || buildPlayer == buildRecoveryView.player) && Mathf.Abs(buildRadius - buildRecoveryView.radius) < .01f && (buildRadius == 0 || Mathf.Abs(buildCenter.x - buildRecoveryView.center.x) < .01f && Mathf.Abs(buildCenter.z - buildRecoveryView.center.z) < .01f);

    /// <summary>
    /// Centres the view on the bounding box of all cells. The span is 1.3 times the larger side
    /// plus 128 m, with a minimum of 200. Cells spanning x 0–1000 and z 0–400 give centre (500,
    /// 200) and span 1428 m. Clamping happens only when the world span is known.
    /// </summary>
    void FitBuildMap() {
      if (buildRecoveryView.cells.Count == 0) return;
      float minX = buildRecoveryView.cells.Min(c => c.position.x), maxX = buildRecoveryView.cells.Max(c => c.position.x);
      float minZ = buildRecoveryView.cells.Min(c => c.position.z), maxZ = buildRecoveryView.cells.Max(c => c.position.z);
      buildMapCenter = new Vector2((minX + maxX) / 2, (minZ + maxZ) / 2);
      buildMapSpan = Mathf.Max(200, Mathf.Max(maxX - minX, maxZ - minZ) * 1.3f + 128);
      float fitWorldSpan = BuildRecoveryMap.WorldSpan;
      if (fitWorldSpan > 0) BuildMapNavigation.Clamp(fitWorldSpan, ref buildMapCenter, ref buildMapSpan);
    }
    /// <summary>
    /// The texture fields are nulled after destruction so that DrawBuildMapCircle rebuilds them on
    /// its next call.
    /// </summary>
    void DisposeBuildMap() {
      buildMapNavigation.Reset();
      buildTerrainMap.Dispose();
      if (buildCircleTexture) UnityEngine.Object.Destroy(buildCircleTexture);
      if (buildDiscTexture) UnityEngine.Object.Destroy(buildDiscTexture);
      buildDiscTexture = null;
      buildCircleTexture = null;
    }
    /// <summary>
    /// Map x grows with world x, and map y grows downward as world z decreases. For a 400×300 map,
    /// 10 m per pixel and centre (0, 0), world (100, z 50) maps to (210, 145).
    /// </summary>
    Vector2 BuildMapPoint(V.Vec position, Vector2 size, float metresPerPixel) => new(size.x / 2f + (position.x - buildMapCenter.x) / metresPerPixel, size.y / 2f - (position.z - buildMapCenter.y) / metresPerPixel);
    /// <summary>
    /// Zero, negative and non-finite radii draw nothing. Both 96×96 textures are generated once and
    /// then shared. The disc fades over its outer texel. The ring's alpha only rises from distance
    /// 45.5 to 48, giving a thin band that scales with the drawn radius. The tint goes through
    /// GUI.color, which is restored afterwards.
    /// </summary>
    static void DrawBuildMapCircle(Vector2 center, float radius, Color color, bool filled = false) {
      if (radius <= 0 || !V.CostumeRules.Finite(radius)) return;
      if (!buildCircleTexture || !buildDiscTexture) {
        buildCircleTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        buildDiscTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        var ring = new Color[96 * 96];
        var disc = new Color[96 * 96];
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) {
          float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(48, 48));
          float coverage = Mathf.Clamp01(48 - distance);
          ring[y * 96 + x] = new Color(1, 1, 1, coverage * Mathf.Clamp01(distance - 45.5f));
          disc[y * 96 + x] = new Color(1, 1, 1, coverage);
        }
        buildCircleTexture.SetPixels(ring);
        buildDiscTexture.SetPixels(disc);
        buildCircleTexture.Apply(false, true);
        buildDiscTexture.Apply(false, true);
      }
      var old = GUI.color;
      GUI.color = color;
      GUI.DrawTexture(new Rect(center.x - radius, center.y - radius, radius * 2, radius * 2), filled ? buildDiscTexture : buildCircleTexture);
      GUI.color = old;
    }
    /// <summary>
    /// Rotates the GUI matrix about the start point to the segment's angle and draws a 1.5 px strip
    /// as long as the segment. The matrix and colour are restored so later drawing is not rotated.
    /// </summary>
    static void DrawBuildMapLine(Vector2 start, Vector2 end, Color color) {
      var difference = end - start;
      var matrix = GUI.matrix; var colour = GUI.color;
      GUI.color = color;
      GUIUtility.RotateAroundPivot(Mathf.Atan2(difference.y, difference.x) * Mathf.Rad2Deg, start);
      GUI.DrawTexture(new Rect(start.x, start.y, difference.magnitude, 1.5f), Texture2D.whiteTexture);
      GUI.matrix = matrix; GUI.color = colour;
    }

    /// <summary>
    /// Styles are rebuilt only when none exist yet, the menu font size setting changed, or
    /// tradeLabel now refers to a different style object; otherwise the cached ones are reused.
    /// </summary>
    void ChestRewardStyles() {
      if (chestRewardLabel != null && chestRewardFont == p.MenuFontSize.Value && chestRewardBaseStyle == tradeLabel) return;
      chestRewardBaseStyle = tradeLabel;
      chestRewardFont = p.MenuFontSize.Value;
      chestRewardLabel = new GUIStyle(tradeLabel) { fontSize = chestRewardFont + 3 };
      chestRewardHint = new GUIStyle(tradeSmall) { fontSize = chestRewardFont };
      chestRewardAmount = new GUIStyle(chestRewardLabel) { alignment = TextAnchor.MiddleRight, wordWrap = false };
      chestRewardChrome = new GUIStyle(dialogueHint) { padding = new(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
      chestRewardLeave = new GUIStyle(tradeButton) { fontSize = chestRewardFont + 2, padding = new(8, 8, 4, 4) };
    }

    // A reward row holds the 52 px icon, the name and chance lines from x 78, and the amount column at the right.
    float RewardAmountWidth(V.ItemAmount item, GUIStyle amountStyle) => Mathf.Max(48, amountStyle.CalcSize(new GUIContent("× " + item.amount)).x);
    float AmountColumnWidth(V.ItemAmount item, GUIStyle amountStyle) => RewardAmountWidth(item, amountStyle);
    /// <summary>
    /// The text column is the row width minus the 78 px left offset, the amount column and a 28 px
    /// margin, with a minimum of 60. A 500 px row with a 48 px amount gives 346 px.
    /// </summary>
    float RewardTextWidth(float rowWidth, float amountWidth) => Mathf.Max(60, rowWidth - 78 - amountWidth - 28);
    /// <summary>
    /// The row height is the wrapped name height, plus 19, plus the chance line (at least 24), plus
    /// 12, with a minimum of 76 to fit the 52 px icon and its 12 px insets. The same function sizes
    /// the scroll content and each drawn row, so the two agree.
    /// </summary>
    float RewardItemHeight(V.ItemAmount item, float rowWidth, GUIStyle label, GUIStyle small, GUIStyle amountStyle) =>
      Mathf.Max(76, label.CalcHeight(new GUIContent(TradeName(item.prefab)), RewardTextWidth(rowWidth, RewardAmountWidth(item, amountStyle))) + 19 + Mathf.Max(24, small.lineHeight) + 12);

    /// <summary>
    /// Returns 0 when Claim is pressed, the index of the first dialogue choice, and -1 otherwise.
    /// The header sits at y 110–186, the item card starts at 199, and the key panel and claim
    /// button are laid out upward from the bottom.
    /// </summary>
    int DrawChestReward(float width, float height) {
      ChestRewardStyles();
      var label = chestRewardLabel;
      var small = chestRewardHint;
      var amountStyle = chestRewardAmount;
      // A missing chest reward becomes an empty list, so the loops run zero times. The message
      // further down tells the missing and empty cases apart.
      var rewardItems = Dialogue.chestReward?.items ?? new System.Collections.Generic.List<V.ItemAmount>();
      GUI.Label(new Rect(28, 110, width - 56, 26), "REWARD ITEMS", small);
      bool hadRandomItems = rewardItems.Any(item => item != null && item.chance < 100);
      GUI.Label(new Rect(28, 142, width - 56, 44), hadRandomItems ? "Each item rolls separately when you claim." : "Claim the items below. Make room in your inventory first.", label);
      bool hasKey = Dialogue.chestReward != null && !string.IsNullOrEmpty(Dialogue.chestReward.key);
      string keyText = hasKey ? "Requires " + Dialogue.chestReward.keyCount + " × " + TradeName(Dialogue.chestReward.key) : "";
      // The dialogue node's own key takes priority. Otherwise the chest's consumeKey flag decides
      // the text.
      string keyConsumption = dialogueNode.key != "" ? "Your personal key is used once." : Dialogue.chestReward != null && Dialogue.chestReward.consumeKey ? "The key is used when your reward is delivered." : "You keep the key.";
      float keyPanelTextWidth = width - 139;
      float keyTextHeight = hasKey ? label.CalcHeight(new GUIContent(keyText), keyPanelTextWidth) : 0;
      float keyConsumptionHeight = hasKey ? small.CalcHeight(new GUIContent(keyConsumption), keyPanelTextWidth) : 0;
      // The panel is at least 62 px tall and ends 97 px above the bottom. The card fills the space
      // from y 211 to the panel: a height of 700 with a 62 px panel gives keyPanelY 541 and
      // cardHeight 330. This space is kept even without a key, where the no-key label uses it.
      float keyPanelHeight = Mathf.Max(62, keyTextHeight + keyConsumptionHeight + 22);
      float keyPanelY = height - 97 - keyPanelHeight;
      float cardHeight = keyPanelY - 211;
      const float outerMargin = 28;
      float cardX = outerMargin, cardWidth = width - outerMargin * 2;
      GUI.Box(new Rect(cardX, 199, cardWidth, cardHeight), GUIContent.none, traderCard);
      var verticalScrollbar = GUI.skin.verticalScrollbar;
      float scrollbarWidth = verticalScrollbar.fixedWidth + verticalScrollbar.margin.horizontal;
      float padding = GUI.skin.scrollView.padding.horizontal + 2;
      // Rows are narrowed by the card's 24 px inset, the scrollbar width with its margins, and the
      // scroll view padding plus 2, so they do not run under the scrollbar.
      var rowWidth = cardWidth - 24 - scrollbarWidth - padding;
      const float rewardRowGap = 8;
      float contentHeight = 0;
      foreach (var item in rewardItems)
        if (item != null) contentHeight += RewardItemHeight(item, rowWidth, label, small, amountStyle) + rewardRowGap;
      // The content rect is at least as tall as the viewport, so short lists do not scroll.
      chestRewardScroll = GUI.BeginScrollView(new Rect(cardX + 12, 211, cardWidth - 24, cardHeight - 24), chestRewardScroll, new Rect(0, 0, rowWidth, Mathf.Max(cardHeight - 24, contentHeight)));
      float y = 0;
      foreach (var item in rewardItems) {
        if (item == null) continue;
        float rowHeight = RewardItemHeight(item, rowWidth, label, small, amountStyle);
        // Only rows overlapping the scrolled window are drawn, but y still advances for every row
        // so later rows keep their positions.
        if (y + rowHeight >= chestRewardScroll.y && y <= chestRewardScroll.y + cardHeight) {
          GUI.Box(new Rect(0, y, rowWidth, rowHeight), GUIContent.none, traderInset);
          TradeIcon(new Rect(12, y + 12, 52, 52), item.prefab);
          float amountWidth = RewardAmountWidth(item, amountStyle);
          float textWidth = RewardTextWidth(rowWidth, amountWidth);
          float nameHeight = label.CalcHeight(new GUIContent(TradeName(item.prefab)), textWidth);
          GUI.Label(new Rect(78, y + 12, textWidth, nameHeight), TradeName(item.prefab), label);
          // Only a chance of exactly 100 shows as Guaranteed; anything else uses the kit reward
          // chance label.
          GUI.Label(new Rect(78, y + nameHeight + 19, textWidth, 24), item.chance == 100 ? "Guaranteed" : V.KitRewards.ChanceLabel(item), small);
          float displayedAmountWidth = AmountColumnWidth(item, amountStyle);
          GUI.Label(new Rect(rowWidth - displayedAmountWidth - 14, y + 16, displayedAmountWidth, 42), "× " + item.amount, amountStyle);
        }
        y += rowHeight + rewardRowGap;
      }
      // A missing reward and an empty item list get different messages.
      if (rewardItems.Count == 0) GUI.Label(new Rect(16, 16, rowWidth - 32, 90), Dialogue.chestReward == null ? "The server sent an older reward preview. It will check the contents when you claim." : "No reward items are listed for this chest.", label);
      GUI.EndScrollView();
      if (hasKey) {
        var keyRect = new Rect(28, keyPanelY, width - 56, keyPanelHeight);
        GUI.Box(keyRect, GUIContent.none, traderInset);
        TradeIcon(new Rect(keyRect.x + 12, keyRect.y + (keyPanelHeight - 42) / 2, 42, 42), Dialogue.chestReward.key);
        GUI.Label(new Rect(keyRect.x + 67, keyRect.y + 8, keyPanelTextWidth, keyTextHeight), keyText, label);
        GUI.Label(new Rect(keyRect.x + 67, keyRect.y + keyTextHeight + 14, keyPanelTextWidth, keyConsumptionHeight), keyConsumption, small);
      } else GUI.Label(new Rect(28, height - 146, width - 56, 40), Dialogue.chestReward == null ? "The server checks any key requirement when you claim." : "No key is required.", small);
      bool enabled = GUI.enabled;
      // Claim is clickable only if a first choice exists, is visible and has an empty lock reason.
      // The previous GUI.enabled is restored afterwards.
      GUI.enabled = enabled && dialogueNode.choices.Count > 0 && VisibleReply(0) && ReplyLockReason(dialogueNode.choices[0]) == "";
      var rect = new Rect(28, height - 87, width - 56, 48);
      bool cue = GUI.Button(rect, "", responseStyle);
      GUI.Label(new Rect(rect.x + 14, rect.y + 8, 32, 32), "1", tradeButton);
      GUI.Label(new Rect(rect.x + 62, rect.y + 10, rect.width - 80, 29), "Claim reward", label);
      GUI.enabled = enabled;
      GUI.Label(new Rect(28, height - 33, width - 56, 27), "1 to claim   ·   Esc to leave", chestRewardChrome);
      if (cue) return 0;
      return -1;
    }

    /// <summary>
    /// Package files live under the BepInEx cache folder.
    /// </summary>
    string ContentCache => Path.Combine(Paths.CachePath, "WeaverEditor", "content-packages");
    /// <summary>
    /// Bumps the generation counter, clears the busy flag, readiness revision and issue list, and
    /// has the archive helper clean up the current import before its reference is dropped.
    /// </summary>
    void ResetContentWorkshop() {
      contentGeneration++;
      contentBusy = false;
      contentReadinessRevision = -1;
      contentIssues.Clear();
      ContentPackageArchive.Cleanup(contentImport);
      contentImport = null;
    }
    /// <summary>
    /// Returns false for any other op, leaving the packet unhandled here. For an import result it
    /// shows the server text as the status and resets the readiness revision to -1.
    /// </summary>
    internal bool ReceiveContentWorkshop(Packet packet) {
      if (packet.op != "contentPackageImported") return false;
      p.SetStatus(packet.text, packet.textPresented || packet.authoredText);
      contentMessage = p.Status;
      contentReadinessRevision = -1;
      return true;
    }
    void DrawContentWorkshop() {
      // Nothing is drawn unless the view is an admin one and Need("world.edit") holds.
      if (!p.View.isAdmin || !Need("world.edit")) return;
      GUILayout.Label("Content workshop", heading);
      GUILayout.Label("Move a quest or an area together. Check its links before opening the doors to players.", small);
      if (contentMessage != "") GUILayout.Label(contentMessage, small, GUILayout.MinWidth(0));
      if (Section("content:readiness", "Readiness check")) DrawContentReadiness();
      if (Section("content:export", "Export content")) {
        BeginPanel();
        // The first option, an empty id, stands for all authored content. Drafts and graphs are
        // merged and grouped by id, so each id appears once with the name of its first entry,
        // which is a draft if one exists.
        Pick("Starting graph", contentGraph, value => contentGraph = value, new[] { ("", "All authored world content") }.Concat(p.View.world.drafts.Concat(p.View.world.graphs).GroupBy(graph => graph.id).Select(group => (group.Key, group.First().name))));
        contentNearby = MenuToggle(contentNearby, "Include nearby NPCs, spawners, portals and decorations");
        if (contentNearby) contentRadius = SliderNumber("Nearby radius (m)", contentRadius, 5, 200, 5);
        GUILayout.Label("Includes linked graphs, kits, quests, scenes and uploaded media. Player progress, wallets, ownership and claim tokens stay out.", small);
        bool enabled = GUI.enabled;
        // Export is disabled while content work or a media transfer is busy, and the prior enabled
        // state is restored after the button.
        GUI.enabled = enabled && !contentBusy && !MediaClient.Busy;
        WorkshopButton("Export package at my position", () => StartContentWork(ExportContentPackage()));
        GUI.enabled = enabled;
        EndPanel();
      }
      if (Section("content:import", "Import and place content")) {
        BeginPanel();
        contentImportPath = Field("Content ZIP", contentImportPath);
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !contentBusy && !MediaClient.Busy;
        ActionButtons(("Browse ZIP", BrowseContentPackage), ("Preview file", () => StartContentWork(ReadContentPackage())));
        GUI.enabled = enabled;
        if (contentImport != null) {
          GUILayout.Label(contentImport.content.name, heading);
          // Prints one line per record kind with its count.
          foreach (var group in V.ContentPackages.Records(contentImport.content).GroupBy(row => row.kind)) GUILayout.Label(group.Count() + " " + group.Key.ToLowerInvariant() + " records", small);
          contentOrigin = StepVector("New placement origin", contentOrigin, 1);
          WorkshopButton("Use my position", () => {
            if (Player.m_localPlayer) contentOrigin = Plugin.Data(Player.m_localPlayer.transform.position);
          });
          // Up to ten missing prefab names are listed. Any missing prefab disables the import
          // button below.
          var missingPrefabs = MissingPackagePrefabs(contentImport.content);
          foreach (var missing in missingPrefabs.Take(10)) GUILayout.Label(missing, small);
          // Every record whose name already exists among the world's targets of that kind gets a
          // warning.
          foreach (var row in V.ContentPackages.Records(contentImport.content))
            if (V.GraphReferences.Targets(p.View.world, row.kind).Any(value => value.Item2 == row.Name)) GUILayout.Label(row.Name + " already exists. The import creates a separate copy.", small);
          GUILayout.Label("Graphs arrive as drafts. Placed content arrives disabled. Existing content is kept.", small);
          GUI.enabled = enabled && !contentBusy && !MediaClient.Busy && missingPrefabs.Count == 0;
          WorkshopConfirm("Import this package", () => StartContentWork(ImportContent()));
          GUI.enabled = enabled;
        }
        EndPanel();
      }
    }
  }
}
