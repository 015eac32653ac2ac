// Stand-in for the game's types the overlay plug-in touches: Doozy's UIButton (a selectable whose click raises
// onClickEvent) and the main-menu controller (the menu object, its Settings and Start buttons, and whether the menu
// takes input yet: not during the opening fade nor while its settings page is up).
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Doozy.Runtime.UIManager.Components
{
    public class UIButton : Selectable, IPointerClickHandler
    {
        public UnityEvent onClickEvent = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClickEvent.Invoke();
        }
    }
}

namespace Gatekeeper.MainMenuScripts.MainMenu.MainMenuPanel
{
    using Doozy.Runtime.UIManager.Components;

    public class MainMenuController : MonoBehaviour
    {
        /// <summary>The menu with its buttons.</summary>
        public GameObject menuObject;
        public GameObject settingsPage;
        public UIButton settingsButton;
        public UIButton startButton;
        /// <summary>Seconds the opening fade takes; the menu takes no input until it is over.</summary>
        public float fadeSeconds = 0.5f;
        private float _shownAt;

        public bool IsInteractable => Time.time - _shownAt >= fadeSeconds && (settingsPage == null || !settingsPage.activeSelf);

        private void Start()
        {
            _shownAt = Time.time;
            if (settingsButton != null) settingsButton.onClickEvent.AddListener(OpenSettings);
            if (startButton != null) startButton.onClickEvent.AddListener(StartGame);
        }

        public void OpenSettings()
        {
            settingsPage.SetActive(true);
            HostRunner.Log("[Game] settings page opened");
        }

        public void CloseSettings() => settingsPage.SetActive(false);

        public void StartGame() => SceneManager.LoadScene("Level1");
    }
}
