using MenuLib.MonoBehaviors;
using UnityEngine;

namespace ModMenu;

/// <summary>Sizes a label's element and stretches its text over the whole of it.</summary>
internal static class LabelLayout
{
    internal static void Fit(REPOLabel label, float width, float height)
    {
        // Anchors 0 to 1 with zero offsets make the text fill the label's rect, so only sizeDelta
        // sets the size.
        var text = label.labelTMP.rectTransform;
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.pivot = Vector2.zero;
        text.offsetMin = Vector2.zero;
        text.offsetMax = Vector2.zero;
        label.rectTransform.sizeDelta = new Vector2(width, height);
    }
}
