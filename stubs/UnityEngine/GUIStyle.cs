// Stand-in for the Unity engine's GUI styles, skin, contents and fonts: plain settings; a text's
// size is measured from its font size and lines.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter }

    public enum TextClipping { Clip = 1 }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;

        public int vertical => top + bottom;
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, fontSize = size };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public string text { get; set; }

        public GUIContent(string text) => this.text = text ?? "";
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }

        /// <summary>
        /// The style states are copied, but padding, margin and border are not: the copy shares the
        /// same RectOffset objects as the source, so changing one style's padding changes the
        /// other's. In Unity, each style has its own offsets.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = other.padding; margin = other.margin; border = other.border; font = other.font;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        /// <summary>Measured as half the font size per character and 1.5 font sizes per line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // A font size of 0 is measured as 13 here, and the style's font is never consulted.
            // For example, "ab\nc" at font size 10 with no padding gives a width of 2 × 10 × 0.5 =
            // 10 and a height of 2 × 10 × 1.5 = 30.
            float size = fontSize > 0 ? fontSize : 13f;
            string[] lines = (content?.text ?? "").Split('\n');
            float longest = 0f;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float w = fixedWidth > 0f ? fixedWidth : longest * size * 0.5f + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * size * 1.5f + padding.vertical;
            return new Vector2(w, h);
        }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { fixedWidth = 15f };
    }
}
