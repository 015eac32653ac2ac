using System;
using System.Collections.Generic;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>One page entry. Each mod's page holds these, in order.</summary>
internal abstract class PageElement
{
    /// <summary>
    /// Only counts during a run when the mod's page also has ShowInGame.
    /// </summary>
    internal bool ShowInGame;

    /// <summary>Put the element's rect under <paramref name="parent"/> and return it.</summary>
    internal abstract RectTransform Build(Transform parent, PageSession session);

    /// <summary>How far below the element above it the stack puts this one, if any.</summary>
    internal virtual float TopPadding => 0f;
}

/// <summary>
/// A group title, in bold and aligned to the bottom left.
/// </summary>
internal sealed class HeaderElement : PageElement
{
    private const float FontSize = 24f;

    private readonly string _text;

    internal HeaderElement(string text) => _text = text;

    internal override float TopPadding => 20f;

    internal override RectTransform Build(Transform parent, PageSession session)
    {
        var label = MenuAPI.CreateREPOLabel(_text, parent);
        var text = label.labelTMP;
        text.fontSize = FontSize;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.BottomLeft;

        var width = session.ContentWidth;
        // The height is what the text needs at the page's content width, so a long header wraps.
        LabelLayout.Fit(label, width, text.GetPreferredValues(_text, width, 0f).y);
        return label.rectTransform;
    }
}

/// <summary>
/// A button that runs the mod's own action when pressed.
/// </summary>
/// <param name="mod">Who owns the button. A handler that throws names the mod instead of taking
/// the rest of the page down.</param>
/// <param name="label">The text on the button.</param>
/// <param name="onClick">Runs when the button is pressed.</param>
internal sealed class ButtonElement(string mod, string label, Action onClick) : PageElement
{
    internal override RectTransform Build(Transform parent, PageSession session) =>
        MenuAPI.CreateREPOButton(label, () =>
        {
            // A throwing handler is logged with the mod name and label and not rethrown, so the
            // menu carries on.
            try { onClick(); }
            catch (Exception e) { ModMenu.Logger.LogError($"{mod}: button \"{label}\" failed: {e}"); }
        }, parent).rectTransform;
}

/// <summary>
/// A line of text under the settings, smaller and in a muted colour, wrapping over as many lines as it needs.
/// </summary>
internal sealed class InfoElement(ModInfo info) : PageElement
{
    private const float FontSize = 18f;

    internal override float TopPadding => 12f;

    internal override RectTransform Build(Transform parent, PageSession session)
    {
        var label = MenuAPI.CreateREPOLabel(string.Empty, parent);
        var text = label.labelTMP;
        text.fontSize = FontSize;
        text.fontStyle = FontStyles.Normal;
        text.enableWordWrapping = true;
        text.overflowMode = TextOverflowModes.Overflow;
        text.color = new Color(0.75f, 0.78f, 0.85f);

        info.Show(label, session.ContentWidth);
        return label.rectTransform;
    }
}

/// <summary>
/// Everything one page opening needs to share: the controls that have to be flushed before the page
/// goes away, and whether leaving has been held back.
/// </summary>
internal sealed class PageSession : MonoBehaviour
{
    internal REPOPopupPage Page = null!;

    private readonly List<ISettingControl> _controls = new List<ISettingControl>();
    /// <summary>
    /// Set by a failed TryLeave and cleared by any change, so a failed save holds the page only
    /// once between edits.
    /// </summary>
    private bool _backBlocked;
    /// <summary>
    /// -1 matches no frame, so the first Deny always plays.
    /// </summary>
    private int _denyFrame = -1;
    private bool _left;

    /// <summary>
    /// The width content may take: the mask's width less a margin, or a fallback while the mask is
    /// not yet laid out.
    /// </summary>
    internal float ContentWidth
    {
        get
        {
            var width = Page.maskRectTransform.rect.width - 10f;
            // A mask not yet laid out, or under 60 wide, falls back to 300.
            return width > 50f ? width : 300f;
        }
    }

