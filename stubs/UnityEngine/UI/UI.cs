// Stand-in for Unity's uGUI components (namespace UnityEngine.UI): plain components holding values; nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly List<Graphic> Live = new List<Graphic>();
        protected Graphic() { Live.Add(this); }
        internal override void AfterClone() { base.AfterClone(); Live.Add(this); }
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10, resizeTextMaxSize = 40;

        /// <summary>
        /// Unity measures text with the font's glyph metrics; this stub estimates each character as
        /// 0.55 of fontSize.
        /// </summary>
        float CharWidth => fontSize * 0.55f;
        public float preferredWidth
        {
            get { float w = 0; foreach (var l in GuiRecorder.Plain(text).Split('\n')) w = Math.Max(w, l.Length * CharWidth); return Mathf.Ceil(w); }
        }
        public float preferredHeight
        {
            // Unity lays text out with the font; this stub counts wrapped lines from the same
            // character estimate at 1.15 times fontSize per line. It wraps only when
            // horizontalOverflow is Wrap and sizeDelta.x is positive.
            get
            {
                var rt = rectTransform;
                float width = rt != null && rt.sizeDelta.x > 0 && horizontalOverflow == HorizontalWrapMode.Wrap ? rt.sizeDelta.x : float.MaxValue;
                int lines = 0;
                foreach (var l in GuiRecorder.Plain(text).Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(l.Length * CharWidth / width));
                return Mathf.Ceil(lines * fontSize * 1.15f);
            }
        }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        internal static readonly List<Button> Live = new List<Button>();
        public Button() { Live.Add(this); }
        internal override void AfterClone() { base.AfterClone(); Live.Add(this); onClick = new ButtonClickedEvent(); }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable { }

    public class GraphicRaycaster : UIBehaviour { }
}
