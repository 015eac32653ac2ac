/*
 * Runs the game with the config browser and a sample plug-in, opens the browser from the title and
 * pause menus, and checks its list, search, editors and file handling through scripts. Each test
 * reads screen dumps, the log and the .cfg files written into its run directory; Find types into
 * the search box and Cfg reads one config file whole. Splitting the output on [screen] leaves the
 * text before the first dump at index 0, so screens[1] is the first dump, while Section counts
 * from 0.
 */
using System.IO;
using Mods.Tests;
using Xunit;

namespace ModMenu.LethalCompany.Tests
{
    /// <summary>The config browser's jobs, started as the README starts it: the game with the browser and the sample plug-in.</summary>
    public class ConfigBrowserJobsTests
    {
        /// <summary>
        /// A non-null sample replaces the default sample plug-in path, so a test can load a copy it
        /// placed under its run directory.
        /// </summary>
        internal static string Run(string script, string runDir = null, string sample = null) => GameRun.Run(
            GameRun.Built("stubs/Games/LethalCompany", "LethalCompany"),
            new[]
            {
                GameRun.Built("src/ModMenu.ConfigBrowser", "ModMenu.ConfigBrowser"),
                sample ?? GameRun.Built("stubs/Games/LethalCompany.SamplePlugin", "LethalCompany.SamplePlugin"),
            },
            script, runDir);

        /// <summary>
        /// Title clicks &gt; LAN, after which the Mods button is on screen; Open then clicks it to
        /// show the browser.
        /// </summary>
        private const string Title = "wait 2\nclick \"> LAN\"\nwait 2\n";
        private const string Open = Title + "click \"> Mods\"\nwait 1\n";
        /// <summary>
        /// Clicks the search box at its screen position, then types the text.
        /// </summary>
        private static string Find(string text) => "mouse 1207 328\nclick\ntype \"" + text + "\"\nwait 1\n";
        private static string Cfg(string dir, string name = "sample.betterflashlight.cfg") => File.ReadAllText(Path.Combine(dir, "BepInEx", "config", name));

        [Fact]
        public void ModsButtonsOpenTheBrowserFromBothMenusAndEachCloseWorks()
        {
            // Opens and closes the browser from the title menu, then hosts a game, pauses with
            // Escape, opens the browser from the pause menu and closes it with two more Escapes.
            string output = Run(Title + "screen\nclick \"> Mods\"\nscreen\nclick \"Close  ✕\"\nwait 1\nscreen\n" +
                                "click \"> Host\"\nwait 2\nkey Escape\nscreen\nclick \"> Mods\"\nkey Escape\nstate\nscreen\nkey Escape\nstate\n");
            string[] screens = output.Split("[screen]");
            Assert.Contains("ModMenu 1.2.0 loaded.", output);
            Assert.Contains("[ugui] Button \"> Mods\" (740,500,300,50)", screens[1]);
            Assert.Contains("[gui] Label \"MODS\"", screens[2]);
            Assert.DoesNotContain("\"> Mods\"", screens[2]);
            Assert.Contains("\"> Mods\"", screens[3]);
            Assert.DoesNotContain("[gui]", screens[3]);
            Assert.Contains("Added Mods button above '> Resume'.", output);
            Assert.Contains("[ugui] Button \"> Mods\"", screens[4]);
            // Esc shuts the browser only; the next Esc closes the pause menu.
            Assert.Contains("pauseMenuOpen=True pauseContainer=shown", GameRun.Section(output, "[state]", 0));
            Assert.DoesNotContain("[gui]", screens[5]);
            Assert.Contains("cursor=Locked", GameRun.Section(output, "[state]", 3));
        }

        [Fact]
        public void ListCountsSettingsAndFilesAndSearchKeepsToNameOrGuid()
        {
            // Installed as a package under BepInEx/plugins, as a mod manager lays it out.
            string dir = GameRun.NewRunDir(), package = Path.Combine(dir, "BepInEx", "plugins", "Sample-BetterFlashlight");
            // The sample is copied into a package folder under plugins and loaded from there, so
            // the list shows the package name beside the version and GUID.
            Directory.CreateDirectory(package);
            string dll = Path.Combine(package, "LethalCompany.SamplePlugin.dll");
            File.Copy(GameRun.Built("stubs/Games/LethalCompany.SamplePlugin", "LethalCompany.SamplePlugin"), dll);
            // Open config file logs an OpenURL with a file URL. The list's search is then filled
            // with sample.night, which leaves Night Vision, and the click that follows selects it
            // before Refresh.
            string output = Run(Open + "screen\nclick \"Open config file\"\nmouse 498 207\nclick\ntype \"sample.night\"\nwait 1\nscreen\n" +
                                "mouse 456 267\nclick\nclick \"Refresh\"\nscreen\n", dir, dll);
            string[] screens = output.Split("[screen]");
            // The loader log reports one mod with a missing dependency; the browser still lists
            // it, marked failed.
            Assert.Contains("Could not load [Night Vision 0.9.0] because it has missing dependencies: sample.opticslib", output);
            Assert.Contains("\"3 loaded\"", screens[1]);
            Assert.Contains("\"Better Flashlight\nv1.4.2  ·  12 settings\"", screens[1]);
            Assert.Contains("\"ModMenu\nv1.2.0  ·  no settings\"", screens[1]);
            Assert.Contains("\"v1.4.2    sample.betterflashlight    Thunderstore: Sample-BetterFlashlight\"", screens[1]);
            Assert.Contains("OpenURL file:///", output);
            Assert.Contains("BepInEx/config/sample.betterflashlight.cfg", output);
            Assert.DoesNotContain("Better Flashlight\n", screens[2]);
            Assert.Contains("Night Vision\nv0.9.0  ·  failed", screens[2]);
            Assert.Contains("This mod failed to load.", screens[3]);
        }

