/*
 * Builds the menu's model of installed BepInEx plugins and their settings, and converts setting
 * values between their typed form and the text or slider positions the editors use. DiscoverMods
 * reads the chainloader's plugin list and makes a ModEntry for each plugin, grouping the entries
 * of each running plugin's config into sections. ModEntry presents its main file and any extra
 * files as one list of ConfigGroup. KindOf picks an editor from a setting's type and its
 * acceptable values. TryParse, Format and FromSlider turn editor input into values, and Apply
 * writes a value to its entry and saves the file when the file does not save itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ModMenu
{
    /// <summary>
    /// One config file shown as a block of sections; a null Title marks a plugin's main file, and
    /// Offline marks a file read from disk by LoadFromFile rather than held by a running plugin.
    /// </summary>
    internal class ConfigGroup
    {
        public string Title;
        public string Path;
        public ConfigFile File;
        public bool Offline;
        public bool IsMain;
        /// <summary>
        /// Sections in the order their names first appear in the file, as BuildSections produces
        /// them.
        /// </summary>
        public List<SectionModel> Sections = new List<SectionModel>();
    }

    internal class SectionModel
    {
        public string Name;
        public List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
    }

    /// <summary>
    /// One plugin as the menu lists it: its main config (Sections) and, once looked for, its
    /// other config files (Extras).
    /// </summary>
    internal class ModEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public string DllPath;
        public string Package;
        public bool Loaded;
        /// <summary>
        /// Null when the plugin has no instance, in which case Sections stays empty.
        /// </summary>
        public ConfigFile Config;
        public object PluginObject;
        public List<SectionModel> Sections = new List<SectionModel>();
        public int RelatedFileCount;
        public bool ExtrasLoaded;
        public List<ConfigGroup> Extras = new List<ConfigGroup>();

        /// <summary>The main file (no title) first, then the extra files.</summary>
        public List<ConfigGroup> Groups
        {
            // A new list is built on every get; the main group wraps this entry's own Sections
            // list rather than a copy, so it sees the same section objects.
            get
            {
                List<ConfigGroup> groups = new List<ConfigGroup>
                {
                    new ConfigGroup
                    {
                        Title = null,
                        Path = Config != null ? Config.ConfigFilePath : null,
                        File = Config,
                        Sections = Sections
                    }
                };
                groups.AddRange(Extras);
                return groups;
            }
        }

        public IEnumerable<ConfigEntryBase> AllEntries
        {
            // Main-file entries come first, then each extra file's entries; SettingCount
            // enumerates this again, rebuilding Groups, on every call.
            get { return Groups.SelectMany(g => g.Sections).SelectMany(s => s.Entries); }
        }

        public int SettingCount { get { return AllEntries.Count(); } }

        /// <summary>True for an entry of a file read from disk rather than held by the running mod.</summary>
        public bool IsFromFile(ConfigEntryBase e)
        {
            // An entry that belongs only to the main file or to a live extra file gives false.
            return Extras.Any(g => g.Offline && g.Sections.Any(s => s.Entries.Contains(e)));
        }
    }

    internal static class ConfigModel
    {
        // A folder directly under BepInEx/plugins that isn't a package is loose
        // mod data, not one of ours.
        static readonly Regex PackageFolder = new Regex(@"^[A-Za-z0-9_]+-[A-Za-z0-9_]+$");

        /// <summary>
        /// Types missing from both lists, such as char, count as non-numeric and fall through to
        /// the choice or text editors.
        /// </summary>
        static readonly Type[] Integers =
            { typeof(int), typeof(long), typeof(short), typeof(byte), typeof(sbyte), typeof(uint), typeof(ulong), typeof(ushort) };

        static readonly Type[] Floats = { typeof(float), typeof(double), typeof(decimal) };

        // ---- discovery ----------------------------------------------------

        public static List<ModEntry> DiscoverMods()
        {
            List<ModEntry> list = new List<ModEntry>();

            // Plugins without an instance are listed too, with Loaded false, no Config and no
            // sections.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                ModEntry m = new ModEntry
                {
                    Guid = info.Metadata.GUID,
                    Name = info.Metadata.Name,
                    Version = info.Metadata.Version.ToString(),
                    DllPath = info.Location,
                    Loaded = info.Instance != null
                };
                m.Package = FindPackage(info.Location);

                if (info.Instance != null)
                {
                    m.Config = info.Instance.Config;
                    m.PluginObject = info.Instance;
                    m.Sections = BuildSections(m.Config);
                }
                list.Add(m);
            }
            // OrderBy is stable, so plugins sharing a name keep the chainloader's order.
            return list.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The package folder: the nearest ancestor of the plugin DLL that is directly
        // under BepInEx/plugins and reads as Namespace-Name.
        static string FindPackage(string dll)
        {
            try
            {
                string dir = Path.GetDirectoryName(dll);
                // The trailing separator is trimmed so that lengths and the parent comparison
                // below line up with the directory names returned by Path.
                string plugins = Path.GetFullPath(BepInEx.Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar);
                // The climb stops once a directory is no longer longer than the plugins path. For
                // plugins/Author-Mod/sub/x.dll, "sub" fails the pattern, then "Author-Mod" matches
                // with the plugins folder as its parent and is returned. A DLL directly in plugins
                // never enters the loop and gets null.
                while (!string.IsNullOrEmpty(dir) &&
                       Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar).Length > plugins.Length)
                {
                    string name = Path.GetFileName(dir);
                    if (PackageFolder.IsMatch(name) &&
                        string.Equals(Path.GetDirectoryName(dir), plugins, StringComparison.OrdinalIgnoreCase))
                        return name;
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch (Exception) { }
            return null;
        }

        public static List<SectionModel> BuildSections(ConfigFile cfg)
        {
            List<SectionModel> sections = new List<SectionModel>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
            {
                // Sections are matched by exact, case-sensitive name, so "General" and "general"
                // become two sections.
                SectionModel s = sections.FirstOrDefault(x => x.Name == kv.Key.Section);
                if (s == null)
                {
                    s = new SectionModel { Name = kv.Key.Section };
                    sections.Add(s);
                }
                s.Entries.Add(kv.Value);
            }
            return sections;
        }

        // Config files in BepInEx/config whose name mentions the mod's GUID or name,
        // other than the ones already owned.
        public static List<string> FindRelatedFiles(ModEntry m, ICollection<string> owned)
        {
            List<string> found = new List<string>();
            try
            {
                // Only the top level of the config folder is searched, and owned paths are
                // compared with each file's full path, ignoring case.
                foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg", SearchOption.TopDirectoryOnly))
                {
                    string full = Path.GetFullPath(file);
                    if (owned.Any(o => string.Equals(o, full, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    string name = Path.GetFileNameWithoutExtension(file);
                    // A file is related when its name contains the GUID, or contains the display
                    // name with spaces removed if that name has at least four characters, counted
                    // before removing spaces. For example, "Better Map" matches
                    // "BetterMap_Markers.cfg".
                    bool related =
                        name.IndexOf(m.Guid, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (m.Name.Length >= 4 &&
                         name.IndexOf(m.Name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0);
                    if (related) found.Add(file);
                }
            }
            catch (Exception) { }
            return found;
        }

        // ---- type handling ------------------------------------------------

        public static bool IsInteger(Type t) { return Integers.Contains(t); }
        public static bool IsNumeric(Type t) { return IsInteger(t) || Floats.Contains(t); }

        public static EditorKind KindOf(ConfigEntryBase e)
        {
            Type t = e.SettingType;
            if (t == typeof(bool)) return EditorKind.Toggle;
            // An enum marked with the Flags attribute gets the multi-select editor instead of a
            // single choice.
            if (t.IsEnum) return t.IsDefined(typeof(FlagsAttribute), false)
                       ? EditorKind.Flags : EditorKind.Enum;
            // A numeric setting gets a slider only when it has a usable range, and a plain number
            // box otherwise.
            if (IsNumeric(t)) return TryGetRange(e, out double _, out double _)
                       ? EditorKind.Slider : EditorKind.Number;
            if (ChoicesOf(e) != null) return EditorKind.Choice;
            return EditorKind.Text;
        }

        public static bool TryGetRange(ConfigEntryBase e, out double min, out double max)
        {
            min = max = 0;
            AcceptableValueBase av = e.Description != null ? e.Description.AcceptableValues : null;
            // Only AcceptableValueRange<T> counts. Its bounds are read by reflection because T is
            // known only at run time, and a range whose maximum is not above its minimum returns
            // false.
            if (av == null || !av.GetType().IsGenericType ||
                av.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueRange<>))
                return false;

            min = Convert.ToDouble(av.GetType().GetProperty("MinValue").GetValue(av, null),
                                   CultureInfo.InvariantCulture);
            max = Convert.ToDouble(av.GetType().GetProperty("MaxValue").GetValue(av, null),
                                   CultureInfo.InvariantCulture);
            return max > min;
        }

        public static object[] ChoicesOf(ConfigEntryBase e)
        {
            AcceptableValueBase av = e.Description != null ? e.Description.AcceptableValues : null;
            if (av == null || !av.GetType().IsGenericType ||
                av.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueList<>))
                return null;

            // The list's values come back boxed, so choices of any element type can be compared
            // with the entry's BoxedValue.
            Array arr = av.GetType().GetProperty("AcceptableValues").GetValue(av, null) as Array;
            return arr == null ? null : arr.Cast<object>().ToArray();
        }

        // ---- formatting ---------------------------------------------------

        public static string Format(ConfigEntryBase e, object value)
        {
            if (value == null) return string.Empty;
            Type t = e.SettingType;

            // Floats and doubles show at most three decimals in invariant culture: 1.23456 becomes
            // "1.235" and 2 becomes "2".
            if (t == typeof(float)) return ((float)value).ToString("0.###", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("0.###", CultureInfo.InvariantCulture);

            // TomlTypeConverter writes the same text a .cfg file holds; types it cannot convert
            // fall back to ToString.
            try { return TomlTypeConverter.ConvertToString(value, t); }
            catch (Exception) { return value.ToString(); }
        }

        public static string Format(ConfigEntryBase e) { return Format(e, e.BoxedValue); }

        public static bool TryParse(ConfigEntryBase e, string text, out object value, out string error)
        {
            value = null;
            error = null;
            Type t = e.SettingType;
            try
            {
                if (IsNumeric(t))
                {
                    double d;
                    // A comma is taken as the decimal point, so " 1,5 " parses as 1.5 for any
                    // numeric type.
                    if (!double.TryParse((text ?? "").Trim().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    { error = "Not a number"; return false; }

                    // Integer settings accept "3.0" but reject "3.5"; the 1e-9 tolerance absorbs
                    // floating-point noise.
                    if (IsInteger(t) && Math.Abs(d - Math.Round(d)) > 1e-9)
                    { error = "Whole numbers only"; return false; }

                    // A value that does not fit the target type, such as 300 for a byte, makes
                    // ChangeType throw and ends in the "Invalid value for Byte" message below.
                    value = Convert.ChangeType(IsInteger(t) ? Math.Round(d) : d, t, CultureInfo.InvariantCulture);
                }
                else
                {
                    value = TomlTypeConverter.ConvertToValue(text ?? "", t);
                }
            }
            catch (Exception)
            {
                error = "Invalid value for " + t.Name;
                return false;
            }

            AcceptableValueBase av = e.Description != null ? e.Description.AcceptableValues : null;
            // A converted value must still pass the entry's own acceptable values; a range gives a
            // message with its bounds, for example "Must be between 0 and 100".
            if (av != null && !av.IsValid(value))
            {
                double lo, hi;
                error = TryGetRange(e, out lo, out hi)
                      ? "Must be between " + lo.ToString(CultureInfo.InvariantCulture) +
                        " and " + hi.ToString(CultureInfo.InvariantCulture)
                      : "Not an allowed value";
                return false;
            }
            return true;
        }

        public static bool Apply(ConfigEntryBase e, object value)
        {
            try
            {
                // An unchanged value returns false without saving, so callers can tell that
                // nothing changed.
                if (Equals(e.BoxedValue, value)) return false;
                e.BoxedValue = value;
                ConfigFile f = e.ConfigFile;
                // Files created with SaveOnConfigSet off, such as the offline files from
                // LoadFromFile, are saved here; others already saved themselves when BoxedValue
                // was set.
                if (f != null && !f.SaveOnConfigSet) f.Save();
                return true;
            }
            catch (Exception ex)
            {
                ModMenuPlugin.Log.LogError("Could not set " + e.Definition + ": " + ex.Message);
                return false;
            }
        }

        public static bool IsDefault(ConfigEntryBase e) { return Equals(e.BoxedValue, e.DefaultValue); }

        public static object FromSlider(ConfigEntryBase e, double v)
        {
            Type t = e.SettingType;
            // Slider positions snap to whole numbers for integer types and to three decimals for
            // float and double (2.71828 becomes 2.718); decimal is passed through unrounded.
            if (IsInteger(t)) v = Math.Round(v);
            else if (t == typeof(float) || t == typeof(double)) v = Math.Round(v, 3);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public static string Pretty(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            // Underscores become spaces and a space goes before each capital that follows a
            // lowercase letter or digit: "maxSpeed_Value2X" becomes "max Speed Value2 X", then
            // "Max Speed Value2 X". Runs of capitals such as "HPBar" stay joined.
            string s = Regex.Replace(key.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
            s = Regex.Replace(s, @"\s+", " ");
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
