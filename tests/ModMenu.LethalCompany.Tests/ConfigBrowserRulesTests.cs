/*
 * Checks the config browser's fixed rules against real BepInEx ConfigFile entries. It covers which
 * editor an entry gets from its type and acceptable values, and how typed text is parsed,
 * range-checked and formatted. It also covers how a .cfg written by another plug-in is rebuilt
 * from its comments, which apply mode the code scan gives each entry, and how a copied menu button
 * is relabelled. Each test binds into its own file under a fresh run directory, so keys never
 * collide between tests. ScanSubject is the scan's target: its constructor binds and reads entries
 * in each pattern the scan must tell apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mods.Tests;
using Xunit;

namespace ModMenu.LethalCompany.Tests
{
    /// <summary>The rules the config browser's editors, offline reader and restart hints rest on.</summary>
    public class ConfigBrowserRulesTests
    {
        /// <summary>
        /// A plain enum without [Flags], so the first test can tell the Enum editor from the Flags
        /// editor.
        /// </summary>
        private enum Mode { Low, High }
        /// <summary>
        /// [Flags] alone separates this from Mode in the editor choice; None = 0 and power-of-two
        /// members keep the values combinable.
        /// </summary>
        [Flags] private enum Parts { None = 0, A = 1, B = 2 }

        /// <summary>
        /// The false argument is ConfigFile's saveOnInit, so nothing is written when the file is
        /// made.
        /// </summary>
        private static ConfigFile NewFile() => new ConfigFile(Path.Combine(GameRun.NewRunDir(), "t.cfg"), false);

        [Fact]
        public void EditorKindFollowsTypeAndAcceptableValues()
        {
            ConfigFile f = NewFile();
            Assert.Equal(EditorKind.Toggle, ConfigModel.KindOf(f.Bind("S", "b", true, "")));
            Assert.Equal(EditorKind.Enum, ConfigModel.KindOf(f.Bind("S", "e", Mode.Low, "")));
            Assert.Equal(EditorKind.Flags, ConfigModel.KindOf(f.Bind("S", "f", Parts.A, "")));
            // An int with an AcceptableValueRange becomes a Slider, while the float on the next
            // line has no range and stays a Number, so the range, not the number type, picks
            // Slider.
            Assert.Equal(EditorKind.Slider, ConfigModel.KindOf(f.Bind("S", "r", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 9)))));
            Assert.Equal(EditorKind.Number, ConfigModel.KindOf(f.Bind("S", "n", 3f, "")));
            // A string with an AcceptableValueList is a Choice; the same type with no list on the
            // next line falls back to Text.
            Assert.Equal(EditorKind.Choice, ConfigModel.KindOf(f.Bind("S", "c", "x", new ConfigDescription("", new AcceptableValueList<string>("x", "y")))));
            Assert.Equal(EditorKind.Text, ConfigModel.KindOf(f.Bind("S", "t", "x", "")));
        }

        [Fact]
        public void TypedTextIsParsedAndCheckedAgainstTypeAndRange()
        {
            ConfigFile f = NewFile();
            var ranged = f.Bind("S", "r", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 60)));
            // A comma is accepted as the decimal separator: "1,5" parses to 1.5f.
            Assert.True(ConfigModel.TryParse(f.Bind("S", "f", 1f, ""), "1,5", out object v, out _));
            Assert.Equal(1.5f, v);
            // An int entry takes "3.0" because its fraction is zero; "2.5" below fails on
            // wholeness first, with its own message, before any range check.
            Assert.True(ConfigModel.TryParse(ranged, "3.0", out v, out _));
            Assert.Equal(3, v);
            Assert.False(ConfigModel.TryParse(ranged, "2.5", out _, out string error));
            Assert.Equal("Whole numbers only", error);
            // 61 is whole but above 60, so the error quotes the bound range's ends.
            Assert.False(ConfigModel.TryParse(ranged, "61", out _, out error));
            Assert.Equal("Must be between 1 and 60", error);
            // 300 overflows a byte, and the message names the type by its short CLR name.
            Assert.False(ConfigModel.TryParse(f.Bind("S", "byte", (byte)1, ""), "300", out _, out error));
            Assert.Equal("Invalid value for Byte", error);
            Assert.False(ConfigModel.TryParse(f.Bind("S", "c", "x", new ConfigDescription("", new AcceptableValueList<string>("x", "y"))), "z", out _, out error));
            Assert.Equal("Not an allowed value", error);
            // Doubles are shown with three decimals: 1.23456 rounds to 1.235.
            Assert.Equal("1.235", ConfigModel.Format(f.Bind("S", "d", 1.23456, ""), 1.23456));
            // Underscores and camel-case humps become spaces, the all-caps run FPS stays whole,
            // and only the first word is capitalised.
            Assert.Equal("Max FPS limit", ConfigModel.Pretty("maxFPS_limit"));
        }

        [Fact]
        public void OfflineReaderRebuildsEntriesFromTheCommentsAboveEachKey()
        {
            string path = Path.Combine(GameRun.NewRunDir(), "other.cfg");
            // Written in the layout BepInEx uses: a ## header, then per key a ## description and #
            // lines for type, default and acceptable values. The last two keys have an unknown
            // type and no comments at all.
            File.WriteAllText(path, "## Settings file was created by plugin X v1\n## Plugin GUID: x\n\n[Legacy]\n\n## Drain.\n# Setting type: Int32\n" +
                "# Default value: 5\n# Acceptable value range: From 1 to 10\nDrainRate = 3\n\n# Setting type: String\n# Default value: Normal\n" +
                "# Acceptable values: Normal, Eco\nMode = Eco\n\n# Setting type: Shape\n# Default value: Wide\nShape = Spot\n\nBare = 1\n");
            // LoadFromFile has no plug-in code behind this file, so types, defaults and ranges can
            // only come from the comments above each key.
            ConfigFile f = ExtraConfigs.LoadFromFile(path);
            ConfigEntryBase drain = f[new ConfigDefinition("Legacy", "DrainRate")];
            Assert.Equal(typeof(int), drain.SettingType);
            // The value comes from the key line (3), while the default comes from its comment (5).
            Assert.Equal(3, drain.BoxedValue);
            Assert.Equal(5, drain.DefaultValue);
            Assert.Equal("Drain.", drain.Description.Description);
            // "From 1 to 10" yields lo = 1 and hi = 10 as doubles.
            Assert.True(ConfigModel.TryGetRange(drain, out double lo, out double hi) && lo == 1 && hi == 10);
            Assert.Equal(new object[] { "Normal", "Eco" }, ConfigModel.ChoicesOf(f[new ConfigDefinition("Legacy", "Mode")]));
            // A type it doesn't know (an enum of a mod not loaded) and a key with no comments are strings.
            Assert.Equal(typeof(string), f[new ConfigDefinition("Legacy", "Shape")].SettingType);
            Assert.Equal("Spot", f[new ConfigDefinition("Legacy", "Shape")].BoxedValue);
            Assert.Equal(typeof(string), f[new ConfigDefinition("Legacy", "Bare")].SettingType);
            // After loading, the file still holds the key's value line as written.
            Assert.Contains("DrainRate = 3", File.ReadAllText(path));
        }

        [Fact]
        public void CodeScanTellsStartupReadsFromLiveReadsAndSubscriptions()
        {
            ConfigFile f = NewFile();
            // The whole assembly is scanned, so the entries are looked up by key here rather than read from its fields.
            Dictionary<ConfigEntryBase, ApplyMode> modes = LiveApply.Analyze(new ScanSubject(f), typeof(ScanSubject).Assembly.Location, f);
            // Analyze's result is keyed by entry objects, so each one is found by section S and
            // its key.
            ApplyMode Of(string key) => modes[f[new ConfigDefinition("S", key)]];
            // The expected modes are: A, read only in the constructor, gives Restart. B, read in
            // Tick, gives Live. C, with a SettingChanged handler, gives Live. D, never read, gives
            // Unknown. Direct, read inline from Bind in Awake, gives Restart.
            Assert.Equal(ApplyMode.Restart, Of("A"));
            Assert.Equal(ApplyMode.Live, Of("B"));
            Assert.Equal(ApplyMode.Live, Of("C"));
            Assert.Equal(ApplyMode.Unknown, Of("D"));
            Assert.Equal(ApplyMode.Restart, Of("Direct"));
        }

        [Fact]
        public void CopiedButtonLabelKeepsTheOriginalsCase()
        {
            // The label becomes Mods after any leading symbols, in the original's case: an
            // all-caps label gives MODS, all lower gives mods, and anything else gives title case.
            Assert.Equal("> MODS", MenuButtonInjector.Relabel("> PLAY"));
            Assert.Equal("Mods", MenuButtonInjector.Relabel("Options"));
            Assert.Equal("> mods", MenuButtonInjector.Relabel("> resume"));
            // An empty label still gets the > prefix and title case; a label of only symbols keeps
            // them and appends Mods.
            Assert.Equal("> Mods", MenuButtonInjector.Relabel(""));
            Assert.Equal("---Mods", MenuButtonInjector.Relabel("---"));
        }
    }

    /// <summary>A plug-in shape for the code scan: one entry read only while starting, one read later, one with a change
    /// handler, one never read, and one read straight from Bind in Awake.</summary>
    internal class ScanSubject
    {
        /// <summary>
        /// Entries sit in fields, so the scan sees field reads, and the method that reads a field
        /// decides its mode.
        /// </summary>
        private readonly ConfigEntry<int> ReadAtStart, ReadLater, Subscribed;
        private readonly ConfigEntry<string> NeverRead;
        private readonly ConfigFile _file;
        /// <summary>
        /// _copy and _direct hold values read during construction, so Tick uses them without
        /// reading those entries again.
        /// </summary>
        private int _copy, _direct;

        public ScanSubject(ConfigFile f)
        {
            _file = f;
            ReadAtStart = f.Bind("S", "A", 1, "");
            ReadLater = f.Bind("S", "B", 2, "");
            Subscribed = f.Bind("S", "C", 3, "");
            NeverRead = f.Bind("S", "D", "x", "");
            // The only read of ReadAtStart, made while constructing.
            _copy = ReadAtStart.Value;
            // The handler is empty because subscribing is the only thing the scan must count.
            Subscribed.SettingChanged += (s, e) => { };
            Awake();
        }

        /// <summary>
        /// Bind and Value in one expression with no field holding the entry, so the scan has to
        /// follow Bind's result itself.
        /// </summary>
        private void Awake() { _direct = _file.Bind("S", "Direct", 5, "d").Value; }
        /// <summary>
        /// The only read of ReadLater, in a method that can run after start-up.
        /// </summary>
        public int Tick() => ReadLater.Value + _copy + _direct;
    }
}
