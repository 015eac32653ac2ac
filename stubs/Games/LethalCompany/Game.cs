// Stand-in for the game's own types that the plug-ins use: the title-screen MenuManager, the pause menu
// (QuickMenuManager), the HUD with tips and chat (HUDManager), the local player (GameNetcodeStuff.PlayerControllerB),
// the round (StartOfRound), the terminal and the GameNetworkManager that hosts or joins a session.
using System.Collections.Generic;
using GameNetcodeStuff;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public string username = "Employee";

    private void Awake() { Instance = this; }

    public void StartHost()
    {
        isHostingGame = Unity.Netcode.NetworkManager.Singleton.StartHost();
        SceneManager.LoadScene("SampleSceneRelay");
    }

    public void JoinLobby()
    {
        isHostingGame = false;
        Unity.Netcode.NetworkManager.Singleton.StartClient();
        SceneManager.LoadScene("SampleSceneRelay");
    }

    public void Disconnect()
    {
        Unity.Netcode.NetworkManager.Singleton.Shutdown();
        isHostingGame = false;
        localPlayerController = null;
        SceneManager.LoadScene("MainMenu");
    }
}

/// <summary>The title screen (and the launch-options screen before it, where isInitScene is set).</summary>
public partial class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons;
    public GameObject settingsPanel;

    private void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (menuButtons != null) menuButtons.SetActive(true);
    }

    public void ClickOnlineOrLan() => SceneManager.LoadScene("MainMenu");
    public void ClickHostButton() => GameNetworkManager.Instance.StartHost();
    public void ClickJoinButton() => GameNetworkManager.Instance.JoinLobby();
    public void ClickSettingsButton() { menuButtons.SetActive(false); settingsPanel.SetActive(true); }
    public void CloseSettings() { settingsPanel.SetActive(false); menuButtons.SetActive(true); }
    public void ClickQuitButton() => Application.Quit();
}

/// <summary>The pause menu: Esc opens and closes it; its container holds the entry buttons.</summary>
public partial class QuickMenuManager : MonoBehaviour
{
    public GameObject menuContainer;
    public GameObject mainButtonsPanel;
    public GameObject settingsPanel;
    public bool isMenuOpen;

    private void Start()
    {
        menuContainer.SetActive(false);
        isMenuOpen = false;
    }

    private void Update()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.escapeKey.wasPressedThisFrame) return;
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || me.isTypingChat || me.inTerminalMenu) return;
        if (isMenuOpen) CloseQuickMenu();
        else OpenQuickMenu();
    }

    public void OpenQuickMenu()
    {
        menuContainer.SetActive(true);
        mainButtonsPanel.SetActive(true);
        settingsPanel.SetActive(false);
        isMenuOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void CloseQuickMenu()
    {
        menuContainer.SetActive(false);
        isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public void OpenSettings() { mainButtonsPanel.SetActive(false); settingsPanel.SetActive(true); }
    public void CloseSettings() { settingsPanel.SetActive(false); mainButtonsPanel.SetActive(true); }
    public void LeaveGame() { CloseQuickMenu(); GameNetworkManager.Instance.Disconnect(); }
}

/// <summary>The HUD: the tip box (header and body shown for five seconds) and the chat (/ opens it, Enter sends,
/// Esc cancels).</summary>
public partial class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI chatText;
    public TMP_InputField chatTextField;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public GameObject tipsPanel;
    public readonly List<string> ChatMessages = new();

    private InputAction _openChat;
    private InputAction _submitChat;
    private float _tipUntil;

    private void Awake()
    {
        Instance = this;
        _openChat = new InputAction("OpenChat", InputActionType.Button, "<Keyboard>/slash");
        _openChat.performed += EnableChat_performed;
        _openChat.Enable();
        _submitChat = new InputAction("SubmitChat", InputActionType.Button, "<Keyboard>/enter");
        _submitChat.performed += SubmitChat_performed;
        _submitChat.Enable();
    }

    private void OnDestroy()
    {
        _openChat.performed -= EnableChat_performed;
        _openChat.Disable();
        _submitChat.performed -= SubmitChat_performed;
        _submitChat.Disable();
        if (Keyboard.current != null) Keyboard.current.onTextInput -= OnChatText;
    }

    private void Update()
    {
        if (tipsPanel.activeSelf && Time.time >= _tipUntil) tipsPanel.SetActive(false);
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me != null && me.isTypingChat && Keyboard.current.escapeKey.wasPressedThisFrame) CloseChat(me);
    }

    private void EnableChat_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || !me.isPlayerControlled || me.isPlayerDead || me.inTerminalMenu || me.isTypingChat) return;
        me.isTypingChat = true;
        chatTextField.gameObject.SetActive(true);
        chatTextField.text = "";
        Keyboard.current.onTextInput += OnChatText;
    }

    private void OnChatText(char c)
    {
        if (!char.IsControl(c) && c != '/') chatTextField.text += c;
    }

    private void SubmitChat_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || !me.isTypingChat) return;
        string text = chatTextField.text.Trim();
        CloseChat(me);
        if (text.Length > 0) AddTextToChatOnServer(text, (int)me.playerClientId);
    }

    private void CloseChat(PlayerControllerB me)
    {
        me.isTypingChat = false;
        chatTextField.text = "";
        chatTextField.gameObject.SetActive(false);
        Keyboard.current.onTextInput -= OnChatText;
    }

    /// <summary>Sends a chat line to everyone; playerId -1 is a message from no player.</summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        // The line is added only to this instance's chat and is not relayed, unlike the game,
        // where AddTextToChatOnServer is a server RPC that passes the message on to every client.
        PlayerControllerB sender = playerId < 0 ? null : StartOfRound.Instance?.PlayerById(playerId);
        AddChatMessage(chatMessage, sender != null ? sender.playerUsername : "");
    }

    private void AddChatMessage(string chatMessage, string nameOfUserWhoTyped)
    {
        string line = nameOfUserWhoTyped.Length > 0 ? nameOfUserWhoTyped + ": " + chatMessage : chatMessage;
        ChatMessages.Add(line);
        if (ChatMessages.Count > 4) ChatMessages.RemoveAt(0);
        chatText.text = string.Join("\n", ChatMessages);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Tips shown with useSave are remembered only in memory for this run, unlike the game,
        // which records them in its save data so a tip stays hidden across launches.
        if (useSave && PlayerPrefsSeen.Contains(prefsKey)) return;
        if (useSave) PlayerPrefsSeen.Add(prefsKey);
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        tipsPanelHeader.color = isWarning ? Color.red : Color.white;
        tipsPanel.SetActive(true);
        _tipUntil = Time.time + 5f;
    }

    private static readonly HashSet<string> PlayerPrefsSeen = new();
}

public partial class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() { Instance = this; }
    public PlayerControllerB PlayerById(int id) => System.Array.Find(allPlayerScripts, p => (int)p.playerClientId == id);
}

/// <summary>The ship's terminal; a player using it is in its menu.</summary>
public partial class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public bool terminalInUse;

    public void BeginUsingTerminal(PlayerControllerB player)
    {
        terminalInUse = true;
        player.inTerminalMenu = true;
        screenText.gameObject.SetActive(true);
        screenText.text = "Welcome to the terminal.";
    }

    public void QuitTerminal(PlayerControllerB player)
    {
        terminalInUse = false;
        player.inTerminalMenu = false;
        screenText.text = "";
        screenText.gameObject.SetActive(false);
    }
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool inSpecialMenu;
        public QuickMenuManager quickMenuManager;

        public void KillPlayer()
        {
            isPlayerDead = true;
            isPlayerControlled = false;
        }
    }
}
