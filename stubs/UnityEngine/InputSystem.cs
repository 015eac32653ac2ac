// Stand-in for Unity's Input System package (UnityEngine.InputSystem): Keyboard and Mouse devices read from the
// legacy Input state the host runner drives (so `key F6` / `hold W` reach both), Key, InputAction/InputActionMap
// with bindings such as "<Keyboard>/f6" and their started/performed/canceled callbacks, and the uGUI input module.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>Key to the runner's KeyCode, so both input APIs read the same keys.</summary>
    internal static class KeyMap
    {
        internal static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            return k switch
            {
                Key.Digit0 => KeyCode.Alpha0, Key.Space => KeyCode.Space, Key.Enter => KeyCode.Return, Key.Tab => KeyCode.Tab,
                Key.Backquote => KeyCode.BackQuote, Key.Quote => KeyCode.Quote, Key.Semicolon => KeyCode.Semicolon, Key.Comma => KeyCode.Comma,
                Key.Period => KeyCode.Period, Key.Slash => KeyCode.Slash, Key.Backslash => KeyCode.Backslash, Key.LeftBracket => KeyCode.LeftBracket,
                Key.RightBracket => KeyCode.RightBracket, Key.Minus => KeyCode.Minus, Key.Equals => KeyCode.Equals,
                Key.LeftShift => KeyCode.LeftShift, Key.RightShift => KeyCode.RightShift, Key.LeftAlt => KeyCode.LeftAlt, Key.RightAlt => KeyCode.RightAlt,
                Key.LeftCtrl => KeyCode.LeftControl, Key.RightCtrl => KeyCode.RightControl, Key.LeftMeta => KeyCode.LeftCommand, Key.RightMeta => KeyCode.RightCommand,
                Key.ContextMenu => KeyCode.Menu, Key.Escape => KeyCode.Escape, Key.LeftArrow => KeyCode.LeftArrow, Key.RightArrow => KeyCode.RightArrow,
                Key.UpArrow => KeyCode.UpArrow, Key.DownArrow => KeyCode.DownArrow, Key.Backspace => KeyCode.Backspace, Key.PageDown => KeyCode.PageDown,
                Key.PageUp => KeyCode.PageUp, Key.Home => KeyCode.Home, Key.End => KeyCode.End, Key.Insert => KeyCode.Insert, Key.Delete => KeyCode.Delete,
                Key.CapsLock => KeyCode.CapsLock, Key.NumLock => KeyCode.Numlock, Key.PrintScreen => KeyCode.Print, Key.ScrollLock => KeyCode.ScrollLock,
                Key.Pause => KeyCode.Pause, Key.NumpadEnter => KeyCode.KeypadEnter, Key.NumpadDivide => KeyCode.KeypadDivide,
                Key.NumpadMultiply => KeyCode.KeypadMultiply, Key.NumpadPlus => KeyCode.KeypadPlus, Key.NumpadMinus => KeyCode.KeypadMinus,
                Key.NumpadPeriod => KeyCode.KeypadPeriod, Key.NumpadEquals => KeyCode.KeypadEquals,
                _ => KeyCode.None,
            };
        }

        /// <summary>The control name the Input System gives a key ("f6", "escape", "1", "numpadEnter").</summary>
        internal static string ControlName(Key k)
        {
            string n = k.ToString();
            if (k >= Key.Digit1 && k <= Key.Digit0) return n.Substring(5);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
    }

    public partial class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + name;
        public override string ToString() => path;
    }

    public partial class InputDevice : InputControl { }

    public partial class Keyboard : InputDevice
    {
        private static Keyboard _current;
        /// <summary>
        /// Unlike the Input System, where Keyboard.current is null when no keyboard is present, a
        /// keyboard is created on first read, so this is never null.
        /// </summary>
        public static Keyboard current => _current ??= new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new();

        public Keyboard()
        {
            name = "Keyboard"; displayName = "Keyboard"; device = this;
            anyKey = new AnyKeyControl(this);
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = new KeyControl(k, this);
        }

        public KeyControl this[Key key] => _keys[key];
        public AnyKeyControl anyKey { get; }
        internal InputControl Find(string controlName) =>
            _keys.Values.FirstOrDefault(c => string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Raised for each character typed this frame.</summary>
        public event Action<char> onTextInput;
        internal void RaiseText(string typed) { foreach (char c in typed) onTextInput?.Invoke(c); }

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    public partial class Mouse : InputDevice
    {
        private static Mouse _current;
        /// <summary>
        /// As with the keyboard, a mouse is created on first read, so Mouse.current is never null
        /// here, unlike in the Input System when no mouse is present.
        /// </summary>
        public static Mouse current => _current ??= new Mouse();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        /// <summary>Pointer position, origin bottom-left as in the Input System.</summary>
        public Vector2Control position { get; }
        /// <summary>Wheel movement this frame; 120 per notch, up positive.</summary>
        public Vector2Control scroll { get; }
        public Vector2Control delta { get; }
        internal Vector2 lastPosition;

        public Mouse()
        {
            name = "Mouse"; displayName = "Mouse"; device = this;
            leftButton = new ButtonControl("leftButton", "Left Button", KeyCode.Mouse0, this);
            rightButton = new ButtonControl("rightButton", "Right Button", KeyCode.Mouse1, this);
            position = new Vector2Control("position", this, () => Input.mousePosition);
            scroll = new Vector2Control("scroll", this, () => Input.mouseScrollDelta * 120f);
            delta = new Vector2Control("delta", this, () => (Vector2)Input.mousePosition - lastPosition);
        }

        internal InputControl Find(string controlName) =>
            new InputControl[] { leftButton, rightButton, position, scroll, delta }
                .FirstOrDefault(c => string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase));
    }

    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public partial struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string action { get; set; }
        public InputBinding(string path, string action = null) { this.path = path; this.action = action; name = null; }
        public override string ToString() => path;
    }

    public static partial class InputControlPath
    {
        /// <summary>"&lt;Keyboard&gt;/f6" → the control it names, or null.</summary>
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/');
            if (slash < 0) return null;
            string device = path.Substring(0, slash).Trim('<', '>', '/');
            string control = path.Substring(slash + 1);
            if (string.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase)) return Keyboard.current.Find(control);
            if (string.Equals(device, "Mouse", StringComparison.OrdinalIgnoreCase) || string.Equals(device, "Pointer", StringComparison.OrdinalIgnoreCase))
                return Mouse.current.Find(control);
            return null;
        }

        internal static string ToHumanReadableString(string path)
        {
            InputControl c = Resolve(path);
            if (c != null) return c.displayName;
            int slash = path?.LastIndexOf('/') ?? -1;
            return slash >= 0 ? path.Substring(slash + 1) : path ?? "";
        }
    }

    public partial class InputAction
    {
        private readonly List<InputBinding> _bindings = new();
        private bool _wasPressed, _pressedThisFrame, _releasedThisFrame;

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name ?? "";
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public BindingSyntax AddBinding(string path)
        {
            _bindings.Add(new InputBinding(path, name));
            return new BindingSyntax(this, _bindings.Count - 1);
        }

        public string GetBindingDisplayString(int bindingIndex = 0) =>
            bindingIndex >= 0 && bindingIndex < _bindings.Count ? InputControlPath.ToHumanReadableString(_bindings[bindingIndex].path) : "";

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            _wasPressed = IsHeld();
            InputSystemUpdate.Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            phase = InputActionPhase.Disabled;
            _pressedThisFrame = _releasedThisFrame = false;
            InputSystemUpdate.Enabled.Remove(this);
        }

        private IEnumerable<InputControl> Controls() => _bindings.Select(b => InputControlPath.Resolve(b.path)).Where(c => c != null);
        private bool IsHeld() => Controls().Any(c => c is ButtonControl bc ? bc.isPressed : c is Vector2Control v && v.ReadValue() != Vector2.zero);

        public bool IsPressed() => enabled && IsHeld();
        public bool WasPressedThisFrame() => enabled && _pressedThisFrame;
        public bool triggered => enabled && _pressedThisFrame;

        /// <summary>
        /// The first bound control with a nonzero value decides the result. A control of the wrong
        /// value type is skipped and default is returned, where the Input System throws
        /// InvalidOperationException.
        /// </summary>
        public T ReadValue<T>() where T : struct
        {
            foreach (InputControl c in Controls())
            {
                if (c is ButtonControl b && typeof(T) == typeof(float)) { float v = b.ReadValue(); if (v != 0) return (T)(object)v; }
                if (c is Vector2Control v2 && typeof(T) == typeof(Vector2)) { Vector2 v = v2.ReadValue(); if (v != Vector2.zero) return (T)(object)v; }
            }
            return default;
        }

        /// <summary>Once per frame: a press starts and performs the action, a release cancels it.</summary>
        internal void Update()
        {
            bool held = IsHeld();
            _pressedThisFrame = held && !_wasPressed;
            _releasedThisFrame = !held && _wasPressed;
            _wasPressed = held;
            if (_pressedThisFrame)
            {
                phase = InputActionPhase.Started;
                Raise(started);
                phase = InputActionPhase.Performed;
                Raise(performed);
            }
            else if (_releasedThisFrame)
            {
                phase = InputActionPhase.Canceled;
                Raise(canceled);
                phase = InputActionPhase.Waiting;
            }
        }

        private void Raise(Action<CallbackContext> handlers)
        {
            if (handlers == null) return;
            var ctx = new CallbackContext(this, phase);
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(ctx); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        public readonly partial struct CallbackContext
        {
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            internal CallbackContext(InputAction action, InputActionPhase phase) { this.action = action; this.phase = phase; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public T ReadValue<T>() where T : struct => action != null ? action.ReadValue<T>() : default;
        }

        public readonly partial struct BindingSyntax
        {
            private readonly InputAction _action;
            private readonly int _index;
            internal BindingSyntax(InputAction action, int index) { _action = action; _index = index; }
        }
    }

    public partial class InputActionMap
    {
        private readonly List<InputAction> _actions = new();
        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;
        public InputActionMap(string name = null) { this.name = name ?? ""; }

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (_actions.Any(a => a.name == name)) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{this.name}'");
            var action = new InputAction(name, type, binding) { actionMap = this };
            _actions.Add(action);
            return action;
        }

        public void Enable() { foreach (InputAction a in _actions) a.Enable(); }
        public void Disable() { foreach (InputAction a in _actions) a.Disable(); }
    }

    /// <summary>The Input System's per-frame update, run at the start of each frame after the legacy Input.</summary>
    internal static class InputSystemUpdate
    {
        internal static readonly List<InputAction> Enabled = new();

        internal static void Run()
        {
            string typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed)) Keyboard.current.RaiseText(typed);
            foreach (InputAction a in Enabled.ToList()) a.Update();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl
    {
        internal readonly KeyCode code;
        internal ButtonControl(string name, string displayName, KeyCode code, InputDevice device)
        {
            this.name = name; this.displayName = displayName; this.code = code; this.device = device;
        }
        public virtual bool isPressed => Input.GetKey(code);
        public virtual bool wasPressedThisFrame => Input.GetKeyDown(code);
        public virtual bool wasReleasedThisFrame => Input.GetKeyUp(code);
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key, InputDevice device)
            : base(KeyMap.ControlName(key), key >= Key.A && key <= Key.Z ? key.ToString() : key >= Key.Digit1 && key <= Key.Digit0 ? key.ToString().Substring(5) : key.ToString(), KeyMap.ToKeyCode(key), device)
        {
            keyCode = key;
        }
    }

    public partial class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(InputDevice keyboard) : base("anyKey", "Any Key", KeyCode.None, keyboard) { }
        private static bool IsKey(KeyCode k) => k < KeyCode.Mouse0 || k > KeyCode.Mouse6;
        public override bool isPressed => Input.Held.Any(IsKey);
        public override bool wasPressedThisFrame => Input.Down.Any(IsKey);
        public override bool wasReleasedThisFrame => Input.Up.Any(IsKey);
    }

    public partial class Vector2Control : InputControl
    {
        private readonly Func<Vector2> _read;
        internal Vector2Control(string name, InputDevice device, Func<Vector2> read) { this.name = name; displayName = name; this.device = device; _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Stand-in for uGUI's input module base: the runner's UiInput does the pointer work.</summary>
    public abstract partial class BaseInputModule : UIBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>Stand-in for the Input System's uGUI module: a marker the EventSystem object carries.</summary>
    public partial class InputSystemUIInputModule : BaseInputModule { }
}

namespace StandIn
{
    internal static class InputSystemHook
    {
#pragma warning disable CA2255 // the stand-in assembly wires the Input System's update into the engine when loaded
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Engine.FrameStarting += UnityEngine.InputSystem.InputSystemUpdate.Run;
            Engine.FrameEnded += () => UnityEngine.InputSystem.Mouse.current.lastPosition = UnityEngine.Input.mousePosition;
        }
    }
}
