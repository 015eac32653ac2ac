/*
 * Reads a BepInEx-style .cfg file into raw lines and builds one FileSetting per key line, carrying
 * the section and comment block above it. Each FileSetting keeps only its line index. Reads go
 * back to the current line text, and writes replace that single line and notify the owning
 * ModConfig. Save rejoins the lines with the newline style and trailing-newline state that Load
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ModMenu.Configs
{
    // A BepInEx .cfg file, edited line by line so that everything else in it (comments,
    // blank lines, unknown settings) is preserved on save.
    //
    // Comment lines recognized per setting:
    //   ## text                              description
    //   # Setting type: <Name>                type
    //   # Default value: <value>              default
    //   # Acceptable value range: From A to B   bounds
    //   # Acceptable values: A, B [, ...]     option list
    //   # Multiple values can be set ...      flags
    internal sealed class CfgDocument
    {
        private const string TypePrefix = "# Setting type:";
        private const string DefaultPrefix = "# Default value:";
        /// <summary>
        /// Ends in "From " so that the remainder is just "A to B" for TryParseRange.
        /// </summary>
        private const string RangePrefix = "# Acceptable value range: From ";
        private const string ValuesPrefix = "# Acceptable values:";
        private const string FlagsPrefix = "# Multiple values can be set";

        private readonly string _path;
        private readonly ModConfig _owner;
        public string Header;

        /// <summary>
        /// Setting line indices point into this list. Outside Load, lines are only replaced and
        /// never inserted or removed, so the indices stay valid.
        /// </summary>
        private List<string> _lines = new List<string>();
        private string _newLine = Environment.NewLine;
        private bool _trailingNewLine = true;

        public readonly List<Setting> Settings = new List<Setting>();

        public CfgDocument(string path, ModConfig owner)
        {
            _path = path;
            _owner = owner;
            Load();
        }

        public void Load()
        {
            string all = File.ReadAllText(_path);
            // A single "\r\n" anywhere in the file makes every line save with CRLF.
            _newLine = all.Contains("\r\n") ? "\r\n" : "\n";
            _trailingNewLine = all.EndsWith("\n");
            // Splitting "a\nb\n" gives a, b and an empty last entry, which the next step drops.
            // Save then writes a newline after b again, restoring the same text.
            _lines = all.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (_trailingNewLine)
            {
                _lines.RemoveAt(_lines.Count - 1);
            }
            Parse();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _lines.Count; i++)
            {
                sb.Append(_lines[i]);
                if (i < _lines.Count - 1 || _trailingNewLine)
                {
                    sb.Append(_newLine);
                }
            }
            File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
        }

        private void Parse()
        {
            // Load can run again, so earlier results are discarded before rescanning.
            Settings.Clear();
            Header = null;
            string section = "";
            var comments = new List<string>();
            
            for (int i = 0; i < _lines.Count; i++)
            {
                string t = _lines[i].Trim();
                // This is checked before the general comment case because the banner also starts
                // with '#'.
                if (t.StartsWith("## Settings file was created by plugin"))
                {
                    if (Header == null)
                    {
                        Header = t.Substring("## Settings file was created by plugin".Length).Trim();
                    }
                    continue;
                }
                if (t.StartsWith("#"))
                {
                    comments.Add(t);
                    continue;
                }
                // Comments above a section header are dropped so they don't attach to that
                // section's first key.
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    section = t.Substring(1, t.Length - 2).Trim();
                    comments.Clear();
                    continue;
                }
                int eq = t.IndexOf('=');
                // Blank lines and lines with no key before '=' leave the collected comments in
                // place. A comment block separated from its key by a blank line therefore still
                // applies to that key.
                if (eq > 0)
                {
                    Settings.Add(new FileSetting(this, i, section, t.Substring(0, eq).Trim(), comments));
                    comments.Clear();
                }
            }
        }

        /// <summary>
        /// Reads the line as it is now, so edits made through SetValue show at once. A line with no
        /// '=' yields an empty string.
        /// </summary>
        internal string GetValue(int line)
        {
            string raw = _lines[line];
            int eq = raw.IndexOf('=');
            return eq < 0 ? "" : raw.Substring(eq + 1).Trim();
        }

        /// <summary>
        /// Rewrites the whole line as "key = value", dropping its original spacing and indentation.
        /// </summary>
        internal void SetValue(int line, string key, string value)
        {
            _lines[line] = key + " = " + value;
            _owner.MarkDirty();
        }

        private sealed class FileSetting : Setting
        {
            private readonly CfgDocument _doc;
            private readonly int _line;

            public FileSetting(CfgDocument doc, int line, string section, string key, List<string> comments)
            {
                _doc = doc;
                _line = line;
                Section = section;
                Key = key;
                DisplayName = key;

                var prose = new List<string>();
                bool hasRange = false;
                bool flags = false;
                foreach (string c in comments)
                {
                    if (c.StartsWith("##"))
                    {
                        prose.Add(c.Substring(2).Trim());
                    }
                    else if (c.StartsWith(TypePrefix))
                    {
                        TypeName = c.Substring(TypePrefix.Length).Trim();
                    }
                    else if (c.StartsWith(DefaultPrefix))
                    {
                        DefaultValue = c.Substring(DefaultPrefix.Length).Trim();
                    }
                    else if (c.StartsWith(ValuesPrefix))
                    {
                        // "# Acceptable values: Low, High, " gives Low and High, because empty
                        // entries are dropped.
                        Choices = c.Substring(ValuesPrefix.Length).Split(',')
                            .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    }
                    else if (c.StartsWith(FlagsPrefix))
                    {
                        flags = true;
                    }
                    else if (c.StartsWith(RangePrefix))
                    {
                        // hasRange is true only when both bounds parse. Min may already have been
                        // written when Max fails.
                        hasRange = TryParseRange(c.Substring(RangePrefix.Length));
                    }
                }
                Description = prose.Count > 0 ? string.Join("\n", prose) : null;
                Classify(hasRange, flags);
            }

            public override string Value
            {
                get { return _doc.GetValue(_line); }
            }

            /// <summary>
            /// Returns null on success. When Validate returns a message, the line is left unchanged
            /// and that message is returned.
            /// </summary>
            public override string TrySet(string serialized)
            {
                string error = Validate(serialized);
                if (error != null)
                {
                    return error;
                }
                string written = serialized.Trim();
                if (Kind == SettingKind.Slider)
                {
                    // Slider values are clamped into the range: with Min 0 and Max 10, "12.5" is
                    // written as the formatted 10.
                    written = FormatNumber(Math.Max(Min, Math.Min(Max, double.Parse(written, CultureInfo.InvariantCulture))), IsInteger);
                }
                _doc.SetValue(_line, Key, written);
                return null;
            }

            // Parses "A to B"; each bound may be in the invariant or the current culture.
            private bool TryParseRange(string text)
            {
                // "-5 to 5" splits into "-5" and "5"; any other piece count fails.
                string[] parts = text.Split(new[] { " to " }, StringSplitOptions.None);
                return parts.Length == 2 && TryParse(parts[0], out Min) && TryParse(parts[1], out Max);
            }

            private static bool TryParse(string text, out double value)
            {
                // "1,5" fails the invariant parse because NumberStyles.Float allows no group
                // separator, then reads as 1.5 in a culture that uses a decimal comma.
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            }
        }
    }
}