    internal void Add(ISettingControl control) => _controls.Add(control);

    internal void Changed() => _backBlocked = false;

    /// <summary>
    /// Plays the menu's error click, at most once a frame.
    /// </summary>
    internal void Deny()
    {
        if (_denyFrame == Time.frameCount || !MenuManager.instance) return;
        _denyFrame = Time.frameCount;
        MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Error,
            Page ? Page.menuPage : null);
    }

    /// <returns>
    /// True when the page is cleared to close. A failed save holds it back once; leaving again
    /// goes through.
    /// </returns>
    internal bool TryLeave()
    {
        var saved = true;
        // Every control is flushed even after one fails; &= does not short-circuit.
        foreach (var control in _controls) saved &= control.Flush();

        if (!saved && !_backBlocked)
        {
            _backBlocked = true;
            Deny();
            return false;
        }

        // Marks the flush as done, so OnDestroy does not flush again.
        _left = true;
        return true;
    }

    private void Update()
    {
        foreach (var control in _controls) control.Tick();
    }

    /// <summary>Closing without leaving still flushes every control.</summary>
    private void OnDestroy()
    {
        // Controls are flushed here only when the page closed without TryLeave succeeding.
        if (_left) return;
        foreach (var control in _controls) control.Flush();
    }
}

/// <summary>
/// A red frame around a control. It can be shown, hidden, or flashed so that it fades out.
/// </summary>
internal sealed class RedOutline : MonoBehaviour
{
    private const float Thickness = 2f;
    private const float Margin = 3f;
    private const float FlashSeconds = 1f;

    private static readonly Color Red = new Color(1f, 0.25f, 0.2f);

    private Image[] _edges = null!;
    private float _fadeLeft;

    /// <summary>
    /// Builds the frame around <paramref name="target"/>, hidden.
    /// </summary>
    internal static RedOutline Create(RectTransform target)
    {
        var holder = new GameObject("ModMenu Outline", typeof(RectTransform));
        var rect = (RectTransform)holder.transform;
        // Laid out in the target's space and stretched with it, sitting Margin outside each side.
        rect.SetParent(target, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(-Margin, -Margin);
        rect.offsetMax = new Vector2(Margin, Margin);

        var outline = holder.AddComponent<RedOutline>();
        outline._edges =
        [
            // Bottom, top, left and right edges, each anchored to its side of the frame.
            Edge(rect, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, Thickness)),
            Edge(rect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, Thickness)),
            Edge(rect, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(Thickness, 0f)),
            Edge(rect, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(Thickness, 0f))
        ];
        // Starts hidden; Show or Flash makes it visible.
        holder.SetActive(false);
        return outline;
    }

    internal void Show()
    {
        // Show also ends a running flash, so the frame stays at full alpha.
        _fadeLeft = 0f;
        SetAlpha(1f);
        gameObject.SetActive(true);
    }

    /// <summary>Shows the frame and fades it out over <see cref="FlashSeconds"/>, in unscaled time.</summary>
    internal void Flash()
    {
        Show();
        _fadeLeft = FlashSeconds;
    }

    internal void Hide()
    {
        _fadeLeft = 0f;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (_fadeLeft <= 0f) return;
        _fadeLeft -= Time.unscaledDeltaTime;
        if (_fadeLeft <= 0f) Hide();
        else SetAlpha(_fadeLeft / FlashSeconds);
    }

    private void SetAlpha(float alpha)
    {
        foreach (var edge in _edges)
            edge.color = new Color(Red.r, Red.g, Red.b, alpha);
    }

    private static Image Edge(RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
    {
        var holder = new GameObject("Edge", typeof(RectTransform));
        var rect = (RectTransform)holder.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;

        var image = holder.AddComponent<Image>();
        // The edges do not take clicks, so the control under the frame still does.
        image.raycastTarget = false;
        image.color = Red;
        return image;
    }
}
