/*
 * Draws the reward-kit editor in the admin menu, along with the menu-theme helpers the rest of the
 * menu uses. DrawKitEditor edits the selected kit object in place: its settings, a searchable item
 * list that only draws the rows in view, add, merge and remove actions, and a detail panel for one
 * selected entry. DrawCommunityFooter sends the kit's JSON as a saveKit or deleteKit packet. Item
 * names and icons come from a dictionary that is rebuilt whenever the catalog's entry list
 * instance changes. Theme helpers draw rounded-rectangle textures and cache them, and section open
 * states are loaded once and written to a file on each toggle when remembering is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class AdminUI
    {
        /// <summary>
        /// Edits the kit held in the kit field directly, so nothing reaches the server until the
        /// footer's Save kit sends it. After the kit browser, it returns early when no kit is
        /// selected.
        /// </summary>
        void DrawKitEditor()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Reward kits", heading);
            GUILayout.FlexibleSpace();
            float kitNewWidth = TextButtonWidth("New kit", 125f);
            // The height is measured at the computed width, so a label that wraps gets a taller
            // button.
            if (GUILayout.Button("New kit", GUILayout.Width(kitNewWidth), GUILayout.MinHeight(TextButtonHeight("New kit", kitNewWidth, 30f)))) SelectKit(new Kit());
            GUILayout.EndHorizontal();
            // Picking a kit from the browser selects the result of Copy on the matching world kit,
            // not the world entry itself.
            EntityBrowser("Kit", kit?.id, id => SelectKit(Copy(p.View.world.kits.First(k => k.id == id))));
            if (kit == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(kit.name, heading);
            GUILayout.FlexibleSpace(); GUILayout.Label(SavedLabel("kit", kit.id, Transport.Json(kit, false)), small);
            GUILayout.EndHorizontal();
            // Closed by default. The summary formats the cooldown with up to three decimals, so
            // 2.5 shows as "2.5 s cooldown" and 10 shows as "10 s cooldown".
            bool settingsOpen = Section("kit:settings", "Kit settings", false, (kit.isPublic ? "Public" : "Event only") + " · " + kit.cooldown.ToString("0.###") + " s cooldown");
            if (settingsOpen)
            {
                BeginPanel();
                kit.name = Field("Name", kit.name);
                kit.cooldown = Number("Cooldown (s)", (float)kit.cooldown);
                kit.isPublic = MenuToggle(kit.isPublic, "Players can claim this kit");
                GUILayout.Label("Event-only kits can still supply spawners, chests and Give Kit actions.", small);
                EndPanel();
            }
            bool itemsOpen = Section("kit:items", "Items", true, kit.items.Count + " / " + MaxKitEntries + " entries · " + KitEditing.Total(kit) + " items");
            if (itemsOpen)
            {
                BeginPanel();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Find item", small, GUILayout.Width(70)); string nextKitSearch = GUILayout.TextField(kitItemSearch, 120, GUILayout.MinWidth(100));
                // A new search resets the scroll to the top, so a shorter filtered list is not
                // left scrolled past its end.
                if (nextKitSearch != kitItemSearch) { kitItemSearch = nextKitSearch; kitItemScroll = Vector2.zero; }
                // Clearing also drops keyboard focus, so the focused text field shows the emptied
                // text instead of its own edit buffer.
                if (GUILayout.Button("×", iconButtonStyle, GUILayout.Width(30))) { kitItemSearch = ""; kitItemScroll = Vector2.zero; GUIUtility.keyboardControl = 0; }
                GUILayout.EndHorizontal();
                // Keeps each entry's original index next to it for control naming. The match is a
                // case-insensitive substring test on display name plus prefab id, so an empty
                // search matches every entry.
                var rows = kit.items.Select((item, index) => (item, index)).Where(row => (KitContentName(row.item.prefab) + " " + row.item.prefab).IndexOf(kitItemSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                var rowStyle = entityRowStyle ?? GUI.skin.button;
                // Row height is the measured height of a two-line sample label at 300 px plus 10,
                // and never less than 43.
                float rowHeight = Mathf.Max(43f, rowStyle.CalcHeight(new GUIContent("Item\n100% chance"), 300f) + 10f);
                int visibleRowCount = Mathf.Clamp(p.KitListRows.Value, 3, 20);
                // Fits the list to the window: 500 px is reserved, plus 160 when settings are open
                // and 100 when an entry is selected, with a floor of three rows. For example, 900
                // - 500 - 160 - 100 = 140, and with 43 px rows, max(129, 140) = 140.
                float fitListHeight = Mathf.Max(rowHeight * 3f, window.height - 500f - (settingsOpen ? 160 : 0) - (selectedKitItem != null ? 100 : 0));
                // Takes the smallest of the configured row count, the fit height and the filtered
                // content, which is never under one row. With 2 matches, 8 configured rows and the
                // 140 above, min(344, 140, 86) = 86.
                float listHeight = Mathf.Min(Mathf.Min(visibleRowCount * rowHeight, fitListHeight), Mathf.Max(rowHeight, rows.Length * rowHeight));
                // Layout reserves the area, and rows are then drawn with absolute rects inside the
                // scroll view.
                Rect rowsArea = GUILayoutUtility.GetRect(1f, listHeight, GUILayout.ExpandWidth(true));
                // Leaves 22 px for the vertical scrollbar.
                float rowViewportWidth = Mathf.Max(1f, rowsArea.width - 22f);
                kitItemScroll = GUI.BeginScrollView(rowsArea, kitItemScroll, new Rect(0f, 0f, rowViewportWidth, Mathf.Max(listHeight, rows.Length * rowHeight)));
                // Only the rows overlapping the viewport, plus one extra, are drawn. With scroll y
                // 100 and 43 px rows, the first is 2, and a 140 px list draws up to ceil(3.26) + 1
                // = 5 rows.
                int firstVisible = Mathf.Max(0, Mathf.FloorToInt(kitItemScroll.y / rowHeight));
                int lastVisible = Mathf.Min(rows.Length, firstVisible + Mathf.CeilToInt(listHeight / rowHeight) + 1);
                // Removal waits until after the loop, so the list is not changed while rows are
                // drawn.
                ItemAmount itemToRemove = null;
                for (int visible = firstVisible; visible < lastVisible; visible++)
                {
                    var row = rows[visible]; ItemAmount i = row.item;
                    float rowY = visible * rowHeight;
                    Color oldRowColor = GUI.backgroundColor;
                    // The selected entry is tinted with the accent colour, and the previous colour
                    // is restored right after.
                    GUI.backgroundColor = i == selectedKitItem ? Theme.Accent : Color.white;
                    GUI.Box(new Rect(0f, rowY, rowViewportWidth, rowHeight - 3f), GUIContent.none);
                    GUI.backgroundColor = oldRowColor;
                    DrawKitItemIcon(new Rect(6f, rowY + 5f, 30f, 30f), i.prefab);
                    // The name button leaves 195 px on the right for the amount field and remove
                    // button, but is never narrower than 50 px.
                    if (GUI.Button(new Rect(42f, rowY + 3f, Mathf.Max(50f, rowViewportWidth - 195f), rowHeight - 8f), new GUIContent(KitContentName(i.prefab) + "\n" + KitRewards.ChanceLabel(i), "Edit this entry's item and chance"), entityRowStyle ?? GUI.skin.button)) { selectedKitItem = i; GUIUtility.keyboardControl = 0; }
                    float fieldHeight = Mathf.Max(29f, menuSkin.textField.lineHeight + menuSkin.textField.padding.vertical + 2f);
                    float controlY = rowY + (rowHeight - fieldHeight) / 2f;
                    GUI.Label(new Rect(Mathf.Max(100f, rowViewportWidth - 144f), controlY, 16f, fieldHeight), "×", small);
                    // The control name uses the kit id and the entry's original list index, so it
                    // stays the same for an entry while the search filter changes.
                    string amountInputName = "weaver_kit_amount_" + kit.id + "_" + row.index;
                    bool editingAmount = GUI.GetNameOfFocusedControl() == amountInputName;
                    // While the field has focus it shows the stored draft text, so partial input
                    // such as an empty string stays visible. Otherwise it shows the committed
                    // amount.
                    string display = editingAmount && kitAmountText.TryGetValue(i, out string draft) ? draft : i.amount.ToString(CultureInfo.InvariantCulture);
                    GUI.SetNextControlName(amountInputName);
                    string nextAmount = GUI.TextField(new Rect(Mathf.Max(118f, rowViewportWidth - 128f), controlY, 78f, fieldHeight), display, 8);
                    // Drafts are keyed by the ItemAmount reference and refreshed every frame the
                    // row is drawn.
                    kitAmountText[i] = nextAmount;
                    // Only positive integers change the amount, capped at MaxKitAmount. Other text
                    // leaves the amount as it was and shows again once focus leaves the field.
                    if (nextAmount != display && int.TryParse(nextAmount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedAmount) && parsedAmount > 0) i.amount = Math.Min(parsedAmount, MaxKitAmount);
                    // Enter drops focus and consumes the key, so the field goes back to showing
                    // the committed amount.
                    if (editingAmount && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) { GUIUtility.keyboardControl = 0; Event.current.Use(); }
                    if (GUI.Button(new Rect(Mathf.Max(198f, rowViewportWidth - 42f), controlY, 34f, fieldHeight), new GUIContent("×", "Remove this entry"), iconButtonStyle)) itemToRemove = i;
                }
                GUI.EndScrollView();
                // Also drops that entry's draft and clears the selection if the removed entry was
                // selected.
                if (itemToRemove != null) { kit.items.Remove(itemToRemove); kitAmountText.Remove(itemToRemove); if (selectedKitItem == itemToRemove) selectedKitItem = null; }
                // Tells an empty kit apart from a search that matches nothing.
                if (rows.Length == 0) GUILayout.Label(kit.items.Count == 0 ? "Add the items this kit should give." : "No items match your search.", small);
                GUILayout.BeginHorizontal();
                // Saves GUI.enabled, disables adding at MaxKitEntries, and restores it afterwards.
                bool addEnabled = GUI.enabled;
                GUI.enabled = addEnabled && kit.items.Count < MaxKitEntries;
                // The callback runs when the picker returns, so it checks the kit and the entry
                // limit again and ignores empty picks. It then selects the new entry, clears the
                // search, and scrolls so the last row is in view, using this frame's row and list
                // heights. Only catalog entries of kind "Item" are offered.
                if (MenuButton("+ Add item", 30f)) OpenPicker("Add kit item", text => { if (text != "" && kit != null && kit.items.Count < MaxKitEntries) { var added = new ItemAmount { prefab = text, amount = 1 }; kit.items.Add(added); selectedKitItem = added; kitItemSearch = ""; kitItemScroll.y = Math.Max(0f, kit.items.Count * rowHeight - listHeight); } }, p.Catalog.Entries.Where(e => e.kind == "Item").Select(e => (e.id, e.name + " · " + e.id)));
                GUI.enabled = addEnabled;
                if (MenuButton("Merge duplicate items", 30f))
                {
                    var merged = KitEditing.Merge(kit.items, MaxKitAmount);
                    // If the merged list would exceed MaxKitEntries, the kit keeps its current
                    // list and only the status changes.
                    if (merged.Count > MaxKitEntries) p.Status = "The combined quantities need more than " + MaxKitEntries + " entries. Reduce them before merging.";
                    else { kit.items = merged; selectedKitItem = null; kitAmountText.Clear(); p.Status = "Duplicate items combined. Save the kit to apply."; }
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("Click an item to change its chance. A successful roll gives the full quantity; each entry rolls separately. Existing entries start at 100%.", small);
                // The Contains check means a selection that is not in this kit's list draws
                // nothing.
                if (selectedKitItem != null && kit.items.Contains(selectedKitItem))
                {
                    GUILayout.Space(6f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Selected · " + KitContentName(selectedKitItem.prefab), heading);
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Close", GUILayout.Width(TextButtonWidth("Close", 65f)))) selectedKitItem = null;
                    GUILayout.EndHorizontal();
                    // Checked again because Close may have cleared the selection in this same
                    // frame.
                    if (selectedKitItem != null)
                    {
                        // The local copy lets the callbacks below keep editing this entry even if
                        // the selection changes before they run.
                        var selected = selectedKitItem;
                        // Chance is clamped to 0–100.
                        selected.chance = Mathf.Clamp(Number("Chance (%)", selected.chance), 0f, 100f);
                        GUILayout.Label("100% always gives this entry. 0% never gives it. Save the kit to apply.", small);
                        // Choosing a new item clears vendorTemplate unless it is the vendor deed,
                        // and clears costumeReward unless it is the costume claim. An empty pick
                        // is ignored.
                        ItemPicker("Change item", selected.prefab, v => { if (v != "") { selected.prefab = v; if (v != "VW_VendorDeed") selected.vendorTemplate = ""; if (v != "VW_CostumeClaim") selected.costumeReward = ""; } });
                        if (selected.prefab == "VW_VendorDeed")
                        {
                            Pick("NPC appearance", selected.vendorTemplate, v => selected.vendorTemplate = v, p.View.world.npcs.Select(n => (n.id, n.name)));
                            GUILayout.Label("The deed uses this NPC's appearance. Players supply the shop's items themselves.", small);
                        }
                        DrawKitCostumeEntry(selected);
                        bool duplicateEnabled = GUI.enabled;
                        // Duplicating is disabled once the kit holds MaxKitEntries entries.
                        GUI.enabled = duplicateEnabled && kit.items.Count < MaxKitEntries;
                        if (GUILayout.Button("Duplicate entry"))
                        {
                            // Copies all five fields, and the new entry becomes the selection.
                            var added = new ItemAmount { prefab = selected.prefab, amount = selected.amount, chance = selected.chance, vendorTemplate = selected.vendorTemplate, costumeReward = selected.costumeReward };
                            kit.items.Add(added);
                            selectedKitItem = added;
                        }
                        GUI.enabled = duplicateEnabled;
                    }
                }
                EndPanel();
            }
            DrawEntityDependencies("Kit", kit.id);
        }

        /// <summary>
        /// Shows only on the Community tab's Kits page, with a kit selected and the "kits.edit"
        /// permission.
        /// </summary>
        void DrawCommunityFooter()
        {
            if (tab != "Community" || communityPage != "Kits" || kit == null || !p.Can("kits.edit")) return;
            GUILayout.Space(8);
            GUILayout.BeginHorizontal(GUI.skin.box);
            GUILayout.Label(SavedLabel("kit", kit.id, Transport.Json(kit, false)), small, GUILayout.Width(140));
            // Sends the kit serialized as JSON with the saveKit op.
            Button("Save kit", () => Send(new Packet { op = "saveKit", json = Transport.Json(kit, false) }));
            // The copy gets a new id and a " copy" suffix and is only selected; it is not sent
            // until it is saved.
            Button("Duplicate kit", () => { var copy = Copy(kit); copy.id = Id.New(); copy.name += " copy"; SelectKit(copy); });
            // Delete sends only the kit id, then clears the selection.
            ConfirmButton("Delete kit", () => { Send(new Packet { op = "deleteKit", id = kit.id }); SelectKit(null); });
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Rebuilds the id lookup when Catalog.Entries is a different list instance from the last
        /// one seen, and later duplicate ids overwrite earlier ones. Returns null for a null or
        /// unknown prefab.
        /// </summary>
        Content KitCatalogContent(string prefab)
        {
            if (!ReferenceEquals(kitCatalogEntries, p.Catalog.Entries))
            {
                kitCatalogEntries = p.Catalog.Entries;
                kitCatalog.Clear();
                foreach (var entry in kitCatalogEntries) kitCatalog[entry.id] = entry;
            }
            return prefab != null && kitCatalog.TryGetValue(prefab, out var content) ? content : null;
        }

        string KitContentName(string prefab)
        {
            // Falls back to the raw prefab id when the catalog has no entry for it.
            return KitCatalogContent(prefab)?.name ?? prefab;
        }

        /// <summary>
        /// Draws the item's icon from its ItemDrop component. It returns without drawing when there
        /// is no catalog entry, no ItemDrop, no icons or no sprite.
        /// </summary>
        void DrawKitItemIcon(Rect rect, string prefab)
        {
            var content = KitCatalogContent(prefab);
            // Uses Unity's object truth test, so a destroyed prefab or component counts as
            // missing.
            var itemDrop = content?.prefab && content.prefab.GetComponent<ItemDrop>() is ItemDrop drop ? drop : null;
            var icons = !itemDrop ? null : itemDrop.m_itemData?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0) return;
            // The item variant is clamped to the icon array, so an out-of-range variant uses the
            // first or last icon.
            var sprite = icons[Mathf.Clamp(itemDrop.m_itemData.m_variant, 0, icons.Length - 1)];
            if (!sprite) return;
            var texture = sprite.texture;
            var source = sprite.textureRect;
            // Converts the sprite's pixel rect into 0–1 texture coordinates, so only that sprite's
            // region of a shared texture is drawn.
            GUI.DrawTextureWithTexCoords(rect, texture, new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height));
        }

        void SetupMenuTheme() { BuildMenuTheme(); }

        /// <summary>
        /// Returns the text width rounded up plus 4, and at least the minimum. The style defaults
        /// to the menu skin's button, or the default skin's button when no menu skin exists.
        /// </summary>
        float TextButtonWidth(string text, float minimum = 0f, GUIStyle style = null)
        {
            if (style == null) style = menuSkin ? menuSkin.button : GUI.skin.button;
            return Mathf.Max(minimum, Mathf.Ceil(style.CalcSize(new GUIContent(text)).x) + 4f);
        }
        /// <summary>
        /// Measures at the given width, so wrapped text gives a taller result, then adds 2 and
        /// applies the minimum.
        /// </summary>
        float TextButtonHeight(string text, float width, float minimum = 0f, GUIStyle style = null)
        {
            if (style == null) style = menuSkin ? menuSkin.button : GUI.skin.button;
            return Mathf.Max(minimum, Mathf.Ceil(style.CalcHeight(new GUIContent(text), width)) + 2f);
        }

        /// <summary>
        /// Copies the default button with word wrap and rounded textures. The "on" states, used
        /// when a toggle is on, show the selection colour as text over the panel fill.
        /// </summary>
        GUIStyle ButtonStyle(Color fill, Color border, Color selection)
        {
            var style = new GUIStyle(GUI.skin.button) { font = BodyFont, fontSize = MenuTextSize, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, richText = false, wordWrap = true, fixedWidth = 0f, fixedHeight = 0f, border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(12, 12, 6, 6), margin = new RectOffset(2, 2, 3, 3) };
            style.normal.background = ThemedTexture(fill, Color.Lerp(fill, border, 0.4f), 5f); style.normal.textColor = Theme.Text;
            style.hover.background = ThemedTexture(Theme.Hover, selection, 5f); style.hover.textColor = Color.white;
            style.active.background = ThemedTexture(Theme.Raised, selection, 5f); style.active.textColor = Color.white;
            style.focused.background = style.hover.background; style.focused.textColor = Color.white;
            style.onNormal.background = ThemedTexture(Theme.Panel, selection, 5f); style.onNormal.textColor = selection;
            style.onHover.background = style.hover.background; style.onHover.textColor = Color.white;
            style.onActive.background = style.active.background; style.onActive.textColor = Color.white;
            style.onFocused.background = style.focused.background;
            return style;
        }
        /// <summary>
        /// The border slices equal the radius, so the rounded corners are not stretched when the
        /// panel resizes.
        /// </summary>
        GUIStyle PanelStyle(Color fill, Color border, int radius)
        {
            return new GUIStyle { border = new RectOffset(radius, radius, radius, radius), padding = new RectOffset(12, 12, 10, 10), margin = new RectOffset(2, 2, 4, 6), normal = { background = ThemedTexture(fill, border, radius), textColor = Theme.Text } };
        }
        /// <summary>
        /// Draws a 48 px rounded rectangle and caches it under a key of fill, border, radius and
        /// the grain setting. A cached texture is reused only if it has not been destroyed.
        /// </summary>
        Texture2D ThemedTexture(Color fill, Color border, float radius)
        {
            var key = ColorUtility.ToHtmlStringRGBA(fill) + ColorUtility.ToHtmlStringRGBA(border) + radius + p.MenuGrain.Value;
            if (themeTextures.TryGetValue(key, out var cached) && cached) return cached;
            const int size = 48;
            var texture = KeepUiAsset(new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp });
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The distance to the rectangle's inner core, negative inside it, per axis.
                    float horizontal = Mathf.Abs(x + .5f - size / 2f) - (size / 2f - radius);
                    float vertical = Mathf.Abs(y + .5f - size / 2f) - (size / 2f - radius);
                    // Signed distance to the rounded rectangle. For the pixel at x = y = 23 with
                    // radius 5, each axis gives |23.5 - 24| - 19 = -18.5, so distance = -18.5 - 5
                    // = -23.5, deep inside.
                    float distance = new Vector2(Mathf.Max(horizontal, 0), Mathf.Max(vertical, 0)).magnitude + Mathf.Min(Mathf.Max(horizontal, vertical), 0) - radius;
                    // Pixels at distance -1 or more are pure border, pixels at -2 or less are pure
                    // fill, and the pixels between blend the two.
                    var color = Color.Lerp(border, fill, Mathf.Clamp01(-distance - 1f));
                    // Grain applies only more than 2 px inside the edge, and never with the High
                    // Contrast theme.
                    if (p.MenuGrain.Value && p.MenuTheme.Value != "High Contrast" && distance < -2f)
                    {
                        // A fixed pattern of the pixel position, shifting each channel by at most
                        // about ±0.0125.
                        float grain = ((x * 17 + y * 31 + y / 4 * 13) % 23 / 23f - 0.5f) * 0.025f;
                        color.r += grain; color.g += grain; color.b += grain;
                    }
                    // Alpha fades across the edge: distance -0.5 is opaque and +0.5 is
                    // transparent.
                    color.a *= Mathf.Clamp01(.5f - distance);
                    pixels[y * size + x] = color;
                }
            }
            texture.SetPixels(pixels); texture.Apply(); themeTextures[key] = texture; return texture;
        }
        void SetTrack(GUIStyle style, bool vertical)
        {
            // Tracks are 14 px thick along the cross axis, and their length follows the layout.
            style.normal.background = ThemedTexture(Theme.Background, Theme.Border, 4); style.border = new RectOffset(5, 5, 5, 5); style.padding = new RectOffset(1, 1, 1, 1); style.margin = new RectOffset(3, 3, 3, 3); style.overflow = new RectOffset(); style.contentOffset = Vector2.zero;
            if (vertical) { style.fixedWidth = 14f; style.fixedHeight = 0f; } else { style.fixedHeight = 14f; style.fixedWidth = 0f; }
        }
        void SetThumb(GUIStyle style, bool vertical, bool scrollbar = false)
        {
            style.normal.background = ThemedTexture(Theme.Border, Theme.Border, 4); style.hover.background = ThemedTexture(Theme.Accent, Theme.Accent, 4); style.active.background = style.hover.background;
            style.border = new RectOffset(5, 5, 5, 5); style.padding = new RectOffset(); style.margin = new RectOffset(); style.overflow = new RectOffset(); style.contentOffset = Vector2.zero;
            // Scrollbar thumbs keep their length free, while slider thumbs are fixed at 12×12.
            if (vertical) { style.fixedWidth = 12f; style.fixedHeight = scrollbar ? 0f : 12f; } else { style.fixedHeight = 12f; style.fixedWidth = scrollbar ? 0f : 12f; }
        }
        void BeginPanel()
        {
            GUILayout.BeginVertical(framedPanel, GUILayout.ExpandWidth(true));
        }
        void EndPanel()
        {
            GUILayout.EndVertical();
        }
        /// <summary>
        /// Uses the stored state when there is one, otherwise the default. A click flips it, saves
        /// the states, and clears focus so focused fields inside the section don't keep stale edit
        /// text.
        /// </summary>
        bool Section(string key, string text, bool expanded = true, string summary = "")
        {
            LoadSections();
            bool open = sectionStates.TryGetValue(key, out bool stored) ? stored : expanded;
            string heading = (open ? "▾  " : "▸  ") + text + (summary != "" ? "  ·  " + summary : "");
            float height = TextButtonHeight(heading, MenuContentWidth, 34f, sectionStyle);
            if (GUILayout.Button(heading, sectionStyle, GUILayout.MinWidth(0f), GUILayout.MinHeight(height)))
            {
                open = !open; sectionStates[key] = open; SaveSections(); GUI.FocusControl(null);
            }
            return open;
        }
        void LoadSections()
        {
            // The flag is set before reading, so a failed or disabled load is not attempted again.
            // Stored values override the defaults passed to Section.
            if (sectionsLoaded) return;
            sectionsLoaded = true;
            if (!p.RememberSections.Value) return;
            try { if (!File.Exists(SectionsPath)) return; foreach (var stored in Transport.Parse<Dictionary<string, bool>>(File.ReadAllText(SectionsPath)) ?? new Dictionary<string, bool>()) sectionStates[stored.Key] = stored.Value; }
            catch (Exception e) { p.LogWarning("Could not read menu preferences: " + e.Message); }
        }
        void SaveSections()
        {
            if (!p.RememberSections.Value) return;
            // Creates the folder first. Failures are only logged, and the states stay in memory.
            try { Directory.CreateDirectory(Path.GetDirectoryName(SectionsPath)); File.WriteAllText(SectionsPath, Transport.Json(sectionStates, true)); }
            catch (Exception e) { p.LogWarning("Could not save menu preferences: " + e.Message); }
        }

        void DrawMenuFrame(Rect rect)
        {
            DrawNorseFrame(rect);
        }

        /// <summary>
        /// Lays the node palette out in rows of NodeShortcutColumns and pads the last row with
        /// empty expanding labels, so every button keeps the same width. With 7 kinds and 3
        /// columns, the rows are 3, 3, and 1 button plus 2 blanks.
        /// </summary>
        void DrawNodeShortcuts()
        {
            var palette = NodeCatalog.Palette().ToArray();
            int columns = NodeShortcutColumns;
            for (int start = 0; start < palette.Length; start += columns)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < columns; column++)
                {
                    int paletteIndex = start + column;
                    if (paletteIndex >= palette.Length) GUILayout.Label("", GUILayout.ExpandWidth(true));
                    else
                    {
                        var definition = palette[paletteIndex];
                        var old = GUI.backgroundColor; GUI.backgroundColor = NodeColor(new Node { kind = definition.Kind });
                        // This width only estimates the button height for wrapped labels; layout
                        // still sizes the buttons through ExpandWidth.
                        float shortcutWidth = Mathf.Max(48f, ContentPanelWidth / columns - 8f);
                        float shortcutHeight = TextButtonHeight(NodeCatalog.PaletteLabel(definition, false), shortcutWidth, 30f, nodeShortcut);
                        // Each button is tinted with its node kind's colour, and a click adds a
                        // node of that kind.
                        if (GUILayout.Button(new GUIContent(NodeCatalog.PaletteLabel(definition, false), definition.Help), nodeShortcut, GUILayout.MinHeight(shortcutHeight), GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true))) AddNode(definition.Kind);
                        GUI.backgroundColor = old;
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6f);
        }
    }
}
