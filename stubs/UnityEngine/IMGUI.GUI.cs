// Stand-in for Unity's IMGUI controls: GUI (Label, Box, Button, Toggle, TextField, sliders, SelectionGrid,
// DrawTexture, groups and scroll views, colours, matrix, focus) and GUIUtility (control ids, hot and keyboard
// control). Controls react to the current Event as Unity's do; in the Repaint pass each control is recorded
// with its rect in screen space for the host runner's `screen` and `click "<label>"`.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIn;

namespace UnityEngine
{
    /// <summary>The clip stack of groups and scroll views: an offset and a visible rect, both in the space
    /// GUI.matrix maps to the screen.</summary>
    internal static class GUIClip
    {
        private struct Clip { public Vector2 Offset; public Rect Visible; }
        private static readonly Stack<Clip> _stack = new();

        internal static void Reset() => _stack.Clear();
        internal static int Depth => _stack.Count;
        private static Vector2 Offset => _stack.Count > 0 ? _stack.Peek().Offset : Vector2.zero;
        internal static Rect Visible => _stack.Count > 0 ? _stack.Peek().Visible : new Rect(-1e7f, -1e7f, 2e7f, 2e7f);

        /// <summary>Enters a clip: rect is in the current local space; contents are drawn shifted by scroll.</summary>
        internal static void Push(Rect rect, Vector2 scroll)
        {
            Vector2 origin = Offset + rect.position;
            Rect visible = Intersect(new Rect(origin, rect.size), Visible);
            _stack.Push(new Clip { Offset = origin - scroll, Visible = visible });
        }
        internal static void Pop() { if (_stack.Count > 0) _stack.Pop(); }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + Offset);

        /// <summary>The local point is inside the visible part of the current clip.</summary>
        internal static bool IsVisible(Vector2 local) => Visible.Contains(local + Offset);

