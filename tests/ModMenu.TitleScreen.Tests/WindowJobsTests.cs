/*
 * Runs the SuperFantasyKingdom game build with its sample plugin and ModMenu.TitleScreen, and
 * drives the title-screen window through GameRun scripts of waits, clicks, mouse moves, typing and
 * key presses. The tests then check the combined output: "[screen]" dumps of the UI, "[state]"
 * lines giving scene, overlays, focus and sounds, plugin log lines, and the .cfg files left in a
 * run directory. Open, Search and Cfg are the shared steps.
 */
using System.IO;
using Mods.Tests;
using Xunit;

namespace ModMenu.TitleScreen.Tests
{
    // The jobs of the title-screen window, each driven through the game stand-in as the README's start command runs it.
    public class WindowJobsTests
    {
        /// <summary>
        /// Passing runDir lets a test read the config files written during the run.
        /// </summary>
        private static string Run(string script, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/SuperFantasyKingdom", "SuperFantasyKingdom"),
            new[]
            {
                GameRun.Built("stubs/Games/SuperFantasyKingdom.SamplePlugin", "SuperFantasyKingdom.SamplePlugin"),
                GameRun.Built("src/ModMenu.TitleScreen", "ModMenu.TitleScreen"),
            },
            script, runDir);

        /// <summary>
        /// The first wait lets the title screen settle before the click, and the second gives the
        /// window time to build.
        /// </summary>
        private const string Open = "wait 2\nclick \"Mods\"\nwait 2\n";
        // Focuses the search box and types into it.
        private static string Search(string text) => "mouse 800 379\nclick\ntype \"" + text + "\"\nwait 2\n";

        /// <summary>
        /// Reads a file from BepInEx/config under the run directory; it throws if the run never
        /// wrote the file.
        /// </summary>
        private static string Cfg(string dir, string name) => File.ReadAllText(Path.Combine(dir, "BepInEx", "config", name));

        [Fact]
        public void ModsButtonUnderDiscordOpensTheWindowOverTheTitleScreen()
        {
            // The first dump is the title screen and the second is the open window. Clicking Play
            // while the window is open leaves the scene on TitleScreen with one overlay still
            // shown.
            string output = Run("wait 2\nscreen\nclick \"Mods\"\nwait 2\nscreen\nclick \"Play\"\nstate\n");
            string title = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("[ugui] Button \"Discord\" (1652,720,240,60)", title);
            Assert.Contains("[ugui] Button \"Mods\" (1652,800,240,60)", title);
            Assert.Contains("Opened mod settings: 4 config files", output);
            Assert.Contains("Built window theme: scale 1, game font found", output);
            string window = GameRun.Section(output, "[screen]", 1);
            // Each "[^\n]*\n" pair keeps the entries on consecutive lines. This pins the order:
            // two loaded mods, then BepInEx, then a "Not loaded" label, then Castle Walls, which
            // has no running plugin.
            Assert.Matches("Button \"Kingdom Tweaks\"[^\\n]*\\n[^\\n]*Button \"Mod Menu\"[^\\n]*\\n[^\\n]*Button \"BepInEx\"[^\\n]*\\n[^\\n]*Label \"Not loaded\"[^\\n]*\\n[^\\n]*Button \"Castle Walls\"", window);
            Assert.Contains("[state] scene=TitleScreen overlays=1 gamepad=- sounds=Click urls= " +
                            "links=Wiki(WikiIcon),Discord(DiscordIcon),ModMenuButton(ModMenuIcon)", output);
        }

        [Fact]
        public void ADraftIsSavedOnCloseAndTheFileKeepsItsLayout()
        {
            string dir = GameRun.NewRunDir();
            // The click at these coordinates focuses the Thickness field, as the saved file shows.
            // Backspace clears the old digit, 7 is typed and Return commits it. Close saves the
            // draft and plays Cancel after the two Clicks, and gamepad focus goes back to
            // ModMenuButton.
            string output = Run(Open + "click \"Castle Walls\"\nwait 2\nscreen\nmouse 1440 517\nclick\nkey Backspace\ntype \"7\"\nkey Return\nclick \"Close\"\nwait 2\nstate\n", dir);
            Assert.Contains("This mod isn't loaded.", output);
            Assert.Contains("Saved BepInEx/config/castle.walls.cfg", output);
            Assert.Contains("overlays=0 gamepad=ModMenuButton sounds=Click,Click,Cancel", output);
            string cfg = Cfg(dir, "castle.walls.cfg");
            // The user's own comment above the setting and the blank line after it are still
            // there, and the file still ends with the last section's Stone line.
            Assert.Contains("# keep this one above 2, the towers look odd otherwise\n## How many layers of stone a wall gets.\n" +
                            "# Setting type: Int32\n# Default value: 3\n# Acceptable value range: From 1 to 8\nThickness = 7\n\n", cfg);
            Assert.EndsWith("Stone = Granite\n", cfg);
        }

