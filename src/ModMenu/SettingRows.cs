using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>How a setting is edited in its row.</summary>
public enum SettingKind
{
    /// <summary>true/false, flipped by a click.</summary>
    Toggle,
    /// <summary>One of a fixed list, stepped through by clicks.</summary>
    Choice,
    /// <summary>A key, set by pressing it.</summary>
    Key,
    /// <summary>Typed text, numbers included.</summary>
    Text,
}

/// <summary>One setting the window shows and changes: a bound ConfigEntry (LiveSetting) or a key of a .cfg file
/// that no running mod has loaded (FileSetting). Values travel in the text form the .cfg file uses.</summary>
public abstract class Setting
{
    public abstract string Section { get; }
    public abstract string Key { get; }
    public abstract string Description { get; }

    /// <summary>The current value as the .cfg file writes it.</summary>
    public abstract string Value { get; }

    /// <summary>Type, default and allowed values, as one line.</summary>
    public abstract string Details { get; }

    /// <summary>The allowed values of a single-choice setting, in order; empty when any value of the type goes.</summary>
    public abstract string[] Choices { get; }

    public abstract SettingKind Kind { get; }

    /// <summary>Checks and stores a new value and saves it; returns null when it is taken, otherwise why not.</summary>
    public abstract string TrySet(string value);

