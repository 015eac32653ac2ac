// Stand-in for the game's executable: the title screen (menu Play/Options/Quit, an options panel, the Wiki and
// Discord links in a column, the TitleScreenManager and GamepadManager, the game's fonts) and the kingdom scene that
// Play loads. The install's BepInEx/config folder holds BepInEx's own settings file and one left by a mod that is no
// longer installed. It boots BepInEx's chainloader on the plug-ins named on the command line and runs the host runner.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FMODUnity;
using StandIn;
using SuperFantasyKingdom.TitleScreen;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    public static class Program
    {
        private static TMP_FontAsset _font;

        public static int Main(string[] args)
        {
            SceneManager.BuildOrder.AddRange(new[] { "TitleScreen", "Kingdom" });
            SceneManager.Builders["TitleScreen"] = BuildTitleScreen;
            SceneManager.Builders["Kingdom"] = BuildKingdom;
            // Unlike a real install, where Doorstop starts BepInEx's preloader before any game
            // code runs, here Main registers a builder for each scene name and then lets the host
            // runner call Install and Chainloader.Boot on the plug-ins it is given.
            return HostRunner.Run(args, mods => { Install(); Chainloader.Boot(mods); }, State);
        }

        /// <summary>What the game folder holds before start: the fonts the game ships and the config files on disk.</summary>
        private static void Install()
        {
            var body = new Font("Passage7");
            var header = new Font("Compass 9");
            _font = new TMP_FontAsset { name = "Passage7", sourceFontFile = body };
            _ = new TMP_FontAsset { name = "Compass 9", sourceFontFile = header };

            Directory.CreateDirectory(Paths.ConfigPath);
            string core = Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
            if (!File.Exists(core))
                File.WriteAllText(core, string.Join("\n",
                    "[Logging.Console]", "",
                    "## Enables showing a console for log output.",
                    "# Setting type: Boolean", "# Default value: false",
                    "Enabled = true", "",
                    "[Preloader]", "",
                    "## Turns on Harmony's debug log.",
                    "# Setting type: Boolean", "# Default value: false",
                    "HarmonyDebug = false", ""));
            string orphan = Path.Combine(Paths.ConfigPath, "castle.walls.cfg");
            if (!File.Exists(orphan))
                File.WriteAllText(orphan, string.Join("\n",
                    "## Settings file was created by plugin Castle Walls v0.9.2",
                    "## Plugin GUID: castle.walls", "",
                    "[Walls]", "",
                    "# keep this one above 2, the towers look odd otherwise",
                    "## How many layers of stone a wall gets.",
                    "# Setting type: Int32", "# Default value: 3",
                    "# Acceptable value range: From 1 to 8",
                    "Thickness = 5", "",
                    "## The stone used for new walls.",
                    "# Setting type: String", "# Default value: Granite",
                    "# Acceptable values: Granite, Limestone, Marble",
                    "Stone = Granite", ""));
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static TextMeshProUGUI Label(Transform parent, string text)
        {
            var t = Rect("Text", parent, Vector2.zero, Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text; t.font = _font; t.raycastTarget = false;
            return t;
        }

        /// <summary>A button 300x60 at (x, y) from its parent's top-left, its click a serialized call.</summary>
        private static Button MenuButton(Transform parent, string name, string label, float x, float y, Object target, string method)
        {
            RectTransform r = Rect(name, parent, new Vector2(0, 1), new Vector2(0, 1));
            r.pivot = new Vector2(0, 1);
            r.sizeDelta = new Vector2(300, 60);
            r.anchoredPosition = new Vector2(x, y);
            r.gameObject.AddComponent<Image>();
            Button b = r.gameObject.AddComponent<Button>();
            b.onClick.AddPersistentListener(target, method);
            Label(r, label);
            return b;
        }

        private static void BuildTitleScreen()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("GamepadManager").AddComponent<GamepadManager>();

            RectTransform canvas = Rect("TitleCanvas", null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            Label(Rect("Title", canvas, new Vector2(0.3f, 0.8f), new Vector2(0.7f, 0.95f)), "Super Fantasy Kingdom");

            // The manager's object starts inactive so its serialized fields are in place before Awake, as in a scene.
            var managerObject = new GameObject("TitleScreenManager");
            managerObject.SetActive(false);
            var manager = managerObject.AddComponent<TitleScreenManager>();

            RectTransform menu = Rect("Menu", canvas, new Vector2(0.4f, 0.2f), new Vector2(0.6f, 0.7f));
            RectTransform options = Rect("Options", canvas, new Vector2(0.25f, 0.2f), new Vector2(0.75f, 0.7f));
            options.gameObject.AddComponent<Image>();
            Label(Rect("Heading", options, new Vector2(0, 0.8f), Vector2.one), "Options");
            MenuButton(options, "Back", "Back", 20, -300, manager, "Close");
            options.gameObject.SetActive(false);

            var loader = menu.gameObject.AddComponent<SceneLoader>();
            MenuButton(menu, "Play", "Play", 40, -20, loader, "Play");
            MenuButton(menu, "Options", "Options", 40, -100, manager, "OpenOptions");
            MenuButton(menu, "Quit", "Quit", 40, -180, loader, "Quit");

            // The link column: Wiki over Discord, 80 apart; each an icon and a localized label.
            RectTransform links = Rect("Hyperlinks", canvas, new Vector2(0.85f, 0f), new Vector2(1f, 0.5f));
            Link(links, "Wiki", "Wiki", -100, "https://wiki.example/sfk");
            Link(links, "Discord", "Discord", -180, "https://discord.example/sfk");

            manager.Wire(links.gameObject, menu.gameObject, options.gameObject);
            managerObject.SetActive(true);
        }

        private static void Link(RectTransform column, string name, string label, float y, string url)
        {
            RectTransform r = Rect(name, column, new Vector2(0, 1), new Vector2(0, 1));
            r.pivot = new Vector2(0, 1);
            r.sizeDelta = new Vector2(240, 60);
            r.anchoredPosition = new Vector2(20, y);
            r.gameObject.AddComponent<Image>().color = Color.clear;
            var target = r.gameObject.AddComponent<Hyperlink>();
            target.url = url;
            r.gameObject.AddComponent<Button>().onClick.AddPersistentListener(target, "Open");

            RectTransform icon = Rect("Icon", r, new Vector2(0, 0), new Vector2(0.25f, 1));
            var tex = new Texture2D(32, 32) { name = name + "Icon" };
            var sprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 64f);
            sprite.name = name + "Icon";
            icon.gameObject.AddComponent<Image>().sprite = sprite;
            var text = Label(Rect("Label", r, new Vector2(0.3f, 0), Vector2.one), label);
            text.gameObject.AddComponent<LocalizedLabel>().translation = label;
        }

        private static void BuildKingdom()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            RectTransform canvas = Rect("HudCanvas", null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>();
            Label(Rect("Day", canvas, new Vector2(0, 0.95f), new Vector2(0.2f, 1f)), "Day 1");
        }

        /// <summary>The link column: each button's name and the sprite its icon draws.</summary>
        private static string Links()
        {
            var column = GameObject.Find("Hyperlinks");
            if (column == null) return "-";
            return string.Join(",", column.transform.Cast<Transform>().Select(t =>
                t.name + "(" + (t.Find("Icon")?.GetComponent<Image>()?.sprite?.name ?? "-") + ")"));
        }

        private static string State()
        {
            var manager = TitleScreenManager.Instance;
            var selected = GamepadManager.Instance != null && GamepadManager.Instance.Selected != null ? GamepadManager.Instance.Selected.name : "-";
            return $"[state] scene={SceneManager.GetActiveScene().name} overlays={(manager != null ? manager.OpenOverlays : 0)} " +
                   $"gamepad={selected} sounds={string.Join(",", RuntimeManager.Played.Select(p => p.Substring(p.LastIndexOf('/') + 1)))} " +
                   $"urls={string.Join(",", Application.OpenedUrls)} links={Links()}";
        }
    }

    /// <summary>The title menu's Play and Quit.</summary>
    public class SceneLoader : MonoBehaviour
    {
        public void Play() => SceneManager.LoadScene("Kingdom");
        public void Quit() => Application.Quit();
    }
}
