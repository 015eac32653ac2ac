// Stand-in for the game's executable: builds the main menu (a uGUI canvas with the MenuUIManager, its title Text,
// tab buttons in a container/row/button chain and one page per tab, a HUD line), boots MelonLoader on the mods
// named on the command line and runs the host runner.
using System.Linq;
using Il2Cpp;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Brutalistick
{
    public static class Program
    {
        private static readonly string[] Tabs = { "SETTINGS", "CONTROLS", "CREDITS" };

        public static int Main(string[] args)
        {
            // Unity takes its scene list from the build settings, but here a scene exists only
            // because its name is added to BuildOrder and a builder delegate is stored under that
            // name in Builders, so the main menu is just the objects BuildMenu creates.
            SceneManager.BuildOrder.Add("MainMenu");
            SceneManager.Builders["MainMenu"] = BuildMenu;
            return HostRunner.Run(args, MelonHost.Boot, State);
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static Text Label(Transform parent, string text, Font font)
        {
            Text t = Rect("Text", parent, Vector2.zero, Vector2.one).gameObject.AddComponent<Text>();
            t.text = text; t.font = font; t.raycastTarget = false;
            return t;
        }

        private static void BuildMenu()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var font = new Font("BrutalFont");
            RectTransform canvas = Rect("Canvas", null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>();
            RectTransform menu = Rect("MenuUI", canvas, Vector2.zero, Vector2.one);
            MenuUIManager manager = menu.gameObject.AddComponent<MenuUIManager>();
            Text title = Rect("Title", menu, new Vector2(0.1f, 0.9f), new Vector2(0.9f, 1f)).gameObject.AddComponent<Text>();
            title.text = "BRUTALISTICK"; title.font = font;

            RectTransform container = Rect("TabContainer", menu, new Vector2(0.1f, 0.05f), new Vector2(0.9f, 0.8f));
            container.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 1f);
            RectTransform row = Rect("TabRow", container, new Vector2(0f, 0.9f), new Vector2(0.8f, 1f));
            for (int i = 0; i < Tabs.Length; i++)
            {
                RectTransform b = Rect("Tab_" + Tabs[i], row, new Vector2(i / 3f, 0f), new Vector2((i + 1) / 3f, 1f));
                b.gameObject.AddComponent<Image>();
                Button button = b.gameObject.AddComponent<Button>();
                int index = i;
                button.onClick.AddListener(() => manager.ChangeActiveTab(index));
                Label(b, Tabs[i], font);

                RectTransform page = Rect("Page_" + Tabs[i], container, Vector2.zero, new Vector2(1f, 0.88f));
                Label(page, Tabs[i] + " PAGE", font);
                manager.pages.Add(page.gameObject);
            }
            manager.ChangeActiveTab(0);
            Rect("Hud", canvas, new Vector2(0f, 0f), new Vector2(0.3f, 0.04f));
        }

        private static string State()
        {
            MenuUIManager m = Object.FindObjectOfType<MenuUIManager>();
            GameObject hud = GameObject.Find("Hud");
            string hudText = hud == null ? "" : string.Join(" | ", hud.GetComponentsInChildren<Text>().Select(t => t.text));
            return $"[state] activeTab={(m == null ? -1 : m.activeTab)} hud={hudText}";
        }
    }
}
