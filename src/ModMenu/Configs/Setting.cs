using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModMenu.Configs
{
    // How a setting is edited in the window.
    internal enum SettingKind
    {
        Toggle,
        Choice,
        Flags,
        Slider,
        Text
    }

    // One setting of a config file, with what its comments say about it: type, default, range, choices.
    // Values are handled in their serialized form, as they stand in the file.
    internal abstract class Setting
    {
        private static readonly string[] IntegerTypes = { "Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64" };
        private static readonly string[] FractionTypes = { "Single", "Double", "Decimal" };

        // The range bounds, valid when Kind is Slider.
        public double Min;
        public double Max;

        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        public string TypeName { get; protected set; }
        public string DefaultValue { get; protected set; }
        public string[] Choices { get; protected set; } = Array.Empty<string>();
        public SettingKind Kind { get; private set; } = SettingKind.Text;
        public bool IsInteger { get; private set; }

        // A key without a type comment was not written by the config system for a mod that describes
        // it, so nothing tells how to check a new value: it is shown but not edited.
        public bool ReadOnly => TypeName == null;

        public abstract string Value { get; }

        // Returns null when the value was taken, or why it was not.
        public abstract string TrySet(string serialized);

        public bool IsDefault => DefaultValue == null || SameValue(Value, DefaultValue);

        public bool IsOn => string.Equals(Value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

        public double NumberValue =>
            double.TryParse(Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : Min;

        public IEnumerable<string> SelectedFlags =>
            (Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        private bool IsNumber => IsInteger || FractionTypes.Contains(TypeName);

        // Picks the editor from the type and the comments: a bool toggles, listed values are a choice
        // (or flags when several can be set), a number with a range slides, anything else is typed.
        protected void Classify(bool hasRange, bool flags)
        {
            IsInteger = IntegerTypes.Contains(TypeName);
            if (TypeName == "Boolean") Kind = SettingKind.Toggle;
            else if (Choices.Length > 0) Kind = flags ? SettingKind.Flags : SettingKind.Choice;
            else if (hasRange && IsNumber && Min < Max) Kind = SettingKind.Slider;
            else Kind = SettingKind.Text;
        }

        // Null when the text is a value this setting can hold, else the message shown under the row.
        public string Validate(string text)
        {
            string value = (text ?? "").Trim();
            switch (Kind)
            {
                case SettingKind.Toggle:
                    return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)
                        ? null : "Must be true or false";
                case SettingKind.Choice:
                    return Choices.Any(c => c.Equals(value, StringComparison.OrdinalIgnoreCase))
                        ? null : "Must be one of: " + string.Join(", ", Choices);
                case SettingKind.Flags:
                    var unknown = value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "0")
                        .FirstOrDefault(s => !Choices.Any(c => c.Equals(s, StringComparison.OrdinalIgnoreCase)));
                    return unknown == null ? null : $"Unknown value \"{unknown}\"";
            }
            if (!IsNumber) return null;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return "Must be a number";
            if (IsInteger && Math.Floor(number) != number)
                return "Must be a whole number";
            return null;
        }

        // Puts the default value back; returns null or why it could not.
        public string Reset() => DefaultValue == null ? "No default value" : TrySet(DefaultValue);

        public static string FormatNumber(double value, bool isInteger) =>
            isInteger
                ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.######", CultureInfo.InvariantCulture);

        // Numbers compare by value, listed values and booleans without case, flags as sets.
        private bool SameValue(string a, string b)
        {
            a = (a ?? "").Trim();
            b = b.Trim();
            if (IsNumber
                && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return x == y;
            if (Kind == SettingKind.Flags)
                return new HashSet<string>(SelectedFlags, StringComparer.OrdinalIgnoreCase)
                    .SetEquals(b.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            if (Kind == SettingKind.Toggle || Kind == SettingKind.Choice)
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            return a == b;
        }
    }
}
