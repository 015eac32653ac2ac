// Stand-in for the game's executable: the launch-options screen (ONLINE / LAN), the title screen (MenuManager with
// Host, Join, Settings, Quit), and the ship scene (local player, pause menu with its container and entries, HUD tips
// and chat, the terminal). It boots BepInEx's chainloader on the plug-ins named on the command line and runs the
// host runner. Extra commands: `terminal` (the local player uses or leaves the terminal), `die` (the local player dies),
// `setcfg <file> <key> <value>` (the user changes a line of BepInEx/config/<file> in a text editor while the game runs).
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LethalCompany
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneManager.BuildOrder.AddRange(new[] { "InitSceneLaunchOptions", "MainMenu", "SampleSceneRelay" });
            SceneManager.Builders["InitSceneLaunchOptions"] = BuildLaunchOptions;
            SceneManager.Builders["MainMenu"] = BuildMainMenu;
            SceneManager.Builders["SampleSceneRelay"] = BuildShip;
            HostRunner.Commands["terminal"] = _ => UseTerminal();
            HostRunner.Commands["die"] = _ => GameNetworkManager.Instance?.localPlayerController?.KillPlayer();
            HostRunner.Commands["setcfg"] = EditConfigFile;
            return HostRunner.Run(args, Chainloader.Boot, State);
        }

        // ---- building blocks ----
        private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static RectTransform Canvas(string name)
        {
            RectTransform c = Rect(name, null, Vector2.zero, Vector2.one);
            c.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            c.gameObject.AddComponent<GraphicRaycaster>();
            return c;
        }

        private static TextMeshProUGUI Label(Transform parent, string text, TMP_FontAsset font)
        {
            var t = Rect("Text (TMP)", parent, Vector2.zero, Vector2.one).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text; t.font = font; t.raycastTarget = false;
            return t;
        }

        /// <summary>A menu button: a 600x50 bar at (x, y) from the parent's top-left, its label a TMP child, its click a
        /// serialized call to target.method.</summary>
        private static Button MenuButton(Transform parent, string label, float x, float y, Object target, string method, TMP_FontAsset font)
        {
            RectTransform r = Rect(label.Trim('>', ' ') + "Button", parent, new Vector2(0, 1), new Vector2(0, 1));
            r.pivot = new Vector2(0, 1);
            r.sizeDelta = new Vector2(600, 50);
            r.anchoredPosition = new Vector2(x, -y);
            r.gameObject.AddComponent<Image>();
            Button b = r.gameObject.AddComponent<Button>();
            b.onClick.AddPersistentListener(target, method);
            Label(r, label, font);
            return b;
        }

        private static void Persistent()
        {
            if (GameNetworkManager.Instance != null) return;
            var go = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Unity.Netcode.NetworkManager>();
            go.AddComponent<GameNetworkManager>();
        }

        // ---- scenes ----
        private static void BuildLaunchOptions()
        {
            Persistent();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            // The font is only a named object with no glyph data. In Unity a TMP_FontAsset is a
            // ScriptableObject, which comes from an asset or CreateInstance, and Unity warns when
            // one is made with new.
            var font = new TMP_FontAsset { name = "3270-Regular SDF" };
            RectTransform canvas = Canvas("Canvas");
            var manager = canvas.gameObject.AddComponent<MenuManager>();
            manager.isInitScene = true;
            RectTransform buttons = Rect("LaunchOptions", canvas, Vector2.zero, Vector2.one);
            MenuButton(buttons, "> ONLINE", 660, 500, manager, nameof(MenuManager.ClickOnlineOrLan), font);
            MenuButton(buttons, "> LAN", 660, 560, manager, nameof(MenuManager.ClickOnlineOrLan), font);
            manager.menuButtons = buttons.gameObject;
        }

        private static void BuildMainMenu()
        {
            Persistent();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var font = new TMP_FontAsset { name = "3270-Regular SDF" };
            RectTransform canvas = Canvas("Canvas");
            var manager = canvas.gameObject.AddComponent<MenuManager>();
            RectTransform container = Rect("MenuContainer", canvas, Vector2.zero, Vector2.one);
            RectTransform buttons = Rect("MainButtons", container, Vector2.zero, Vector2.one);
            MenuButton(buttons, "> Host", 100, 500, manager, nameof(MenuManager.ClickHostButton), font);
            MenuButton(buttons, "> Join", 100, 560, manager, nameof(MenuManager.ClickJoinButton), font);
            MenuButton(buttons, "> Settings", 100, 620, manager, nameof(MenuManager.ClickSettingsButton), font);
            MenuButton(buttons, "> Quit", 100, 680, manager, nameof(MenuManager.ClickQuitButton), font);
            RectTransform settings = Rect("SettingsPanel", container, Vector2.zero, Vector2.one);
            Label(Rect("Title", settings, new Vector2(0.1f, 0.8f), new Vector2(0.9f, 0.9f)), "SETTINGS", font);
            MenuButton(settings, "> Back", 100, 680, manager, nameof(MenuManager.CloseSettings), font);
            settings.gameObject.SetActive(false);
            manager.menuButtons = buttons.gameObject;
            manager.settingsPanel = settings.gameObject;
        }

        private static void BuildShip()
        {
            Persistent();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var font = new TMP_FontAsset { name = "3270-Regular SDF" };
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();

            // The pause menu.
            RectTransform quickCanvas = Canvas("QuickMenu");
            var quick = quickCanvas.gameObject.AddComponent<QuickMenuManager>();
            RectTransform container = Rect("MenuContainer", quickCanvas, Vector2.zero, Vector2.one);
            RectTransform main = Rect("MainButtons", container, Vector2.zero, Vector2.one);
            MenuButton(main, "> Resume", 120, 400, quick, nameof(QuickMenuManager.CloseQuickMenu), font);
            MenuButton(main, "> Settings", 120, 460, quick, nameof(QuickMenuManager.OpenSettings), font);
            MenuButton(main, "> Quit", 120, 520, quick, nameof(QuickMenuManager.LeaveGame), font);
            RectTransform settings = Rect("SettingsPanel", container, Vector2.zero, Vector2.one);
            MenuButton(settings, "> Back", 120, 520, quick, nameof(QuickMenuManager.CloseSettings), font);
            settings.gameObject.SetActive(false);
            quick.menuContainer = container.gameObject;
            quick.mainButtonsPanel = main.gameObject;
            quick.settingsPanel = settings.gameObject;

            // The local player.
            GameNetworkManager net = GameNetworkManager.Instance;
            var me = new GameObject("Player").AddComponent<PlayerControllerB>();
            me.playerUsername = net.username;
            me.playerClientId = net.isHostingGame ? 0UL : 1UL;
            me.quickMenuManager = quick;
            round.localPlayerController = me;
            round.allPlayerScripts = new[] { me };
            net.localPlayerController = me;

            // The HUD: chat and tips.
            RectTransform hudCanvas = Canvas("Systems");
            var hud = hudCanvas.gameObject.AddComponent<HUDManager>();
            hud.chatText = Label(Rect("Chat", hudCanvas, new Vector2(0f, 0.1f), new Vector2(0.3f, 0.3f)), "", font);
            RectTransform field = Rect("ChatTextField", hudCanvas, new Vector2(0f, 0.05f), new Vector2(0.3f, 0.1f));
            hud.chatTextField = field.gameObject.AddComponent<TMP_InputField>();
            hud.chatTextField.textComponent = Label(field, "", font);
            field.gameObject.SetActive(false);
            RectTransform tips = Rect("TipsPanel", hudCanvas, new Vector2(0.7f, 0.6f), new Vector2(1f, 0.8f));
            hud.tipsPanelHeader = Label(Rect("Header", tips, new Vector2(0, 0.6f), Vector2.one), "", font);
            hud.tipsPanelBody = Label(Rect("Body", tips, Vector2.zero, new Vector2(1, 0.6f)), "", font);
            hud.tipsPanel = tips.gameObject;
            tips.gameObject.SetActive(false);

            // The terminal.
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            RectTransform screen = Rect("TerminalScreen", hudCanvas, new Vector2(0.3f, 0.3f), new Vector2(0.7f, 0.7f));
            terminal.screenText = screen.gameObject.AddComponent<TMP_InputField>();
            terminal.screenText.textComponent = Label(screen, "", font);
            screen.gameObject.SetActive(false);
        }

        private static void UseTerminal()
        {
            PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (me == null || terminal == null) { HostRunner.Log("[game] no terminal here"); return; }
            if (me.inTerminalMenu) terminal.QuitTerminal(me);
            else terminal.BeginUsingTerminal(me);
            HostRunner.Execute("wait 1", State);
        }

        private static void EditConfigFile(string args)
        {
            string[] p = args.Split(' ', 3);
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, p[0]);
            string[] lines = System.IO.File.ReadAllLines(path)
                .Select(l => l.Split('=')[0].Trim() == p[1] && !l.TrimStart().StartsWith("#") ? p[1] + " = " + p[2] : l).ToArray();
            System.IO.File.WriteAllLines(path, lines);
        }

        private static string State()
        {
            var net = GameNetworkManager.Instance;
            PlayerControllerB me = net?.localPlayerController;
            string s = $"[state] scene={SceneManager.GetActiveScene().name} host={Unity.Netcode.NetworkManager.Singleton?.IsHost ?? false} cursor={Cursor.lockState}";
            if (me != null)
            {
                QuickMenuManager q = me.quickMenuManager;
                s += $" player={me.playerUsername} dead={me.isPlayerDead} terminal={me.inTerminalMenu} typingChat={me.isTypingChat}" +
                     $" pauseMenuOpen={q.isMenuOpen} pauseContainer={(q.menuContainer.activeSelf ? "shown" : "hidden")}";
            }
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                s += "\n[state] chat: " + string.Join(" | ", hud.ChatMessages);
                s += "\n[state] tip: " + (hud.tipsPanel.activeSelf ? hud.tipsPanelHeader.text + " / " + hud.tipsPanelBody.text : "(none)");
            }
            return s;
        }
    }
}
