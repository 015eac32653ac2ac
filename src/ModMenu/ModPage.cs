using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ModMenu;

/// <summary>
/// What a mod puts on its page, in order. A header covers what follows it until the next header,
/// or until the end of the page.
/// </summary>
public sealed class ModPage
{
    internal readonly List<PageElement> Elements = new List<PageElement>();

    /// <summary>The popup page's title.</summary>
    public string Name { get; }

    /// <summary>
    /// Whether the mod's page has anything on screen during a run.
    /// </summary>
    public bool ShowInGame { get; set; }

    internal ModPage(string name) => Name = name;

    /// <summary>A heading over the settings that follow, until the next heading or the end of the page.</summary>
    public void AddHeader(string text, bool showInGame = false)
        => Elements.Add(new HeaderElement(text) { ShowInGame = showInGame });

    /// <summary>Add a settings element.</summary>
    /// <param name="label">The setting's label.</param>
    /// <param name="type">Which control displays the value.</param>
    /// <param name="getValue">Reads the current value.</param>
    /// <param name="onChanged">
    /// Return true to keep the value, and false to refuse it, keeping the old value.
    /// </param>
    /// <param name="showInGame">Whether this element shows up in a run.</param>
    /// <param name="min">The lowest <see cref="SettingType.Number"/> value, or null.</param>
    /// <param name="max">The highest <see cref="SettingType.Number"/> value, or null.</param>
    /// <param name="options">Every position of a <see cref="SettingType.List"/>.</param>
    public void AddSetting<T>(
        string label,
        SettingType type,
        Func<T> getValue,
        Func<T, bool> onChanged,
        bool showInGame = false,
        float? min = null,
        float? max = null,
        string[]? options = null)
    {
        // Both delegates are checked here, so a bad call fails when registered rather than when
        // the page opens.
        if (getValue == null) throw new ArgumentNullException(nameof(getValue));
        if (onChanged == null) throw new ArgumentNullException(nameof(onChanged));
        Elements.Add(new SettingElement<T>(Name, label, type, getValue, onChanged, min, max, options)
        {
            ShowInGame = showInGame,
        });
    }

    /// <summary>
    /// A setting backed by a <see cref="ConfigEntry{T}"/>:
    /// its current value, and the range or list of values the config entry allows.
    /// </summary>
    public void AddSetting<T>(
        ConfigEntry<T> entry,
        string label,
        SettingType type,
        bool showInGame = false,
        Func<T, bool>? onChanged = null)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));

        // Only int and float ranges give min and max; other AcceptableValues types leave them
        // null.
        var acceptable = entry.Description?.AcceptableValues;
        float? min = null, max = null;
        switch (acceptable)
        {
            case AcceptableValueRange<int> range:
                min = range.MinValue;
                max = range.MaxValue;
                break;
            case AcceptableValueRange<float> range:
                min = range.MinValue;
                max = range.MaxValue;
                break;
        }

        // Only a string list becomes the list's options; another value list gives none.
        var options = (acceptable as AcceptableValueList<string>)?.AcceptableValues;

        AddSetting(label, type,
            getValue: () => entry.Value,
            onChanged: value =>
            {
                // Values the config would not accept are refused before the entry changes, so no
                // clamped value is stored.
                if (acceptable != null && !acceptable.IsValid(value)) return false;

                var previous = entry.Value;
                // The value is written before the mod's own handler runs, so the handler can read
                // entry.Value.
                entry.Value = value;

                if (onChanged != null && !onChanged(value))
                {
                    // A refusal from the mod's handler restores the old value, so the entry and
                    // the control agree.
                    entry.Value = previous;
                    return false;
                }
                return true;
            },
            showInGame: showInGame,
            min: min,
            max: max,
            options: options);
    }

    /// <summary>Runs <paramref name="onClick"/> each time the button is pressed.</summary>
    public void AddButton(string label, Action onClick, bool showInGame = false)
    {
        if (onClick == null) throw new ArgumentNullException(nameof(onClick));
        Elements.Add(new ButtonElement(Name, label, onClick) { ShowInGame = showInGame });
    }

    /// <summary>
    /// A line of text. Setting <see cref="ModInfo.Text"/> on the returned handle updates it after the page
    /// is opened.
    /// </summary>
    public ModInfo AddInfo(string text, bool showInGame = false)
    {
        // No source, so the text changes only through Text.
        var info = new ModInfo(Name, text, null);
        Elements.Add(new InfoElement(info) { ShowInGame = showInGame });
        return info;
    }

    /// <summary>
    /// A line of live text, read from the mod's own data. <paramref name="text"/> is called when the page
    /// opens and then four times a second while the line is on screen.
    /// </summary>
    public ModInfo AddInfo(Func<string> text, bool showInGame = false)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        var info = new ModInfo(Name, string.Empty, text);
        Elements.Add(new InfoElement(info) { ShowInGame = showInGame });
        return info;
    }

    /// <summary>
    /// False when the page would have nothing on it, in which case the mod is not listed.
    /// </summary>
    internal bool IsVisible() => VisibleElements().Count > 0;

    /// <summary>
    /// The elements that should be on screen; a header only when something under it is shown.
    /// </summary>
    internal List<PageElement> VisibleElements()
    {
        // Read once, so one call never mixes in-game and menu rules.
        var inGame = ModMenuAPI.InGame;
        var visible = new List<PageElement>();

        HeaderElement? header = null;
        foreach (var element in Elements)
        {
            // In a run, an element shows only when both the mod and the element allow it; outside
            // a run all do.
            var show = !inGame || (ShowInGame && element.ShowInGame);
            if (element is HeaderElement h)
            {
                // A hidden header hides nothing below it; those elements show without a heading.
                header = show ? h : null;
                continue;
            }
            if (!show) continue;

            // A header is added just before its first shown element, so an empty group shows no
            // heading.
            if (header != null)
            {
                visible.Add(header);
                header = null;
            }
            visible.Add(element);
        }
        return visible;
    }
}
