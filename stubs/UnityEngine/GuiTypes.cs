// Stand-in for UnityEngine's IMGUI value types (GUIStyle, GUIContent, GUISkin, Event, Font, ...); the real engine can't be had here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        internal string text = "", tooltip = "";
        internal Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        internal GUIContent(Texture image) { this.image = image; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;

        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
        public float lineHeight => Mathf.Round(EffectiveFontSize * 1.25f);
        internal float CharWidth => EffectiveFontSize * (fontStyle == FontStyle.Normal ? 0.55f : 0.6f);

        // Plausible text metrics: every character is about 0.55 em wide, every line 1.25 em high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GuiRecorder.Plain(content?.text).Split('\n');
            float width = 0;
            foreach (string line in lines) width = Math.Max(width, line.Length * CharWidth);
            float w = fixedWidth > 0 ? fixedWidth : width + padding.horizontal + (content?.image != null ? lineHeight : 0);
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string[] lines = GuiRecorder.Plain(content?.text).Split('\n');
            float inner = Math.Max(1f, width - padding.horizontal);
            int count = 0;
            // A wrapped line is counted as its estimated width divided by the inner width, rounded
            // up, rather than broken at word boundaries as Unity's text layout does. For example,
            // 40 characters at size 13 are 7.15 px each, so 286 px; in 100 px of inner width that
            // counts as 3 lines.
            foreach (string line in lines)
                count += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / inner)) : 1;
            return Mathf.Ceil(count * lineHeight + padding.vertical);
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor = Color.white;
        public Color selectionColor = new Color(0.24f, 0.49f, 0.9f, 0.5f);
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box, button, toggle, label, textField, textArea, window;
        public GUIStyle horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb;
        public GUIStyle horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton;
        public GUIStyle verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton;
        public GUIStyle scrollView;
        public GUISettings settings = new GUISettings();

        /// <summary>
        /// The name argument is dropped, so these styles carry no name. Unity's GUIStyle has a name
        /// property, which GUISkin.FindStyle looks styles up by.
        /// </summary>
        static GUIStyle Make(string name, TextAnchor anchor, bool wrap, int pad, int marg)
            => new GUIStyle { alignment = anchor, wordWrap = wrap, fontSize = 13, padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1), margin = new RectOffset(marg, marg, marg, marg), normal = { textColor = Color.white } };

        internal static GUISkin CreateDefault()
        {
            var s = new GUISkin { name = "GameSkin" };
            s.box = Make("box", TextAnchor.UpperCenter, true, 4, 4);
            s.button = Make("button", TextAnchor.MiddleCenter, false, 6, 4);
            s.toggle = Make("toggle", TextAnchor.UpperLeft, false, 4, 4); s.toggle.padding.left = 15;
            s.label = Make("label", TextAnchor.UpperLeft, true, 2, 4);
            s.textField = Make("textfield", TextAnchor.UpperLeft, false, 3, 4);
            s.textArea = Make("textarea", TextAnchor.UpperLeft, true, 3, 4);
            s.window = Make("window", TextAnchor.UpperCenter, false, 8, 0); s.window.padding.top = 18;
            s.horizontalSlider = Make("horizontalslider", TextAnchor.MiddleLeft, false, 0, 4); s.horizontalSlider.fixedHeight = 12;
            s.horizontalSliderThumb = Make("horizontalsliderthumb", TextAnchor.MiddleLeft, false, 0, 0); s.horizontalSliderThumb.fixedWidth = 12;
            s.verticalSlider = Make("verticalslider", TextAnchor.MiddleLeft, false, 0, 4); s.verticalSlider.fixedWidth = 12;
            s.verticalSliderThumb = Make("verticalsliderthumb", TextAnchor.MiddleLeft, false, 0, 0); s.verticalSliderThumb.fixedHeight = 12;
            s.horizontalScrollbar = Make("horizontalscrollbar", TextAnchor.MiddleLeft, false, 0, 4); s.horizontalScrollbar.fixedHeight = 15;
            s.horizontalScrollbarThumb = Make("horizontalscrollbarthumb", TextAnchor.MiddleLeft, false, 0, 0);
            s.horizontalScrollbarLeftButton = Make("horizontalscrollbarleftbutton", TextAnchor.MiddleLeft, false, 0, 0);
            s.horizontalScrollbarRightButton = Make("horizontalscrollbarrightbutton", TextAnchor.MiddleLeft, false, 0, 0);
            s.verticalScrollbar = Make("verticalscrollbar", TextAnchor.MiddleLeft, false, 0, 4); s.verticalScrollbar.fixedWidth = 15;
            s.verticalScrollbarThumb = Make("verticalscrollbarthumb", TextAnchor.MiddleLeft, false, 0, 0);
            s.verticalScrollbarUpButton = Make("verticalscrollbarupbutton", TextAnchor.MiddleLeft, false, 0, 0);
            s.verticalScrollbarDownButton = Make("verticalscrollbardownbutton", TextAnchor.MiddleLeft, false, 0, 0);
            s.scrollView = Make("scrollview", TextAnchor.UpperLeft, false, 0, 0);
            return s;
        }

        // Instantiate copies a skin together with its styles, so edits to the copy leave the original alone.
        internal override void AfterClone()
        {
            base.AfterClone();
            foreach (var f in typeof(GUISkin).GetFields())
                if (f.FieldType == typeof(GUIStyle) && f.GetValue(this) is GUIStyle st) f.SetValue(this, new GUIStyle(st));
            settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
        }
    }

    public class Font : Object
    {
        public bool dynamic;
        internal int fontSize;
        Material fontMaterial;
        public Material material { get => fontMaterial ? fontMaterial : (fontMaterial = new Material(Shader.Find("GUI/Text Shader"))); set => fontMaterial = value; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial", dynamic = true, fontSize = size };
        /// <summary>
        /// Empty in this stub, so no glyphs are added to any texture; Unity renders the requested
        /// characters into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition, delta;
        public int button, clickCount;
        public bool shift, control, alt, command;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// Ignores controlID and returns the raw type; Unity's version filters the event by the hot
        /// and keyboard control, so another control can see a different type.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;
    }

    public class TextEditor
    {
        public int cursorIndex, selectIndex;
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }
}
