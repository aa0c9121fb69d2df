/*
 * Draws the admin menu's themed IMGUI controls and builds the skin they use. BuildMenuTheme turns
 * the appearance settings into menuSkin and a set of derived styles. It resolves fonts first,
 * releases the previous theme's assets, and swaps GUI.skin only for the length of the build. The
 * Theme and ThemeKey properties derive their values from the p.Menu* settings. The control helpers
 * then measure and lay out tabs, checkboxes, button rows and switch grids against
 * MenuContentWidth. Each helper saves and restores GUI.enabled so that per-item disabling does not
 * leak to later controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    /// <summary>
    /// Lays out tabs in rows of equal-width cells and returns the clicked index, or the incoming
    /// selection if nothing was clicked. Cell width comes from the widest label plus 8. For
    /// example, with MenuContentWidth 500 and a widest label of 120, (506 / 126) floors to 4
    /// columns, capped at maxPerRow and the label count. Each cell is then (500 - 18) / 4 = 120.5
    /// wide. All rows share the height of the tallest wrapped label, with minimumHeight as the
    /// floor.
    /// </summary>
    int EqualColumnTabs(int selected, string[] labels, int maxPerRow = 4,
        float minimumHeight = 36f, Func<int, bool> allowed = null)
    {
        // With no labels there is nothing to draw, so the selection passes through unchanged.
        if (labels == null || labels.Length == 0) return selected;
        // The aligned styles are copied from playerTabStyle and rebuilt only when BuildMenuTheme
        // has replaced that style object, so a theme change reaches the tabs on the next call.
        if (alignedTabSource != playerTabStyle)
        {
            alignedTabSource = playerTabStyle;
            alignedTabStyle = new GUIStyle(playerTabStyle)
            {
                margin = new RectOffset(), padding = new RectOffset(10, 10, 6, 6),
                wordWrap = true, fixedHeight = 0, alignment = TextAnchor.MiddleCenter
            };
            alignedTabSelected = new GUIStyle(alignedTabStyle);
            alignedTabSelected.normal.background = playerTabSelected.normal.background;
            alignedTabSelected.normal.textColor = Theme.Accent;
        }

        float cellMinimum = labels.Max(label =>
            alignedTabSelected.CalcSize(new GUIContent(label)).x) + 8f;
        // The 6 added to the width and to each cell accounts for the 6-pixel gaps, since n cells
        // have only n - 1 gaps between them.
        int columns = Mathf.Clamp(Mathf.FloorToInt((MenuContentWidth + 6f) /
            (cellMinimum + 6f)), 1, Math.Min(maxPerRow, labels.Length));
        float cellWidth = (MenuContentWidth - 6f * (columns - 1)) / columns;
        float rowHeight = Math.Max(minimumHeight, labels.Max(label =>
            alignedTabSelected.CalcHeight(new GUIContent(label), cellWidth)));
        bool enabled = GUI.enabled;
        for (int first = 0; first < labels.Length; first += columns)
        {
            // Each row reserves a full-width rect. The per-cell width is recomputed from the rect
            // actually given, which can differ from MenuContentWidth.
            Rect row = GUILayoutUtility.GetRect(0f, 0f, rowHeight, rowHeight,
                GUILayout.ExpandWidth(true));
            float width = Math.Max(1f, (row.width - 6f * (columns - 1)) / columns);
            for (int index = first; index < Math.Min(first + columns, labels.Length); index++)
            {
                // The allowed predicate can disable single tabs, but never enables one when the
                // surrounding GUI is already disabled.
                GUI.enabled = enabled && (allowed == null || allowed(index));
                if (GUI.Button(new Rect(row.x + (index - first) * (width + 6f),
                    row.y, width, row.height), labels[index],
                    selected == index ? alignedTabSelected : alignedTabStyle))
                    selected = index;
            }

            // Restored after every row so the last disabled tab does not affect the spacing or the
            // controls that follow.
            GUI.enabled = enabled;
            if (first + columns < labels.Length) GUILayout.Space(6f);
        }

        return selected;
    }

    /// <summary>
    /// Lazily builds the checkbox label, check mark and box textures. They are rebuilt whenever the
    /// active skin's label style is a different object, which happens after BuildMenuTheme creates
    /// a new menuSkin.label. The code copies small and reads Theme, so the menu theme must already
    /// be built.
    /// </summary>
    void MenuToggleStyles()
    {
        if (checkLabelSource != GUI.skin.label)
        {
            checkLabelSource = GUI.skin.label;
            // The 32-pixel left padding leaves room for the 20-pixel box that MenuToggle draws at
            // x + 2.
            checkLabelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(32, 6, 5, 5),
                margin = new RectOffset(0, 0, 3, 3), wordWrap = true,
                fixedWidth = 0, fixedHeight = 0
            };
            checkLabelStyle.hover.textColor = Color.white;
            checkLabelStyle.onNormal.textColor = Theme.Text;
            checkLabelStyle.onHover.textColor = Color.white;
            checkMarkStyle = new GUIStyle(small)
            {
                font = ReadableFont(), fontSize = 18, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, padding = new RectOffset()
            };
            checkMarkStyle.normal.textColor = Theme.Accent;
            checkOffTexture = ThemedTexture(Theme.Background, Theme.Border, 4f);
            checkOnTexture = ThemedTexture(Theme.Background, Theme.Accent, 4f);
        }
    }

    /// <summary>
    /// Returns the width a checkbox needs for its text on one line. The measurement includes the 32
    /// + 6 padding, is rounded up and gets 4 extra pixels, and is never below minimum.
    /// </summary>
    float MenuToggleWidth(string text, float minimum = 0f)
    {
        MenuToggleStyles();
        return Mathf.Max(minimum, Mathf.Ceil(checkLabelStyle.CalcSize(new GUIContent(text)).x) + 4f);
    }

    /// <summary>
    /// Measures the wrapped height at the given width rather than at the full content width, so
    /// narrow grid cells grow taller for long labels. The result is never below 30 pixels.
    /// </summary>
    bool MenuToggleAtWidth(bool value, string text, float width)
    {
        MenuToggleStyles();
        float height = Mathf.Max(30f,
            checkLabelStyle.CalcHeight(new GUIContent(text), width) + 2f);
        return MenuToggle(value, text, GUILayout.Width(width), GUILayout.MinHeight(height));
    }

    /// <summary>
    /// Draws a checkbox as a toggle-styled label with a painted box and tick, and returns the new
    /// state. Caller options are appended after the defaults of zero minimum width, a measured
    /// minimum height and expanding width.
    /// </summary>
    bool MenuToggle(bool value, string text, params GUILayoutOption[] options)
    {
        MenuToggleStyles();
        float height = Mathf.Max(30f,
            checkLabelStyle.CalcHeight(new GUIContent(text), MenuContentWidth) + 2f);
        var controlOptions = new List<GUILayoutOption>
            { GUILayout.MinWidth(0), GUILayout.MinHeight(height), GUILayout.ExpandWidth(true) };
        controlOptions.AddRange(options);
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), checkLabelStyle,
            controlOptions.ToArray());
        // The toggle itself handles clicks over the whole rect, including the text. The box and
        // tick are only decoration drawn on top.
        bool next = GUI.Toggle(rect, value, text, checkLabelStyle);
        // A 20×20 box, 2 pixels in from the left and vertically centred. For a 30-pixel-high row,
        // y is rect.y + 5.
        var checkRect = new Rect(rect.x + 2f, rect.y + (rect.height - 20f) / 2f, 20f, 20f);
        // Drawing happens only on Repaint, and it uses the value after this frame's click, so the
        // tick matches the returned state at once.
        if (Event.current.type == EventType.Repaint)
        {
            GUI.DrawTexture(checkRect, next ? checkOnTexture : checkOffTexture);
            if (next) GUI.Label(checkRect, "✓", checkMarkStyle);
        }

        return next;
    }

    /// <summary>
    /// Shorthand for a button row in which every button is enabled.
    /// </summary>
    void ActionButtons(params (string, Action)[] actions) => ActionButtons(null, actions);

    /// <summary>
    /// Lays out buttons that all share one width: the widest label's button width, capped at the
    /// content width. Rows wrap when the next button would not fit. With content 400 and width 120,
    /// three buttons use 120 + 126 + 126 = 372, so a fourth (498) starts a new row. Clicks are
    /// passed to WorkshopAction rather than calling the callback directly.
    /// </summary>
    void ActionButtons(Func<int, bool> allowed, params (string, Action)[] actions)
    {
        if (actions.Length == 0) return;
        float used = 0;
        float width = Mathf.Min(MenuContentWidth,
            actions.Max(action => TextButtonWidth(action.Item1)));
        bool enabled = GUI.enabled;
        GUILayout.BeginHorizontal();
        for (int index = 0; index < actions.Length; index++)
        {
            (string label, Action callback) = actions[index];

            // The used > 0 check means the first button of a row is always placed, even if it
            // alone fills the width, so this never opens empty rows.
            if (used > 0 && used + 6f + width > MenuContentWidth)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                used = 0;
            }

            if (used > 0)
            {
                GUILayout.Space(6f);
                used += 6f;
            }

            GUI.enabled = enabled && (allowed == null || allowed(index));
            float height = TextButtonHeight(label, width);
            if (GUILayout.Button(label, GUILayout.Width(width), GUILayout.MinHeight(height)))
                WorkshopAction(callback);
            GUI.enabled = enabled;
            used += width;
        }

        // The trailing flexible space keeps a short last row packed to the left instead of
        // stretched.
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Draws on/off switches in a grid of 170-pixel checkboxes, with one column per 180 pixels of
    /// content, clamped to 1–4. At a width of 700 that gives 3 columns. Each tuple is a label, the
    /// current state and an action key. Power(action, newState) is called only for a switch whose
    /// state changed this frame.
    /// </summary>
    void DrawPowerSwitches(params (string, bool, string)[] switches)
    {
        int columns = Mathf.Clamp(Mathf.FloorToInt(MenuContentWidth / 180f), 1, 4);
        for (int first = 0; first < switches.Length; first += columns)
        {
            GUILayout.BeginHorizontal();
            for (int index = first; index < Math.Min(first + columns, switches.Length); index++)
            {
                (string name, bool value, string action) = switches[index];
                bool next = MenuToggleAtWidth(value, name, 170f);
                if (next != value) Power(action, next);
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Caches the palette and rebuilds it only when the theme name or accent setting changes,
    /// compared through a joined key string.
    /// </summary>
    Palette Theme
    {
        get
        {
            string key = $"{p.MenuTheme.Value}|{p.MenuAccent.Value}";
            if (currentPalette == null || key != paletteKey)
            {
                currentPalette = new Palette(InterfaceThemes.Find(p.MenuTheme.Value), p.MenuAccent.Value);
                paletteKey = key;
            }

            return currentPalette;
        }
    }

    /// <summary>
    /// Scales the configured font size by screen height relative to 1080, never shrinking it and
    /// growing it by at most 30 percent. Size 14 at 1440 pixels gives a ratio of 1.33, clamped to
    /// 1.3, so 18.2 rounds to 18. At 720 pixels it stays 14.
    /// </summary>
    int MenuTextSize => Mathf.RoundToInt(p.MenuFontSize.Value *
                                         Mathf.Clamp(Screen.height / 1080f, 1f, 1.3f));

    /// <summary>
    /// Joins every setting that affects the built skin. BuildMenuTheme stores it as themeKey at the
    /// end of a completed build.
    /// </summary>
    string ThemeKey => $"{p.MenuTheme.Value}|{p.MenuAccent.Value}|{p.MenuTypeface.Value}|{p.MenuGrain.Value}|{
        MenuTextSize}|{p.MenuButtonBorders.Value}";

    /// <summary>
    /// Looks through all loaded fonts for a regular-weight one whose name contains "Averia",
    /// skipping bold and italic faces by name. If none exists, it falls back to an OS serif font at
    /// size 18. The result is cached, and Unity's object truthiness also re-runs the search if the
    /// font was destroyed.
    /// </summary>
    Font ValheimFont()
    {
        if (!valheimFont)
        {
            valheimFont = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(font => font &&
                font.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 &&
                font.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) < 0 &&
                font.name.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) < 0);
            if (!valheimFont)
                valheimFont = this.KeepUiAsset(Font.CreateDynamicFontFromOSFont(
                    ["Georgia", "DejaVu Serif", "Arial"], 18));
        }

        return valheimFont;
    }

    /// <summary>
    /// Prefers the font of the cloned source skin. Otherwise it creates and caches a sans-serif OS
    /// font.
    /// </summary>
    Font ReadableFont()
    {
        if (sourceSkin && sourceSkin.font) return sourceSkin.font;
        if (!readableFont)
            readableFont = this.KeepUiAsset(Font.CreateDynamicFontFromOSFont(
                ["Arial", "Liberation Sans", "DejaVu Sans"], 16));
        return readableFont;
    }

    /// <summary>
    /// Gives text fields a separate dynamic font, or falls back to ReadableFont if creation fails.
    /// Digits, separators, signs and exponent letters are requested into the font texture at size
    /// 16 so numeric input has these glyphs ready.
    /// </summary>
    Font InputFont()
    {
        if (!editableFont)
        {
            editableFont = this.KeepUiAsset(Font.CreateDynamicFontFromOSFont(
                ["Arial", "Liberation Sans", "DejaVu Sans"], 16));
            if (!editableFont) editableFont = ReadableFont();
            if (editableFont && editableFont.dynamic)
                editableFont.RequestCharactersInTexture("0123456789.,+-eE", 16);
        }

        return editableFont;
    }

    /// <summary>
    /// Any typeface value other than exactly "Readable" selects the Valheim font.
    /// </summary>
    Font BodyFont => p.MenuTypeface.Value == "Readable" ? ReadableFont() : ValheimFont();

    /// <summary>
    /// Destroys every still-live object recorded in themeAssets, then empties that list and the
    /// themeTextures collection.
    /// </summary>
    void DisposeThemeAssets()
    {
        foreach (Object asset in themeAssets)
            if (asset) Object.Destroy(asset);
        themeAssets.Clear();
        themeTextures.Clear();
    }

    /// <summary>
    /// Rebuilds the whole menu skin from current settings. The fonts are resolved before the
    /// previous assets are released. menuSkin's styles are then derived from the cloned sourceSkin,
    /// and the dependent style groups are built. Everything runs inside try/finally, so
    /// buildingTheme is cleared and the caller's GUI.skin comes back even if a step throws.
    /// appearanceRevision only advances when the whole build completes.
    /// </summary>
    void BuildMenuTheme()
    {
        // The source skin is cloned once, from whichever skin is active on the first build, and
        // reused so later rebuilds never copy an already-themed skin.
        if (!sourceSkin) sourceSkin = this.KeepUiAsset(Object.Instantiate(GUI.skin));
        ValheimFont();
        ReadableFont();
        InputFont();
        DisposeThemeAssets();
        buildingTheme = true;
        GUISkin previous = GUI.skin;
        try
        {
            GUI.skin = sourceSkin;
            menuSkin.font = BodyFont;
            menuSkin.label = new GUIStyle(sourceSkin.label)
            {
                font = BodyFont, fontSize = MenuTextSize, wordWrap = true,
                richText = false, fixedWidth = 0, fixedHeight = 0, stretchWidth = true,
                padding = new RectOffset(0, 0, 3, 3)
            };
            menuSkin.label.normal.textColor = Theme.Text;
            menuSkin.button = ButtonStyle(Theme.Raised, Theme.Border, Theme.Accent);
            // Without borders, the fill colour is passed as both colours, so buttons get a plain
            // raised background.
            if (!p.MenuButtonBorders.Value)
                menuSkin.button.normal.background = ThemedTexture(Theme.Raised, Theme.Raised, 7f);
            menuSkin.box = PanelStyle(Theme.Panel, Theme.Border, 6);
            menuSkin.box.font = BodyFont;
            menuSkin.box.fontSize = MenuTextSize;
            menuSkin.box.wordWrap = true;
            menuSkin.box.richText = false;
            menuSkin.window = PanelStyle(Theme.Background, Theme.Accent, 8);
            menuSkin.window.padding = new RectOffset();
            // The frame and framed panel are copied after window and box are themed, so they
            // inherit those colours and textures.
            frameStyle = new GUIStyle(menuSkin.window);
            framedPanel = new GUIStyle(menuSkin.box) { padding = new RectOffset(14, 14, 11, 11),
                margin = new RectOffset(0, 0, 4, 8) };
            iconButtonStyle = new GUIStyle(menuSkin.button) { padding = new RectOffset(4, 4, 3, 3),
                fixedWidth = 0, fixedHeight = 0 };
            menuSkin.textField = new GUIStyle(menuSkin.button)
            {
                font = InputFont(), alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Normal, richText = false,
                padding = new RectOffset(10, 10, 6, 6), wordWrap = false
            };
            menuSkin.textField.normal.background = ThemedTexture(Theme.Background,
                Color.Lerp(Theme.Background, Theme.Border, .6f), 5f);
            menuSkin.textField.focused.background = ThemedTexture(Theme.Panel, Theme.Accent, 5f);
            menuSkin.textField.hover.background = ThemedTexture(Theme.Panel, Theme.Border, 5f);
            // Pressing a field shows the same texture as focus, so there is no flash between click
            // and focus.
            menuSkin.textField.active.background = menuSkin.textField.focused.background;
            // Copied from the finished text field, so areas keep its font and backgrounds but wrap
            // and top-align.
            menuSkin.textArea = new GUIStyle(menuSkin.textField)
            {
                wordWrap = true, alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(10, 10, 8, 8)
            };
            menuSkin.toggle = new GUIStyle(sourceSkin.toggle)
            {
                font = BodyFont, fontSize = MenuTextSize,
                alignment = TextAnchor.MiddleLeft, padding = new RectOffset(24, 6, 6, 6),
                wordWrap = true,
                fixedWidth = 0,
                fixedHeight = 0
            };
            menuSkin.toggle.normal.textColor = Theme.Text;
            menuSkin.toggle.onNormal.textColor = Theme.Accent;
            ThemedTexture(Theme.Background, Theme.Accent, 4f);
            foreach ((GUIStyle style, bool vertical) in new[]
                     {
                         (menuSkin.horizontalSlider, false), (menuSkin.verticalSlider, true),
                         (menuSkin.horizontalScrollbar, false), (menuSkin.verticalScrollbar, true)
                     })
                SetTrack(style, vertical);

            SetThumb(menuSkin.horizontalSliderThumb, false);
            SetThumb(menuSkin.verticalSliderThumb, true);
            SetThumb(menuSkin.horizontalScrollbarThumb, false, true);
            SetThumb(menuSkin.verticalScrollbarThumb, true, true);
            // We do not draw scrollbar arrows. Remove those parts completely for predictable hit testing.
            foreach (GUIStyle arrow in new[]
                     {
                         menuSkin.horizontalScrollbarLeftButton, menuSkin.horizontalScrollbarRightButton,
                         menuSkin.verticalScrollbarUpButton, menuSkin.verticalScrollbarDownButton
                     })
            {
                arrow.fixedWidth = arrow.fixedHeight = 0;
                // GUIStyleState is a reference type, so clearing backgrounds through these locals
                // changes the arrow styles themselves.
                GUIStyleState normal = arrow.normal, hover = arrow.hover, active = arrow.active;
                normal.background = hover.background = active.background = null;
                arrow.margin = arrow.overflow = new RectOffset();
                arrow.padding = arrow.border = new RectOffset();
                arrow.contentOffset = Vector2.zero;
            }

            // A blank scroll view style with only 4 pixels of right padding, keeping content clear
            // of the vertical scrollbar.
            menuSkin.scrollView = new GUIStyle { padding = new RectOffset(0, 4, 0, 0) };
            title = new GUIStyle(menuSkin.label)
            {
                font = ValheimFont(), fontSize = MenuTextSize + 10,
                fontStyle = FontStyle.Bold, wordWrap = false
            };
            title.normal.textColor = Theme.Accent;
            heading = new GUIStyle(menuSkin.label)
            {
                font = ValheimFont(), fontSize = MenuTextSize + 4,
                fontStyle = FontStyle.Bold
            };
            heading.normal.textColor = Theme.Text;
            // Small text is one size below body text, but never below 11.
            small = new GUIStyle(menuSkin.label)
            { fontSize = Math.Max(11, MenuTextSize - 1) };
            small.normal.textColor = Theme.Muted;
            sectionStyle = new GUIStyle(menuSkin.button)
            {
                alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
                padding = new RectOffset(11, 11, 8, 8), margin = new RectOffset(0, 0, 8, 2)
            };
            sectionStyle.normal.background = ThemedTexture(Theme.Raised, Theme.Raised, 5f);
            // Without borders, section headers use the panel colour instead of the raised colour.
            if (!p.MenuButtonBorders.Value)
                sectionStyle.normal.background = ThemedTexture(Theme.Panel, Theme.Panel, 5f);
            navStyle = NavigationStyle();
            navSelected = new GUIStyle(navStyle);
            navSelected.normal.background = ThemedTexture(Theme.Hover, Theme.Hover, 5f);
            navSelected.normal.textColor = Theme.Accent;
            navSelected.fontStyle = FontStyle.Bold;
            mutedBadge = new GUIStyle(small)
            { alignment = TextAnchor.MiddleRight, padding = new RectOffset(8, 8, 4, 4) };
            stateBadge = new GUIStyle(small)
            { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            stateBadge.normal.textColor = Theme.Accent;
            playerTabStyle = new GUIStyle(menuSkin.button)
            { font = ValheimFont(), fontSize = MenuTextSize + 2, fontStyle = FontStyle.Bold };
            playerTabSelected = new GUIStyle(playerTabStyle);
            playerTabSelected.normal.background = menuSkin.button.onNormal.background;
            playerTabSelected.normal.textColor = Theme.Accent;
            // Copies heading but fixes the size at 23, so it does not follow the text size
            // setting.
            runeStyle = new GUIStyle(heading)
            { alignment = TextAnchor.MiddleCenter, fontSize = 23 };
            runeStyle.normal.textColor = Theme.Accent;

            // These shared textures are recoloured in place rather than replaced.
            Recolor(background, Theme.Background);
            Recolor(panel, Theme.Panel);
            Recolor(accent, Theme.Accent);
            nodeStyle = new GUIStyle(menuSkin.box)
            {
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(10, 8, 7, 5)
            };
            // These cached styles and the measured width are reset along with the rebuild.
            entityRowStyle = null;
            inventoryTextStyle = null;
            inventoryTextWidth = 0;
            if (npcPreviewCamera) npcPreviewCamera.backgroundColor = Theme.Panel;
            // menuSkin is made active before the graph, dialogue and trader styles are set up, so
            // code in those steps that reads GUI.skin sees the new skin.
            GUI.skin = menuSkin;
            SetupGraphStyles();
            // Must follow SetupGraphStyles because it recolours styles created there, and it reads
            // navStyle, which is assigned above.
            ThemeGraphStyles();
            speechStyle = null;
            DialogueStyles();
            SetupTraderStyles();
            menuSkin.settings.cursorColor = Theme.Text;
            menuSkin.settings.selectionColor =
                new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, .38f);
            themeFont = p.MenuFontSize.Value;
            themeAccent = p.MenuAccent.Value;
            themeKey = ThemeKey;
            appearanceRevision++;
        }
        finally
        {
            buildingTheme = false;
            GUI.skin = previous;
        }
    }

    /// <summary>
    /// Writes only pixel (0,0) and uploads it with Apply, so it fully recolours a one-pixel
    /// texture. Null or destroyed textures are skipped.
    /// </summary>
    static void Recolor(Texture2D texture, Color color)
    {
        if (!texture) return;
        texture.SetPixel(0, 0, color);
        texture.Apply();
    }

    void ThemeGraphStyles()
    {
        graphTitle.normal.textColor = Theme.Text;
        graphPreview.normal.textColor = Theme.Muted;
        graphOverviewTitle.normal.textColor = Theme.Muted;
        cardLabel.normal.textColor = Theme.Text;
        graphHeader.normal.textColor = Theme.Background;
        cardInput.normal.background = ThemedTexture(Theme.Background, Theme.Border, 5f);
        cardInput.normal.textColor = Theme.Text;
        cardInput.focused.background = ThemedTexture(Theme.Panel, Theme.Accent, 5f);
        cardInput.focused.textColor = Theme.Text;
        // cardArea and dropdownInput are copied after cardInput is recoloured, so they pick up the
        // new backgrounds and text colours.
        cardArea = new GUIStyle(cardInput)
        {
            wordWrap = true, alignment = TextAnchor.UpperLeft,
            padding = new RectOffset(8, 8, 7, 7)
        };
        cardSelect.normal.background = ThemedTexture(Theme.Raised, Theme.Border, 5f);
        cardSelect.normal.textColor = Theme.Text;
        cardSelect.hover.background = ThemedTexture(Theme.Hover, Theme.Accent, 5f);
        cardSelect.active.background = cardSelect.hover.background;
        dropdownButton = new GUIStyle(cardSelect) { padding = new RectOffset(8, 8, 3, 3) };
        dropdownInput = new GUIStyle(cardInput);
        graphLibraryButton = new GUIStyle(navStyle) { fontStyle = FontStyle.Normal };
        graphLibrarySelected = new GUIStyle(graphLibraryButton);
        graphLibrarySelected.normal.background = ThemedTexture(Theme.Hover, Theme.Hover, 5f);
        graphLibrarySelected.normal.textColor = Theme.Accent;
    }

    /// <summary>
    /// Creates a left-aligned list-item style with no normal background, so unselected entries
    /// blend into the panel. Hover and focus share one texture.
    /// </summary>
    GUIStyle NavigationStyle()
    {
        var style = new GUIStyle(menuSkin.button)
        {
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(11, 10, 8, 8),
            margin = new RectOffset(0, 0, 2, 3)
        };
        style.normal.background = null;
        style.hover.background = ThemedTexture(Theme.Raised, Theme.Raised, 5f);
        style.active.background = ThemedTexture(Theme.Hover, Theme.Hover, 5f);
        style.focused.background = style.hover.background;
        return style;
    }

    /// <summary>
    /// Draws the window frame box on every event, then on Repaint only adds accent corner brackets
    /// and a thin border line along the top. The brackets are 24 pixels long, 2 pixels thick and
    /// inset 8. For a 400-pixel-wide rect at x 0, the corners are at 8 and 392, and the top line
    /// runs from 44 to 356.
    /// </summary>
    void DrawNorseFrame(Rect rect)
    {
        GUI.Box(rect, GUIContent.none, frameStyle);
        if (Event.current.type != EventType.Repaint) return;
        float inset = 8f, left = rect.x + inset, right = rect.xMax - inset,
            top = rect.y + inset, bottom = rect.yMax - inset;
        Color inlay = Theme.Accent;
        var corners = new[]
        {
            new Vector2(left, top), new Vector2(right, top), new Vector2(left, bottom),
            new Vector2(right, bottom)
        };
        foreach (Vector2 corner in corners)
        {
            // The sign points each bracket inward: left corners extend right, and top corners
            // extend down.
            int x = corner.x == left ? 1 : -1, y = corner.y == top ? 1 : -1;
            Line(corner, corner + new Vector2(x * 24f, 0), inlay, 2f);
            Line(corner, corner + new Vector2(0, y * 24f), inlay, 2f);
        }

        Line(new Vector2(left + 36f, top), new Vector2(right - 36f, top), Theme.Border, 1f);
    }

    /// <summary>
    /// Draws the appearance and scene options, writing each change straight into its config entry
    /// in the same frame.
    /// </summary>
    void AppearanceControls()
    {
        GUILayout.Label("Choose your hall", heading);
        p.MenuButtonBorders.Value = MenuToggle(p.MenuButtonBorders.Value, "Button borders");
        string[] themes = InterfaceThemes.All.Select(theme => theme.Name).ToArray();
        int selectedTheme = Array.IndexOf(themes, p.MenuTheme.Value);
        // A stored theme name missing from the list shows the first tab as selected. Because the
        // returned 0 differs from -1, that first theme is also written back to the setting.
        int nextTheme = EqualColumnTabs(Math.Max(0, selectedTheme), themes, 2, 38f);
        if (nextTheme != selectedTheme) p.MenuTheme.Value = themes[nextTheme];
        GUILayout.Space(8);
        GUILayout.Label("Accent", small);
        string[] accents = { "Theme", "Gold", "Teal", "Blue", "Copper", "Silver", "Ember" };
        int selectedAccent = Array.IndexOf(accents, p.MenuAccent.Value);
        // Accent selection uses the same index mapping and the same fallback to the first entry,
        // "Theme".
        int nextAccent = EqualColumnTabs(Math.Max(0, selectedAccent), accents, 4);
        if (nextAccent != selectedAccent) p.MenuAccent.Value = accents[nextAccent];
        GUILayout.Space(6);
        GUILayout.Label("Text style", small);
        // Typeface tab index 0 maps to "Valheim" and index 1 to "Readable".
        int selectedTypeface = p.MenuTypeface.Value == "Readable" ? 1 : 0;
        int nextTypeface = EqualColumnTabs(selectedTypeface, new[]
            { "Valheim lettering", "Readable lettering" }, 2);
        if (nextTypeface != selectedTypeface)
            p.MenuTypeface.Value = nextTypeface == 0 ? "Valheim" : "Readable";
        GUILayout.Label($"Text size  ·  {p.MenuFontSize.Value}", small);
        // The slider returns a float each frame, and rounding keeps the font size setting a whole
        // number from 11 to 18.
        p.MenuFontSize.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(p.MenuFontSize.Value, 11, 18));
        ToggleSetting(p.MenuGrain, "Subtle carved texture");
        GUILayout.Space(10);
        GUILayout.Label("Scenes", small);
        p.AllowCameraCues.Value = MenuToggle(p.AllowCameraCues.Value, "Scripted camera shots");
        p.AllowServerAudio.Value = MenuToggle(p.AllowServerAudio.Value,
            "Play audio from the server media library");
        p.AllowRemoteAudio.Value = MenuToggle(p.AllowRemoteAudio.Value, "Internet audio");
        GUILayout.Label($"Audio volume · {Mathf.RoundToInt(p.RemoteAudioVolume.Value * 100f)}%", small);
        p.RemoteAudioVolume.Value = GUILayout.HorizontalSlider(p.RemoteAudioVolume.Value, 0, 1);
        GUILayout.Label("Internet audio starts off. Camera shots can always be skipped with Esc.",
            small);
        // The server reads its own policy. Clients read the policy held in their view.
        bool policyHidesSummon = p.IsServer
            ? p.Policy.HideSummonedItemWarning
            : p.View.policy.HideSummonedItemWarning;
        bool enabled = GUI.enabled;
        GUI.enabled = enabled && !policyHidesSummon;
        // When the policy hides the warning, a disabled checkbox is shown as checked and the
        // player's own setting is left untouched.
        if (policyHidesSummon) MenuToggle(true, "Hide summoned-item warning");
        else ToggleSetting(p.HideSummonedItemWarning, "Hide summoned-item warning");
        GUI.enabled = enabled;
        GUILayout.Label(policyHidesSummon
            ? "The server hides this tooltip line. Item flags and anti-cheat checks stay unchanged."
            : "Only hides the tooltip line. Item flags and anti-cheat checks stay unchanged.", small);
        GUILayout.Label("Applies to player menus, all admin tabs, WeaverEditor, dialogue, traders and the quest tracker. Saved only on this device.", small);
    }
}
