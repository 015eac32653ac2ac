// Stand-in for the game's executable: the title screen (MainMenu with PLAY/SETTINGS/QUIT buttons in a layout group,
// each with its click sound and localized label, and a settings page), a run ("Game": the player and an inactive
// pause menu with Resume/Options/Quit to menu; "Tutorial": the same without Options), and the install's
// BepInEx/config folder, which also holds files left by mods no longer installed. Boots BepInEx's IL2CPP chainloader on the plug-ins named on the command line and runs
// the host runner.
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Megabonk
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneManager.BuildOrder.Add("MainMenu");
            SceneManager.BuildOrder.Add("Game");
            SceneManager.BuildOrder.Add("Tutorial");
            SceneManager.Builders["MainMenu"] = BuildMainMenu;
            SceneManager.Builders["Game"] = () => BuildGame(true);
            SceneManager.Builders["Tutorial"] = () => BuildGame(false);
            return HostRunner.Run(args, dlls =>
            {
                WriteLeftoverConfigs();
                IL2CPPChainloader.Boot(dlls);
            }, State);
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static RectTransform Canvas(string name)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            RectTransform canvas = Rect(name, null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>();
            return canvas;
        }

        private static RectTransform Column(string name, Transform parent, Vector2 min, Vector2 max)
        {
            RectTransform column = Rect(name, parent, min, max);
            column.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 12;
            return column;
        }

        private static void Label(Transform parent, string text, string localizationKey)
        {
            RectTransform rt = Rect("Text", parent, Vector2.zero, Vector2.one);
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.raycastTarget = false;
            if (localizationKey != null) rt.gameObject.AddComponent<LocalizedText>().key = localizationKey;
        }

        /// <summary>A menu button as the scene serializes it: its OnClick plays the sound, then calls the menu's method.</summary>
        private static Button MenuButton(Transform parent, string name, string text, string localizationKey, Object target, string method)
        {
            RectTransform rt = Rect(name, parent, Vector2.zero, Vector2.one);
            rt.gameObject.AddComponent<LayoutElement>().preferredHeight = 60;
            rt.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);
            var sfx = rt.gameObject.AddComponent<MyButton>();
            var button = rt.gameObject.AddComponent<Button>();
            button.onClick.AddPersistentListener(sfx, nameof(MyButton.PlaySfx));
            button.onClick.AddPersistentListener(target, method);
            Label(rt, text, localizationKey);
            return button;
        }

        private static void BuildMainMenu()
        {
            RectTransform canvas = Canvas("Canvas");
            RectTransform root = Rect("Menu", canvas, Vector2.zero, Vector2.one);
            var menu = root.gameObject.AddComponent<MainMenu>();
            Label(Rect("Title", root, new Vector2(0.3f, 0.75f), new Vector2(0.7f, 0.9f)), "MEGABONK", null);

            RectTransform buttons = Column("Buttons", root, new Vector2(0.4f, 0.25f), new Vector2(0.6f, 0.65f));
            MenuButton(buttons, "PlayButton", "PLAY", "menu.play", menu, nameof(MainMenu.Play));
            MenuButton(buttons, "SettingsButton", "SETTINGS", "menu.settings", menu, nameof(MainMenu.GoToSettings));
            MenuButton(buttons, "QuitButton", "QUIT", "menu.quit", menu, nameof(MainMenu.Quit));

            RectTransform settings = Column("SettingsPanel", root, new Vector2(0.3f, 0.2f), new Vector2(0.7f, 0.7f));
            Label(Rect("Heading", settings, Vector2.zero, Vector2.one), "Game settings", null);
            MenuButton(settings, "BackButton", "BACK", null, menu, nameof(MainMenu.Back));

            menu.buttons = buttons.gameObject;
            menu.settingsPanel = settings.gameObject;
        }

        /// <summary>A run; the tutorial's pause menu has no Options page.</summary>
        private static void BuildGame(bool withOptions)
        {
            RectTransform canvas = Canvas("HUD");
            RectTransform pauseRoot = Rect("PauseUi", canvas, Vector2.zero, Vector2.one);
            pauseRoot.gameObject.SetActive(false);
            var pause = pauseRoot.gameObject.AddComponent<PauseUi>();
            Label(Rect("Heading", pauseRoot, new Vector2(0.35f, 0.7f), new Vector2(0.65f, 0.8f)), "PAUSED", null);

            RectTransform main = Column("Main", pauseRoot, new Vector2(0.4f, 0.3f), new Vector2(0.6f, 0.65f));
            MenuButton(main, "ResumeButton", "Resume", "pause.resume", pause, nameof(PauseUi.Resume));
            if (withOptions) MenuButton(main, "OptionsButton", "Options", "pause.options", pause, nameof(PauseUi.GoToOptions));
            MenuButton(main, "QuitButton", "Quit to menu", "pause.quit", pause, nameof(PauseUi.QuitToMenu));
            pause.main = main.gameObject;
            var player = new GameObject("Player").AddComponent<PlayerController>();
            player.pause = pause;
            if (!withOptions) return;

            RectTransform options = Column("Options", pauseRoot, new Vector2(0.3f, 0.2f), new Vector2(0.7f, 0.7f));
            Label(Rect("Heading", options, Vector2.zero, Vector2.one), "Options", null);
            MenuButton(options, "BackButton", "Back", null, pause, nameof(PauseUi.BackToPause));
            options.gameObject.SetActive(false);
        }

        /// <summary>Files in the config folder that no installed mod loads: a .cfg of a removed mod, a note, a big cache.</summary>
        private static void WriteLeftoverConfigs()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            string cfg = Path.Combine(Paths.ConfigPath, "radar.legacy.cfg");
            if (!File.Exists(cfg))
                File.WriteAllText(cfg, string.Join("\n",
                    "## Settings file was created by plugin Radar v1.4.0",
                    "## Plugin GUID: radar.legacy",
                    "",
                    "[Display]",
                    "",
                    "## Show the radar in the corner.",
                    "# Setting type: Boolean",
                    "# Default value: true",
                    "Enabled = true",
                    "",
                    "## How far the radar reaches, in metres.",
                    "# Setting type: Single",
                    "# Default value: 40",
                    "# Acceptable value range: From 10 to 120",
                    "Range = 40",
                    "",
                    "## Where the radar sits.",
                    "# Setting type: String",
                    "# Default value: TopRight",
                    "# Acceptable values: TopLeft, TopRight, BottomLeft, BottomRight",
                    "Corner = TopRight",
                    ""));
            string notes = Path.Combine(Paths.ConfigPath, "notes.txt");
            if (!File.Exists(notes))
                File.WriteAllText(notes, "Radar was removed in 1.3; its settings are kept here.\n");
            string cache = Path.Combine(Paths.ConfigPath, "replay-cache.json");
            if (!File.Exists(cache))
            {
                var sb = new StringBuilder("[");
                for (int i = 0; i < 9000; i++) sb.Append($"{{\"frame\":{i},\"x\":{i * 0.5},\"y\":{i % 17}}},\n");
                sb.Append("{}]");
                File.WriteAllText(cache, sb.ToString());
            }
        }

        private static string State()
        {
            var player = Object.FindObjectOfType<PlayerController>();
            string where = player == null ? "none" : $"({player.transform.position.x:0.##}, {player.transform.position.z:0.##})";
            return $"[state] scene={SceneManager.GetActiveScene().name} menu={MainMenu.Shown} paused={PauseUi.Paused} " +
                   $"player={where} jumps={(player == null ? 0 : player.jumps)} sfx={MyButton.Played}";
        }
    }
}
