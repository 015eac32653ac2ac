// Stand-in for MelonPreferences: categories and typed entries kept in UserData/MelonPreferences.cfg
// (a small TOML layout: [Category] then `Key = value`), so saved values survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        public static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, Dictionary<string, string>> _file;

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        internal static Dictionary<string, Dictionary<string, string>> FileValues
        {
            get
            {
                if (_file != null) return _file;
                _file = new Dictionary<string, Dictionary<string, string>>();
                if (!File.Exists(FilePath)) return _file;
                Dictionary<string, string> current = null;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = new Dictionary<string, string>();
                        _file[line.Substring(1, line.Length - 2)] = current;
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                return _file;
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier) => CreateCategory(identifier, null);
        /// <summary>
        /// should_save is ignored, so Save writes every category, whereas MelonLoader leaves out a
        /// category created with should_save false.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name, bool is_hidden = false, bool should_save = true)
        {
            MelonPreferences_Category existing = GetCategory(identifier);
            if (existing != null) return existing;
            var cat = new MelonPreferences_Category(identifier, display_name ?? identifier) { IsHidden = is_hidden };
            Categories.Add(cat);
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier) =>
            Categories.FirstOrDefault(c => string.Equals(c.Identifier, identifier, StringComparison.Ordinal));



        public static void Save()
        {
            var values = FileValues;
            foreach (MelonPreferences_Category cat in Categories)
            {
                if (!values.TryGetValue(cat.Identifier, out var dict)) values[cat.Identifier] = dict = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry e in cat.Entries) dict[e.Identifier] = Encode(e.BoxedValue);
            }
            var sb = new StringBuilder();
            foreach (var (cat, dict) in values)
            {
                sb.Append('[').Append(cat).AppendLine("]");
                foreach (var (k, v) in dict) sb.Append(k).Append(" = ").AppendLine(v);
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
            foreach (MelonBase m in MelonBase._registered) m.OnPreferencesSaved();
        }

        internal static string Encode(object value) => value switch
        {
            null => "\"\"",
            bool b => b ? "true" : "false",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            Enum e => "\"" + e + "\"",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => "\"" + value + "\"",
        };

        internal static bool TryDecode(string text, Type type, out object value)
        {
            value = null;
            try
            {
                string unq = text.Length >= 2 && text[0] == '"' && text[^1] == '"'
                    ? text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\") : text;
                if (type == typeof(string)) value = unq;
                else if (type == typeof(bool)) value = bool.Parse(unq);
                else if (type.IsEnum) value = Enum.Parse(type, unq);
                else value = Convert.ChangeType(unq, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }
        public string Identifier { get; }
        public string DisplayName { get; set; }
        public bool IsHidden { get; set; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        public MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => GetEntry(identifier) as MelonPreferences_Entry<T>;

        /// <summary>
        /// dont_save_default and validator are ignored here, so the entry is always written, even
        /// at its default, and no value is ever checked. In MelonLoader a validator checks assigned
        /// values, and dont_save_default keeps a default value out of the file.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false, bool dont_save_default = false, object validator = null)
        {
            if (GetEntry(identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value)
            {
                DisplayName = display_name ?? identifier, Description = description, IsHidden = is_hidden
            };
            if (MelonPreferences.FileValues.TryGetValue(Identifier, out var dict) && dict.TryGetValue(identifier, out string raw)
                && MelonPreferences.TryDecode(raw, typeof(T), out object loaded))
                entry.Value = (T)loaded;
            Entries.Add(entry);
            return entry;
        }

    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public MelonPreferences_Category Category { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue_Boxed { get; }
        public abstract Type GetReflectedType();
        public abstract void ResetToDefault();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue)
        {
            Category = category; Identifier = identifier; DefaultValue = defaultValue; _value = defaultValue;
        }
        public T DefaultValue { get; set; }
        public T Value
        {
            get => _value;
            // The setter only stores the value, whereas MelonLoader's entry also raises its
            // value-changed events when the value changes.
            set => _value = value;
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
        public override object DefaultValue_Boxed => DefaultValue;
        public override Type GetReflectedType() => typeof(T);
        public override void ResetToDefault() => Value = DefaultValue;
    }
}
