using System.Text.RegularExpressions;

namespace ModMenu;

/// One key from a .cfg file, carrying the type/range comments BepInEx wrote above it.
public sealed class CfgEntry
{
    public string Section;
    public string Key;
    public string Value;
    public string Description;

    // Comment metadata, present only for keys BepInEx itself wrote; all optional.
    public string TypeName;
    public string DefaultValue;
    public string AcceptableValues;
    public string RangeMin;
    public string RangeMax;
    public bool MultipleValues;
}

/// Structure-preserving parser for a .cfg file in INI form ([Section] blocks with
/// "# Comment" lines above each key). Any line that is neither blank, a section header,
/// a comment nor a "Key = value" inside a section marks the file as not in BepInEx format.
/// Setting one value rewrites only that value's own token, so comments, blank lines and
/// every other byte are untouched.
public sealed class CfgDocument
{
    private readonly string[] lines;
    private readonly List<CfgEntry> entries = [];

    /// The value token of each entry and the document line it lives on.
    private readonly Dictionary<CfgEntry, (int line, string prefix)> slots = [];

    private CfgDocument(string text)
    {
        // Splits on '\n' only, so a CRLF file keeps its '\r' on each line; ToString joins with
        // '\n' and restores the original bytes exactly.
        lines = text.Split('\n');

        string? currentSection = null;
        var comment = new List<string>();
        var meta = new CfgEntry();
        var wellFormed = true;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            var t = line.Trim();

            if (t.Length == 0)
            {
                // A blank line ends a key's comment block; comments separated from a key by a
                // blank line are not its description.
                comment.Clear();
                meta = new CfgEntry();
                continue;
            }

            // A header resets the pending comment and metadata, so comments above a header never
            // attach to the first key below it.
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                currentSection = t[1..^1];
                comment.Clear();
                meta = new CfgEntry();
            }
            else if (t.StartsWith("##"))
            {
                // "##" lines before the first section are dropped rather than carried into the
                // first entry's description.
                if (currentSection is not null)
                {
                    comment.Add(After(t, "##"));
                }
            }
            else if (t.StartsWith("#"))
            {
                ReadMeta(t, meta);
            }
            else
            {
                // The raw line is searched, so any '=' in the value stays with the value: "A =
                // b=c" gives key "A" and value "b=c".
                var eq = line.IndexOf('=');
                if (eq > 0 && currentSection is not null)
                {
                    var value = line[(eq + 1)..];
                    var entry = new CfgEntry
                    {
                        Section = currentSection,
                        Key = line[..eq].Trim(),
                        Value = value.Trim(),
                        Description = string.Join("\n", comment),
                        TypeName = meta.TypeName,
                        DefaultValue = meta.DefaultValue,
                        AcceptableValues = meta.AcceptableValues,
                        RangeMin = meta.RangeMin,
                        RangeMax = meta.RangeMax,
                        MultipleValues = meta.MultipleValues,
                    };
                    entries.Add(entry);
                    // The prefix is everything up to the value's first non-space character, so
                    // "Key = 5" stores "Key = ". A value of only spaces gives the whole line as
                    // prefix.
                    slots[entry] = (i, line[..^value.TrimStart().Length]);
                    comment.Clear();
                    meta = new CfgEntry();
                }
                else
                {
                    // A line without a key, or a key before any [section], is outside
                    // the format.
                    wellFormed = false;
                }
            }
        }

        // A file with only comments, only sections, or keys but no header is reported as not in
        // the format, even if every line parsed.
        IsBepInExFormat = wellFormed && currentSection is not null && entries.Count > 0;
    }

    /// True when every line fits the format and the file has at least one section and entry.
    public bool IsBepInExFormat { get; }

    public IReadOnlyList<CfgEntry> Entries => entries;

    public static CfgDocument Parse(string text)
    {
        return new CfgDocument(text);
    }

    /// Replaces one entry's value in place, keeping everything else byte-identical.
    public void SetValue(CfgEntry entry, string value)
    {
        // Throws for an entry not produced by this document, since only its own entries have
        // slots.
        var (line, prefix) = slots[entry];
        // Keeps the line ending that was split off with the line; without it a CRLF file would
        // gain a mixed ending on the edited line.
        var lf = lines[line].EndsWith("\r") ? "\r" : "";
        lines[line] = prefix + value + lf;
        entry.Value = value;
    }

    public override string ToString()
    {
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Greedy first group: with "From 1 to 2 to 3" the minimum becomes "1 to 2".
    /// </summary>
    private static readonly Regex Range = new("^From (.+) to (.+)$");

    private static void ReadMeta(string line, CfgEntry meta)
    {
        // The metadata comments BepInEx writes above each key.
        if (line.StartsWith("# Setting type:"))
        {
            meta.TypeName = After(line, "# Setting type:");
        }
        else if (line.StartsWith("# Default value:"))
        {
            meta.DefaultValue = After(line, "# Default value:");
        }
        else if (line.StartsWith("# Acceptable values:"))
        {
            meta.AcceptableValues = After(line, "# Acceptable values:");
        }
        else if (line.StartsWith("# Multiple values can be set"))
        {
            meta.MultipleValues = true;
        }
        else if (line.StartsWith("# Acceptable value range:"))
        {
            var match = Range.Match(After(line, "# Acceptable value range:"));
            if (match.Success)
            {
                meta.RangeMin = match.Groups[1].Value;
                meta.RangeMax = match.Groups[2].Value;
            }
        }
    }

    /// Everything after the marker, without one leading space if there is one.
    private static string After(string line, string prefix)
    {
        var rest = line[prefix.Length..];
        return rest.StartsWith(" ") ? rest[1..] : rest;
    }
}
