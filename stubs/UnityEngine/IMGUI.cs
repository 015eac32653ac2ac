// Stand-in for Unity's immediate-mode GUI types: Event/EventType, GUIContent, RectOffset, GUIStyleState,
// GUIStyle (with a simple text measure for CalcSize/CalcHeight), GUISkin and the default skin.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    /// <summary>One IMGUI event. Its mouse position is kept in screen (GUI) space and read back in the space of
    /// the current group, scroll view and GUI.matrix, as Unity does.</summary>
    public sealed partial class Event
    {
        internal Vector2 screenMouse;
        public static Event current { get; set; }
        public EventType type { get; set; }
        internal EventType rawType;
        public Vector2 mousePosition { get => GUIClip.ToLocal(screenMouse); set => screenMouse = GUIClip.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        internal Event Copy(EventType t) => new Event
        {
            screenMouse = screenMouse, type = t, rawType = t, delta = delta, button = button,
            keyCode = keyCode, character = character, modifiers = modifiers
        };
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, tooltip) { this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) : this("", tooltip) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        /// <summary>
        /// Unlike Unity, where GUIContent.none is one shared static instance, each read here builds
        /// a new empty GUIContent, so changing the one a caller gets affects no other caller.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Temp(string t) => new GUIContent(t);
        internal static GUIContent Temp(Texture i) => new GUIContent(i);
        public override string ToString() => text;
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        internal RectOffset Clone() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Clone() => new GUIStyleState { background = background, textColor = textColor };
    }

    public partial class GUIStyle
    {
        public const int DefaultFontSize = 13;
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset overflow { get; set; } = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Clone(); hover = other.hover.Clone(); active = other.active.Clone(); focused = other.focused.Clone();
            onNormal = other.onNormal.Clone(); onHover = other.onHover.Clone(); onActive = other.onActive.Clone(); onFocused = other.onFocused.Clone();
            border = other.border.Clone(); margin = other.margin.Clone(); padding = other.padding.Clone(); overflow = other.overflow.Clone();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        private static GUIStyle _none;
        public static GUIStyle none => _none ??= new GUIStyle { name = "none", stretchWidth = false };

        // ---- The text measure: a fixed advance per character and a line height from the font size ----
        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Text is measured with a fixed advance per character, not font glyph metrics as in Unity.
        /// At the default size 13, a regular character is 13 × 0.55 = 7.15 wide and a bold one 7.8,
        /// and a line is Round(16.25) = 16 high. So "Hello" measures Ceil(5 × 7.15) = 36 by 16
        /// before padding.
        /// </summary>
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;
        internal float lineHeight => Mathf.Round(EffectiveFontSize * 1.25f);
        private float CharWidth => EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        internal string VisibleText(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        private Vector2 TextSize(string text)
        {
            string[] lines = VisibleText(text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(Mathf.Ceil(longest * CharWidth), lines.Length * lineHeight);
        }

        /// <summary>
        /// Wrapping counts characters per line, not measured glyphs as in Unity. A width of 50 at
        /// size 13 allows (int)(50 / 7.15) = 6 per line, so "ab cdefghij" puts "ab" on one line,
        /// breaks before the 8-character word, and that word itself spans two lines, giving 3. Each
        /// '\n' paragraph counts as at least one line.
        /// </summary>
        private int WrappedLines(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = 0;
            foreach (string para in VisibleText(text).Split('\n'))
            {
                int col = 0, count = 1;
                foreach (string word in para.Split(' '))
                {
                    int len = word.Length;
                    if (col > 0 && col + 1 + len > perLine) { count++; col = 0; }
                    col += (col > 0 ? 1 : 0) + len;
                    while (col > perLine) { count++; col -= perLine; }
                }
                lines += count;
            }
            return lines;
        }

        private Vector2 ContentSize(GUIContent content)
        {
            Vector2 text = imagePosition == ImagePosition.ImageOnly || string.IsNullOrEmpty(content?.text) ? Vector2.zero : TextSize(content.text);
            Vector2 img = content?.image != null && imagePosition != ImagePosition.TextOnly ? new Vector2(content.image.width, content.image.height) : Vector2.zero;
            if (text == Vector2.zero && img == Vector2.zero) return new Vector2(0, lineHeight);
            if (imagePosition == ImagePosition.ImageAbove) return new Vector2(Math.Max(text.x, img.x), text.y + img.y);
            return new Vector2(text.x + img.x, Math.Max(text.y, img.y));
        }

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 s = ContentSize(content);
            float w = fixedWidth > 0 ? fixedWidth : s.x + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : s.y + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap || content == null || string.IsNullOrEmpty(content.text)) return CalcSize(content).y;
            float imgW = content.image != null && imagePosition == ImagePosition.ImageLeft ? content.image.width : 0;
            float lines = WrappedLines(content.text, width - padding.horizontal - imgW);
            float imgH = content.image != null && imagePosition != ImagePosition.TextOnly ? content.image.height : 0;
            return Math.Max(lines * lineHeight, imgH) + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = maxWidth;
            if (wordWrap && fixedWidth <= 0 && content != null && !string.IsNullOrEmpty(content.text))
            {
                int longestWord = 0;
                foreach (string w in VisibleText(content.text).Split(' ', '\n')) longestWord = Math.Max(longestWord, w.Length);
                minWidth = Mathf.Ceil(longestWord * CharWidth) + padding.horizontal;
            }
        }

        /// <summary>Draws the style's background in the rect; its content (none here) is what the runner would list.</summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);
        /// <summary>
        /// Unlike Unity, nothing is rendered here, neither background nor image. Only non-empty
        /// visible text, with rich-text tags stripped, is passed to GUI.Record as a label at the
        /// given position.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            string t = VisibleText(content?.text);
            if (t.Length > 0) GUI.Record("Label", t, position, content);
        }

        public override string ToString() => $"GUIStyle '{name}'";
    }

    public partial class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.9f, 0.65f);
    }

    /// <summary>A set of styles; GUI.skin is the one controls use when no style is passed.</summary>
    public partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUISettings settings { get; } = new GUISettings();

        /// <summary>
        /// The default skin is built in code with fixed paddings, margins and text colours, and a
        /// white texture behind every style but label, rather than from Unity's built-in skin
        /// assets.
        /// </summary>
        internal static GUISkin CreateDefault()
        {
            static GUIStyle S(string n, RectOffset pad, RectOffset margin, TextAnchor align, Color text, bool stretchW = true) =>
                new GUIStyle { name = n, padding = pad, margin = margin, alignment = align, stretchWidth = stretchW, richText = true, normal = { textColor = text, background = Texture2D.whiteTexture } };
            Color light = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin
            {
                name = "GameSkin",
                box = S("box", new RectOffset(6, 6, 6, 6), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter, light),
                button = S("button", new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 4, 4), TextAnchor.MiddleCenter, light),
                toggle = S("toggle", new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 4, 4), TextAnchor.UpperLeft, light, false),
                label = S("label", new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, light),
                textField = S("textfield", new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, light),
                textArea = S("textarea", new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, light),
                window = S("window", new RectOffset(8, 8, 18, 8), new RectOffset(0, 0, 0, 0), TextAnchor.UpperCenter, light),
                horizontalSlider = S("horizontalslider", new RectOffset(-1, -1, 0, 0), new RectOffset(4, 4, 4, 4), TextAnchor.UpperLeft, light),
                horizontalSliderThumb = S("horizontalsliderthumb", new RectOffset(7, 7, 0, 0), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, light, false),
                verticalSlider = S("verticalslider", new RectOffset(0, 0, -1, -1), new RectOffset(4, 4, 4, 4), TextAnchor.UpperLeft, light, false),
                verticalSliderThumb = S("verticalsliderthumb", new RectOffset(0, 0, 7, 7), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, light, false),
                horizontalScrollbar = S("horizontalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 1, 4), TextAnchor.UpperLeft, light),
                horizontalScrollbarThumb = S("horizontalscrollbarthumb", new RectOffset(6, 6, 0, 0), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, light),
                verticalScrollbar = S("verticalscrollbar", new RectOffset(0, 0, 0, 0), new RectOffset(1, 4, 4, 4), TextAnchor.UpperLeft, light, false),
                verticalScrollbarThumb = S("verticalscrollbarthumb", new RectOffset(0, 0, 6, 6), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, light, false),
                scrollView = S("scrollview", new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, light),
            };
            skin.label.normal.background = null;
            skin.label.wordWrap = true;
            skin.box.wordWrap = true;
            skin.textArea.wordWrap = true;
            skin.horizontalSlider.fixedHeight = 12; skin.horizontalSlider.stretchWidth = true;
            skin.horizontalSliderThumb.fixedWidth = 10; skin.horizontalSliderThumb.fixedHeight = 12;
            skin.verticalSlider.fixedWidth = 12; skin.verticalSlider.stretchHeight = true;
            skin.verticalSliderThumb.fixedWidth = 12; skin.verticalSliderThumb.fixedHeight = 10;
            skin.horizontalScrollbar.fixedHeight = 15;
            skin.verticalScrollbar.fixedWidth = 15; skin.verticalScrollbar.stretchHeight = true;
            skin.scrollView.stretchHeight = true;
            skin.hideFlags = HideFlags.HideAndDontSave;
            return skin;
        }
    }
}
