// A stand-in for the Unity engine's API: GUI styles, skins, contents and fonts. Styles keep what is set; text is
// measured at half the font size per character and 1.2 times the font size per line.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; internal set; }

        /// <summary>A font object named after the first wanted face; no glyphs are needed to measure text here.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontSize = size };
        }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; font = other.font; wordWrap = other.wordWrap;
            clipping = other.clipping; fontStyle = other.fontStyle; richText = other.richText;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        float Size { get { return fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13; } }
        float CharWidth { get { return Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f); } }
        float LineHeight { get { return Mathf.Round(Size * 1.2f); } }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        /// <summary>The height of the text laid out in this width (word-wrapped when wordWrap is set).</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = 0;
            foreach (var l in (content?.text ?? "").Split('\n'))
            {
                if (!wordWrap) { count++; continue; }
                int used = 0;
                count++;
                foreach (var word in l.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need > perLine && used > 0) { count++; used = word.Length; }
                    else used = need;
                }
            }
            return count * LineHeight + padding.vertical;
        }

        /// <summary>
        /// Draws nothing in this stub, whereas Unity renders the style.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
    }

    /// <summary>The default skin: a wrapping label and a padded text field.</summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2), normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip, normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUISettings settings { get; } = new GUISettings();
    }
}
