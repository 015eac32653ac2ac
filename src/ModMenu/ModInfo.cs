using System;
using System.Collections.Generic;
using BepInEx;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>
/// A live line of text on a mod's page. <see cref="Text"/> can be read and changed after the page
/// is built; the page updates on the next change and, for a line with a source, about four times a
/// second besides.
/// </summary>
public sealed class ModInfo
{
    // Four reads a second.
    private const float RefreshSeconds = 0.25f;

    /// <summary>
    /// Every line built on any page, shared by all pages and trimmed in Tick once its label is
    /// destroyed.
    /// </summary>
    private static readonly List<ModInfo> Shown = new List<ModInfo>();
    private static float _nextRefresh;

    private readonly string _mod;
    private readonly Func<string> _source;
    private string _text;
    private REPOLabel _label;
    private float _width;

    internal ModInfo(string mod, string text, Func<string> source)
    {
        _mod = mod;
        // Text is never null, so a comparison or layout call never meets null.
        _text = text ?? string.Empty;
        _source = source;
    }

    /// <summary>The visible text.</summary>
    public string Text
    {
        get => _text;
        set { _text = value ?? string.Empty; Apply(); }
    }

    internal void Show(REPOLabel label, float width)
    {
        _label = label;
        _width = width;
        // A line with a source reads it at once, so it never shows the empty start text.
        Read();
        Apply();
        if (!Shown.Contains(this)) Shown.Add(this);
    }

    internal static void Tick()
    {
        // Unscaled time, so lines keep updating while the game is paused.
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + RefreshSeconds;

        // A page that has been closed drops its line, so the list does not grow all session.
        Shown.RemoveAll(info => !info._label);
        foreach (var info in Shown)
        {
            if (info._source == null) continue;
            var before = info._text;
            info.Read();
            // Layout is redone only when the text changes, not on every read.
            if (info._text != before) info.Apply();
        }
    }

    private void Read()
    {
        if (_source == null) return;
        try { _text = _source() ?? string.Empty; }
        catch (Exception e)
        {
            // A source that throws shows an empty line and logs once per read; it is kept and
            // tried again next time.
            _text = string.Empty;
            ModMenu.Logger.LogWarning(_mod + ": an info line failed: " + e.Message);
        }
    }

    private void Apply()
    {
        if (!_label) return;
        var label = _label.labelTMP;
        label.text = _text;

        LabelLayout.Fit(_label, _width,
            Mathf.Max(label.GetPreferredValues(_text, _width, 0f).y, 1f));
    }
}
