// Stand-in for the part of Unity's player loop that feeds IMGUI: each frame turns the frame's input into
// Events (MouseDrag, MouseDown/MouseUp, KeyDown/KeyUp, typed characters, ScrollWheel), runs a Layout pass
// before each of them, then Layout and Repaint; the Repaint pass's controls become HostRunner.Drawn.
// It also gives the host runner `click "<label>"` and `type "<text>"` for IMGUI controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StandIn
{
    internal static class ImguiRunner
    {
        private static readonly List<(KeyCode key, bool down)> _keys = new();
        private static readonly List<char> _typed = new();
        private static Vector2 _lastMouse;
        private static readonly HashSet<KeyCode> _mouseHeld = new();
        private static bool _releasePending;

#pragma warning disable CA2255 // the stand-in assembly wires its IMGUI part into the engine when loaded
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Engine.GuiFrame = Frame;
            Engine.GuiCallStarting = () => { GUI.BeginCall(); GUILayoutUtility.BeginCall(); };
            Input.KeyEvent += (k, down) => { lock (_keys) _keys.Add((k, down)); };
            HostRunner.Typed += text => { lock (_typed) _typed.AddRange(text); };
            HostRunner.LabelClickHandlers.Add(ClickLabel);
            Engine.FrameEnded += () =>
            {
                if (!_releasePending) return;
                _releasePending = false;
                Input.QueueKey(KeyCode.Mouse0, false);
            };
        }

        private static EventModifiers Modifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        /// <summary>The events this frame's input makes, in the order it happened.</summary>
        private static List<Event> InputEvents()
        {
            var list = new List<Event>();
            Vector2 mouse = Input._mouseGui;
            EventModifiers mods = Modifiers();
            Event Make(EventType t) => new Event { type = t, rawType = t, screenMouse = mouse, modifiers = mods };

            if (mouse != _lastMouse && _mouseHeld.Count > 0)
            {
                Event drag = Make(EventType.MouseDrag);
                drag.delta = mouse - _lastMouse;
                drag.button = (int)(_mouseHeld.Min() - KeyCode.Mouse0);
                list.Add(drag);
            }
            _lastMouse = mouse;

            List<(KeyCode key, bool down)> keys;
            lock (_keys) { keys = new List<(KeyCode, bool)>(_keys); _keys.Clear(); }
            foreach (var (k, down) in keys)
            {
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                {
                    if (down ? !_mouseHeld.Add(k) : !_mouseHeld.Remove(k)) continue;
                    Event m = Make(down ? EventType.MouseDown : EventType.MouseUp);
                    m.button = k - KeyCode.Mouse0;
                    list.Add(m);
                }
                else
                {
                    Event e = Make(down ? EventType.KeyDown : EventType.KeyUp);
                    e.keyCode = k;
                    list.Add(e);
                }
            }

            List<char> typed;
            lock (_typed) { typed = new List<char>(_typed); _typed.Clear(); }
            foreach (char c in typed)
            {
                Event e = Make(EventType.KeyDown);
                e.character = c;
                list.Add(e);
            }

            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero)
            {
                Event e = Make(EventType.ScrollWheel);
                e.delta = new Vector2(scroll.x, -scroll.y) * 3f;
                list.Add(e);
            }
            return list;
        }

        private static void Pass(Action onGui, Event e)
        {
            Event.current = e;
            GUI.BeginPass();
            GUILayoutUtility.BeginPass();
            try { onGui(); }
            finally { GUILayoutUtility.EndPass(); }
        }

        /// <summary>One frame of IMGUI: Layout before every event as Unity does, then Layout and Repaint. Each OnGUI
        /// call starts from the default GUI state and its own top-level layout (Engine.GuiCallStarting).</summary>
        internal static void Frame(Action onGui)
        {
            try
            {
                foreach (Event e in InputEvents())
                {
                    Pass(onGui, e.Copy(EventType.Layout));
                    Pass(onGui, e);
                    if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
                }
                var repaint = new Event { type = EventType.Repaint, rawType = EventType.Repaint, screenMouse = Input._mouseGui, modifiers = Modifiers() };
                Pass(onGui, repaint.Copy(EventType.Layout));
                GUI.Recorded = new List<DrawnControl>();
                Pass(onGui, repaint);
                HostRunner.Drawn = GUI.Recorded;
            }
            finally
            {
                Event.current = null;
            }
        }

        private static bool Clickable(DrawnControl c) => !c.Kind.StartsWith("Label") && !c.Kind.StartsWith("Box");

        /// <summary>`click "<label>"`: the mouse moves to the centre of the control last drawn with that text (a
        /// button, toggle, grid cell or field before a label or box) and the left button goes down this frame and
        /// up the next.</summary>
        private static bool ClickLabel(string label)
        {
            List<DrawnControl> drawn = HostRunner.Drawn;
            DrawnControl hit = drawn.LastOrDefault(c => Clickable(c) && c.Text.Trim() == label)
                            ?? drawn.LastOrDefault(c => c.Text.Trim() == label);
            if (hit == null) return false;
            Input.SetMouse(hit.Rect.center.x, hit.Rect.center.y);
            Input.QueueKey(KeyCode.Mouse0, true);
            _releasePending = true;
            return true;
        }
    }
}
