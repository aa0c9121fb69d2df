// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUILayoutUtility, GUIUtility); drawing goes to GuiRecorder as text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin skinValue, defaultSkin;
        static string nextControlName, focusedName;

        public static GUISkin skin
        {
            get => skinValue ? skinValue : (skinValue = DefaultSkin);
            set => skinValue = value ? value : DefaultSkin;
        }
        static GUISkin DefaultSkin => defaultSkin ? defaultSkin : (defaultSkin = GUISkin.CreateDefault());

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void ResetFrame()
        {
            enabled = true; changed = false; nextControlName = null;
            color = backgroundColor = contentColor = Color.white; matrix = Matrix4x4.identity;
        }

        internal static string TakeControlName() { string n = nextControlName; nextControlName = null; return n; }

        public static void SetNextControlName(string name) => nextControlName = name;
        /// <summary>
        /// Unlike Unity, no control is looked up: keyboardControl gets an id made from the name's
        /// hash, kept below 0x40000000 and forced odd so it is never 0.
        /// </summary>
        public static void FocusControl(string name)
        {
            focusedName = string.IsNullOrEmpty(name) ? null : name;
            GUIUtility.keyboardControl = focusedName == null ? 0 : (focusedName.GetHashCode() & 0x3fffffff) | 1;
        }
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 && focusedName != null ? focusedName : "";

        /// <summary>
        /// Position and style are ignored and only the text is recorded, unlike Unity, which draws
        /// into the rectangle.
        /// </summary>
        public static void Label(Rect position, string text) => GuiRecorder.Label(new GUIContent(text));
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Label(new GUIContent(text));
        public static void Label(Rect position, GUIContent content) => GuiRecorder.Label(content);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Label(content);

        public static void Box(Rect position, string text) => GuiRecorder.Box(new GUIContent(text));
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecorder.Box(new GUIContent(text));
        public static void Box(Rect position, GUIContent content) => GuiRecorder.Box(content);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Box(content);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text));
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text));
        /// <summary>
        /// The rectangle and style are ignored; the button returns true only for a recorded Click
        /// that matches, not for mouse input as in Unity.
        /// </summary>
        public static bool Button(Rect position, GUIContent content) { TakeControlName(); return GuiRecorder.Button(content); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content);

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { TakeControlName(); return GuiRecorder.Toggle(value, new GUIContent(text)); }

        public static string TextField(Rect position, string text) => GuiRecorder.TextField(text, -1, TakeControlName());
        public static string TextField(Rect position, string text, int maxLength) => GuiRecorder.TextField(text, maxLength, TakeControlName());
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => GuiRecorder.TextField(text, maxLength, TakeControlName());
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => GuiRecorder.TextField(text, maxLength, TakeControlName());

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text));
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text));
        /// <summary>
        /// Unlike Unity, which calls func later in its own window pass and returns the rectangle as
        /// the user moved it, this runs func at once inside the call, restores GUI.enabled
        /// afterwards and returns clientRect unchanged.
        /// </summary>
        static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title)
        {
            GuiRecorder.Window(id, title);
            bool wasEnabled = enabled;
            GuiRecorder.Push(false);
            GUILayoutUtility.PushWidth(clientRect.width);
            try { func?.Invoke(id); }
            finally { GUILayoutUtility.PopWidth(); GuiRecorder.Pop(); enabled = wasEnabled; }
            return clientRect;
        }
        /// <summary>
        /// Does nothing here, so windows never move; in Unity a drag inside the given area moves
        /// the window.
        /// </summary>
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// Does nothing here; Unity raises the window above the others.
        /// </summary>
        public static void BringWindowToFront(int windowID) { }

        /// <summary>
        /// Texture draws are dropped and nothing is recorded, unlike Unity, which draws the image
        /// into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// The scrollbar flags are ignored and scrollPosition comes back unchanged; Unity returns
        /// the position as scrolled by the user.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            GuiRecorder.Push(false);
            GUILayoutUtility.PushWidth(viewRect.width);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static void EndScrollView() { GUILayoutUtility.PopWidth(); GuiRecorder.Pop(); }

        public static void BeginGroup(Rect position) { GuiRecorder.Push(false); GUILayoutUtility.PushWidth(position.width); }
        public static void EndGroup() { GUILayoutUtility.PopWidth(); GuiRecorder.Pop(); }
    }

    public class GUILayout
    {
        static GUIContent C(string text) => new GUIContent(text);

        public static void Label(string text, params GUILayoutOption[] options) => Label(C(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(C(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(content, style, options);
            GuiRecorder.Label(content);
        }
        /// <summary>
        /// Only reserves space and records nothing, so texture labels never appear in the recorded
        /// lines; Unity draws the image.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) => GUILayoutUtility.GetRect(new GUIContent(image), GUI.skin.label, options);

        public static void Box(string text, params GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(C(text), GUI.skin.box, options);
            GuiRecorder.Box(C(text));
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(content, style, options);
            GUI.TakeControlName();
            return GuiRecorder.Button(content);
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        static string TextField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(C(text), style, options);
            return GuiRecorder.TextField(text, maxLength, GUI.TakeControlName());
        }
        public static string TextArea(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textArea, options);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textArea, options);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUILayoutUtility.GetRect(100f, 12f, options);
            return GuiRecorder.Slider(value, leftValue, rightValue);
        }

        public static void Space(float pixels) => GUILayoutUtility.Advance(pixels);
        /// <summary>
        /// Adds no space here because layout is not solved; in Unity it takes up the leftover room
        /// in the group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();

        static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            GuiRecorder.Push(horizontal);
            GUILayoutUtility.PushWidth(GUILayoutUtility.OptionWidth(options) ?? GUILayoutUtility.AvailableWidth);
        }
        static void End() { GUILayoutUtility.PopWidth(); GuiRecorder.Pop(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Begin(false, options);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => End();

        public static void BeginArea(Rect screenRect) { GuiRecorder.Push(false); GUILayoutUtility.PushWidth(screenRect.width); }
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void EndArea() => End();

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1 : 0);
    }

    // Layout is not solved; rectangles are stacked top to bottom with plausible sizes so width-based text fitting works.
    public class GUILayoutUtility
    {
        static readonly List<float> widths = new List<float>();
        static float cursorY;
        static Rect last;

        internal static void ResetFrame() { widths.Clear(); cursorY = 0; last = default; }
        internal static float AvailableWidth => widths.Count > 0 ? widths[widths.Count - 1] : Screen.width > 0 ? Screen.width : 1920f;
        internal static void PushWidth(float width) => widths.Add(width > 0 ? width : AvailableWidth);
        internal static void PopWidth() { if (widths.Count > 0) widths.RemoveAt(widths.Count - 1); }
        internal static void Advance(float pixels) => cursorY += pixels;

        internal static float? OptionWidth(GUILayoutOption[] options)
        {
            float? w = null;
            if (options != null) foreach (var o in options) if (o != null && o.kind == GUILayoutOption.Kind.Width) w = o.value;
            return w;
        }

        static Rect Place(float width, float height, bool expandWidth, GUILayoutOption[] options)
        {
            float minW = 0, maxW = float.MaxValue, minH = 0;
            float? fixedW = null, fixedH = null;
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width: fixedW = o.value; break;
                        case GUILayoutOption.Kind.Height: fixedH = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Kind.MaxWidth: maxW = o.value; break;
                        case GUILayoutOption.Kind.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Kind.ExpandWidth: expandWidth = o.value != 0; break;
                    }
                }
            float w = fixedW ?? Mathf.Clamp(expandWidth ? Math.Max(width, AvailableWidth) : width, minW, Math.Max(minW, maxW));
            float h = fixedH ?? Math.Max(height, minH);
            last = new Rect(0, cursorY, w, h);
            cursorY += h;
            return last;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Place(width, height, false, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options)
            => Place(Math.Max(minWidth, Math.Min(maxWidth, AvailableWidth)), minHeight, false, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            Vector2 size = style.CalcSize(content);
            bool expand = style.stretchWidth && style.fixedWidth <= 0;
            float width = expand ? Math.Max(size.x, AvailableWidth) : size.x;
            float? fixedW = OptionWidth(options);
            if (fixedW.HasValue) width = fixedW.Value;
            float height = style.wordWrap ? Math.Max(size.y, style.CalcHeight(content, width)) : size.y;
            return Place(width, height, expand, options);
        }
        public static Rect GetLastRect() => last;
    }

    public class GUIUtility
    {
        static int nextId = 1;
        static readonly Dictionary<(Type, int), object> states = new Dictionary<(Type, int), object>();

        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        internal static void ResetFrame() { nextId = 1; }

        internal static int NextControlID() => 0x40000000 + nextId++;
        /// <summary>
        /// The hint, focus and position are ignored; ids simply count up from 0x40000001 after each
        /// frame reset.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) => NextControlID();
        public static int GetControlID(int hint, FocusType focus, Rect position) => NextControlID();

        public static object GetStateObject(Type t, int controlID)
        {
            if (!states.TryGetValue((t, controlID), out object state)) states[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }

        /// <summary>
        /// Does nothing here, so GUI.matrix is left unchanged; Unity rotates the GUI matrix around
        /// the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }
}
