// Stand-in for UnityEngine's legacy Input and KeyCode. The host runner presses and releases keys and
// mouse buttons; each frame sees what went down, is held, and went up.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        private static readonly List<(KeyCode key, bool down)> _queued = new();
        private static string _typedNext = "";
        internal static Vector2 _mouseGui;
        private static Vector2 _scrollNext;

        public static Vector3 mousePosition => new Vector3(_mouseGui.x, Screen.height - _mouseGui.y, 0);
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        public static bool anyKey => Held.Count > 0;
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Up.Contains(k);
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => Down.Contains(KeyCode.Mouse0 + b);
        /// <summary>
        /// Only these three axis names are known, and they are read from fixed keys with no Input
        /// Manager settings or smoothing. Any other name gives 0 here, where Unity throws
        /// ArgumentException for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Names are matched to KeyCode enum names, ignoring case, after trimming and mapping
        /// single letters, digits and a few words. An unknown name gives false here, where Unity
        /// throws ArgumentException.
        /// </summary>
        private static bool TryKey(string name, out KeyCode key)
        {
            name = name.Trim();
            if (name.Length == 1 && char.IsLetter(name[0])) name = name.ToUpperInvariant();
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (name == "space") name = "Space";
            if (name == "escape") name = "Escape";
            if (name == "return" || name == "enter") name = "Return";
            return Enum.TryParse(name, true, out key);
        }

        // ---- Driven by the host runner ----
        public static void QueueKey(KeyCode key, bool down) { lock (_queued) _queued.Add((key, down)); }
        public static void QueueText(string text) => _typedNext += text;
        public static void QueueScroll(float y) => _scrollNext += new Vector2(0, y);
        public static void SetMouse(float guiX, float guiY) => _mouseGui = new Vector2(guiX, guiY);
        /// <summary>Keys pressed, released and typed that this frame reports; set at frame start.</summary>
        public static event Action<KeyCode, bool> KeyEvent;

        internal static void BeginFrame()
        {
            Down.Clear(); Up.Clear();
            List<(KeyCode, bool)> q;
            lock (_queued) { q = new List<(KeyCode, bool)>(_queued); _queued.Clear(); }
            foreach (var (k, down) in q)
            {
                if (down) { if (Held.Add(k)) Down.Add(k); }
                else if (Held.Remove(k)) Up.Add(k);
                KeyEvent?.Invoke(k, down);
            }
            inputString = _typedNext; _typedNext = "";
            mouseScrollDelta = _scrollNext; _scrollNext = Vector2.zero;
        }

    }
}
