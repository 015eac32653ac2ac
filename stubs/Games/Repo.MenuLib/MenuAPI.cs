// Stand-in for MenuLib's MenuAPI: builds popup pages and the elements on them from the game's menu parts (every
// clickable is a game MenuButton with a TMP label), keeps the pages it opened on top, and calls the registered
// builders whenever the game's settings page is shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        internal static readonly List<Action<Transform>> SettingsMenuBuilders = new List<Action<Transform>>();
        internal static readonly List<REPOPopupPage> PagesOnTop = new List<REPOPopupPage>();

        /// <summary>Called with the settings page's button list each time that page is shown.</summary>
        public static void AddElementToSettingsMenu(Action<Transform> builder) => SettingsMenuBuilders.Add(builder);

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (var page in PagesOnTop.ToArray())
                if (page) page.ClosePage();
            PagesOnTop.Clear();
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, float scrollViewSpacing = 0f)
        {
            var holder = MenuManager.instance.menuHolder;
            var rect = Rect("Menu Page " + headerText, holder);
            bool right = presetSide == REPOPopupPage.PresetSide.Right;
            rect.anchorMin = new Vector2(right ? 0.5f : 0.05f, 0.05f);
            rect.anchorMax = new Vector2(right ? 0.95f : 0.5f, 0.95f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.gameObject.SetActive(false);

            var menuPage = rect.gameObject.AddComponent<MenuPage>();
            menuPage.menuPageName = headerText;
            var page = rect.gameObject.AddComponent<REPOPopupPage>();
            page.menuPage = page.GetComponent<MenuPage>();
            page.spacing = scrollViewSpacing;
            page.headerTMP = Label(rect, "Header", headerText, 40f);
            var header = page.headerTMP.rectTransform;
            header.anchorMin = new Vector2(0, 0.9f); header.anchorMax = Vector2.one;

            page.maskRectTransform = Rect("Mask", rect);
            page.maskRectTransform.anchorMin = new Vector2(0, 0);
            page.maskRectTransform.anchorMax = new Vector2(1, 0.88f);
            page.maskRectTransform.offsetMin = new Vector2(20, 20);
            page.maskRectTransform.offsetMax = new Vector2(-20, 0);
            page.scrollContent = Rect("Scroller", page.maskRectTransform);
            page.scrollContent.anchorMin = new Vector2(0, 1); page.scrollContent.anchorMax = new Vector2(1, 1);
            page.scrollContent.pivot = new Vector2(0.5f, 1);
            page.scrollContent.offsetMin = page.scrollContent.offsetMax = Vector2.zero;
            return page;
        }

        public static REPOButton CreateREPOButton(string buttonText, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var rect = Element("Menu Button - " + buttonText, parent, localPosition, new Vector2(300, 50));
            var button = rect.gameObject.AddComponent<REPOButton>();
            button.labelTMP = Label(rect, "ButtonText", buttonText, 30f);
            button.onClick = onClick;
            button.menuButton = Clickable(rect, () => button.onClick?.Invoke());
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var rect = Element("Label - " + text, parent, localPosition, new Vector2(300, 40));
            var label = rect.gameObject.AddComponent<REPOLabel>();
            label.labelTMP = Label(rect, "Text", text, 30f);
            return label;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            var rect = Element("Toggle - " + text, parent, localPosition, new Vector2(600, 50));
            var toggle = rect.gameObject.AddComponent<REPOToggle>();
            toggle.labelTMP = Label(rect, "Label", text, 30f);
            toggle.onToggle = onToggle;
            toggle.leftButtonTMP = OptionButton(rect, "Left", leftButtonText, 0.5f, () => toggle.SetState(true, true));
            toggle.rightButtonTMP = OptionButton(rect, "Right", rightButtonText, 0.75f, () => toggle.SetState(false, true));
            toggle.SetState(defaultValue, false);
            return toggle;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue)
        {
            var slider = Slider(text, description, parent, localPosition, min, max, 0, 1f);
            slider.onValueChanged = v => onValueChanged?.Invoke(Mathf.RoundToInt(v));
            slider.SetValue(defaultValue, false);
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent,
            Vector2 localPosition, float min, float max, int precision, float defaultValue)
        {
            var slider = Slider(text, description, parent, localPosition, min, max, precision, (max - min) / 10f);
            slider.onValueChanged = v => onValueChanged?.Invoke(v);
            slider.SetValue(defaultValue, false);
            return slider;
        }

        /// <summary>A slider over a list of options; the callback gets the option's index.</summary>
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onOptionChanged, Transform parent,
            string[] stringOptions, string defaultOption)
        {
            var slider = Slider(text, description, parent, default, 0, Math.Max(0, stringOptions.Length - 1), 0, 1f);
            slider.stringOptions = stringOptions;
            slider.onValueChanged = v => onOptionChanged?.Invoke(Mathf.RoundToInt(v));
            slider.SetValue(Math.Max(0, Array.IndexOf(stringOptions, defaultOption)), false);
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent,
            Vector2 localPosition = default, bool onlyNotifyOnSubmit = false, string placeholder = "", string defaultValue = "")
        {
            var rect = Element("Input Field - " + labelText, parent, localPosition, new Vector2(600, 50));
            var field = rect.gameObject.AddComponent<REPOInputField>();
            field.labelTMP = Label(rect, "Label", labelText, 30f);
            var area = Rect("Input Area", rect);
            area.anchorMin = new Vector2(0.45f, 0); area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;
            var system = area.gameObject.AddComponent<REPOInputStringSystem>();
            system.textTMP = Label(area, "Text", defaultValue ?? "", 30f);
            system.placeholder = placeholder ?? "";
            system.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
            system.onValueChanged = onValueChanged;
            system.SetText(defaultValue ?? "", false);
            Clickable(area, system.Focus);
            field.inputStringSystem = system;
            return field;
        }

        // ---- building blocks ----
        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static RectTransform Element(string name, Transform parent, Vector2 localPosition, Vector2 size)
        {
            var rt = Rect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = size;
            rt.localPosition = localPosition;
            return rt;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string text, float size)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Left;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Makes the object a game menu button; a click first ends any text entry, as clicking elsewhere does.</summary>
        private static MenuButton Clickable(RectTransform rect, Action click)
        {
            var button = rect.gameObject.AddComponent<MenuButton>();
            button.buttonText = rect.GetComponentInChildren<TextMeshProUGUI>(true);
            button.onClick.AddListener(() =>
            {
                REPOInputStringSystem.EndEditing(rect.GetComponent<REPOInputStringSystem>());
                click();
            });
            return button;
        }

        private static TextMeshProUGUI OptionButton(RectTransform row, string name, string text, float left, Action click)
        {
            var rect = Rect(name, row);
            rect.anchorMin = new Vector2(left, 0); rect.anchorMax = new Vector2(left + 0.25f, 1);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var label = Label(rect, "Text", text, 30f);
            Clickable(rect, click);
            return label;
        }

        private static REPOSlider Slider(string text, string description, Transform parent, Vector2 localPosition,
            float min, float max, int precision, float step)
        {
            var rect = Element("Slider - " + text, parent, localPosition, new Vector2(600, 60));
            var slider = rect.gameObject.AddComponent<REPOSlider>();
            slider.labelTMP = Label(rect, "Label", text, 30f);
            slider.descriptionTMP = Label(rect, "Description", description ?? "", 18f);
            slider.min = min; slider.max = max; slider.precision = precision; slider.step = step;
            OptionButton(rect, "Decrement", "<", 0.45f, () => slider.SetValue(slider.value - slider.step, true));
            var bar = Rect("Bar", rect);
            bar.anchorMin = new Vector2(0.55f, 0); bar.anchorMax = new Vector2(0.85f, 1);
            slider.valueTMP = Label(bar, "Value", "", 30f);
            OptionButton(rect, "Increment", ">", 0.85f, () => slider.SetValue(slider.value + slider.step, true));
            return slider;
        }

        internal static string Format(float value, int precision) => value.ToString("F" + precision, CultureInfo.InvariantCulture);
    }
}
