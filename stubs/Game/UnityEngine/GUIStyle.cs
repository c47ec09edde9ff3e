// Stand-in for IMGUI styles: GUIStyle, GUIStyleState, GUISkin and GUIContent hold the look a control asks for; sizes are estimated from the text.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        public GUIStyleState() { }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    [Serializable]
    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
    }

    [Serializable]
    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        /// <summary>
        /// Unity takes the line height from the font's metrics; here it is the font size, or 13
        /// when that is zero, times 1.2 and rounded, so 13 gives 15.6, rounded to 16.
        /// </summary>
        public float lineHeight => Mathf.Round((fontSize > 0 ? fontSize : 13) * 1.2f);

        public static GUIStyle none => new GUIStyle { name = "none" };

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        /// <summary>Estimated from the plain text: about 0.55 of the font size per character, 1.2 per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GUI.Recorder.Plain(content?.text).Split('\n');
            int longest = 0; foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(fixedWidth > 0 ? fixedWidth : Mathf.Ceil(longest * size * 0.55f) + padding.horizontal, fixedHeight > 0 ? fixedHeight : lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            // Unity wraps at word boundaries using the font; this counts characters only, so with
            // width 100, a skin style's padding of 3 on each side and size 13, a line holds about
            // 94 / 7.15 ≈ 13.1 characters, and a 30-character line takes 3 lines, giving 3 × 16 +
            // 6 = 54.
            float size = fontSize > 0 ? fontSize : 13, perLine = Math.Max(1f, (width - padding.horizontal) / (size * 0.55f));
            int lines = 0; foreach (string l in GUI.Recorder.Plain(content?.text).Split('\n')) lines += Math.Max(1, Mathf.CeilToInt(l.Length / perLine));
            return lines * lineHeight + padding.vertical;
        }
        public override string ToString() => name;
    }

    [Serializable]
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Make("box", TextAnchor.UpperCenter, Color.white);
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle textField { get; set; } = Make("textfield", TextAnchor.UpperLeft, new Color(0.8f, 0.8f, 0.8f, 1f));
        public GUIStyle textArea { get; set; } = Make("textarea", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle toggle { get; set; } = Make("toggle", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle window { get; set; } = Make("window", TextAnchor.UpperCenter, Color.white);
        public GUIStyle horizontalSlider { get; set; } = Make("horizontalslider", TextAnchor.UpperLeft, Color.white);
        public GUIStyle verticalScrollbar { get; set; } = Make("verticalscrollbar", TextAnchor.UpperLeft, Color.white);
        public GUIStyle scrollView { get; set; } = Make("scrollview", TextAnchor.UpperLeft, Color.white);
        static GUIStyle Make(string name, TextAnchor anchor, Color text)
        {
            var s = new GUIStyle { name = name, alignment = anchor, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
            s.normal.textColor = text;
            return s;
        }
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
        public GUIStyle FindStyle(string styleName)
        {
            // Only these ten built-in styles are searched; this skin has no custom styles, which
            // Unity's FindStyle also checks.
            foreach (GUIStyle s in new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, verticalScrollbar, scrollView })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }
}
