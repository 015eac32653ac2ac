// Stand-in for the game's executable: the main menu ("MainMenu": the controller, its menu object with Start,
// Settings and Credits Doozy buttons, and a settings page), a variant of the menu whose controller has no buttons
// wired ("MainMenuLite", as in builds whose menu uses other button types), and a level ("Level1"). Boots BepInEx's
// IL2CPP chainloader on the plug-ins named on the command line and runs the host runner.
using System.Linq;
using BepInEx.Unity.IL2CPP;
using Doozy.Runtime.UIManager.Components;
using Gatekeeper.MainMenuScripts.MainMenu.MainMenuPanel;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Gatekeeper
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Unlike Unity, which reads its scenes from the build settings, each scene here is
            // only a name added to BuildOrder plus a delegate in Builders that creates its
            // objects; MainMenu and MainMenuLite share BuildMenu and differ in the wired flag
            // alone, and Level1 holds a single GameObject.
            SceneManager.BuildOrder.Add("MainMenu");
            SceneManager.BuildOrder.Add("MainMenuLite");
            SceneManager.BuildOrder.Add("Level1");
            SceneManager.Builders["MainMenu"] = () => BuildMenu(true);
            SceneManager.Builders["MainMenuLite"] = () => BuildMenu(false);
            SceneManager.Builders["Level1"] = () => new GameObject("Gate");
            return HostRunner.Run(args, IL2CPPChainloader.Boot, State);
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static UIButton DoozyButton(Transform parent, string name, string text)
        {
            RectTransform rt = Rect(name, parent, Vector2.zero, Vector2.one);
            rt.gameObject.AddComponent<LayoutElement>().preferredHeight = 60;
            rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<UIButton>();
            var label = Rect("Label", rt, Vector2.zero, Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.raycastTarget = false;
            return button;
        }

        /// <summary>The main menu; with wired=false the controller knows none of its buttons.</summary>
        private static void BuildMenu(bool wired)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            RectTransform canvas = Rect("Canvas", null, Vector2.zero, Vector2.one);
            canvas.gameObject.AddComponent<Canvas>();
            var controller = canvas.gameObject.AddComponent<MainMenuController>();

            RectTransform menu = Rect("Menu", canvas, new Vector2(0.4f, 0.3f), new Vector2(0.6f, 0.7f));
            menu.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 10;
            UIButton start = DoozyButton(menu, "StartButton", "Start");
            UIButton settings = DoozyButton(menu, "SettingsButton", "Settings");
            DoozyButton(menu, "CreditsButton", "Credits");

            RectTransform page = Rect("SettingsPage", canvas, new Vector2(0.3f, 0.2f), new Vector2(0.7f, 0.8f));
            page.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 10;
            var title = Rect("Title", page, Vector2.zero, Vector2.one);
            title.gameObject.AddComponent<LayoutElement>().preferredHeight = 60;
            title.gameObject.AddComponent<TextMeshProUGUI>().text = "Game settings";
            UIButton back = DoozyButton(page, "BackButton", "Back");
            back.onClickEvent.AddListener(controller.CloseSettings);
            page.gameObject.SetActive(false);

            controller.menuObject = menu.gameObject;
            controller.settingsPage = page.gameObject;
            if (wired)
            {
                controller.startButton = start;
                controller.settingsButton = settings;
            }
        }

        private static string State()
        {
            var controller = Object.FindObjectOfType<MainMenuController>();
            if (controller == null) return $"[state] scene={SceneManager.GetActiveScene().name}";
            string menu = controller.menuObject.activeSelf ? "shown" : "hidden";
            string buttons = string.Join(",", Enumerable.Range(0, controller.menuObject.transform.childCount)
                .Select(controller.menuObject.transform.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name));
            return $"[state] scene={SceneManager.GetActiveScene().name} menu={menu} buttons={buttons} " +
                   $"interactable={controller.IsInteractable} settings={(controller.settingsPage.activeSelf ? "open" : "closed")}";
        }
    }
}
