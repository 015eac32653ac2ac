// Stand-in for MenuLib's components: REPOElement (what every MenuLib element carries), REPOButton, REPOLabel,
// REPOToggle (two options), REPOSlider (a number or an option stepped with < and >), REPOInputField with its text
// entry (focused by a click, takes typed text, Enter ends it), and REPOPopupPage (a page with a header and a
// scroll view that stacks elements, opened over the game's pages, with an Esc hook).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class REPOButton : REPOElement
    {
        public MenuButton menuButton;
        public TextMeshProUGUI labelTMP;
        public Action onClick;
    }

    public class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOToggle : REPOElement
    {
        public TextMeshProUGUI labelTMP, leftButtonTMP, rightButtonTMP;
        public Action<bool> onToggle;
        public bool state { get; private set; }

        /// <summary>Shows the state (the chosen option white, the other grey) and, when asked, reports it.</summary>
        public void SetState(bool value, bool invokeCallback)
        {
            state = value;
            leftButtonTMP.color = value ? Color.white : Color.grey;
            rightButtonTMP.color = value ? Color.grey : Color.white;
            if (invokeCallback) onToggle?.Invoke(value);
        }
    }

    public class REPOSlider : REPOElement
    {
        public TextMeshProUGUI labelTMP, descriptionTMP, valueTMP;
        public float min, max, step;
        public int precision;
        public string[] stringOptions = Array.Empty<string>();
        public Action<float> onValueChanged;
        public float value { get; private set; }

        /// <summary>Clamps to the range, rounds to the precision, shows it and, when asked, reports it.</summary>
        public void SetValue(float newValue, bool invokeCallback)
        {
            newValue = (float)Math.Round(Mathf.Clamp(newValue, min, max), precision);
            bool changed = newValue != value;
            value = newValue;
            valueTMP.text = stringOptions.Length > 0
                ? stringOptions[Mathf.Clamp(Mathf.RoundToInt(value), 0, stringOptions.Length - 1)]
                : MenuAPI.Format(value, precision);
            if (invokeCallback && changed) onValueChanged?.Invoke(value);
        }
    }

    public class REPOInputField : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        public REPOInputStringSystem inputStringSystem;
    }

    /// <summary>The text entry of an input field: while focused it takes the frame's typed text and Backspace;
    /// Enter, focusing another entry or clicking another control ends it.</summary>
    public class REPOInputStringSystem : MonoBehaviour
    {
        private static REPOInputStringSystem _editing;
        public TextMeshProUGUI textTMP;
        public string placeholder = "";
        public bool onlyNotifyOnSubmit;
        public Action<string> onValueChanged;
        private bool _focused;

        public string currentValue { get; private set; } = "";

        public bool isFocused
        {
            get => _focused;
            set
            {
                if (_focused == value) return;
                _focused = value;
                if (value)
                {
                    if (_editing && _editing != this) _editing.isFocused = false;
                    _editing = this;
                }
                else
                {
                    if (_editing == this) _editing = null;
                    if (onlyNotifyOnSubmit) onValueChanged?.Invoke(currentValue);
                }
                Show();
            }
        }

        internal void Focus() => isFocused = true;

        /// <summary>A click on any other control ends the text entry in progress.</summary>
        internal static void EndEditing(REPOInputStringSystem except)
        {
            if (_editing && _editing != except) _editing.isFocused = false;
        }

        public void SetText(string text, bool notify)
        {
            currentValue = text ?? "";
            Show();
            if (notify && !onlyNotifyOnSubmit) onValueChanged?.Invoke(currentValue);
        }

        private void Show() =>
            textTMP.text = currentValue.Length == 0 && !_focused ? placeholder : currentValue + (_focused ? "|" : "");

        private void Update()
        {
            if (!_focused) return;
            string typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed)) SetText(currentValue + typed, true);
            if (Input.GetKeyDown(KeyCode.Backspace) && currentValue.Length > 0) SetText(currentValue.Substring(0, currentValue.Length - 1), true);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) isFocused = false;
        }

        private void OnDestroy()
        {
            if (_editing == this) _editing = null;
        }
    }

    public class REPOPopupPage : REPOElement
    {
        public enum PresetSide { Left, Right }

        public MenuPage menuPage;
        public TextMeshProUGUI headerTMP;
        public RectTransform maskRectTransform;
        public RectTransform scrollContent;
        public float spacing;
        /// <summary>Asked when Esc is pressed on this page; false keeps it open.</summary>
        public Func<bool> onEscapePressed;
        private float _filled;
        private readonly List<RectTransform> _elements = new List<RectTransform>();

        private void Awake()
        {
            // The game's Esc handling asks this page before closing it.
            GetComponent<MenuPage>().escapeAllowed = () => onEscapePressed == null || onEscapePressed();
        }

        /// <summary>Builds an element into the scroll view, below the ones already there.</summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            RectTransform element = builder(scrollContent);
            if (element == null) return;
            if (element.parent != scrollContent) element.SetParent(scrollContent, false);
            float top = _filled + (_elements.Count > 0 ? spacing : 0f) + topPadding;
            element.anchorMin = element.anchorMax = new Vector2(0, 1);
            element.pivot = new Vector2(0, 1);
            element.anchoredPosition = new Vector2(0, -top);
            element.localPosition = new Vector3(0, -top, 0);
            _elements.Add(element);
            _filled = top + element.sizeDelta.y + bottomPadding;
        }

        public void OpenPage(bool openOnTop)
        {
            gameObject.SetActive(true);
            menuPage.PageStateSet(true);
            if (openOnTop) MenuAPI.PagesOnTop.Add(this);
        }

        public void ClosePage()
        {
            MenuAPI.PagesOnTop.Remove(this);
            if (menuPage) menuPage.PageStateSet(false);
        }
    }
}
