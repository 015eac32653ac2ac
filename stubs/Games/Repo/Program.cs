// Stand-in for the game's executable: a menu canvas kept across scenes with the MenuManager and its page prefabs
// (main menu: Singleplayer/Settings/Quit; settings: Graphics/Audio/Gameplay/Controls/Back in one column, priority 1;
// pause: Resume/Settings/Main Menu), the RunManager, the "Main Menu" scene and a run's "Level" scene (Esc opens the
// pause page there). It boots BepInEx's chainloader on the plug-ins named on the command line and runs the host runner.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoGame
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneManager.BuildOrder.AddRange(new[] { RunManager.MainMenuLevel, "Level" });
            SceneManager.Builders[RunManager.MainMenuLevel] = () => { Menu().PageCloseAll(); Menu().PageOpen(MenuManager.MenuPageIndex.Main); };
            SceneManager.Builders["Level"] = () => { Menu().PageCloseAll(); new GameObject("Truck").AddComponent<BoxCollider>(); };
            MenuManager.Prefabs[MenuManager.MenuPageIndex.Main] = holder => Page(holder, "Main Menu", 0, null,
                ("Singleplayer", () => RunManager.instance.ChangeLevel("Level")),
                ("Settings", () => Menu().PageOpen(MenuManager.MenuPageIndex.Settings)),
                ("Quit", Application.Quit));
            MenuManager.Prefabs[MenuManager.MenuPageIndex.Settings] = holder => Page(holder, "Settings", 1, typeof(MenuPageSettings),
                ("Graphics", null), ("Audio", null), ("Gameplay", null), ("Controls", null),
                ("Back", () => Menu().TopPage()?.PageStateSet(false)));
            MenuManager.Prefabs[MenuManager.MenuPageIndex.Escape] = holder => Page(holder, "Pause", 0, null,
                ("Resume", () => Menu().TopPage()?.PageStateSet(false)),
                ("Settings", () => Menu().PageOpen(MenuManager.MenuPageIndex.Settings)),
                ("Main Menu", () => RunManager.instance.ChangeLevel(RunManager.MainMenuLevel)));
            return HostRunner.Run(args, mods => { Install(); Chainloader.Boot(mods); }, State);
        }

        private static MenuManager Menu() => MenuManager.instance;

        /// <summary>The objects the game keeps for its whole life: the menu canvas with the MenuManager, and the RunManager.</summary>
        private static void Install()
        {
            RectTransform canvas = Rect("Menu Canvas", null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            UnityEngine.Object.DontDestroyOnLoad(canvas.gameObject);
            var manager = canvas.gameObject.AddComponent<MenuManager>();
            manager.menuHolder = canvas;
            var run = new GameObject("Run Manager").AddComponent<RunManager>();
            UnityEngine.Object.DontDestroyOnLoad(run.gameObject);
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>A page on the left half of the screen: a title and one column of buttons 60 apart, each a
        /// 300x50 row whose world position matches its place on screen (y up from the bottom).</summary>
        private static MenuPage Page(Transform holder, string title, int priority, Type extra, params (string label, Action click)[] buttons)
        {
            RectTransform page = Rect("Menu Page " + title, holder, new Vector2(0, 0), new Vector2(0.5f, 1));
            var menuPage = page.gameObject.AddComponent<MenuPage>();
            menuPage.menuPageName = title;
            menuPage.Priority = priority;
            var heading = Rect("Header", page, new Vector2(0, 0.9f), Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
            heading.text = title.ToUpperInvariant();

            RectTransform list = Rect("Button List", page, Vector2.zero, new Vector2(1, 0.85f));
            for (int i = 0; i < buttons.Length; i++)
            {
                float fromTop = 200 + i * 60;
                RectTransform row = Rect("Menu Button - " + buttons[i].label, list, new Vector2(0, 1), new Vector2(0, 1));
                row.pivot = new Vector2(0, 1);
                row.sizeDelta = new Vector2(300, 50);
                row.anchoredPosition = new Vector2(100, -(fromTop - 162));
                row.position = new Vector3(100, 1080 - fromTop, 0);
                var button = row.gameObject.AddComponent<MenuButton>();
                var text = Rect("Text", row, Vector2.zero, Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
                text.text = buttons[i].label;
                text.fontSize = 30;
                text.alignment = TextAlignmentOptions.Left;
                text.raycastTarget = false;
                button.buttonText = text;
                Action click = buttons[i].click;
                if (click != null) button.onClick.AddListener(() => click());
            }
            if (extra != null)
            {
                var settings = (MenuPageSettings)page.gameObject.AddComponent(extra);
                settings.buttonList = list;
            }
            return menuPage;
        }

        private static string State()
        {
            var m = MenuManager.instance;
            MenuPage top = m.TopPage();
            string pages = string.Join(" > ", m.allPages.Where(p => p != null).Select(p => p.menuPageName + (p == top ? " (top)" : "")));
            var settings = UnityEngine.Object.FindObjectOfType<MenuPageSettings>();
            string column = settings == null ? "-" : string.Join(", ", settings.buttonList.GetComponentsInChildren<MenuButton>()
                .OrderByDescending(b => b.transform.position.y)
                .Select(b => string.Format(CultureInfo.InvariantCulture, "{0}@{1:F0},{2:F0}",
                    b.GetComponentInChildren<TMP_Text>().text, b.transform.position.x, b.transform.position.y)));
            return $"[state] level={RunManager.instance.levelCurrent} pages={pages} sounds={string.Join(",", m.sounds)}\n[state] settings column: {column}";
        }
    }
}