        [Fact]
        public void ResetAllNeedsASecondClickWithinThreeSeconds()
        {
            string dir = GameRun.NewRunDir();
            // After the long wait the first screen shows "Reset all" again, so the first click's
            // arming has lapsed. The quick second click relabels the button "Really reset?", and
            // clicking that writes the default 3.
            string output = Run(Open + "click \"Castle Walls\"\nwait 2\nclick \"Reset all\"\nwait 200\nscreen\nclick \"Reset all\"\nwait 1\nclick \"Really reset?\"\nwait 2\nscreen\nquit\n", dir);
            Assert.Contains("Button \"Reset all\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"Reset to defaults\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("Thickness = 3\n", Cfg(dir, "castle.walls.cfg"));
        }

        [Fact]
        public void ReloadFileDropsUnsavedEdits()
        {
            // Typing 5 after the existing 100 gives 1000, which shows before the reload. Reload
            // file puts 100 back. No "StartingGold is now" line appears even after the final wait,
            // so the loaded mod never received the dropped edit.
            string output = Run(Open + "click \"Kingdom Tweaks\"\nwait 2\n" + Search("gold") +
                                "mouse 1430 517\nclick\ntype \"5\"\nkey Return\nscreen\nclick \"Reload file\"\nwait 2\nscreen\nwait 120\n");
            Assert.Contains("TextField \"1000\"", GameRun.Section(output, "[screen]", 0));
            string after = GameRun.Section(output, "[screen]", 1);
            Assert.Contains("Label \"Reloaded from disk\"", after);
            Assert.Contains("TextField \"100\"", after);
            Assert.DoesNotContain("StartingGold is now", output);
        }

        [Fact]
        public void SearchFiltersSettingsAndClearShowsThemAgain()
        {
            // The "tax" filter hides StartingGold, and Clear brings it back.
            string output = Run(Open + "click \"Kingdom Tweaks\"\nwait 2\n" + Search("tax") + "screen\nclick \"Clear\"\nwait 2\nscreen\n");
            string filtered = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("Label \"TaxRate\"", filtered);
            Assert.DoesNotContain("StartingGold", filtered);
            Assert.Contains("Label \"StartingGold\"", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void RowsEditToggleChoiceStepperAndFlagsAndTheLoadedModGetsThemAfterAutoSave()
        {
            string dir = GameRun.NewRunDir();
            // Each row is found by searching, changed, then cleared. ">" steps Weather on to the
            // next choice, and "Visitors" adds a flag. The final wait leaves time for the
            // auto-save, after which the loaded plugin logs each new value and the file holds it.
            string output = Run(Open + "click \"Kingdom Tweaks\"\nwait 2\n" + Search("enabled") + "click \"On\"\nclick \"Clear\"\n" +
                                Search("weather") + "click \">\"\nclick \"Clear\"\n" + Search("notices") + "click \"Visitors\"\nwait 90\n", dir);
            Assert.Contains("Enabled is now False", output);
            Assert.Contains("Weather is now Cloudy", output);
            Assert.Contains("Notices is now Battles, Harvest, Visitors", output);
            string cfg = Cfg(dir, "kingdom.tweaks.cfg");
            Assert.Contains("Enabled = false\n", cfg);
            Assert.Contains("Notices = Battles, Harvest, Visitors\n", cfg);
        }

        [Fact]
        public void GameCloseActionAndLeavingTheTitleScreenCloseTheWindow()
        {
            // Escape closes the window with the Cancel sound, and the game's own options handler
            // never logs that it closed. Changing the scene to Kingdom closes the reopened window,
            // so the dump taken there has no "Mod Settings".
            string output = Run(Open + "key Escape\nwait 2\nstate\nclick \"Mods\"\nwait 2\nscene Kingdom\nwait 2\nscreen\n");
            Assert.Contains("[state] scene=TitleScreen overlays=0 gamepad=ModMenuButton sounds=Click,Cancel", output);
            Assert.DoesNotContain("options closed", output);
            string kingdom = GameRun.Section(output, "[screen]", 0);
            Assert.DoesNotContain("Mod Settings", kingdom);
            // The last line before the first dump is the Cancel sound, played when leaving the
            // title screen closed the window.
            Assert.EndsWith("[FMOD] event:/SFX/UI/Cancel", output.Substring(0, output.IndexOf("[screen]")).TrimEnd());
        }
    }
}
