/*
 * Tests the pure helpers of ModMenu.UguiWindow directly. CfgDocument is checked for exact round
 * trips, single-line edits and its format check. SafeFile is checked for its size and binary
 * limits and its whole-file write. ConfigSources.Discover is checked for how it pairs real BepInEx
 * ConfigFile objects with plugins, reaching them through instance fields and through statics, and
 * for how it lists the files no plugin claims.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mods.Tests;
using Xunit;

namespace ModMenu.UguiWindow.Tests
{
    /// <summary>The rules the window's jobs rest on: the .cfg parser, the file limits and config discovery.</summary>
    public class RulesTests
    {
        /// <summary>
        /// The sample has a header line, a described Single setting with a range, and a value that
        /// itself contains "=". That last case shows that only the first "=" splits the key from
        /// the value.
        /// </summary>
        private const string Cfg = "## Settings file was created by plugin X\n\n[General]\n\n## Speed of it.\n# Setting type: Single\n" +
                                   "# Default value: 1\n# Acceptable value range: From 0 to 5\nSpeed = 1.5\n\n[Other]\nName = a=b\n";

        [Fact]
        public void CfgDocumentRoundTripsAndSetsOnlyOneValue()
        {
            // The CRLF form of the text prints back unchanged, so line ends are kept.
            var doc = CfgDocument.Parse(Cfg.Replace("\n", "\r\n"));
            Assert.Equal(Cfg.Replace("\n", "\r\n"), doc.ToString());
            Assert.True(doc.IsBepInExFormat);

            CfgEntry speed = doc.Entries[0];
            // The range comes back as the strings "0" and "5", and the description without its "##
            // " marker.
            Assert.Equal(("General", "Speed", "1.5", "Speed of it.", "Single", "0", "5"),
                (speed.Section, speed.Key, speed.Value, speed.Description, speed.TypeName, speed.RangeMin, speed.RangeMax));
            Assert.Equal("a=b", doc.Entries[1].Value);

            doc.SetValue(speed, "4");
            Assert.Equal(Cfg.Replace("Speed = 1.5", "Speed = 4").Replace("\n", "\r\n"), doc.ToString());
        }

        /// <summary>
        /// None of these texts starts with the "Settings file was created" header that the accepted
        /// sample has. They are plain notes, a key before any section, and a comment followed by an
        /// empty section.
        /// </summary>
        [Theory]
        [InlineData("just some notes\n")]
        [InlineData("Key = 1\n[Section]\nOther = 2\n")]
        [InlineData("# only a comment\n[Section]\n")]
        public void TextOutsideTheLayoutIsNotBepInExFormat(string text)
        {
            Assert.False(CfgDocument.Parse(text).IsBepInExFormat);
        }

        [Fact]
        public void SafeFileRefusesLargeAndBinaryFilesAndWritesWhole()
        {
            string dir = GameRun.NewRunDir();
            string big = Path.Combine(dir, "big.txt"), binary = Path.Combine(dir, "bin.dat"), edge = Path.Combine(dir, "edge.txt");
            // 300000 bytes is over the 262144-byte limit, and the message shows 300000 / 1024 =
            // 292.97 cut down to 292 KB. A single zero byte marks the second file as binary. The
            // file of exactly 256 KB passes, so the limit itself is allowed.
            File.WriteAllText(big, new string('a', 300000));
            File.WriteAllBytes(binary, new byte[] { 65, 0, 66 });
            File.WriteAllText(edge, new string('a', 256 * 1024));

            Assert.False(SafeFile.IsEditableText(big, out string reason));
            Assert.Equal("The file is too large to edit here (292 KB)", reason);
            Assert.False(SafeFile.IsEditableText(binary, out reason));
            Assert.Equal("The file looks binary and cannot be edited here", reason);
            Assert.True(SafeFile.IsEditableText(edge, out reason));

            // After the write the folder holds only the three files, so Write leaves no extra file
            // behind.
            SafeFile.Write(edge, "new");
            Assert.Equal("new", File.ReadAllText(edge));
            Assert.Equal(new[] { "big.txt", "bin.dat", "edge.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// Plugin instances in the discovery test carry their ConfigFile objects in these fields,
        /// and StaticHolder is reached through the plugin's Assembly.
        /// </summary>
        private sealed class Holder
        {
            public ConfigFile Own;
            public ConfigFile Shared;
        }

        private static class StaticHolder
        {
            public static ConfigFile Extra;
        }

        /// <summary>
        /// The file is created with its save-on-init flag set to false. One Bind gives it a
        /// setting, and bind: false leaves it empty.
        /// </summary>
        private static ConfigFile File1(string dir, string name, bool bind = true)
        {
            var file = new ConfigFile(Path.Combine(dir, name), false);
            if (bind) file.Bind("S", "K", 1);
            return file;
        }

        [Fact]
        public void DiscoveryFindsFilesThroughInstancesAndStaticsAndListsTheRest()
        {
            string dir = GameRun.NewRunDir();
            var shared = File1(dir, "shared.cfg");
            var empty = File1(dir, "empty.cfg", bind: false);
            empty.Save();
            StaticHolder.Extra = File1(dir, "extra.cfg");
            var core = File1(dir, "BepInEx.cfg");
            File.WriteAllText(Path.Combine(dir, "left.txt"), "x");

            // zed holds its own file and the shared one. Alpha holds the empty file and the core
            // file, and its Assembly is this test assembly, which exposes StaticHolder.Extra.
            var zed = new PluginRef { Name = "zed", Version = "1", Instance = new Holder { Own = File1(dir, "zed.cfg"), Shared = shared } };
            var alpha = new PluginRef { Name = "Alpha", Instance = new Holder { Own = empty, Shared = core }, Assembly = typeof(RulesTests).Assembly };
            var warnings = new List<string>();
            // The core file is passed in separately, and warnings.Add collects any warning
            // messages.
            Discovery found = ConfigSources.Discover(new[] { zed, alpha }, core, dir, warnings.Add);

            // Alpha sorts first: its statics give it extra.cfg; its empty file is hidden; the core file stays the core's;
            // the shared file goes to zed, the only other holder.
            Assert.Equal(new[] { "Alpha", "zed", "zed (shared.cfg)", "BepInEx" }, found.Mods.Select(m => m.Title));
            // Alpha's first file is extra.cfg, the one found through statics.
            Assert.Equal("extra.cfg", Path.GetFileName(found.Mods[0].File.ConfigFilePath));
            // Every .cfg here is claimed or hidden, so only left.txt is listed as unclaimed.
            Assert.Equal(new[] { "left.txt" }, found.OrphanFiles.Select(Path.GetFileName));
            Assert.Empty(warnings);
        }
    }
}