        [Fact]
        public void EditorsSaveEachKindToTheCfgAndShowRestartHints()
        {
            string dir = GameRun.NewRunDir();
            // Edits one entry of each kind: On turns the bool off, Snap picks a list value, the
            // text field gets II appended, and the number field loses two digits and gets 25.
            // After a search for beam, the dropdown picks Star and Blue is added to the flag set.
            string output = Run(Open + "click \"On\"\nclick \"Snap\"\nmouse 1267 737\nclick\ntype \" II\"\n" +
                                "mouse 1487 892\nclick\nkey Backspace\nkey Backspace\ntype \"25\"\nwait 1\nscreen\n" +
                                Find("beam") + "click \"Wide   ▾\"\nclick \"Star\"\nclick \"Blue\"\nwait 1\nscreen\n", dir);
            string cfg = Cfg(dir);
            Assert.Contains("Enabled = false", cfg);
            Assert.Contains("ClickSound = Snap", cfg);
            Assert.Contains("Nickname = Old Faithful II", cfg);
            Assert.Contains("BatteryMinutes = 25", cfg);
            Assert.Contains("BeamShape = Star", cfg);
            Assert.Contains("Tint = Red, Green, Blue", cfg);
            string first = GameRun.Section(output, "[screen]", 0);
            // Read only in Awake: restart; never read: maybe; read every frame: no hint.
            Assert.Contains("[gui] Label \"Restart needed\"", first);
            Assert.Contains("[gui] Label \"May need restart\"", first);
            Assert.Contains("[gui] Toggle[ ] \"Off\"", first);
            Assert.Contains("[gui] Toggle[x] \"Blue\"", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void BadNumbersShowTheirErrorAndKeepTheLastGoodValue()
        {
            string dir = GameRun.NewRunDir();
            // Both edits are rejected: the battery field fails its 1 to 60 range and brightness
            // gets an x, so the file keeps 10 and 1.5.
            string output = Run(Open + "mouse 1487 892\nclick\ntype \"0\"\nwait 1\nscreen\nmouse 1267 531\nclick\ntype \"x\"\nwait 1\nscreen\n", dir);
            Assert.Contains("[gui] Label \"Must be between 1 and 60\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("[gui] Label \"Not a number\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("BatteryMinutes = 10", Cfg(dir));
            Assert.Contains("Brightness = 1.5", Cfg(dir));
        }

        [Fact]
        public void FindCountsHitsAndResetAndReloadUseTheFile()
        {
            string dir = GameRun.NewRunDir();
            // Find tint counts 1 hit out of 12 settings. Clear empties the search, On turns
            // Enabled off and Reset all restores the defaults. setcfg then writes Nickname into
            // the file directly, and Reload from file reads it in.
            string output = Run(Open + Find("tint") + "screen\nclick \"Clear\"\nwait 1\nclick \"On\"\nclick \"Reset all\"\nwait 1\n" +
                                "setcfg sample.betterflashlight.cfg Nickname Beacon\nclick \"Reload from file\"\nwait 1\nscreen\n", dir);
            string found = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("[gui] Label \"1 / 12\"", found);
            Assert.DoesNotContain("Enabled", found);
            string after = GameRun.Section(output, "[screen]", 1);
            Assert.Contains("[gui] Toggle[x] \"On\"", after);
            Assert.Contains("[gui] TextField \"Beacon\"", after);
            // With the search cleared, the Clear button is no longer drawn.
            Assert.DoesNotContain("\"Clear\"", after);
        }

        [Fact]
        public void ExtraFilesShowAsGroupsAndSaveToTheirOwnFile()
        {
            string dir = GameRun.NewRunDir();
            // A ranged double that a float slider can't hold exactly.
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // Writes a third config file in the .cfg layout, with # lines giving the type, default
            // and range before the value.
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "sample.betterflashlight.zoom.cfg"), new[]
                { "[Zoom]", "# Setting type: Double", "# Default value: 1", "# Acceptable value range: From 0 to 2000", "ZoomDistance = 1234.56" });
            // Searches drain, glow and zoom in turn. drain edits a setting in a file read only
            // from disk, glow finds one in a file the mod holds, and zoom types x beside the
            // ZoomDistance slider.
            string output = Run(Open + Find("drain") + "screen\nmouse 1503 490\nclick\nkey Backspace\ntype \"7\"\nwait 1\nscreen\n" +
                                "click \"Clear\"\n" + Find("glow") + "screen\nclick \"Clear\"\n" + Find("zoom") + "mouse 1503 490\nclick\ntype \"x\"\nwait 2\nscreen\n", dir);
            string found = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("\"sample.betterflashlight.legacy.cfg\"", found);
            Assert.Contains("\"read from file · changes apply after restart\"", found);
            Assert.Contains("[gui] Button \"Open file\"", found);
            // The edit to the offline file is written to that file itself, not to the main cfg.
            Assert.Contains("DrainRate = 7", Cfg(dir, "sample.betterflashlight.legacy.cfg"));
            Assert.Contains("[gui] Label \"Restart needed\"", GameRun.Section(output, "[screen]", 1));
            // A second file the running mod holds is edited live, without the offline note.
            string live = GameRun.Section(output, "[screen]", 2);
            Assert.Contains("\"sample.betterflashlight.colors.cfg\"", live);
            Assert.Contains("[gui] TextField \"0.5\"", live);
            Assert.DoesNotContain("read from file", live);
            // Redrawing the slider keeps the text typed beside it.
            Assert.Contains("\"1234.56x\"", GameRun.Section(output, "[screen]", 3));
        }
    }
}