    public bool IsOn => string.Equals(Value, "true", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A setting of a loaded mod: its ConfigEntry, changed in place, so the mod sees the new value at once.</summary>
public sealed class LiveSetting : Setting
{
    private readonly ConfigEntryBase entry;

    public LiveSetting(ConfigEntryBase entry)
    {
        this.entry = entry;
    }

    public override string Section => entry.Definition.Section;
    public override string Key => entry.Definition.Key;
    public override string Description => entry.Description?.Description ?? "";
    public override string Value => entry.GetSerializedValue();

    public override string Details
    {
        get
        {
            var details = entry.SettingType.Name + " · default " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
            var acceptable = entry.Description?.AcceptableValues;
            return acceptable == null ? details : details + " · " + acceptable.ToDescriptionString().TrimStart('#', ' ');
        }
    }

    public override string[] Choices
    {
        get
        {
            // An acceptable-values list is generic in its value type, so its values are read by reflection.
            var acceptable = entry.Description?.AcceptableValues;
            if (acceptable?.GetType().GetProperty("AcceptableValues")?.GetValue(acceptable) is System.Collections.IEnumerable values)
                return values.Cast<object>().Select(v => TomlTypeConverter.ConvertToString(v, entry.SettingType)).ToArray();
            // A flags enum takes several names at once, so it is typed rather than picked.
            if (entry.SettingType.IsEnum && !entry.SettingType.IsDefined(typeof(FlagsAttribute), false))
                return Enum.GetNames(entry.SettingType);
            return [];
        }
    }

    public override SettingKind Kind =>
        entry.SettingType == typeof(bool) ? SettingKind.Toggle
        : entry.SettingType == typeof(KeyboardShortcut) || entry.SettingType == typeof(KeyCode) ? SettingKind.Key
        : Choices.Length > 0 ? SettingKind.Choice
        : SettingKind.Text;

    public override string TrySet(string value)
    {
        object parsed;
        try
        {
            parsed = TomlTypeConverter.ConvertToValue(value.Trim(), entry.SettingType);
        }
        catch (Exception)
        {
            return $"\"{value}\" is not a valid {entry.SettingType.Name}";
        }

        var acceptable = entry.Description?.AcceptableValues;
        if (acceptable != null && !acceptable.IsValid(parsed))
            return "Not allowed: " + acceptable.ToDescriptionString().TrimStart('#', ' ');

        entry.BoxedValue = parsed;
        // A file that does not save on every change is written here, so a change made in the menu reaches the disk.
        if (!entry.ConfigFile.SaveOnConfigSet) entry.ConfigFile.Save();
        return null;
    }
}

/// <summary>A key of a .cfg file that no running mod has loaded. Its type and allowed values come from the comments
/// BepInEx wrote above it; a change rewrites only that value in the document and saves the whole text.</summary>
public sealed class FileSetting : Setting
{
    private readonly CfgDocument document;
    private readonly CfgEntry entry;
    private readonly Action<string> save;

    public FileSetting(CfgDocument document, CfgEntry entry, Action<string> save)
    {
        this.document = document;
        this.entry = entry;
        this.save = save;
    }

    public override string Section => entry.Section;
    public override string Key => entry.Key;
    public override string Description => entry.Description ?? "";
    public override string Value => entry.Value;

    public override string Details => string.Join(" · ", new[]
    {
        entry.TypeName,
        entry.DefaultValue == null ? null : "default " + entry.DefaultValue,
        entry.AcceptableValues == null ? null : "Acceptable values: " + entry.AcceptableValues,
        entry.RangeMin == null ? null : $"From {entry.RangeMin} to {entry.RangeMax}",
    }.Where(s => !string.IsNullOrEmpty(s)));

    public override string[] Choices =>
        entry.AcceptableValues == null || entry.MultipleValues
            ? []
            : entry.AcceptableValues.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

    public override SettingKind Kind =>
        entry.TypeName == "Boolean" ? SettingKind.Toggle
        : entry.TypeName is "KeyboardShortcut" or "KeyCode" ? SettingKind.Key
        : Choices.Length > 0 ? SettingKind.Choice
        : SettingKind.Text;

    public override string TrySet(string value)
    {
        value = value.Trim();
        var error = Validate(value);
        if (error != null) return error;

        var before = entry.Value;
        document.SetValue(entry, value);
        try
        {
            save(document.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The document goes back to what is on disk, so the row and the file agree.
            document.SetValue(entry, before);
            return "Cannot save: " + e.Message;
        }
        return null;
    }

    /// <summary>Checks a value against the type and the allowed values the comments name.</summary>
    private string Validate(string value)
    {
        if (Kind == SettingKind.Toggle && !bool.TryParse(value, out _))
            return "Must be true or false";
        if (Choices.Length > 0 && !Choices.Contains(value, StringComparer.OrdinalIgnoreCase))
            return "Must be one of: " + string.Join(", ", Choices);

        var number = NumberTypes.FirstOrDefault(t => t.Name == entry.TypeName);
        if (number == null) return null;
        double parsed;
        try
        {
            parsed = Convert.ToDouble(Convert.ChangeType(value, number, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return $"\"{value}\" is not a valid {entry.TypeName}";
        }
        if (double.TryParse(entry.RangeMin, NumberStyles.Float, CultureInfo.InvariantCulture, out var min)
            && double.TryParse(entry.RangeMax, NumberStyles.Float, CultureInfo.InvariantCulture, out var max)
            && (parsed < min || parsed > max))
            return $"Must be from {entry.RangeMin} to {entry.RangeMax}";
        return null;
    }

    private static readonly Type[] NumberTypes =
    [
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
    ];
}

/// <summary>One row per setting: a bar with the key and its value that edits the value when clicked (a toggle
/// flips, a choice steps to the next, a key waits for a key press, text focuses its field), and a line under it
/// with the description and details, or why the last change was refused.</summary>
internal static class SettingRows
{
    public static void Build(RectTransform list, Setting setting, Window window)
    {
        var row = Ui.Node("Setting", list, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero);
        Ui.Height(row, 82);

        var bar = Ui.Box("Bar", row, new Vector2(0, 1), Ui.One, new Vector2(0, -44), Ui.Zero, Ui.ControlBg);
        var name = Ui.Label(Ui.Node("Name", bar, Ui.Zero, new Vector2(0.5f, 1), new Vector2(14, 0), Ui.Zero),
            setting.Key, 19, TextAlignmentOptions.Left, Color.white);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        name.overflowMode = TextOverflowModes.Ellipsis;
        var value = Ui.Node("Value", bar, new Vector2(0.5f, 0), Ui.One, new Vector2(6, 4), new Vector2(-6, -4));

        var hint = Ui.Label(Ui.Node("Hint", row, Ui.Zero, Ui.One, new Vector2(14, 0), new Vector2(-10, -46)),
            Hint(setting), 14, TextAlignmentOptions.TopLeft, Ui.Muted);

        // A refused value shows why in place of the hint until the next change is taken.
        void Report(string error)
        {
            hint.text = error ?? Hint(setting);
            hint.color = error == null ? Ui.Muted : Ui.ErrorText;
        }

        var image = bar.GetComponent<Image>();
        switch (setting.Kind)
        {
            case SettingKind.Toggle:
            {
                var state = Ui.Label(value, OnOff(setting), 19, TextAlignmentOptions.Right, Ui.Accent);
                Ui.Button(bar, image, () =>
                {
                    Report(setting.TrySet(setting.IsOn ? "false" : "true"));
                    state.text = OnOff(setting);
                });
                break;
            }
            case SettingKind.Choice:
            {
                var shown = Ui.Label(value, setting.Value, 19, TextAlignmentOptions.Right, Ui.Accent);
                Ui.Button(bar, image, () =>
                {
                    var choices = setting.Choices;
                    // A value outside the list steps to the first choice.
                    var at = Array.FindIndex(choices, c => string.Equals(c, setting.Value, StringComparison.OrdinalIgnoreCase));
                    Report(setting.TrySet(choices[(at + 1) % choices.Length]));
                    shown.text = setting.Value;
                });
                break;
            }
            case SettingKind.Key:
            {
                var shown = Ui.Label(value, setting.Value, 19, TextAlignmentOptions.Right, Ui.Accent);
                Ui.Button(bar, image, () =>
                {
                    shown.text = "Press a key… (Esc cancels)";
                    window.CaptureKey(key =>
                    {
                        // Escape reports None: the value stays as it was.
                        if (key != KeyCode.None) Report(setting.TrySet(key.ToString()));
                        shown.text = setting.Value;
                    });
                });
                break;
            }
            default:
            {
                var input = Ui.Input(value, setting.Value, multiLine: false);
                input.onEndEdit.AddListener((Action<string>)(text =>
                {
                    var error = setting.TrySet(text);
                    Report(error);
                    // A taken value is shown as stored; a refused one stays in the field to be corrected.
                    if (error == null) input.text = setting.Value;
                }));
                Ui.Button(bar, image, () => input.ActivateInputField());
                break;
            }
        }
    }

    private static string OnOff(Setting setting) => setting.IsOn ? "On" : "Off";

    private static string Hint(Setting setting) =>
        string.IsNullOrWhiteSpace(setting.Description) ? setting.Details : setting.Description.Split('\n')[0] + "  ·  " + setting.Details;
}
