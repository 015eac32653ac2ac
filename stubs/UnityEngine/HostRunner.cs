// The host runner: the start of every program's game stand-in. It boots the loader on the mod assemblies,
// loads the first scene, then runs frames and reads commands (standard input or --script FILE), one a line:
// wait N | key K | hold K | release K | mouse X Y | click | rclick | click "<label>" | type "<text>" |
// scene <name> | screen | state | quit  (and any command a game stand-in adds to Commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StandIn
{
    /// <summary>Anything the runner can read a label from (uGUI Text, TMP text).</summary>
    public interface ITextSource { string DisplayText { get; } }

    /// <summary>A control the last frame drew (IMGUI), for `screen` and `click "<label>"`.</summary>
    public sealed class DrawnControl
    {
        public string Kind, Text;
        public Rect Rect;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[gui] {0} \"{1}\" ({2:F0},{3:F0},{4:F0},{5:F0})", Kind, Text, Rect.x, Rect.y, Rect.width, Rect.height);
    }

    public static class HostRunner
    {
        public static string RunFolder { get; private set; } = Path.GetFullPath("run");
        public static readonly Dictionary<string, Action<string>> Commands = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>IMGUI controls drawn in the last frame; the IMGUI part fills it.</summary>
        public static List<DrawnControl> Drawn = new();
        /// <summary>Handlers for `click "<label>"` that are not uGUI (IMGUI); true when one took the click.</summary>
        public static readonly List<Func<string, bool>> LabelClickHandlers = new();
        /// <summary>Called for `type`: the IMGUI part feeds the focused text field.</summary>
        public static event Action<string> Typed;
        /// <summary>Raised before the process exits (loaders save preferences, OnApplicationQuit).</summary>
        public static event Action Quitting;
        private static bool _quit;
        private static readonly object _logLock = new();

        public static void Log(string line)
        {
            lock (_logLock) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        public static void RequestQuit() => _quit = true;

        /// <summary>Runs the game: boot the loader on the mod files, load the first scene, then obey the commands.</summary>
        public static int Run(string[] args, Action<IReadOnlyList<string>> bootLoader, Func<string> state)
        {
            var mods = new List<string>();
            TextReader input = Console.In;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--script") input = new StringReader(File.ReadAllText(args[++i]));
                else if (args[i] == "--run-dir") RunFolder = Path.GetFullPath(args[++i]);
                else mods.Add(Path.GetFullPath(args[i]));
            }
            Directory.CreateDirectory(RunFolder);
            Directory.SetCurrentDirectory(RunFolder);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            bootLoader(mods);
            if (SceneManager.BuildOrder.Count > 0) SceneManager.LoadScene(SceneManager.BuildOrder[0]);
            Engine.RunFrame();

            string line;
            while (!_quit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Execute(line, state); }
                catch (Exception ex) { Log("[runner] error in '" + line + "': " + ex); }
            }
            Quitting?.Invoke();
            foreach (MonoBehaviour mb in Engine.AllObjects().OfType<MonoBehaviour>().ToList()) Engine.InvokeMessage(mb, "OnApplicationQuit", null);
            Log("[runner] quit");
            return 0;
        }

        private static void Frames(int n) { for (int i = 0; i < n && !_quit; i++) Engine.RunFrame(); }

        private static KeyCode ParseKey(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true);

        private static string Quoted(string rest)
        {
            rest = rest.Trim();
            return rest.Length >= 2 && rest[0] == '"' && rest[^1] == '"' ? rest.Substring(1, rest.Length - 2) : rest;
        }

        public static void Execute(string line, Func<string> state)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd.ToLowerInvariant())
            {
                case "wait": Frames(rest.Length == 0 ? 1 : int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "key":
                    {
                        KeyCode k = ParseKey(rest);
                        Input.QueueKey(k, true); Frames(1);
                        Input.QueueKey(k, false); Frames(1);
                        break;
                    }
                case "hold":
                    {
                        KeyCode k = ParseKey(rest);
                        Input.QueueKey(k, true);
                        if (k == KeyCode.Mouse0) UiInput.PointerDown();
                        Frames(1);
                        break;
                    }
                case "release":
                    {
                        KeyCode k = ParseKey(rest);
                        Input.QueueKey(k, false);
                        if (k == KeyCode.Mouse0) UiInput.PointerUp(true);
                        Frames(1);
                        break;
                    }
                case "mouse":
                    {
                        string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        Input.SetMouse(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
                        Frames(1);
                        break;
                    }
                case "click":
                case "rclick":
                    if (rest.Length > 0) ClickLabel(Quoted(rest));
                    else
                    {
                        KeyCode b = cmd == "click" ? KeyCode.Mouse0 : KeyCode.Mouse1;
                        Input.QueueKey(b, true);
                        if (b == KeyCode.Mouse0) UiInput.PointerDown();
                        Frames(1);
                        Input.QueueKey(b, false);
                        if (b == KeyCode.Mouse0) UiInput.PointerUp(true);
                        Frames(1);
                    }
                    break;
                case "scroll": Input.QueueScroll(float.Parse(rest, CultureInfo.InvariantCulture)); Frames(1); break;
                case "type":
                    {
                        string text = Quoted(rest);
                        Input.QueueText(text);
                        Typed?.Invoke(text);
                        Frames(1);
                        break;
                    }
                case "scene": SceneManager.LoadScene(rest); Frames(1); break;
                case "screen": PrintScreen(); break;
                case "state": Log(state?.Invoke() ?? ""); break;
                case "quit": _quit = true; break;
                default:
                    if (Commands.TryGetValue(cmd, out var custom)) custom(rest);
                    else Log("[runner] unknown command: " + line);
                    break;
            }
        }

        private static void ClickLabel(string label)
        {
            if (UiInput.ClickLabel(label)) { Frames(1); return; }
            foreach (var handler in LabelClickHandlers)
                if (handler(label)) { Frames(2); return; }
            Log("[runner] no control labelled \"" + label + "\"");
        }

        private static void PrintScreen()
        {
            var sb = new StringBuilder();
            sb.AppendLine("[screen] scene " + SceneManager.GetActiveScene().name);
            foreach (DrawnControl c in Drawn) sb.AppendLine(c.ToString());
            foreach (string s in UiInput.Describe()) sb.AppendLine(s);
            Log(sb.ToString().TrimEnd());
        }
    }

    /// <summary>The uGUI side of the runner's pointer: hit tests on RectTransforms and the EventSystem's dispatch.</summary>
    public static class UiInput
    {
        private static GameObject _pressed;

        private static bool EventSystemAllows()
        {
            var all = Engine.AllObjects().OfType<EventSystem>().ToList();
            // With no EventSystem in the scene at all, pointer events still go through here,
            // unlike Unity, where uGUI gets no pointer input without an EventSystem.
            return all.Count == 0 || all.Any(e => e.isActiveAndEnabled);
        }

        private static IEnumerable<GameObject> DrawOrder()
        {
            foreach (GameObject root in Engine.AllGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy).ToList())
                foreach (Transform t in root.transform.SelfAndDescendants(false)) yield return t.gameObject;
        }

        /// <summary>The topmost raycast-target graphic under the GUI-space point.</summary>
        public static GameObject HitAt(Vector2 gui)
        {
            GameObject hit = null;
            foreach (GameObject g in DrawOrder())
            {
                Graphic gr = g.GetComponent<Graphic>();
                if (gr == null || !gr.isActiveAndEnabled || !gr.raycastTarget || g.transform is not RectTransform rt) continue;
                // The last hit in hierarchy order wins. Unity's raycaster instead ranks hits by
                // canvas sorting order and graphic depth, and also honours CanvasGroup raycast
                // blocking, which this test does not check.
                if (rt.ScreenRect().Contains(gui)) hit = g;
            }
            return hit;
        }

        /// <summary>
        /// Only the button, position and press and enter targets are filled in here, while Unity's
        /// input module also sets the press position, the raycast result and the click count.
        /// </summary>
        private static PointerEventData Data(GameObject target) => new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left, position = Input.mousePosition, pointerPress = target, pointerEnter = target
        };

        internal static void PointerDown()
        {
            _pressed = null;
            if (!EventSystemAllows()) return;
            GameObject hit = HitAt(Input._mouseGui);
            // As the EventSystem does, a press outside the selected object clears the selection (a text field ends its edit).
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null && (hit == null || !hit.transform.IsChildOf(selected.transform))) EventSystem.current.SetSelectedGameObject(null);
            if (hit == null) return;
            var data = Data(hit);
            ExecuteEvents.Execute<IPointerEnterHandler>(hit, h => h.OnPointerEnter(data));
            _pressed = ExecuteEvents.Execute<IPointerDownHandler>(hit, h => h.OnPointerDown(data)) ?? hit;
        }

        internal static void PointerUp(bool click)
        {
            GameObject pressed = _pressed;
            _pressed = null;
            if (pressed == null) return;
            var data = Data(pressed);
            ExecuteEvents.Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            if (click && HitAt(Input._mouseGui) is GameObject now && now.transform.IsChildOf(pressed.transform))
                ExecuteEvents.Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
        }

        private static string LabelOf(GameObject g) =>
            string.Join(" ", g.GetComponentsInChildren<ITextSource>(false).Select(t => t.DisplayText).Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>Clicks the active selectable whose caption is the label: down, up and click, as the EventSystem does.</summary>
        public static bool ClickLabel(string label)
        {
            if (!EventSystemAllows()) return false;
            foreach (GameObject g in DrawOrder().Reverse())
            {
                if (g.GetComponent<Selectable>() == null && g.GetComponent<IPointerClickHandler>() == null) continue;
                if (LabelOf(g).Trim() != label) continue;
                if (g.transform is RectTransform rt) Input.SetMouse(rt.ScreenRect().center.x, rt.ScreenRect().center.y);
                var data = Data(g);
                ExecuteEvents.Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
                ExecuteEvents.Execute<IPointerDownHandler>(g, h => h.OnPointerDown(data));
                ExecuteEvents.Execute<IPointerUpHandler>(g, h => h.OnPointerUp(data));
                ExecuteEvents.Execute<IPointerClickHandler>(g, h => h.OnPointerClick(data));
                return true;
            }
            return false;
        }

        public static IEnumerable<string> Describe()
        {
            foreach (GameObject g in DrawOrder())
            {
                string kind = g.GetComponent<Selectable>() is Selectable s ? s.GetType().Name : null;
                Rect r = g.transform is RectTransform rt ? rt.ScreenRect() : default;
                if (kind != null)
                    yield return string.Format(CultureInfo.InvariantCulture, "[ugui] {0} \"{1}\" ({2:F0},{3:F0},{4:F0},{5:F0})", kind, LabelOf(g), r.x, r.y, r.width, r.height);
                else if (g.GetComponent<ITextSource>() is ITextSource t && g.GetComponentInParent<Selectable>() == null && !string.IsNullOrEmpty(t.DisplayText))
                    yield return string.Format(CultureInfo.InvariantCulture, "[ugui] Text \"{0}\" ({1:F0},{2:F0},{3:F0},{4:F0})", t.DisplayText, r.x, r.y, r.width, r.height);
            }
        }
    }
}
