// Stand-in for the game's own types the title-screen mod uses: TitleScreenManager (Instance, the hyperlinks column,
// Awake, the Close input action, OpenOverlay/CloseOverlay), GamepadManager (the selection a gamepad starts from),
// a hyperlink button's target, a localized label, and FMOD's RuntimeManager (records the events it is asked to play).
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SuperFantasyKingdom.TitleScreen
{
    public class TitleScreenManager : MonoBehaviour
    {
        public static TitleScreenManager Instance { get; private set; }

        // The Wiki and Discord link buttons (serialized in the scene).
        [SerializeField] private GameObject hyperlinks;
        // The title menu's buttons and the options panel (serialized in the scene).
        [SerializeField] private GameObject menu;
        [SerializeField] private GameObject options;

        private InputAction _cancel;

        /// <summary>How many overlays are open over the title screen; while any is, the title menu takes no clicks.</summary>
        public int OpenOverlays { get; private set; }

        internal void Wire(GameObject hyperlinks, GameObject menu, GameObject options)
        {
            this.hyperlinks = hyperlinks;
            this.menu = menu;
            this.options = options;
        }

        private void Awake()
        {
            Instance = this;
            _cancel = new InputAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
            _cancel.performed += Close;
            _cancel.Enable();
        }

        private void OnDestroy()
        {
            _cancel?.Disable();
            if (Instance == this) Instance = null;
        }

        /// <summary>The Cancel action: closes the options panel when it is open.</summary>
        public void Close(InputAction.CallbackContext context)
        {
            if (!context.performed || options == null || !options.activeSelf) return;
            options.SetActive(false);
            HostRunner.Log("[Game] options closed");
        }

        public void OpenOptions()
        {
            options.SetActive(true);
            HostRunner.Log("[Game] options opened");
        }

        public void OpenOverlay()
        {
            OpenOverlays++;
            SetMenuInteractable(false);
        }

        public void CloseOverlay()
        {
            OpenOverlays = Mathf.Max(0, OpenOverlays - 1);
            if (OpenOverlays == 0) SetMenuInteractable(true);
        }

        private void SetMenuInteractable(bool on)
        {
            foreach (var b in menu.GetComponentsInChildren<Button>(true)) b.interactable = on;
            foreach (var b in hyperlinks.GetComponentsInChildren<Button>(true)) b.interactable = on;
        }
    }
}

namespace SuperFantasyKingdom
{
    public class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance { get; private set; }
        public GameObject Selected { get; private set; }

        private void Awake() => Instance = this;

        /// <summary>The object gamepad navigation starts from; selected at once when asked.</summary>
        public void SetGameObjectToSelect(GameObject go, bool selectNow)
        {
            Selected = go;
            if (selectNow && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(go);
        }
    }

    /// <summary>A link button's target: the address it opens.</summary>
    public class Hyperlink : MonoBehaviour
    {
        public string url;
        public void Open() => Application.OpenURL(url);
    }

    /// <summary>A label whose text comes from the game's translation table, set again whenever it is enabled.</summary>
    public class LocalizedLabel : MonoBehaviour
    {
        public string translation;

        private void OnEnable()
        {
            var text = GetComponent<TMP_Text>();
            if (text != null && translation != null) text.text = translation;
        }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>Every event played, in order (nothing is heard).</summary>
        public static readonly List<string> Played = new List<string>();

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            Played.Add(path);
            HostRunner.Log("[FMOD] " + path);
        }
    }
}
