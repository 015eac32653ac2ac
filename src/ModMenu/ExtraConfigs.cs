/*
 * Finds a plugin's configuration files other than its main one, both files the running plugin
 * holds and files only on disk. A Harmony postfix on ConfigFile's path-taking constructors records
 * each new file together with the first assembly on the call stack that is not BepInEx, Harmony,
 * the core library or this menu. Find joins three sources: files recorded for the plugin's
 * assembly, files reached by walking fields from the plugin instance and its assembly's static
 * fields, and related .cfg files in the config folder. LoadFromFile reads the related files
 * offline, rebuilding typed entries from the comments BepInEx writes above each key. A shared set
 * of taken paths makes each file appear once and keeps out files claimed elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ModMenu
{
    internal static class ExtraConfigs
    {
        // Files that mods create for themselves, recorded the moment the constructor
        // returns. Held weakly so this list never keeps a file alive.
        class Created
        {
            /// <summary>
            /// Held weakly so a file the mod drops can still be collected; dead records are pruned
            /// in LiveFilesOf.
            /// </summary>
            public WeakReference File;
            public Assembly Owner;          // the assembly whose code asked for it
        }
        /// <summary>
        /// Both the constructor postfix and LiveFilesOf touch this list, and each does so inside a
        /// lock on it.
        /// </summary>
        static readonly List<Created> CreatedFiles = new List<Created>();

        // Set while we create a ConfigFile ourselves, so the constructor patch doesn't
        // record our own reading of a file as one the mod had made for itself.
        [ThreadStatic] static bool _creatingOurOwn;

        [HarmonyPatch]
        [HarmonyWrapSafe]
        internal static class ConfigFileCtorPatch
        {
            // Every public or non-public constructor that takes the file's path first.
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Matches constructors with at least two parameters whose first is a string, which
                // is the path.
                return typeof(ConfigFile)
                    .GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(c => c.GetParameters().Length >= 2 &&
                                c.GetParameters()[0].ParameterType == typeof(string))
                    .Cast<MethodBase>();
            }

            [HarmonyPostfix]
            static void Postfix(ConfigFile __instance)
            {
                // Files opened by LoadFromFile are left out, so they are never credited to a mod.
                if (_creatingOurOwn) return;

                // Must be read while still on the calling stack: after the constructor
                // has returned, this method is on top of it.
                Assembly asm = CallingModAssembly();

                lock (CreatedFiles)
                {
                    // A second postfix run for the same instance, for example when one patched
                    // constructor calls another, adds nothing.
                    if (CreatedFiles.Any(c => ReferenceEquals(c.File.Target, __instance))) return;
                    CreatedFiles.Add(new Created
                    {
                        File = new WeakReference(__instance),
                        Owner = asm
                    });
                }
            }
        }

        // The first caller up the stack that belongs to a mod rather than to a library,
        // the runtime or ourselves.
        static Assembly CallingModAssembly()
        {
            // Skipping two frames drops this method and the postfix; Harmony wrapper and
            // ConfigFile frames that remain are filtered out below, and frames without a declaring
            // type are passed over.
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null) return null;

            Assembly us = typeof(ConfigFile).Assembly;
            Assembly self = typeof(ExtraConfigs).Assembly;

            foreach (StackFrame f in frames)
            {
                MethodBase m = f.GetMethod();
                if (m == null || m.DeclaringType == null) continue;
                Assembly a = m.DeclaringType.Assembly;
                // When every frame is filtered out the owner is null, which never matches a
                // plugin's assembly in LiveFilesOf.
                if (a == us || a == self || a == typeof(Harmony).Assembly || a == typeof(object).Assembly)
                    continue;
                return a;
            }
            return null;
        }

        // A mod's config files besides its main one: files it holds live, then
        // related files on disk, read offline.
        public static List<ConfigGroup> Find(ModEntry mod, ICollection<string> claimedPaths)
        {
            List<ConfigGroup> found = new List<ConfigGroup>();
            // Holds paths that are already claimed plus the main file; HashSet.Add returning false
            // marks a path as seen, ignoring case.
            HashSet<string> taken = new HashSet<string>(claimedPaths, StringComparer.OrdinalIgnoreCase);
            if (mod.Config != null) taken.Add(Full(mod.Config.ConfigFilePath));

            foreach (ConfigFile f in LiveFilesOf(mod))
            {
                string path = Full(f.ConfigFilePath);
                // Live files are added before disk files, so a file the mod holds is shown live
                // rather than as an offline copy of the same path.
                if (!taken.Add(path)) continue;

                found.Add(new ConfigGroup
                {
                    Title = System.IO.Path.GetFileName(path),
                    Path = path,
                    File = f,
                    Offline = false,
                    Sections = ConfigModel.BuildSections(f)
                });
            }

            foreach (string path in ConfigModel.FindRelatedFiles(mod, taken))
            {
                string p = Full(path);
                // FindRelatedFiles already skips taken paths; this check also catches the same
                // file reached through a differently written path.
                if (!taken.Add(p)) continue;

                ConfigFile f = LoadFromFile(p);
                // Unreadable files and files with no entries are dropped instead of showing empty
                // groups.
                if (f == null || f.Count == 0) continue;

                found.Add(new ConfigGroup
                {
                    Title = System.IO.Path.GetFileName(p),
                    Path = p,
                    File = f,
                    Offline = true,
                    Sections = ConfigModel.BuildSections(f)
                });
            }
            // Live and offline files are mixed and ordered by file name, ignoring case.
            return found.OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Everything alive from the mod's assembly that is a ConfigFile directly,
        // or an entry bound into one.
        static System.Collections.Generic.IEnumerable<ConfigFile> LiveFilesOf(ModEntry mod)
        {
            List<ConfigFile> found = new List<ConfigFile>();
            // Without a running plugin instance there is no assembly to match, so no live files
            // are found.
            Assembly asm = mod.PluginObject != null ? mod.PluginObject.GetType().Assembly : null;
            if (asm == null) return found;

            // Files the mod's own code created, wherever they are now.
            lock (CreatedFiles)
            {
                // Pruning under the lock keeps dead records from piling up across repeated
                // lookups.
                CreatedFiles.RemoveAll(c => !c.File.IsAlive);
                foreach (Created c in CreatedFiles)
                    if (c.Owner == asm) found.Add((ConfigFile)c.File.Target);
            }

            // A file can be reached as a ConfigFile field or through any of its entries; Contains
            // keeps each file once.
            foreach (object o in ReachableObjects(asm, mod.PluginObject))
            {
                ConfigFile f = o as ConfigFile;
                if (f == null && o is ConfigEntryBase) f = ((ConfigEntryBase)o).ConfigFile;
                if (f != null && !found.Contains(f)) found.Add(f);
            }
            return found;
        }

        // Roots are the plugin instance plus every static field of the plugin's own
        // assembly.
        internal static IEnumerable<object> ReachableObjects(Assembly asm, object plugin)
        {
            // ---- roots --------------------------------------------------------------
            Type[] types;
            // If some types fail to load, the ones that did load are still searched.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            { types = e.Types.Where(t => t != null).ToArray(); }

            List<object> frontier = new List<object>();
            if (plugin != null) frontier.Add(plugin);

            foreach (Type t in types)
            {
                // Open generic types are skipped because their static fields cannot be read
                // without type arguments.
                if (t.ContainsGenericParameters) continue;
                FieldInfo[] fs;
                try { fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }

                foreach (FieldInfo f in fs)
                {
                    object v;
                    try { v = f.GetValue(null); } catch { continue; }
                    if (v != null) frontier.Add(v);
                }
            }

            // ---- walk ---------------------------------------------------------------
            // Three levels deep. Object graphs are cyclic; identity-compared.
            HashSet<object> seen = new HashSet<object>(new RefEq());
            // Level 0 is the roots, level 1 their fields, level 2 the fields of those. Objects at
            // most two field steps from a root are returned, so plugin.settings.file is found but
            // plugin.a.b.file is not. Results are produced lazily as the caller enumerates.
            for (int depth = 0; depth < 3 && frontier.Count > 0; depth++)
            {
                List<object> next = new List<object>();
                foreach (object o in frontier)
                {
                    // RefEq compares by identity, so cycles end and distinct objects with
                    // overriding Equals are each visited.
                    if (o == null || !seen.Add(o)) continue;
                    yield return o;
                    // Only descend into the mod's own types; a ConfigFile's internals aren't it.
                    Type t = o.GetType();
                    // Lists and other collections belong to the core library, so entries held
                    // inside them are yielded as the collection only, not visited; structs are not
                    // entered either.
                    if (t.Assembly != asm || !t.IsClass) continue;

                    FieldInfo[] fs;
                    // Private fields declared in base classes are not returned here, so only this
                    // type's own private fields and inherited non-private ones are read.
                    try { fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.Instance); }
                    catch { continue; }

                    foreach (FieldInfo f in fs)
                    {
                        object v;
                        try { v = f.GetValue(o); } catch { continue; }
                        if (v != null) next.Add(v);
                    }
                }
                frontier = next;
            }
        }

        static string Full(string p) { return Path.GetFullPath(p); }

        // "From X to Y", as BepInEx writes an acceptable value range.
        static readonly Regex Range = new Regex(
            @"From\s+(\S+)\s+to\s+(\S+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Maps the type names written after "# Setting type:" to types, ignoring case; names
        /// missing here, such as a mod's own enums, are read as strings.
        /// </summary>
        static readonly Dictionary<string, Type> KnownTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boolean", typeof(bool) },    { "Int32", typeof(int) },       { "Int64", typeof(long) },
            { "Int16", typeof(short) },     { "Byte", typeof(byte) },       { "SByte", typeof(sbyte) },
            { "UInt32", typeof(uint) },     { "UInt64", typeof(ulong) },    { "UInt16", typeof(ushort) },
            { "Single", typeof(float) },    { "Double", typeof(double) },   { "Decimal", typeof(decimal) },
            { "String", typeof(string) },   { "KeyboardShortcut", typeof(KeyboardShortcut) },
            { "KeyCode", typeof(KeyCode) }, { "Color", typeof(Color) },     { "Vector2", typeof(Vector2) },
            { "Vector3", typeof(Vector3) }, { "Vector4", typeof(Vector4) }, { "Quaternion", typeof(Quaternion) }
        };

        // Reads a .cfg file that no live plugin binds, rebuilding its entries from the
        // comments BepInEx writes above each key.
        internal static BepInEx.Configuration.ConfigFile LoadFromFile(string path)
        {
            try
            {
                // The flag is set only around the constructor, and the finally clears it even if
                // construction throws.
                _creatingOurOwn = true;
                ConfigFile fresh;
                // With saveOnInit false, the constructor does not write the file.
                try { fresh = new ConfigFile(path, saveOnInit: false); }
                finally { _creatingOurOwn = false; }

                // Turning off saving on set makes ConfigModel.Apply save explicitly after each
                // change to this file.
                fresh.SaveOnConfigSet = false;

                // Keys that come before any section header are placed in "General".
                string section = "General";
                string type = null, def = null, accept = null, range = null;
                List<string> desc = new List<string>();

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        // Comments seen before a section header are discarded so they do not
                        // attach to the first key of the new section.
                        Reset(ref type, ref def, ref accept, ref range, desc);
                        continue;
                    }

                    // Header.
                    if (line.StartsWith("## Settings file was created") ||
                        line.StartsWith("## Plugin GUID")) continue;
                    // Description lines start with "##" and are collected, then joined with
                    // newlines for the next key.
                    if (line.StartsWith("##")) { desc.Add(line.Substring(2).Trim()); continue; }

                    // Each offset is the length of its prefix, so "# Default value: 10" leaves
                    // "10".
                    if (line.StartsWith("# Setting type:"))
                        { type = line.Substring(15).Trim(); continue; }
                    if (line.StartsWith("# Default value:"))
                        { def = line.Substring(16).Trim(); continue; }
                    if (line.StartsWith("# Acceptable values:"))
                        { accept = line.Substring(20).Trim(); continue; }
                    if (line.StartsWith("# Acceptable value range:"))
                        { range = line.Substring(25).Trim(); continue; }

                    // Other single-hash comments carry nothing used here.
                    if (line.StartsWith("#")) continue;

                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped; the text after '=' is
                    // not read here.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();

                    BindParsed(fresh, section, key, type, def, accept, range,
                               string.Join("\n", desc.ToArray()));
                    // Metadata is cleared after each key so it describes only the key right below
                    // it.
                    Reset(ref type, ref def, ref accept, ref range, desc);
                }
                return fresh;
            }
            catch (Exception e)
            {
                // Any failure gives null, which Find treats as nothing to show.
                ModMenuPlugin.Log.LogWarning("Couldn't read " + path + ": " + e.Message);
                return null;
            }
        }

        static void Reset(ref string type, ref string def, ref string accept, ref string range,
                          List<string> desc) { type = def = accept = range = null; desc.Clear(); }

        static void BindParsed(ConfigFile cfg, string section, string key, string typeName,
                               string def, string accept, string range, string desc)
        {
            Type t;
            // A missing, unknown or unconvertible type name binds the key as a string.
            if (typeName == null || !KnownTypes.TryGetValue(typeName, out t) ||
                !TomlTypeConverter.CanConvert(t))
                t = typeof(string);

            object value = null;
            if (def != null)
            {
                // If the default text does not convert, the key becomes a string holding that raw
                // text.
                try { value = TomlTypeConverter.ConvertToValue(def, t); }
                catch { t = typeof(string); }
            }
            if (t == typeof(string)) value = def ?? string.Empty;
            // With no default, a value type gets its zero value, such as 0 or false.
            if (value == null) value = t.IsValueType ? Activator.CreateInstance(t) : null;

            AcceptableValueBase acceptable = null;
            // Only numeric types take a range. "From 0 to 100" with Int32 becomes
            // AcceptableValueRange<int>(0, 100); bounds that do not parse leave the key without a
            // range.
            if (range != null && ConfigModel.IsNumeric(t))
            {
                Match m = Range.Match(range);
                if (m.Success)
                {
                    object lo, hi;
                    if (TryNum(m.Groups[1].Value, t, out lo) && TryNum(m.Groups[2].Value, t, out hi))
                        acceptable = (AcceptableValueBase)Activator.CreateInstance(
                            typeof(AcceptableValueRange<>).MakeGenericType(t), lo, hi);
                }
            }
            else if (accept != null && t == typeof(string))
            {
                string[] vals = accept.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                if (vals.Length > 0 && vals.Contains((string)value))
                    acceptable = new AcceptableValueList<string>(vals);
            }

            // The generic Bind(ConfigDefinition, T, ConfigDescription) overload.
            MethodInfo bind = typeof(ConfigFile).GetMethods()
                .First(mi => mi.Name == "Bind" && mi.IsGenericMethodDefinition &&
                             mi.GetParameters().Length == 3 &&
                             mi.GetParameters()[0].ParameterType == typeof(ConfigDefinition) &&
                             mi.GetParameters()[2].ParameterType == typeof(ConfigDescription))
                .MakeGenericMethod(t);

            try
            {
                // A key that fails to bind is logged at debug level and skipped, and reading
                // continues.
                bind.Invoke(cfg, new object[] { new ConfigDefinition(section, key), value,
                                                new ConfigDescription(desc, acceptable) });
            }
            catch (Exception e)
            {
                ModMenuPlugin.Log.LogDebug("Skipped " + section + "." + key + ": " + e.Message);
            }
        }

        static bool TryNum(string s, Type t, out object v)
        {
            v = null;
            double d;
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return false;
            // A bound that does not fit the type, such as 300 for a byte, makes ChangeType throw
            // and returns false.
            try { v = Convert.ChangeType(d, t, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        class RefEq : IEqualityComparer<object>
        {
            /// <summary>
            /// Identity comparison, with a hash code that ignores any overridden GetHashCode.
            /// </summary>
            public bool Equals(object a, object b)     { return ReferenceEquals(a, b); }
            public int GetHashCode(object o)           { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