        /// <summary>The part of a local rect that shows, as a screen-space bounding box; false when none shows.</summary>
        internal static bool ScreenRect(Rect local, out Rect screen)
        {
            Rect r = Intersect(new Rect(local.position + Offset, local.size), Visible);
            screen = default;
            if (r.width <= 0 || r.height <= 0) return false;
            Matrix4x4 m = GUI.matrix;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
            Vector3 c = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax)), d = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            float x0 = Mathf.Min(a.x, b.x, c.x, d.x), x1 = Mathf.Max(a.x, b.x, c.x, d.x);
            float y0 = Mathf.Min(a.y, b.y, c.y, d.y), y1 = Mathf.Max(a.y, b.y, c.y, d.y);
            screen = new Rect(x0, y0, x1 - x0, y1 - y0);
            return true;
        }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
        }
    }

    public static partial class GUIUtility
    {
        private static int _nextId = 1;
        internal static readonly Dictionary<int, string> Names = new(), LastNames = new();
        internal static string PendingName;

        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus) => GetControlID(0, focus);
        public static int GetControlID(FocusType focus, Rect position) => GetControlID(0, focus);
        public static int GetControlID(int hint, FocusType focus)
        {
            // The hint, focus type and rect are ignored, so ids depend only on call order within a
            // pass. Unity uses the hint to keep ids matched to controls when the set of controls
            // changes between passes.
            int id = _nextId++;
            if (PendingName != null) { Names[id] = PendingName; PendingName = null; }
            return id;
        }

        /// <summary>Start of an IMGUI pass: ids count again from 1, so a control keeps its id from frame to frame.</summary>
        internal static void BeginPass()
        {
            _nextId = 1;
            PendingName = null;
            if (Names.Count > 0)
            {
                LastNames.Clear();
                foreach (var p in Names) LastNames[p.Key] = p.Value;
            }
            Names.Clear();
        }

        internal static string NameOf(int id) => Names.TryGetValue(id, out string n) || LastNames.TryGetValue(id, out n) ? n : "";
        internal static int IdOf(string name)
        {
            foreach (var p in Names) if (p.Value == name) return p.Key;
            foreach (var p in LastNames) if (p.Value == name) return p.Key;
            return 0;
        }
    }

    public static partial class GUI
    {
        private static GUISkin _skin, _default;
        public static GUISkin skin
        {
            get => _skin ?? (_default ??= GUISkin.CreateDefault());
            set => _skin = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        internal static bool changed;

        /// <summary>Start of a pass: control ids count from 1 again and no tooltip is set yet.</summary>
        internal static void BeginPass()
        {
            tooltip = "";
            GUIUtility.BeginPass();
            BeginCall();
        }

        /// <summary>Resets the per-call GUI state as Unity does before each OnGUI.</summary>
        internal static void BeginCall()
        {
            _skin = null; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            enabled = true; matrix = Matrix4x4.identity; changed = false;
            GUIClip.Reset();
            _openScrolls.Clear();
        }

        // ---- Recording what the Repaint pass draws ----
        internal static List<DrawnControl> Recorded = new();

        internal static void Record(string kind, string text, Rect local, GUIContent content = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!GUIClip.ScreenRect(local, out Rect screen)) return;
            Recorded.Add(new DrawnControl { Kind = kind, Text = text ?? "", Rect = screen });
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && HitTest(local)) tooltip = content.tooltip;
        }

        private static string Shown(GUIContent c, GUIStyle s) =>
            !string.IsNullOrEmpty(c?.text) ? s.VisibleText(c.text) : c?.image != null ? c.image.name : "";

        internal static bool HitTest(Rect r)
        {
            Event e = Event.current;
            if (e == null) return false;
            Vector2 p = e.mousePosition;
            return r.Contains(p) && GUIClip.IsVisible(p);
        }

        // ---- Label, Box, textures ----
        public static void Label(Rect position, string text) => Label(position, GUIContent.Temp(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Temp(text), style);
        public static void Label(Rect position, Texture image) => Label(position, GUIContent.Temp(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            string t = Shown(content, style ?? GUIStyle.none);
            if (t.Length > 0) Record("Label", t, position, content);
        }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Temp(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Temp(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            string t = Shown(content, style ?? GUIStyle.none);
            if (t.Length > 0) Record("Box", t, position, content);
        }

        /// <summary>Textures carry no text: they are drawn but not listed among the controls.</summary>
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            // Nothing is drawn or recorded, and the scale mode, blend flag and aspect are unused,
            // unlike Unity, which renders the texture.
            if (image == null && Event.current?.type == EventType.Repaint) Debug.LogWarning("null texture passed to GUI.DrawTexture");
        }
        /// <summary>
        /// The texture coordinates are dropped, unlike Unity, which draws only that part of the
        /// texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        // ---- Buttons and toggles ----
        public static bool Button(Rect position, string text) => Button(position, GUIContent.Temp(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Temp(text), style);
        public static bool Button(Rect position, Texture image) => Button(position, GUIContent.Temp(image), skin.button);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, GUIContent.Temp(image), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            return DoClick(id, position, "Button", Shown(content, style ?? GUIStyle.none), content);
        }

        /// <summary>Press inside makes the control hot; release while hot and inside is a click.</summary>
        internal static bool DoClick(int id, Rect position, string kind, string text, GUIContent content)
        {
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && HitTest(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (HitTest(position)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    Record(kind, text, position, content);
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Temp(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Temp(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            return DoClick(id, position, value ? "Toggle[x]" : "Toggle[ ]", Shown(content, style ?? GUIStyle.none), content) ? !value : value;
        }

        internal static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
        {
            style ??= GUIStyle.none;
            int count = contents?.Length ?? 0;
            if (count == 0) return selected;
            xCount = Math.Max(1, xCount);
            int rows = (count + xCount - 1) / xCount;
            float w = (position.width - (xCount - 1) * style.margin.horizontal / 2f) / xCount;
            float h = (position.height - (rows - 1) * style.margin.vertical / 2f) / rows;
            for (int i = 0; i < count; i++)
            {
                var cell = new Rect(position.x + (i % xCount) * (w + style.margin.horizontal / 2f), position.y + (i / xCount) * (h + style.margin.vertical / 2f), w, h);
                int id = GUIUtility.GetControlID(FocusType.Passive, cell);
                if (DoClick(id, cell, i == selected ? "SelectionGrid[x]" : "SelectionGrid[ ]", Shown(contents[i], style), contents[i])) selected = i;
            }
            return selected;
        }
        internal static GUIContent[] Contents(string[] texts)
        {
            var r = new GUIContent[texts?.Length ?? 0];
            for (int i = 0; i < r.Length; i++) r[i] = new GUIContent(texts[i]);
            return r;
        }

        // ---- Text fields and focus ----
        /// <summary>A click focuses the field (keyboard control by id); KeyDown characters insert, Backspace and
        /// Delete remove the last character.</summary>
        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && HitTest(position)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    // Delete removes the last character just as Backspace does, since the field
                    // has no cursor. In Unity's text field, Delete removes the character after the
                    // cursor.
                    if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
                    {
                        if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        // Typed characters always go at the end. There is no selection, arrow-key
                        // movement, copy or paste of the kind Unity's text editing has.
                        if (maxLength <= 0 || text.Length < maxLength) { text += e.character; changed = true; }
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record(GUIUtility.keyboardControl == id ? "TextField*" : "TextField", text, position);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => GUIUtility.PendingName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl == 0 ? "" : GUIUtility.NameOf(GUIUtility.keyboardControl);
        public static void FocusControl(string name) => GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : GUIUtility.IdOf(name);

        // ---- Sliders ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// The slider and thumb styles are ignored, so thumb size plays no part in where a click
        /// lands, unlike Unity, whose slider lays out by its thumb.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            return DoSlider(id, position, value, leftValue, rightValue, "HorizontalSlider");
        }

        /// <summary>Press inside sets the value under the mouse and holds the slider; drags follow the mouse.</summary>
        internal static float DoSlider(int id, Rect position, float value, float start, float end, string kind)
        {
            Event e = Event.current;
            float At() => start + Mathf.Clamp01((e.mousePosition.x - position.x) / Math.Max(1f, position.width)) * (end - start);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && HitTest(position)) { GUIUtility.hotControl = id; value = At(); changed = true; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { value = At(); changed = true; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    Record(kind, value.ToString("0.###", CultureInfo.InvariantCulture), position);
                    break;
            }
            return value;
        }

        // ---- Groups and scroll views ----
        public static void BeginGroup(Rect position) => GUIClip.Push(position, Vector2.zero);
        /// <summary>
        /// The style is ignored and nothing is drawn, whereas Unity draws the style as the group's
        /// background.
        /// </summary>
        public static void BeginGroup(Rect position, GUIStyle style) => GUIClip.Push(position, Vector2.zero);
        public static void EndGroup() => GUIClip.Pop();

        private sealed class ScrollState { public Vector2 Position; public bool Apply; public Rect Visible, View; }
        private static readonly Dictionary<int, ScrollState> _scrollStates = new();
        private static readonly Stack<ScrollState> _openScrolls = new();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar);

        /// <summary>Clips to position (less the scrollbars the view needs) and shifts the contents by the scroll
        /// position, clamped to the view; a wheel turn applied by EndScrollView comes back here.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            // No scrollbars are drawn or can be dragged; only the mouse wheel, handled in
            // EndScrollView, moves the view. Unity's scroll view also has working scrollbars.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (!_scrollStates.TryGetValue(id, out ScrollState state)) _scrollStates[id] = state = new ScrollState();
            if (state.Apply) { scrollPosition = state.Position; state.Apply = false; }
            Rect clip = position;
            bool needV = alwaysShowVertical || viewRect.height > clip.height;
            bool needH = alwaysShowHorizontal || viewRect.width > clip.width;
            if (needV) clip.width -= verticalScrollbar != null && verticalScrollbar.fixedWidth > 0 ? verticalScrollbar.fixedWidth + verticalScrollbar.margin.left : 0;
            if (needH) clip.height -= horizontalScrollbar != null && horizontalScrollbar.fixedHeight > 0 ? horizontalScrollbar.fixedHeight + horizontalScrollbar.margin.top : 0;
            if (Event.current?.type == EventType.Layout) { _openScrolls.Push(state); GUIClip.Push(clip, scrollPosition + viewRect.position); return scrollPosition; }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - clip.height));
            state.Position = scrollPosition; state.Visible = clip; state.View = viewRect;
            _openScrolls.Push(state);
            GUIClip.Push(clip, scrollPosition + viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);
        public static void EndScrollView(bool handleScrollWheel)
        {
            GUIClip.Pop();
            if (_openScrolls.Count == 0) return;
            ScrollState state = _openScrolls.Pop();
            Event e = Event.current;
            if (handleScrollWheel && e != null && e.type == EventType.ScrollWheel && HitTest(state.Visible))
            {
                Vector2 p = state.Position + e.delta * 20f;
                p.x = Mathf.Clamp(p.x, 0, Math.Max(0, state.View.width - state.Visible.width));
                p.y = Mathf.Clamp(p.y, 0, Math.Max(0, state.View.height - state.Visible.height));
                if (p != state.Position) { state.Position = p; state.Apply = true; e.Use(); }
            }
        }
    }
}
