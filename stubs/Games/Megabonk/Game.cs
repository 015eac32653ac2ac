// Stand-in for the game's own types that the menu plug-in touches: MainMenu and PauseUi (menus whose buttons carry
// serialized OnClick calls), MyButton (the click sound), MyInputManager (the game's input queries), and the types
// around them that use them: the player (reads MyInputManager) and the labels' localization.
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The title screen: Play, Settings and Quit, wired to these methods in the scene.</summary>
public class MainMenu : MonoBehaviour
{
    public GameObject buttons;
    public GameObject settingsPanel;
    public static string Shown = "";

    private void Start()
    {
        buttons.SetActive(true);
        settingsPanel.SetActive(false);
        Shown = "main";
    }

    public void Play() => SceneManager.LoadScene("Game");

    public void GoToSettings()
    {
        buttons.SetActive(false);
        settingsPanel.SetActive(true);
        Shown = "settings";
    }

    public void Back()
    {
        settingsPanel.SetActive(false);
        buttons.SetActive(true);
        Shown = "main";
    }

    public void Quit() => Application.Quit();
}

/// <summary>The pause menu of a run; created inactive and shown when the player pauses.</summary>
public class PauseUi : MonoBehaviour
{
    /// <summary>The page with Resume/Options/Quit.</summary>
    public GameObject main;
    public GameObject options;
    public static bool Paused;

    private void Awake()
    {
        // The options page is found under the pause menu by name when the scene did not wire it.
        if (options == null) options = transform.Find("Options")?.gameObject;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        main.SetActive(true);
        if (options != null) options.SetActive(false);
        Paused = true;
    }

    public void Resume()
    {
        gameObject.SetActive(false);
        Paused = false;
    }

    public void GoToOptions()
    {
        main.SetActive(false);
        options.SetActive(true);
    }

    public void BackToPause()
    {
        options.SetActive(false);
        main.SetActive(true);
    }

    public void QuitToMenu()
    {
        Paused = false;
        SceneManager.LoadScene("MainMenu");
    }
}

/// <summary>The game's button sound.</summary>
public class MyButton : MonoBehaviour
{
    public static int Played;

    public void PlaySfx()
    {
        Played++;
        HostRunner.Log("[Game] sfx: button click");
    }
}

/// <summary>The game's input: named buttons and axes mapped to keys.</summary>
public static class MyInputManager
{
    private static readonly Dictionary<string, KeyCode> Buttons = new()
    {
        ["Jump"] = KeyCode.Space,
        ["Pause"] = KeyCode.Escape,
        ["Interact"] = KeyCode.E,
    };

    public static bool GetButton(string button) => Buttons.TryGetValue(button, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string button) => Buttons.TryGetValue(button, out var key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string button) => Buttons.TryGetValue(button, out var key) && Input.GetKeyUp(key);
    public static float GetAxis(string axis) => Input.GetAxisRaw(axis);
}

/// <summary>The player: walks with the axes, jumps, and pauses the run.</summary>
public class PlayerController : MonoBehaviour
{
    public PauseUi pause;
    public int jumps;
    private const float Speed = 6f;

    private void Update()
    {
        if (MyInputManager.GetButtonDown("Pause"))
        {
            if (PauseUi.Paused) pause.Resume();
            else pause.Show();
        }
        if (PauseUi.Paused) return;
        var move = new Vector3(MyInputManager.GetAxis("Horizontal"), 0, MyInputManager.GetAxis("Vertical"));
        transform.position += move * Speed * Time.deltaTime;
        if (MyInputManager.GetButtonDown("Jump")) jumps++;
    }
}

/// <summary>The game's localization: writes the label's text for the current language when it starts.</summary>
public class LocalizedText : MonoBehaviour
{
    public string key;
    public static readonly Dictionary<string, string> English = new()
    {
        ["menu.play"] = "PLAY", ["menu.settings"] = "SETTINGS", ["menu.quit"] = "QUIT",
        ["pause.resume"] = "Resume", ["pause.options"] = "Options", ["pause.quit"] = "Quit to menu",
    };

    private void Start()
    {
        if (English.TryGetValue(key, out var text)) GetComponent<TMP_Text>().text = text;
    }
}
