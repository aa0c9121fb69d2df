// Stand-in for Unity's IMGUI drawing backend: records what OnGUI draws as text lines and answers the clicks and typing a text-mode host replays.
//
// Host API (static class UnityEngine.GuiRecorder):
//   BeginFrame(EventType type = EventType.Repaint)
//       Call before each OnGUI pass: clears Lines, sets Event.current to a fresh event of that type (the host may change
//       Event.current afterwards, e.g. a KeyDown with keyCode), answers pending clicks that name a live uGUI Button
//       (its onClick runs) and drops the focus a Type() gave in the previous pass.
//   Lines : IReadOnlyList<string>
//       What was drawn since BeginFrame, one entry per line: labels as their text, buttons "[text]", toggles "[x] text" /
//       "[ ] text", text fields "<value>", sliders "<value> (min..max)", boxes "| text |", windows "== title ==" (or
//       "== window <id> ==" when untitled). Controls drawn while GUI.enabled is false end with " (disabled)". Everything
//       inside one GUILayout horizontal group shares one line, items joined by "  ". Rich-text tags are stripped and the
//       lines of multi-line text inside a row are joined by " / ".
//   CanvasLines() : List<string>
//       The active uGUI/TMPro texts and buttons ("[label]") under active canvases (retained UI, not part of Lines).
//   Click(string text, string near = null)
//       The next enabled button / toggle drawn whose text or tooltip equals `text` (case-insensitive, ignoring tags and
//       surrounding spaces; " / " stands for a line break) answers as clicked once (a toggle flips). A button with no text
//       or tooltip is drawn and clicked as "#N", the Nth such button of the pass. With `near`, only a control drawn after
//       a line containing `near` in the same pass counts. Also presses a matching uGUI Button.
//   Type(string text, string near = null)
//       The next enabled text field drawn takes `text` (and has keyboard focus for that pass). With `near`, only a field
//       drawn after a line containing `near`, or whose GUI.SetNextControlName name equals `near`. A slider takes it
//       instead if it comes first and `text` parses as a number.
//   Pending : IReadOnlyList<string>, ClearPending()
//       Clicks and typing not answered yet (they stay until a matching control is drawn), and dropping them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GuiRecorder
    {
        sealed class Request
        {
            public bool click; public string text, near; public bool armed;
            public override string ToString() => (click ? "click " : "type ") + text + (near == null ? "" : " near " + near);
        }

        static readonly List<string> lines = new List<string>();
        static readonly List<Request> pending = new List<Request>();
        static readonly StringBuilder row = new StringBuilder();
        static readonly List<bool> groups = new List<bool>();
        static bool typedFocus;
        static int unnamed;
        static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static IReadOnlyList<string> Lines { get { Flush(); return lines; } }
        public static IReadOnlyList<string> Pending => pending.ConvertAll(r => r.ToString());
        public static void ClearPending() => pending.Clear();
        public static void Click(string text, string near = null) => pending.Add(new Request { click = true, text = text ?? "", near = near });
        public static void Type(string text, string near = null) => pending.Add(new Request { text = text ?? "", near = near });

        public static void BeginFrame(EventType type = EventType.Repaint)
        {
            lines.Clear(); row.Clear(); groups.Clear(); unnamed = 0;
            foreach (var r in pending) r.armed = false;
            if (typedFocus) { typedFocus = false; GUIUtility.keyboardControl = 0; }
            Event.current = new Event { type = type };
            GUI.ResetFrame();
            GUIUtility.ResetFrame();
            GUILayoutUtility.ResetFrame();
            PressCanvasButtons();
        }

        public static List<string> CanvasLines()
        {
            var result = new List<string>();
            UnityEngine.UI.Graphic.Live.RemoveAll(g => !g);
            UnityEngine.UI.Button.Live.RemoveAll(b => !b);
            foreach (var g in UnityEngine.UI.Graphic.Live)
            {
                if (!g || !g.isActiveAndEnabled || !InActiveCanvas(g)) continue;
                if (g is UnityEngine.UI.Text t && !string.IsNullOrEmpty(t.text) && !(t.transform.parent && t.transform.parent.GetComponent<UnityEngine.UI.Button>()))
                    result.Add(Plain(t.text).Replace("\n", " / "));
                else if (g is TMPro.TMP_Text tm && !string.IsNullOrEmpty(tm.text)) result.Add(Plain(tm.text).Replace("\n", " / "));
            }
            foreach (var b in UnityEngine.UI.Button.Live)
                if (b && b.isActiveAndEnabled && InActiveCanvas(b))
                    result.Add("[" + ButtonLabel(b) + "]" + (b.interactable ? "" : " (disabled)"));
            return result;
        }

        static bool InActiveCanvas(Component c)
        {
            var canvas = c.GetComponentInParent<Canvas>();
            return canvas == null || canvas.enabled;
        }

        static string ButtonLabel(UnityEngine.UI.Button b)
        {
            foreach (var t in b.GetComponentsInChildren<UnityEngine.UI.Text>(true)) if (!string.IsNullOrEmpty(t.text)) return Plain(t.text);
            foreach (var t in b.GetComponentsInChildren<TMPro.TMP_Text>(true)) if (!string.IsNullOrEmpty(t.text)) return Plain(t.text);
            return b.gameObject.name;
        }

        static void PressCanvasButtons()
        {
            UnityEngine.UI.Button.Live.RemoveAll(b => !b);
            for (int i = 0; i < pending.Count; i++)
            {
                var r = pending[i];
                if (!r.click || r.near != null) continue;
                foreach (var b in UnityEngine.UI.Button.Live.ToArray())
                {
                    if (!b || !b.isActiveAndEnabled || !b.interactable || !InActiveCanvas(b) || !Same(ButtonLabel(b), r.text)) continue;
                    pending.RemoveAt(i--);
                    b.onClick.Invoke();
                    break;
                }
            }
        }

        internal static string Plain(string s) => s == null ? "" : tags.Replace(s.Replace("\r\n", "\n"), "");

        static string Norm(string s) => Regex.Replace(Plain(s).Replace("\n", " / "), @"\s+", " ").Trim();

        static bool Same(string drawn, string wanted) => !string.IsNullOrEmpty(drawn) && string.Equals(Norm(drawn), Norm(wanted), StringComparison.OrdinalIgnoreCase);

        internal static string Show(GUIContent c)
        {
            string text = Plain(c?.text);
            if (text.Trim().Length == 0) text = Plain(c?.tooltip);
            return text;
        }

        static string Disabled => GUI.enabled ? "" : " (disabled)";

        internal static void Label(GUIContent c) { string s = Show(c); if (s.Trim().Length > 0) Add(s); }
        internal static void Box(GUIContent c) { string s = Show(c); if (s.Trim().Length > 0) Add("| " + s + " |"); }
        internal static void Window(int id, GUIContent title)
        {
            string s = Show(title);
            Flush();
            Add(s.Trim().Length > 0 ? "== " + s + " ==" : "== window " + id + " ==");
        }

        internal static bool Button(GUIContent c)
        {
            string shown = Show(c);
            if (shown.Trim().Length == 0) c = new GUIContent(shown = "#" + ++unnamed);
            bool hit = TakeClick(c);
            Add("[" + shown + "]" + Disabled);
            return hit;
        }

        internal static bool Toggle(bool value, GUIContent c)
        {
            if (TakeClick(c)) { value = !value; }
            Add((value ? "[x] " : "[ ] ") + Show(c) + Disabled);
            return value;
        }

        internal static string TextField(string value, int maxLength, string controlName)
        {
            value ??= "";
            if (GUI.enabled)
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    var r = pending[i];
                    if (r.click || !(r.near == null || r.armed || r.near == controlName)) continue;
                    pending.RemoveAt(i);
                    value = maxLength > 0 && r.text.Length > maxLength ? r.text.Substring(0, maxLength) : r.text;
                    GUI.changed = true;
                    if (!string.IsNullOrEmpty(controlName)) GUI.FocusControl(controlName);
                    else GUIUtility.keyboardControl = GUIUtility.NextControlID();
                    typedFocus = true;
                    break;
                }
            }
            Add("<" + value.Replace("\r\n", "\n").Replace("\n", " / ") + ">" + Disabled);
            return value;
        }

        internal static float Slider(float value, float min, float max)
        {
            if (GUI.enabled)
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    var r = pending[i];
                    if (r.click || !(r.near == null || r.armed)) continue;
                    if (!float.TryParse(r.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed)) break;
                    pending.RemoveAt(i);
                    value = typed; GUI.changed = true;
                    break;
                }
            }
            value = min <= max ? Mathf.Clamp(value, min, max) : Mathf.Clamp(value, max, min);
            Add("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + "> (" + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ")" + Disabled);
            return value;
        }

        static bool TakeClick(GUIContent c)
        {
            if (!GUI.enabled) return false;
            for (int i = 0; i < pending.Count; i++)
            {
                var r = pending[i];
                if (!r.click || !(r.near == null || r.armed)) continue;
                if (!Same(c?.text, r.text) && !Same(c?.tooltip, r.text)) continue;
                pending.RemoveAt(i);
                GUI.changed = true;
                return true;
            }
            return false;
        }

        static void Add(string item)
        {
            if (groups.Count > 0 && groups[groups.Count - 1])
            {
                if (row.Length > 0) row.Append("  ");
                row.Append(item.Replace("\n", " / "));
            }
            else
            {
                Flush();
                lines.AddRange(item.Split('\n'));
            }
            foreach (var r in pending)
                if (r.near != null && !r.armed && item.IndexOf(r.near, StringComparison.OrdinalIgnoreCase) >= 0) r.armed = true;
        }

        static void Flush()
        {
            if (row.Length == 0) return;
            lines.Add(row.ToString());
            row.Clear();
        }

        internal static void Push(bool horizontal)
        {
            bool inRow = groups.Count > 0 && groups[groups.Count - 1];
            if (!(horizontal && inRow)) Flush();
            groups.Add(horizontal);
        }

        internal static void Pop()
        {
            if (groups.Count == 0) return;
            bool wasRow = groups[groups.Count - 1];
            groups.RemoveAt(groups.Count - 1);
            bool inRow = groups.Count > 0 && groups[groups.Count - 1];
            if (!(wasRow && inRow)) Flush();
        }
    }
}
