/*
 * Keeps named text sections in memory and stores all of them in one file in the current directory:
 * a header line, then one SECTION| line per key holding the base64 key and value separated by a
 * bar. Every public call locks gate and loads the file lazily, and each change rewrites the whole
 * file. Reads and writes accept legacy file paths. The first legacy file found is migrated into
 * the store, and legacy files and their emptied folders are deleted only once the data is in the
 * saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvraNo
{
    internal static class UglyMenuUnifiedSaveStore
    {
        /// <summary>
        /// Written as the first line of every save; reading does not check it, because lines
        /// without Prefix are skipped.
        /// </summary>
        private const string Header = "S1MENU_SAVE_DATA_V1";
        private const string Prefix = "SECTION|";
        private static readonly object gate = new object();
        /// <summary>
        /// The file is read only once per process. Later outside edits are not seen, and a failed
        /// read is retried on the next access.
        /// </summary>
        private static bool loaded;
        private static bool lastSaveOk;
        private static readonly Dictionary<string, string> sections = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static string FilePath
        {
            get
            {
                return Path.Combine(Environment.CurrentDirectory, "Sched1Menu_SaveData.txt");
            }
        }

        /// <summary>
        /// Base64 keeps bars and line breaks in keys or values from breaking the
        /// one-line-per-section format.
        /// </summary>
        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Invalid base64 decodes to empty, which drops the section if it was the key and blanks
        /// the value otherwise.
        /// </summary>
        private static string Decode(string value)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Every caller holds gate; a missing file counts as loaded with no sections.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded)
                return;
            try
            {
                if (!File.Exists(FilePath))
                {
                    loaded = true;
                    return;
                }
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i] ?? string.Empty;
                    if (!line.StartsWith(Prefix, StringComparison.Ordinal))
                        continue;
                    string encoded = line.Substring(Prefix.Length);
                    int split = encoded.IndexOf('|');
                    // A bar at position 0 means an empty encoded key, so the line is skipped.
                    if (split <= 0)
                        continue;
                    string key = Decode(encoded.Substring(0, split));
                    string value = Decode(encoded.Substring(split + 1));
                    // Entries already present are never replaced, so a retry after a partially
                    // failed read keeps what was loaded, and the first line for a repeated key
                    // wins.
                    if (!string.IsNullOrWhiteSpace(key) && !sections.ContainsKey(key))
                        sections[key] = value ?? string.Empty;
                }
                loaded = true;
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file with keys sorted ordinally, so the output order is stable. A
        /// failed write is swallowed and the change stays in memory only. Nothing is written
        /// until the file has been read, so a failed read never overwrites it.
        /// </summary>
        private static void SaveAll()
        {
            lastSaveOk = false;
            if (!loaded)
                return;
            try
            {
                List<string> lines = new List<string>();
                lines.Add(Header);
                List<string> keys = new List<string>(sections.Keys);
                keys.Sort(StringComparer.Ordinal);
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = keys[i];
                    string value;
                    if (sections.TryGetValue(key, out value))
                        lines.Add(Prefix + Encode(key) + "|" + Encode(value ?? string.Empty));
                }
                File.WriteAllLines(FilePath, lines.ToArray());
                lastSaveOk = true;
            }
            catch { }
        }

        /// <summary>
        /// The store's own file is never deleted even if listed, compared by full path ignoring
        /// case. After each deletion the containing folder is also removed if it is now empty,
        /// without recursion.
        /// </summary>
        private static void DeleteLegacyFiles(string[] legacyPaths)
        {
            if (legacyPaths == null)
                return;
            for (int i = 0; i < legacyPaths.Length; i++)
            {
                string path = legacyPaths[i];
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                try
                {
                    if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(FilePath), StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch
                {
                }

                try
                {
                    string parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(parent)
                        && Directory.Exists(parent)
                        && Directory.GetFiles(parent).Length == 0
                        && Directory.GetDirectories(parent).Length == 0)
                        Directory.Delete(parent, false);
                }
                catch
                {
                }
            }
        }

        internal static bool HasSection(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;
            lock (gate)
            {
                EnsureLoaded();
                return sections.ContainsKey(key);
            }
        }

        internal static string ReadText(string key, params string[] legacyPaths)
        {
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            lock (gate)
            {
                EnsureLoaded();
                string value;
                if (sections.TryGetValue(key, out value))
                {
                    // A key already in the store makes its legacy files redundant, so they are
                    // deleted on every such read.
                    DeleteLegacyFiles(legacyPaths);
                    return value ?? string.Empty;
                }

                if (legacyPaths != null)
                {
                    // Migrates the first legacy file that exists and reads without error; a file
                    // that throws is skipped in favour of the next path.
                    for (int i = 0; i < legacyPaths.Length; i++)
                    {
                        string path = legacyPaths[i];
                        if (string.IsNullOrWhiteSpace(path))
                            continue;
                        try
                        {
                            if (!File.Exists(path))
                                continue;
                            value = File.ReadAllText(path);
                            sections[key] = value ?? string.Empty;
                            SaveAll();
                            // If the save failed, the key is taken back out of memory and the
                            // legacy files are kept, so the next read migrates again instead of
                            // the value living only in memory.
                            if (!lastSaveOk)
                            {
                                sections.Remove(key);
                                return value ?? string.Empty;
                            }
                            DeleteLegacyFiles(legacyPaths);
                            return value ?? string.Empty;
                        }
                        catch
                        {
                        }
                    }
                }

                return string.Empty;
            }
        }

        internal static string[] ReadLines(string key, params string[] legacyPaths)
        {
            string text = ReadText(key, legacyPaths);
            if (string.IsNullOrEmpty(text))
                return new string[0];
            // Line ends are unified before splitting; example: "a\r\nb\rc\n" gives a, b, c and a
            // trailing empty entry.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        internal static void WriteText(string key, string value, params string[] legacyPaths)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            lock (gate)
            {
                EnsureLoaded();
                string normalized = value ?? string.Empty;
                string existing;
                if (sections.TryGetValue(key, out existing))
                {
                    // An unchanged value skips the file rewrite but still clears the legacy files.
                    if (string.Equals(existing ?? string.Empty, normalized, StringComparison.Ordinal))
                    {
                        DeleteLegacyFiles(legacyPaths);
                        return;
                    }
                }
                sections[key] = normalized;
                SaveAll();
                // Legacy files are removed only after a successful save; on failure the new value
                // stays in memory and the legacy files remain.
                if (lastSaveOk)
                    DeleteLegacyFiles(legacyPaths);
            }
        }

        internal static void WriteLines(string key, string[] lines, params string[] legacyPaths)
        {
            // A null array is stored as an empty string; joining with Environment.NewLine
            // round-trips through ReadLines, which accepts any line-end style.
            WriteText(key, string.Join(Environment.NewLine, lines ?? new string[0]), legacyPaths);
        }
    }
}
