/*
 * Draws the player-facing journal window and the sidebar navigation buttons of an IMGUI menu. Each
 * navigation button leaves room on its left for a white line-art icon. The icon is drawn from
 * strokes on a 28-unit grid, rasterised at three pixels per unit into an 84-pixel texture, cached
 * per kind, and tinted through GUI.color when drawn. The journal window takes the visible page
 * list, shows either tabs or a back link, and hands off to the drawer for the current page. The
 * travel and kit pages share one search string, and server actions go out as Packet requests
 * through p.Net. GUI.enabled is narrowed for dialogues, previews and cooldowns, then restored.
 */
using BepInEx.Configuration;
using System.Globalization;
using System;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Draws one sidebar button with an icon left of its label and returns true on the frame it
        /// is clicked. The icon styles are copies of navStyle and navSelected with 36 px left
        /// padding, so the text clears the 22 px icon drawn 8 px in from the edge.
        /// </summary>
        private bool NavigationButton(string kind, string label, bool selected)
        {
            // The padded copies are rebuilt only when navStyle is replaced by a different object,
            // so new styles are not allocated every frame.
            if (!ReferenceEquals(navigationIconSource, navStyle))
            {
                navigationIconSource = navStyle;
                navigationIconStyle = new GUIStyle(navStyle);
                navigationIconSelected = new GUIStyle(navSelected);
                navigationIconStyle.padding = new RectOffset(36, 8, 6, 6);
                navigationIconSelected.padding = new RectOffset(36, 8, 6, 6);
            }
            GUIStyle style = selected ? navigationIconSelected : navigationIconStyle;
            // The width fills the sidebar minus the frame padding, the vertical scrollbar width
            // and its margins, the style's own margin and an 8 px gap, so the button fits beside
            // the scrollbar.
            float width = SidebarWidth - framedPanel.padding.horizontal - menuSkin.verticalScrollbar.fixedWidth - menuSkin.verticalScrollbar.margin.horizontal - style.margin.horizontal - 8f;
            // The height follows the wrapped label text, with 34 passed as the minimum height for
            // TextButtonHeight.
            Rect bounds = GUILayoutUtility.GetRect(new GUIContent(label), style, GUILayout.Width(width), GUILayout.MinHeight(TextButtonHeight(label, width, 34f, style)));
            bool pressed = GUI.Button(bounds, label, style);
            // The icon is drawn after the button so it sits on top. It is centred vertically by
            // starting 11 px, half its 22 px height, above the button's centre.
            DrawNavigationIcon(new Rect(bounds.x + 8f, bounds.center.y - 11f, 22f, 22f), kind, selected);
            return pressed;
        }
        private void DrawNavigationIcon(Rect bounds, string kind, bool selected = false)
        {
            // Textures are only drawn during repaint, so layout and input passes return before any
            // icon is built.
            if (Event.current.type != EventType.Repaint)
                return;
            // The !icon test uses Unity's object truthiness, so a cached texture that has been
            // destroyed is rebuilt and overwrites the stale entry.
            if (!navigationIcons.TryGetValue(kind, out Texture2D icon) || !icon)
            {
                icon = CreateNavigationIcon(kind);
                navigationIcons[kind] = icon;
                uiAssets.Add(icon);
            }
            var previous = GUI.color;
            // Selected icons take the accent colour, and the others sit 40% of the way from the
            // muted colour to the text colour. Because the texture is white, this tint decides the
            // final colour.
            GUI.color = selected ? Theme.Accent : Color.Lerp(Theme.Muted, Theme.Text, 0.4f);
            // Disabled controls keep their hue but drop to 45% opacity.
            if (!GUI.enabled) GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, 0.45f);
            GUI.DrawTexture(bounds, icon, ScaleMode.ScaleToFit, true);
            // Restoring the colour keeps the tint from leaking into later controls.
            GUI.color = previous;
        }
        /// <summary>
        /// Builds an 84×84 icon whose strokes use a 28×28 grid with y running downward, which
        /// IconStroke scales by 3. A kind that matches no case draws no strokes and returns a fully
        /// transparent texture, because new Color entries have zero alpha.
        /// </summary>
        private static Texture2D CreateNavigationIcon(string kind)
        {
            const int size = 84;
            var pixels = new Color[size * size];
            // These local helpers all write into the same pixels array.
            void Line(float x1, float y1, float x2, float y2) => IconStroke(pixels, size, x1, y1, x2, y2);
            // Box draws the four edges of an axis-aligned rectangle, starting from its top-left
            // corner.
            void Box(float x, float y, float width, float height)
            {
                Line(x, y, x + width, y); Line(x + width, y, x + width, y + height);
                Line(x + width, y + height, x, y + height); Line(x, y + height, x, y);
            }
            void Circle(float x, float y, float radius)
            {
                for (int i = 0; i < 32; i++)
                {
                    // Each segment spans π/16 radians, so 32 segments close the outline.
                    float first = i * Mathf.PI / 16f, second = (i + 1) * Mathf.PI / 16f;
                    Line(x + Mathf.Cos(first) * radius, y + Mathf.Sin(first) * radius, x + Mathf.Cos(second) * radius, y + Mathf.Sin(second) * radius);
                }
            }
            // Some labels share a picture: "Players" with "Community hub", and "Community" with
            // "Items".
            switch (kind)
            {
                case "Dashboard":
                    Line(3, 13, 14, 4); Line(14, 4, 25, 13); Box(6, 12, 16, 12); Box(11, 17, 6, 7); break;
                case "Players":
                case "Community hub":
                    Circle(10, 9, 4); Circle(21, 11, 3); Line(3, 23, 4, 18); Line(4, 18, 10, 15); Line(10, 15, 16, 18);
                    Line(16, 18, 17, 23); Line(18, 17, 23, 18); Line(23, 18, 25, 23); Line(3, 23, 25, 23); break;
                case "Costume":
                    Line(4, 6, 14, 9); Line(14, 9, 24, 6); Line(24, 6, 22, 20); Line(22, 20, 14, 24); Line(14, 24, 6, 20);
                    Line(6, 20, 4, 6); Line(8, 12, 11, 13); Line(17, 13, 20, 12); Line(11, 19, 17, 19); break;
                case "Community":
                case "Items":
                    Box(5, 9, 18, 15); Box(10, 4, 8, 5); Line(5, 15, 23, 15); Line(12, 15, 16, 15); break;
                case "NPCs":
                    Circle(14, 9, 5); Line(4, 24, 5, 18); Line(5, 18, 14, 15); Line(14, 15, 23, 18); Line(23, 18, 24, 24); Line(4, 24, 24, 24); break;
                case "My Vendors":
                    Line(4, 11, 7, 4); Line(7, 4, 21, 4); Line(21, 4, 24, 11); Line(4, 11, 24, 11); Line(7, 11, 7, 24);
                    Line(21, 11, 21, 24); Box(5, 18, 18, 6); Line(11, 4, 10, 11); Line(17, 4, 18, 11); break;
                case "Zones":
                    Line(4, 9, 14, 3); Line(14, 3, 24, 9); Line(24, 9, 14, 15); Line(14, 15, 4, 9); Line(4, 9, 4, 21);
                    Line(24, 9, 24, 21); Line(14, 15, 14, 27); Line(4, 21, 14, 27); Line(14, 27, 24, 21); break;
                case "Spawners":
                    Circle(14, 14, 6); Line(14, 2, 14, 6); Line(14, 22, 14, 26); Line(2, 14, 6, 14); Line(22, 14, 26, 14);
                    Line(5, 5, 8, 8); Line(20, 20, 23, 23); Line(5, 23, 8, 20); Line(20, 8, 23, 5); break;
                case "Chests":
                    Box(4, 8, 20, 16); Line(4, 14, 24, 14); Line(8, 8, 8, 24); Line(20, 8, 20, 24); Box(12, 12, 4, 5); break;
                case "Weaver":
                    Box(3, 4, 7, 6); Box(18, 11, 7, 6); Box(3, 19, 7, 6); Line(10, 7, 18, 14); Line(10, 22, 18, 14); break;
                case "Quests":
                    Box(5, 3, 18, 22); Line(5, 8, 23, 8); Line(9, 16, 12, 19); Line(12, 19, 19, 12); break;
                case "Content":
                    Box(4, 8, 20, 16); Line(4, 14, 24, 14); Line(14, 14, 14, 24); Line(14, 2, 14, 11); Line(10, 7, 14, 11); Line(14, 11, 18, 7); break;
                case "World":
                    Circle(14, 14, 11); Line(3, 14, 25, 14); Line(6, 7, 22, 7); Line(6, 21, 22, 21); Line(14, 3, 8, 14); Line(8, 14, 14, 25); Line(14, 3, 20, 14); Line(20, 14, 14, 25); break;
                case "Travel":
                    Line(6, 25, 6, 12); Line(6, 12, 9, 6); Line(9, 6, 14, 3); Line(14, 3, 19, 6); Line(19, 6, 22, 12);
                    Line(22, 12, 22, 25); Line(3, 25, 25, 25); Line(10, 15, 18, 15); Line(15, 12, 18, 15); Line(18, 15, 15, 18); break;
                case "Roles":
                    Line(4, 5, 14, 2); Line(14, 2, 24, 5); Line(24, 5, 22, 18); Line(22, 18, 14, 26); Line(14, 26, 6, 18); Line(6, 18, 4, 5); Line(14, 8, 14, 19); Line(9, 13, 19, 13); break;
                case "History":
                    Circle(14, 14, 10); Line(14, 7, 14, 14); Line(14, 14, 20, 17); break;
                case "Mods":
                    Box(5, 5, 18, 18); Box(10, 10, 8, 8);
                    // Three pins stick out from each of the four sides of the chip outline, at 9,
                    // 14 and 19 on the grid.
                    foreach (int bit in new[] {9, 14, 19}) { Line(bit, 2, bit, 5); Line(bit, 23, bit, 26); Line(2, bit, 5, bit); Line(23, bit, 26, bit); }
                    break;
                case "Settings":
                    Circle(14, 14, 8); Circle(14, 14, 3);
                    // Eight teeth, one every π/4 radians, run as spokes from the radius-8 rim out
                    // to radius 12.
                    for (int i = 0; i < 8; i++) { float angle = i * Mathf.PI / 4f; Line(14 + Mathf.Cos(angle) * 8, 14 + Mathf.Sin(angle) * 8, 14 + Mathf.Cos(angle) * 12, 14 + Mathf.Sin(angle) * 12); }
                    break;
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "WeaverEditor navigation " + kind };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.hideFlags = HideFlags.HideAndDontSave;
            // Apply(false, true) uploads without mipmaps and makes the texture no longer readable,
            // so the pixel array is not used again. HideAndDontSave keeps the texture out of the
            // hierarchy and out of scene saving.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
        /// <summary>
        /// Rasterises one anti-aliased segment as white pixels whose alpha comes from their
        /// distance to the segment.
        /// </summary>
        private static void IconStroke(Color[] pixels, int size, float x1, float y1, float x2, float y2)
        {
            // With radius 2.1, pixels within 1.1 px of the centre line get full alpha, and alpha
            // falls linearly to zero at 2.1 px. For example, a pixel 1.6 px away gets 2.1 − 1.6 =
            // 0.5.
            const float scale = 3f, radius = 2.1f;
            Vector2 a = new Vector2(x1, y1) * scale, b = new Vector2(x2, y2) * scale, segment = b - a;
            float length = segment.sqrMagnitude;
            // The scan box is padded by 3 px, beyond the 2.1 px reach, and clamped to the texture.
            // For example, Line(3,13,14,4) scales to (9,39)–(42,12) and scans x 6..45 and y 9..42.
            int left = Math.Max(0, Mathf.FloorToInt(Math.Min(a.x, b.x) - 3f)), right = Math.Min(size - 1, Mathf.CeilToInt(Math.Max(a.x, b.x) + 3f));
            int bottom = Math.Max(0, Mathf.FloorToInt(Math.Min(a.y, b.y) - 3f)), top = Math.Min(size - 1, Mathf.CeilToInt(Math.Max(a.y, b.y) + 3f));
            for (int y = bottom; y <= top; y++) for (int x = left; x <= right; x++)
            {
                Vector2 point = new Vector2(x + .5f, y + .5f);
                // The pixel centre is projected onto the segment and clamped to its ends, which
                // gives the strokes round caps. A zero-length segment is treated as a dot at a.
                float progress = length > 0 ? Mathf.Clamp01(Vector2.Dot(point - a, segment) / length) : 0f;
                // The row is flipped because icon y counts down from the top, while SetPixels row
                // 0 is the bottom row.
                float distance = Vector2.Distance(point, a + segment * progress); int offset = (size - y - 1) * size + x;
                // Taking the maximum keeps a crossing stroke from lowering the alpha of one
                // already drawn.
                float alpha = Math.Max(pixels[offset].a, Mathf.Clamp01(radius - distance));
                pixels[offset] = new Color(1f, 1f, 1f, alpha);
            }
        }
        /// <summary>
        /// Draws the journal window contents. A negative playerPage stands for no visible pages and
        /// shows a notice instead.
        /// </summary>
        private void DrawVikingPlayerWindow(int id)
        {
            RefreshPlayerMenuVisibility();
            var pages = VisiblePlayerPages();
            bool previousEnabled = GUI.enabled;
            // While a dialogue is open, every control in the window is disabled. The previous
            // state is restored at the end.
            GUI.enabled = previousEnabled && Dialogue == null;
            DrawMenuFrame(new Rect(0,0,playerWindow.width,playerWindow.height));
            GUILayout.BeginArea(new Rect(22,22,playerWindow.width-44,playerWindow.height-44)); GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            GUILayout.BeginHorizontal(); Rect emblem=GUILayoutUtility.GetRect(40,44,GUILayout.Width(40)); DrawMenuGlyph(emblem,"Quests");
            // The community page has its own title, and windows narrower than 620 px use a shorter
            // journal title.
            GUILayout.BeginVertical(); GUILayout.Label(playerPage==5?"COMMUNITY":playerWindow.width<620?"WAYFARER'S JOURNAL":"THE WAYFARER'S JOURNAL",title,GUILayout.MinWidth(0));
            string who = PlayerMenuPreviewActive ? playerMenuPreviewTargetLabel : (Player.m_localPlayer?Player.m_localPlayer.GetPlayerName():"Viking"); GUILayout.Label("WeaverEditor  ·  "+who,small); GUILayout.EndVertical(); GUILayout.FlexibleSpace();
            // The Refresh button is hidden on the community page and otherwise sends a "hello"
            // request.
            if(playerPage != 5 && GUILayout.Button("Refresh", GUILayout.Width(TextButtonWidth("Refresh",76f)), GUILayout.MinHeight(34f))) p.Net.Request(new Packet{op="hello",number=9});
            // During a preview, the close button ends the preview rather than closing the menu.
            if(GUILayout.Button("×", iconButtonStyle, GUILayout.Width(32), GUILayout.Height(34))) { if(PlayerMenuPreviewActive) EndPlayerMenuPreview(); else Open=false; }
            GUILayout.EndHorizontal(); GUILayout.Space(12);
            DrawPlayerPreviewBanner();
            if (playerPage == 5)
            {
                GUILayout.BeginHorizontal();
                // Back returns to the first visible page other than community. If community is the
                // only visible page, returnPage is -1 and the button is not drawn.
                int returnPage = pages.Where(page => page != 5).DefaultIfEmpty(-1).First();
                float returnWidth = TextButtonWidth("‹  Back to journal", 150f, navStyle);
                if (returnPage >= 0 && GUILayout.Button("‹  Back to journal", navStyle, GUILayout.Width(returnWidth), GUILayout.MinHeight(TextButtonHeight("‹  Back to journal", returnWidth, 30f, navStyle)))) ChangePlayerPage(returnPage);
                GUILayout.FlexibleSpace(); GUILayout.Label("Community  /  " + socialPage, stateBadge);
                GUILayout.EndHorizontal();
            }
            else
            {
            // Page 2's tab gets the count of quests whose state is "active" appended, so three
            // active quests add " · 3" to its label.
            string[] labels=pages.Select(page => PlayerPageLabels[page] + (page==2 ? " · "+p.View.quests.Count(q=>q.state=="active") : "")).ToArray();
            // selectedTab is -1 when the current page is not among the visible ones, so clicking
            // any tab then switches pages.
            int selectedTab=Array.IndexOf(pages,playerPage);
            int tab=EqualColumnTabs(selectedTab,labels,3,40f);
            // A negative result means no tab was clicked, and clicking the current tab does
            // nothing.
            if(tab>=0 && tab!=selectedTab)
                ChangePlayerPage(pages[tab]);
            }
            GUILayout.Space(10);
            // This notice is shown when no player pages are visible.
            if(playerPage < 0){BeginPanel();GUILayout.Label("No player pages are shown on this server.",heading);GUILayout.Label("You can still use the server's commands and features while playing.",small);EndPanel();GUILayout.FlexibleSpace();}
            else if(playerPage==6) DrawPlayerCostumeRewards();
            else if(playerPage==5) DrawSocialMenu(true);
            else if(playerPage==4) DrawMyVendors();
            else if(playerPage==3)
            {
                bool appearanceInput=GUI.enabled;
                // Appearance and settings inputs are read-only during a preview, and GUI.enabled
                // is put back after the scroll view.
                GUI.enabled=appearanceInput && !PlayerMenuPreviewActive;
                appearanceScroll=GUILayout.BeginScrollView(appearanceScroll,GUILayout.ExpandHeight(true));
                BeginPanel();
                AppearanceControls(); EndPanel();
                BeginPanel(); GUILayout.Label("Quest tracker",heading); HudSettingsControls(); EndPanel();
                BeginPanel(); GUILayout.Label("Journal details",heading); ToggleSetting(p.ShowKitContents,"Show kit contents and icons"); ToggleSetting(p.ShowTravelDetails,"Show travel distance and coordinates"); EndPanel();
                GUILayout.EndScrollView();
                GUI.enabled=appearanceInput;
            }
            else if(playerPage==2) { journalScroll=GUILayout.BeginScrollView(journalScroll,GUILayout.ExpandHeight(true)); QuestJournal(); GUILayout.EndScrollView(); }
            else
            {
                // Page 0 is travel, and any other page that reaches this branch shows kits. A
                // missing policy counts as allowed.
                bool travel = playerPage==0, allowed = travel ? p.View.policy?.PublicTravel ?? true : p.View.policy?.PublicKits ?? true;
                GUILayout.Label(!allowed ? travel ? "Public travel is disabled by the server." : "Public kits are disabled by the server." : travel ? "Choose a public destination. No role is needed. Use /warp <name> to travel directly, or /return to go back." : "Supplies for the road ahead. Review a kit before claiming it.",small);
                // The combat countdown is only shown outside preview, while time remains.
                if(travel && !PlayerMenuPreviewActive && CombatTravel.Remaining>0) GUILayout.Label("In combat · travel unlocks in "+PersonalCooldowns.Format(CombatTravel.Remaining),small);
                // An empty restriction string means nothing blocks travel locally, so no line is
                // shown.
                if(travel) { DrawTravelRules(); string rest=PlayerMenuPreviewActive?"Carried items, combat and distance are not checked in preview.":TravelRestrictions.LocalReason(p); if(rest!="") GUILayout.Label(rest,small); }
                GUILayout.BeginHorizontal(); GUILayout.Label("Search",small,GUILayout.Width(56)); string next=GUILayout.TextField(playerSearch,120,GUILayout.Height(32));
                // Changing the search scrolls both lists back to the top, so the filtered results
                // start in view.
                if(next!=playerSearch){playerSearch=next;kitsScroll=travelScroll=Vector2.zero;}
                // Clear also drops keyboard focus, so the text field shows the emptied value
                // instead of its old edit buffer.
                if(GUILayout.Button("Clear",GUILayout.Width(TextButtonWidth("Clear",62)),GUILayout.MinHeight(32))) { playerSearch=""; GUI.FocusControl(null); } GUILayout.EndHorizontal();
                // Each list keeps its own scroll position. The local copy is written back to the
                // matching field after EndScrollView.
                GUILayout.Space(8); Vector2 scroll=travel?travelScroll:kitsScroll; scroll=GUILayout.BeginScrollView(scroll,GUILayout.ExpandHeight(true));
                int shown=0;
                // Only public warps whose names match the search are listed, sorted by name
                // ignoring case. shown feeds the empty-list notice and the footer count.
                if(travel) foreach(var w in p.View.world.warps.Where(w=>w.isPublic && MatchesPlayerSearch(w.name)).OrderBy(w=>w.name,StringComparer.OrdinalIgnoreCase)){DrawPublicWarp(w,allowed);shown++;}
                else { RefreshPlayerCatalog(); foreach(var k in p.View.world.kits.Where(k=>k.isPublic && MatchesPlayerSearch(k.name)).OrderBy(k=>k.name,StringComparer.OrdinalIgnoreCase)){DrawPublicKit(k,allowed);shown++;} }
                if(shown==0){BeginPanel();GUILayout.Label(playerSearch!=""?"Nothing matches your search.":travel?"No destinations have been opened yet.":"No kits have been offered yet.",heading);GUILayout.Label("Your server's admins choose what is available here.",small);EndPanel();}
                GUILayout.EndScrollView(); if(travel)travelScroll=scroll; else kitsScroll=scroll;
                GUILayout.BeginHorizontal(); GUILayout.Label(shown+(travel?" destinations":" kits"),small);GUILayout.FlexibleSpace();if(travel && MenuButton("Return to departure",30))p.Net.Request(new Packet{op="weaverReturn"}); GUILayout.EndHorizontal();
            }
            GUILayout.Space(8); GUILayout.Label(p.Status??"",small); GUILayout.Label("Esc to close  ·  "+p.MenuTheme.Value+" theme",small);
            // The drag area covers the top 74 px but stops 160 px short of the right edge, where
            // the Refresh and close buttons sit. Dragging is off while controls are disabled.
            GUILayout.EndVertical(); GUILayout.EndArea(); if(GUI.enabled) GUI.DragWindow(new Rect(0,0,playerWindow.width-160,74)); GUI.enabled=previousEnabled;
        }
        /// <summary>
        /// Draws one warp row with its cooldown state, optional distance and coordinates, and a
        /// travel button.
        /// </summary>
        private void DrawVikingWarp(Warp point,bool allowed)
        {
            // A positive value means this player's cooldown for the warp is still running.
            double remaining = PlayerClaimRemaining("warp", point.id);
            BeginPanel(); GUILayout.BeginHorizontal();
            Rect icon=GUILayoutUtility.GetRect(48,58,GUILayout.Width(48)); DrawMenuGlyph(icon,"Travel");
            GUILayout.BeginVertical(); GUILayout.Label(point.name,heading); GUILayout.Label(remaining>0?"Available in "+PersonalCooldowns.Format(remaining):"Portal is ready",small);
            if(p.ShowTravelDetails.Value && Player.m_localPlayer && !PlayerMenuPreviewActive)
            {
                // The distance is the square root of the squared distance from the local player's
                // converted position, rounded to whole metres with invariant formatting.
                GUILayout.Label(Math.Sqrt(point.position.DistanceSquared(Plugin.Data(Player.m_localPlayer.transform.position))).ToString("0",CultureInfo.InvariantCulture)+" m from you",small);
                GUILayout.Label("Coordinates  "+point.position.x.ToString("0")+", "+point.position.y.ToString("0")+", "+point.position.z.ToString("0"),small);
            }
            GUILayout.EndVertical(); GUILayout.FlexibleSpace();
            bool previousEnabled = GUI.enabled;
            // Travel is only clickable outside preview, when the server allows it, the cooldown
            // and combat timer are both over, and no local restriction applies.
            GUI.enabled=previousEnabled && !PlayerMenuPreviewActive && allowed && remaining<=0 && CombatTravel.Remaining<=0 && TravelRestrictions.LocalReason(p)=="";
            // While the cooldown runs, the button shows the time left instead of "Travel".
            string action=remaining>0?PersonalCooldowns.Format(remaining):"Travel";
            // The warp request carries the warp id, and GUI.enabled is restored for the rest of
            // the row.
            if(GUILayout.Button(action,GUILayout.Width(TextButtonWidth(action,112)),GUILayout.MinHeight(44))) p.Net.Request(new Packet{op="warp",id=point.id}); GUI.enabled=previousEnabled;
            GUILayout.EndHorizontal(); EndPanel();
        }
    }
}
