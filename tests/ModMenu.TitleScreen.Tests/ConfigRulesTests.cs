/*
 * Checks how ModConfig and Setting read and rewrite one fixed .cfg text. Each test writes File1 to
 * its own temporary file through Load, builds a ModConfig from it, and looks up settings by key
 * with Get. The tests cover four things: that the file survives a save byte for byte, how a
 * setting's kind comes from its comment lines, how input is refused or clamped with a message, and
 * how defaults are compared and restored.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ModMenu.Configs;
using Xunit;

namespace ModMenu.TitleScreen.Tests
{
    // The rules the window's jobs rest on: the .cfg document's round trip and line edits, how a setting is
    // classified, validated, clamped and formatted.
    public class ConfigRulesTests
    {
        /// <summary>
        /// Each oddity in the text backs a check. It uses CRLF line ends, has a user comment, pads
        /// the On line with spaces, writes Mode in lower case, lists the Pick flags out of order
        /// and puts "7.0" in the Int32 Free setting, which has no range. Loose has no comment block
        /// at all, and the text has no final newline.
        /// </summary>
        private const string File1 =
            "## Settings file was created by plugin Test Mod v2.0\r\n" +
            "\r\n" +
            "[General]\r\n" +
            "# a note the user wrote\r\n" +
            "## Turns it on.\r\n# Setting type: Boolean\r\n# Default value: true\r\n  On   =  false\r\n" +
            "# Setting type: Int32\r\n# Default value: 3\r\n# Acceptable value range: From 1 to 8\r\nCount = 5\r\n" +
            "# Setting type: Single\r\n# Default value: 0.5\r\n# Acceptable value range: From 0 to 1\r\nRate = 0.25\r\n" +
            "# Setting type: Mode\r\n# Default value: A\r\n# Acceptable values: A, B, C\r\nMode = b\r\n" +
            "# Setting type: Flags\r\n# Default value: X, Y\r\n# Acceptable values: X, Y, Z\r\n# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\r\nPick = Y, X\r\n" +
            "# Setting type: Int32\r\n# Default value: 7\r\nFree = 7.0\r\n" +
            "Loose = anything";

        /// <summary>
        /// Plugin.Log is set only while it is null, so every test shares the first log source. A
        /// fresh Guid in the file name keeps tests from writing over each other's files.
        /// </summary>
        private static ModConfig Load(string text, out string path)
        {
            Plugin.Log ??= new ManualLogSource("test");
            path = Path.Combine(Path.GetTempPath(), "cfgrules-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            return new ModConfig(path, null, null);
        }

        /// <summary>
        /// Single throws when the key is missing or appears twice, so a parsing slip fails the test
        /// at once.
        /// </summary>
        private static Setting Get(ModConfig mod, string key) => mod.Settings.Single(s => s.Key == key);

        [Fact]
        public void SavingUnchangedKeepsEveryByteAndAnEditRewritesOnlyItsLine()
        {
            // MarkDirty makes Save write even with no edits. The byte-for-byte comparison then
            // shows that unedited lines come back as they were read, with CRLF, padding and the
            // missing final newline kept.
            var mod = Load(File1, out string path);
            Assert.Equal("Test Mod", mod.Name);
            Assert.Equal("2.0", mod.Version);
            mod.MarkDirty();
            mod.Save();
            Assert.Equal(File1, File.ReadAllText(path));

            // TrySet returns null on success and an error message otherwise. Only the edited line
            // changes, and it comes back in the plain "Key = value" form without its old padding.
            Assert.Null(Get(mod, "On").TrySet("true"));
            mod.Save();
            Assert.Equal(File1.Replace("  On   =  false", "On = true"), File.ReadAllText(path));
        }

        [Fact]
        public void SettingsAreClassifiedFromTheirComments()
        {
            // A Boolean type gives a toggle. A numeric type with a range gives a slider, with
            // IsInteger taken from Int32 versus Single. A list of acceptable values gives a
            // choice, which becomes flags when the "Multiple values" line follows. Int32 with no
            // range falls back to text. A setting with no comment block is read-only.
            var mod = Load(File1, out _);
            Assert.Equal(SettingKind.Toggle, Get(mod, "On").Kind);
            Assert.Equal(SettingKind.Slider, Get(mod, "Count").Kind);
            Assert.True(Get(mod, "Count").IsInteger);
            Assert.Equal((1d, 8d), (Get(mod, "Count").Min, Get(mod, "Count").Max));
            Assert.Equal(SettingKind.Slider, Get(mod, "Rate").Kind);
            Assert.False(Get(mod, "Rate").IsInteger);
            Assert.Equal(SettingKind.Choice, Get(mod, "Mode").Kind);
            Assert.Equal(SettingKind.Flags, Get(mod, "Pick").Kind);
            Assert.Equal(SettingKind.Text, Get(mod, "Free").Kind);
            Assert.True(Get(mod, "Loose").ReadOnly);
            Assert.False(Get(mod, "Free").ReadOnly);
            // The description is the "##" line without its marker; the single-"#" user note above
            // it is not included.
            Assert.Equal("Turns it on.", Get(mod, "On").Description);
        }

        [Fact]
        public void ValuesAreValidatedClampedAndFormatted()
        {
            var mod = Load(File1, out _);
            var count = Get(mod, "Count");
            // A number outside the range is accepted and clamped rather than refused: 12 in 1 to 8
            // is stored as 8, and -3 for Rate is stored as "0".
            Assert.Null(count.TrySet("12"));
            Assert.Equal("8", count.Value);
            Assert.Equal("Must be a whole number", count.TrySet("2.5"));
            Assert.Equal("Must be a number", count.TrySet("many"));
            Assert.Null(Get(mod, "Rate").TrySet("-3"));
            Assert.Equal("0", Get(mod, "Rate").Value);
            Assert.Equal("Must be true or false", Get(mod, "On").TrySet("maybe"));
            // A choice outside its list is refused. For flags, the message names the first unknown
            // member, here W.
            Assert.StartsWith("Must be one of", Get(mod, "Mode").TrySet("D"));
            Assert.Equal("Unknown value \"W\"", Get(mod, "Pick").TrySet("X, W"));
            // Whole numbers print without decimals, and other numbers are rounded to six places,
            // so 0.1234567 gives "0.123457".
            Assert.Equal("2", Setting.FormatNumber(2.0, true));
            Assert.Equal("0.123457", Setting.FormatNumber(0.1234567, false));
        }

        [Fact]
        public void DefaultsCompareByValueAndResetWritesThem()
        {
            var mod = Load(File1, out _);
            // IsDefault compares meanings, not text. "7.0" equals the default 7, and "Y, X" equals
            // "X, Y" whatever the order. Reset writes the default and returns null; Loose has no
            // default, so it gets a message instead.
            Assert.True(Get(mod, "Free").IsDefault);
            Assert.True(Get(mod, "Pick").IsDefault);
            Assert.False(Get(mod, "Mode").IsDefault);
            Assert.Null(Get(mod, "Mode").Reset());
            Assert.Equal("A", Get(mod, "Mode").Value);
            Assert.Equal("No default value", Get(mod, "Loose").Reset());
        }
    }
}
