using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>The building blocks of the window: every element is a RectTransform placed by anchors and offsets
/// inside its parent, in the window's colours.</summary>
internal static class Ui
{
    public static readonly Vector2 Zero = new(0f, 0f);
    public static readonly Vector2 One = new(1f, 1f);
    public static readonly Vector2 Center = new(0.5f, 0.5f);

    public static readonly Color Accent = new(0.98f, 0.77f, 0.26f, 1f);
    public static readonly Color PanelBg = new(0.09f, 0.09f, 0.11f, 0.98f);
    public static readonly Color ControlBg = new(0.17f, 0.17f, 0.21f, 1f);
    // #9a9aa6, the colour Window writes version numbers in.
    public static readonly Color Muted = new(0.604f, 0.604f, 0.651f, 1f);
    public static readonly Color ErrorText = new(1f, 0.42f, 0.4f, 1f);

    /// <summary>An empty element; the offsets are in pixels from the anchor points.</summary>
    public static RectTransform Node(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = aMin;
        rect.anchorMax = aMax;
        rect.offsetMin = oMin;
        rect.offsetMax = oMax;
        return rect;
    }

    /// <summary>An element filled with one colour.</summary>
    public static RectTransform Box(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, Color color)
    {
        var rect = Node(name, parent, aMin, aMax, oMin, oMax);
        rect.gameObject.AddComponent<Image>().color = color;
        return rect;
    }

    /// <summary>Text filling the element. It takes no clicks, so a button under it still gets them.</summary>
    public static TextMeshProUGUI Label(RectTransform rect, string text, int size, TextAlignmentOptions align, Color color)
    {
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.alignment = align;
        label.color = color;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>Makes the element clickable, with the image as the graphic that reacts to the pointer.</summary>
    public static Button Button(RectTransform rect, Image image, Action onClick)
    {
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>A vertical scroll view filling the element; rows added to content stack from the top.</summary>
    public static ScrollRect Scroll(RectTransform rect, out RectTransform content)
    {
        var viewport = Node("Viewport", rect, Zero, One, Zero, Zero);
        viewport.gameObject.AddComponent<RectMask2D>();
        content = Node("Content", viewport, new Vector2(0f, 1f), One, Zero, Zero);
        content.pivot = new Vector2(0.5f, 1f);
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 6;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var scroll = rect.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 30;
        return scroll;
    }

    /// <summary>Removes every child of the element.</summary>
    public static void Clear(RectTransform rect)
    {
        for (var i = rect.childCount - 1; i >= 0; i--)
        {
            var child = rect.GetChild(i).gameObject;
            // Detached first, so a layout running before the end of the frame no longer counts it.
            child.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(child);
        }
    }

    /// <summary>The height the element takes in a vertical list.</summary>
    public static void Height(RectTransform rect, float height)
    {
        var element = rect.GetComponent<LayoutElement>();
        if (element == null) element = rect.gameObject.AddComponent<LayoutElement>();
        element.preferredHeight = height;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>A text box filling the element, showing text.</summary>
    public static TMP_InputField Input(RectTransform rect, string text, bool multiLine)
    {
        var back = rect.gameObject.AddComponent<Image>();
        back.color = ControlBg;
        var area = Node("Text Area", rect, Zero, One, new Vector2(10, 6), new Vector2(-10, -6));
        area.gameObject.AddComponent<RectMask2D>();
        var shown = Label(Node("Text", area, Zero, One, Zero, Zero), "", 18,
            multiLine ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left, Color.white);
        var input = rect.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = back;
        input.textViewport = area;
        input.textComponent = shown;
        input.lineType = multiLine ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
        input.text = text;
        return input;
    }
}
