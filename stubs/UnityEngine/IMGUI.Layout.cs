// Stand-in for Unity's automatic IMGUI layout: GUILayout, GUILayoutOption and GUILayoutUtility. As in Unity,
// the Layout pass records groups and entries (sizes from styles and options), then computes their rects;
// the other passes of the same frame replay those rects in the same order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>One laid-out rect: a control, a space, or a group of entries.</summary>
    internal class LayoutEntry
    {
        public GUIStyle style = GUIStyle.none;
        public GUIContent content;
        public float minW, maxW, minH, maxH;
        public bool stretchW, stretchH;
        public Rect rect = new Rect(0, 0, 1, 1);
        public GUILayoutOption[] options;
        public bool fixedSize; // GetRect(w, h): the content box is fixed, no measure
        public float fixedW, fixedH;
        public float weight = 1; // share of spare room when stretching; a flexible space outweighs controls

        public RectOffset Margin => style?.margin ?? new RectOffset();

        public virtual void CalcWidth()
        {
            if (fixedSize) { minW = maxW = fixedW; }
            else if (style.fixedWidth > 0) { minW = maxW = style.fixedWidth; }
            else if (content != null) style.CalcMinMaxWidth(content, out minW, out maxW);
            stretchW = style.stretchWidth && style.fixedWidth <= 0 && !fixedSize;
            ApplyWidthOptions();
        }

        public virtual void CalcHeight()
        {
            if (fixedSize) minH = maxH = fixedH;
            else if (style.fixedHeight > 0) minH = maxH = style.fixedHeight;
            else if (content != null) minH = maxH = style.CalcHeight(content, rect.width);
            stretchH = style.stretchHeight && style.fixedHeight <= 0 && !fixedSize;
            ApplyHeightOptions();
        }

        protected void ApplyWidthOptions()
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: minW = maxW = o.value; stretchW = false; break;
                    case GUILayoutOption.Kind.ExpandWidth: stretchW = o.value != 0; break;
                }
            }
        }

        protected void ApplyHeightOptions()
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Height: minH = maxH = o.value; stretchH = false; break;
                    case GUILayoutOption.Kind.ExpandHeight: stretchH = o.value != 0; break;
                }
            }
        }


        public virtual void SetHorizontal(float x, float width) { rect.x = x; rect.width = width; }
        public virtual void SetVertical(float y, float height) { rect.y = y; rect.height = height; }
    }

    /// <summary>A vertical or horizontal run of entries, with the style's padding around them.</summary>
    internal class LayoutGroup : LayoutEntry
    {
        public readonly List<LayoutEntry> children = new();
        public bool vertical = true;
        public int cursor;
        public LayoutEntry last;

        public override void CalcWidth()
        {
            float sum = 0, sumMax = 0, widest = 0, widestMax = 0;
            int prevMargin = -1;
            bool anyStretch = false;
            foreach (LayoutEntry c in children)
            {
                c.CalcWidth();
                anyStretch |= c.stretchW;
                RectOffset m = c.Margin;
                if (vertical)
                {
                    widest = Math.Max(widest, c.minW + m.horizontal);
                    widestMax = Math.Max(widestMax, c.maxW + m.horizontal);
                }
                else
                {
                    float gap = prevMargin < 0 ? m.left : Math.Max(prevMargin, m.left);
                    sum += gap + c.minW; sumMax += gap + c.maxW;
                    prevMargin = m.right;
                }
            }
            if (!vertical && prevMargin > 0) { sum += prevMargin; sumMax += prevMargin; }
            float pad = style.padding.horizontal;
            minW = (vertical ? widest : sum) + pad;
            maxW = Math.Max(minW, (vertical ? widestMax : sumMax) + pad);
            if (style.fixedWidth > 0) minW = maxW = style.fixedWidth;
            stretchW = anyStretch || style.stretchWidth && style != GUIStyle.none;
            ApplyWidthOptions();
        }

        public override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            float inner = width - style.padding.horizontal;
            float left = x + style.padding.left;
            if (vertical)
            {
                foreach (LayoutEntry c in children)
                {
                    RectOffset m = c.Margin;
                    float avail = inner - m.horizontal;
                    float w = c.stretchW ? Math.Max(avail, c.minW) : Mathf.Clamp(avail, c.minW, c.maxW);
                    c.SetHorizontal(left + m.left, w);
                }
                return;
            }
            // Horizontal: every entry gets its minimum; the rest first grows fixed entries toward their
            // preferred width, then is shared among the stretching ones.
            float margins = 0; int prev = -1;
            foreach (LayoutEntry c in children)
            {
                RectOffset m = c.Margin;
                margins += prev < 0 ? m.left : Math.Max(prev, m.left);
                prev = m.right;
            }
            if (prev > 0) margins += prev;
            float minSum = children.Sum(c => c.minW);
            float prefSum = children.Sum(c => c.stretchW ? c.minW : c.maxW);
            float space = inner - margins;
            float t = prefSum > minSum ? Mathf.Clamp01((space - minSum) / (prefSum - minSum)) : 1f;
            float weights = children.Where(c => c.stretchW).Sum(c => c.weight);
            float extra = Math.Max(0, space - prefSum);
            float share = weights > 0 ? extra / weights : 0;
            float cx = left; prev = -1;
            foreach (LayoutEntry c in children)
            {
                RectOffset m = c.Margin;
                cx += prev < 0 ? m.left : Math.Max(prev, m.left);
                float w = c.stretchW ? c.minW + share * c.weight : Mathf.Lerp(c.minW, c.maxW, t);
                c.SetHorizontal(cx, w);
                cx += w;
                prev = m.right;
            }
        }

        public override void CalcHeight()
        {
            float sum = 0, sumMax = 0, tallest = 0, tallestMax = 0;
            int prevMargin = -1;
            bool anyStretch = false;
            foreach (LayoutEntry c in children)
            {
                c.CalcHeight();
                anyStretch |= c.stretchH;
                RectOffset m = c.Margin;
                if (!vertical)
                {
                    tallest = Math.Max(tallest, c.minH + m.vertical);
                    tallestMax = Math.Max(tallestMax, c.maxH + m.vertical);
                }
                else
                {
                    float gap = prevMargin < 0 ? m.top : Math.Max(prevMargin, m.top);
                    sum += gap + c.minH; sumMax += gap + c.maxH;
                    prevMargin = m.bottom;
                }
            }
            if (vertical && prevMargin > 0) { sum += prevMargin; sumMax += prevMargin; }
            float pad = style.padding.vertical;
            minH = (vertical ? sum : tallest) + pad;
            maxH = Math.Max(minH, (vertical ? sumMax : tallestMax) + pad);
            if (style.fixedHeight > 0) minH = maxH = style.fixedHeight;
            stretchH = anyStretch || style.stretchHeight && style != GUIStyle.none;
            ApplyHeightOptions();
        }

        public override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            float inner = height - style.padding.vertical;
            float top = y + style.padding.top;
            if (!vertical)
            {
                foreach (LayoutEntry c in children)
                {
                    RectOffset m = c.Margin;
                    float avail = inner - m.vertical;
                    float h = c.stretchH ? Math.Max(avail, c.minH) : Mathf.Clamp(avail, c.minH, c.maxH);
                    c.SetVertical(top + m.top, h);
                }
                return;
            }
            float margins = 0; int prev = -1;
            foreach (LayoutEntry c in children)
            {
                RectOffset m = c.Margin;
                margins += prev < 0 ? m.top : Math.Max(prev, m.top);
                prev = m.bottom;
            }
            if (prev > 0) margins += prev;
            float minSum = children.Sum(c => c.minH);
            float prefSum = children.Sum(c => c.stretchH ? c.minH : c.maxH);
            float space = inner - margins;
            float t = prefSum > minSum ? Mathf.Clamp01((space - minSum) / (prefSum - minSum)) : 1f;
            float weights = children.Where(c => c.stretchH).Sum(c => c.weight);
            float extra = Math.Max(0, space - prefSum);
            float share = weights > 0 ? extra / weights : 0;
            float cy = top; prev = -1;
            foreach (LayoutEntry c in children)
            {
                RectOffset m = c.Margin;
                cy += prev < 0 ? m.top : Math.Max(prev, m.top);
                float h = c.stretchH ? c.minH + share * c.weight : Mathf.Lerp(c.minH, c.maxH, t);
                c.SetVertical(cy, h);
                cy += h;
                prev = m.bottom;
            }
        }

        /// <summary>Lays the group out in a box of the given size at the origin.</summary>
        public void Layout(float x, float y, float width, float height)
        {
            CalcWidth();
            SetHorizontal(x, width);
            CalcHeight();
            SetVertical(y, height);
        }
    }

    /// <summary>A scroll view entry: in its parent it takes the size it is given; its contents are a vertical
    /// group laid out at their natural height.</summary>
    internal sealed class LayoutScroll : LayoutEntry
    {
        public readonly LayoutGroup inner = new LayoutGroup();
        public GUIStyle vbar, hbar;
        public Rect view;

        private float VBarWidth => vbar != null && vbar.fixedWidth > 0 ? vbar.fixedWidth + vbar.margin.left : 0;

        public override void CalcWidth()
        {
            inner.CalcWidth();
            minW = Math.Min(inner.minW, 32f) + style.padding.horizontal;
            maxW = inner.maxW + VBarWidth + style.padding.horizontal;
            stretchW = true;
            ApplyWidthOptions();
        }

        public override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            inner.SetHorizontal(0, Math.Max(inner.minW, width - style.padding.horizontal));
        }

        public override void CalcHeight()
        {
            inner.CalcHeight();
            minH = Math.Min(inner.minH, 32f) + style.padding.vertical;
            maxH = inner.minH + style.padding.vertical;
            stretchH = style.stretchHeight;
            ApplyHeightOptions();
        }

        public override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            float visible = height - style.padding.vertical;
            // A vertical scrollbar takes width from the contents when they do not fit.
            if (inner.minH > visible && VBarWidth > 0)
            {
                inner.SetHorizontal(0, Math.Max(inner.minW, rect.width - style.padding.horizontal - VBarWidth));
                inner.CalcHeight();
            }
            inner.SetVertical(0, inner.minH);
            view = new Rect(0, 0, inner.rect.width, inner.minH);
        }
    }

    public static partial class GUILayoutUtility
    {
        private static readonly List<LayoutGroup> _roots = new();
        private static int _rootCursor;
        private static readonly Stack<LayoutGroup> _stack = new();
        private static LayoutGroup _screenRoot;

        internal static bool IsLayout => Event.current != null && Event.current.type == EventType.Layout;
        internal static LayoutGroup Current => _stack.Count > 0 ? _stack.Peek() : ScreenRoot();

        private static LayoutGroup ScreenRoot()
        {
            if (_screenRoot == null)
            {
                _screenRoot = NextRoot();
                _stack.Push(_screenRoot);
            }
            return _screenRoot;
        }

        /// <summary>Start of a pass: the Layout pass builds new roots; the others replay the last ones.</summary>
        internal static void BeginPass()
        {
            if (IsLayout) _roots.Clear();
            _rootCursor = 0;
            _stack.Clear();
            _screenRoot = null;
        }

        /// <summary>Start of an OnGUI call: the previous call's top-level entries are laid out; this call gets
        /// its own top level, as each OnGUI does in Unity.</summary>
        internal static void BeginCall() => EndPass();

        /// <summary>End of a call or pass: in the Layout pass, the top-level entries fill the screen.</summary>
        internal static void EndPass()
        {
            if (IsLayout && _screenRoot != null) _screenRoot.Layout(0, 0, Screen.width, Screen.height);
            _stack.Clear();
            _screenRoot = null;
        }

        private static LayoutGroup NextRoot()
        {
            if (IsLayout) { var g = new LayoutGroup(); _roots.Add(g); return g; }
            LayoutGroup root = _rootCursor < _roots.Count ? _roots[_rootCursor] : new LayoutGroup();
            _rootCursor++;
            root.cursor = 0;
            return root;
        }

        internal static void BeginArea(Rect screenRect, GUIStyle style)
        {
            LayoutGroup root = NextRoot();
            root.style = style ?? GUIStyle.none;
            root.rect = new Rect(0, 0, screenRect.width, screenRect.height);
            _stack.Push(root);
        }

        internal static void EndArea()
        {
            if (_stack.Count == 0) return;
            LayoutGroup root = _stack.Pop();
            if (IsLayout) root.Layout(0, 0, root.rect.width, root.rect.height);
        }

        /// <summary>The next entry of the current group: a new one in the Layout pass, the recorded one after.</summary>
        internal static T Next<T>(Func<T> create) where T : LayoutEntry
        {
            LayoutGroup g = Current;
            if (IsLayout)
            {
                T e = create();
                g.children.Add(e);
                return e;
            }
            // When this pass asks for more entries than the Layout pass recorded in the group,
            // Unity throws an ArgumentException; this stub does not throw and hands back a new
            // entry with a zero-size rect, so the control draws nowhere and the rest of the pass
            // goes on.
            LayoutEntry found = g.cursor < g.children.Count ? g.children[g.cursor] : null;
            g.cursor++;
            if (found is T t) { g.last = t; return t; }
            // The contents changed after the Layout pass (a click in this event): a placeholder with no area.
            T stray = create();
            stray.rect = new Rect(0, 0, 0, 0);
            if (stray is LayoutScroll s) s.inner.rect = new Rect(0, 0, 0, 0);
            g.last = stray;
            return stray;
        }

        internal static LayoutGroup BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup g = Next(() => new LayoutGroup { vertical = vertical, style = style ?? GUIStyle.none, options = options });
            g.cursor = 0;
            _stack.Push(g);
            return g;
        }

        internal static void EndGroup()
        {
            if (_stack.Count > 0 && _stack.Peek() != _screenRoot) _stack.Pop();
        }

        internal static LayoutScroll BeginScroll(GUIStyle style, GUIStyle hbar, GUIStyle vbar, GUILayoutOption[] options)
        {
            LayoutScroll s = Next(() => new LayoutScroll { style = style ?? GUIStyle.none, options = options, hbar = hbar, vbar = vbar });
            s.inner.cursor = 0;
            _stack.Push(s.inner);
            return s;
        }

        private static Rect Take(LayoutEntry e) => IsLayout ? new Rect(0, 0, 1, 1) : e.rect;

        public static Rect GetRect(float width, float height) => GetRect(width, height, GUIStyle.none, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height, GUIStyle.none, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) =>
            Take(Next(() => new LayoutEntry { style = style ?? GUIStyle.none, options = options, fixedSize = true, fixedW = width, fixedH = height }));
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Take(Next(() => new LayoutEntry { style = style ?? GUIStyle.none, options = options, content = content ?? GUIContent.none }));

        public static Rect GetLastRect()
        {
            if (IsLayout) return new Rect(0, 0, 1, 1);
            // Outside the Layout event, Unity logs an error if no entry has yet been taken in the
            // current group, and then returns the 1 by 1 dummy rect; this stub returns the same
            // dummy rect without logging anything.
            return Current.last?.rect ?? new Rect(0, 0, 1, 1);
        }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new(GUILayoutOption.Kind.ExpandHeight, expand ? 1 : 0);

        private static Rect Rect(GUIContent c, GUIStyle s, GUILayoutOption[] o) => GUILayoutUtility.GetRect(c, s, o);

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(GUIContent.Temp(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Rect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), style, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(GUIContent.Temp(image), GUI.skin.button, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(image), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Rect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), style, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, GUI.skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Rect(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Rect(new GUIContent(string.IsNullOrEmpty(text) ? " " : text), style, options);
            return GUI.DoTextField(r, text, maxLength, style);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            // Unity sizes a layout slider from a short sample text in the slider style; this stub
            // measures empty content instead.
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, slider, options);
            return GUI.HorizontalSlider(r, value, leftValue, rightValue, slider, thumb);
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            SelectionGrid(selected, GUI.Contents(texts), xCount, GUI.skin.button, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) =>
            SelectionGrid(selected, GUI.Contents(texts), xCount, style, options);
        public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            xCount = Math.Max(1, xCount);
            int count = contents?.Length ?? 0;
            int rows = Math.Max(1, (count + xCount - 1) / xCount);
            float cellW = 0, cellH = 0;
            foreach (GUIContent c in contents ?? Array.Empty<GUIContent>())
            {
                Vector2 s = style.CalcSize(c);
                cellW = Math.Max(cellW, s.x); cellH = Math.Max(cellH, s.y);
            }
            float w = cellW * xCount + (xCount - 1) * style.margin.horizontal / 2f;
            float h = cellH * rows + (rows - 1) * style.margin.vertical / 2f;
            Rect r = GUILayoutUtility.GetRect(w, h, style, Prepend(GUILayout.ExpandWidth(style.stretchWidth), options));
            return GUI.SelectionGrid(r, selected, contents, xCount, style);
        }

        private static GUILayoutOption[] Prepend(GUILayoutOption first, GUILayoutOption[] rest) =>
            rest == null ? new[] { first } : new[] { first }.Concat(rest).ToArray();

        public static void Space(float pixels)
        {
            LayoutGroup parent = GUILayoutUtility.Current;
            GUILayoutUtility.Next(() => new LayoutEntry
            {
                fixedSize = true, fixedW = parent.vertical ? 0 : pixels, fixedH = parent.vertical ? pixels : 0
            });
        }

        public static void FlexibleSpace()
        {
            LayoutGroup parent = GUILayoutUtility.Current;
            GUILayoutUtility.Next(() => new LayoutEntry
            {
                fixedSize = true, weight = 10000,
                options = new[] { parent.vertical ? ExpandHeight(true) : ExpandWidth(true) }
            });
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginVertical(GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        private static void Begin(bool vertical, GUIStyle style, GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(vertical, style, options);

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIContent.none, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect, GUIContent.none, style);
        public static void BeginArea(Rect screenRect, string text) => BeginArea(screenRect, GUIContent.Temp(text), GUI.skin.box);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
        {
            GUI.BeginGroup(screenRect);
            if (style != null && style != GUIStyle.none) GUI.Box(new Rect(0, 0, screenRect.width, screenRect.height), content, style);
            GUILayoutUtility.BeginArea(screenRect, style);
        }
        public static void EndArea()
        {
            GUILayoutUtility.EndArea();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, style, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, horizontalScrollbar, verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            LayoutScroll s = GUILayoutUtility.BeginScroll(background, horizontalScrollbar, verticalScrollbar, options);
            return GUI.BeginScrollView(s.rect, scrollPosition, s.view, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }
        public static void EndScrollView()
        {
            GUILayoutUtility.EndGroup();
            GUI.EndScrollView(true);
        }
    }
}
