/*
 * Runs ModMenu.UguiWindow and Il2CppSamplePlugin inside the Megabonk game build and drives them
 * with GameRun scripts. The tests check log lines, "[screen]" dumps, "[state]" lines and the
 * config files left in a run directory. Line finds where a row sits in a dump so that order can be
 * compared, and Config reads a file from BepInEx/config.
 */
using System.IO;
using System.Linq;
using Mods.Tests;
using Xunit;

namespace ModMenu.UguiWindow.Tests
{
    /// <summary>The plug-in's jobs, driven through the game stand-in as the README starts it.</summary>
    public class WindowJobsTests
    {
        /// <summary>
        /// A runDir is passed only by tests that read the written files afterwards.
        /// </summary>
        private static string Run(string script, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/Megabonk", "Megabonk"),
            new[]
            {
                GameRun.Built("src/ModMenu.UguiWindow", "ModMenu.UguiWindow"),
                GameRun.Built("stubs/Games/Il2CppSamplePlugin", "Il2CppSamplePlugin"),
            },
            script, runDir);

        /// <summary>
        /// The wait lets the main menu finish building before MODS is clicked.
        /// </summary>
        private const string Open = "wait 3\nclick \"MODS\"\n";

        private static string Config(string runDir, string file) => File.ReadAllText(Path.Combine(runDir, "BepInEx", "config", file));

        /// <summary>
        /// Returns the index of the first line that contains the text. First throws when nothing
        /// matches, so a missing row fails the test.
        /// </summary>
        private static int Line(string screen, string text) =>
            screen.Split('\n').Select((l, i) => (l, i)).First(x => x.l.Contains(text)).i;

        [Fact]
        public void MainMenuGetsModsButtonAfterSettings()
        {
            // The log shows that LocalizedText was removed from the new button and that the button
            // was placed next to SettingsButton. The dump then shows the order SETTINGS, MODS,
            // QUIT.
            string output = Run("wait 3\nscreen\n");
            Assert.Contains("[main menu] removed LocalizedText from the Mods button", output);
            Assert.Contains("Mods button added next to Canvas/Menu/Buttons/SettingsButton (text \"SETTINGS\")", output);
            string screen = GameRun.Section(output, "[screen]");
            Assert.True(Line(screen, "\"SETTINGS\"") < Line(screen, "\"MODS\"") && Line(screen, "\"MODS\"") < Line(screen, "\"QUIT\""));
        }

        [Fact]
        public void ModsButtonPlaysClickAndListsModsWithTheirFiles()
        {
            // The main config file appears as name plus two spaces plus version, a second file of
            // the same plugin adds its file name in parentheses, BepInEx core appears with its
            // version, and "Files…" is listed too. The menu's own config is not shown.
            string output = Run(Open + "screen\nstate\n");
            string screen = GameRun.Section(output, "[screen]");
            Assert.Contains("[Game] sfx: button click", output);
            Assert.Contains("sfx=1", output);
            Assert.Contains("Button \"Minimap  v2.1.0\"", screen);
            Assert.Contains("Button \"Minimap (sample.minimap.waypoints.cfg)  v2.1.0\"", screen);
            Assert.Contains("Button \"BepInEx  v", screen);
            Assert.Contains("Button \"Files…\"", screen);
            Assert.DoesNotContain("ModMenu", screen);
        }

        [Fact]
        public void PauseMenuGetsModsButtonAndGameIgnoresInputWhileOpen()
        {
            // Escape opens the pause menu and Mods opens the window. The next Escape closes only
            // the window, so the game stays paused, and the Escape after that unpauses.
            string output = Run("wait 3\nclick \"PLAY\"\nkey Escape\nscreen\nclick \"Mods\"\nkey Escape\nstate\nkey Escape\nstate\n");
            string screen = GameRun.Section(output, "[screen]");
            Assert.Contains("Mods button added next to HUD/PauseUi/Main/OptionsButton (text \"Options\")", output);
            Assert.True(Line(screen, "\"Options\"") < Line(screen, "\"Mods\"") && Line(screen, "\"Mods\"") < Line(screen, "\"Quit to menu\""));
            // Escape closes the window only; the game would have read it as "unpause" but saw nothing.
            Assert.Contains("paused=True", GameRun.Section(output, "[state]", 0));
            Assert.Contains("paused=False", GameRun.Section(output, "[state]", 1));
        }

        [Fact]
        public void MenuWithoutOptionsButtonGetsNoModsButtonAndLogsWhatItHas()
        {
            // The Tutorial pause menu has no button that calls GoToOptions. The log then lists
            // each button with its handlers, plus the hierarchy under Main, and no Mods button is
            // added.
            string output = Run("scene Tutorial\nkey Escape\nscreen\n");
            Assert.Contains("[pause menu] no button calls GoToOptions, Mods button not added. Buttons:\n" +
                "HUD/PauseUi/Main/ResumeButton -> PlaySfx/Resume\nHUD/PauseUi/Main/QuitButton -> PlaySfx/QuitToMenu\nHierarchy:\n" +
                "Main [RectTransform, VerticalLayoutGroup]\n  ResumeButton [RectTransform, LayoutElement, Image, MyButton, Button]", output);
            Assert.DoesNotContain("\"Mods\"", GameRun.Section(output, "[screen]"));
        }

        [Fact]
        public void WindowClosesWithCloseButtonAndEscape()
        {
            // The first dump shows the open window; the close button and Escape each leave it
            // shut.
            string output = Run(Open + "screen\nclick \"Close  [Esc]\"\nscreen\nclick \"MODS\"\nkey Escape\nscreen\n");
            Assert.Contains("Select a mod on the left", GameRun.Section(output, "[screen]", 0));
            Assert.DoesNotContain("Select a mod", GameRun.Section(output, "[screen]", 1));
            Assert.DoesNotContain("Select a mod", GameRun.Section(output, "[screen]", 2));
        }

        [Fact]
        public void SettingsShowBySectionAndEachKindEditsAndSaves()
        {
            string dir = GameRun.NewRunDir();
            // Row buttons read "key value", and clicking one changes it. Enabled goes from On to
            // off, Corner moves from TopRight to BottomLeft, Theme goes from Dark to Light, and
            // ToggleKey waits for a key, so K becomes the new key. Two Backspaces clear "80" in
            // Opacity before 55 is typed.
            string output = Run(Open + "click \"Minimap  v2.1.0\"\nwait 1\nscreen\n" +
                "click \"Enabled On\"\nclick \"Corner TopRight\"\nclick \"Theme Dark\"\nclick \"ToggleKey M\"\nkey K\n" +
                "click \"Opacity 80\"\nkey Backspace\nkey Backspace\ntype \"55\"\nkey Return\nscreen\n", dir);
            string before = GameRun.Section(output, "[screen]", 0);
            // Each setting sits below its own section header.
            Assert.True(Line(before, "[Display]") < Line(before, "Zoom 1.5") && Line(before, "[General]") < Line(before, "Enabled On"));
            Assert.Contains("Acceptable value range: From 0 to 100", before);
            Assert.Contains("Button \"ToggleKey K\"", GameRun.Section(output, "[screen]", 1));
            // The plugin's own log shows that the live entry took the new value, not only the
            // file.
            Assert.Contains("[Info   :   Minimap] Display.Opacity = 55", output);
            string cfg = Config(dir, "sample.minimap.cfg");
            foreach (string line in new[] { "Enabled = false", "Corner = BottomLeft", "Theme = Light", "ToggleKey = K", "Opacity = 55" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void FilesListsUnclaimedFilesAndEditsCfgPerSetting()
        {
            string dir = GameRun.NewRunDir();
            // Files lists only the files no plugin claims. A .cfg opened there is edited one
            // setting at a time, and each change is written back with its comment block kept.
            string output = Run(Open + "click \"Files…\"\nwait 1\nscreen\nclick \"radar.legacy.cfg\"\nclick \"Corner TopRight\"\nclick \"Enabled On\"\nscreen\n", dir);
            string files = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("Button \"notes.txt\"", files);
            Assert.Contains("Button \"radar.legacy.cfg\"", files);
            Assert.Contains("Button \"replay-cache.json\"", files);
            Assert.DoesNotContain("Button \"sample.minimap", files);
            Assert.DoesNotContain("Button \"BepInEx.cfg", files);
            Assert.Contains("Button \"Range 40\"", GameRun.Section(output, "[screen]", 1));
            string cfg = Config(dir, "radar.legacy.cfg");
            Assert.Contains("## Where the radar sits.\n# Setting type: String\n# Default value: TopRight\n# Acceptable values: TopLeft, TopRight, BottomLeft, BottomRight\nCorner = BottomLeft\n", cfg);
            Assert.Contains("# Default value: true\nEnabled = false\n", cfg);
        }

        [Fact]
        public void TextFileSavesRawAndLargeFileIsRefused()
        {
            string dir = GameRun.NewRunDir();
            // replay-cache.json is refused as too large, with no Save button. notes.txt opens as
            // raw text, and the typed line ends up after its last line. Save then shows the time
            // it saved.
            string output = Run(Open + "click \"Files…\"\nclick \"replay-cache.json\"\nscreen\nclick \"< Back\"\nclick \"notes.txt\"\n" +
                "wait 1\nmouse 1100 600\nclick\ntype \"Keep it.\"\nclick \"Save\"\nscreen\n", dir);
            Assert.Contains("The file is too large to edit here (", GameRun.Section(output, "[screen]", 0));
            Assert.DoesNotContain("\"Save\"", GameRun.Section(output, "[screen]", 0));
            Assert.Matches("Text \"Saved \\d\\d:\\d\\d:\\d\\d\"", GameRun.Section(output, "[screen]", 1));
            Assert.EndsWith("kept here.\nKeep it.", Config(dir, "notes.txt"));
        }

        [Fact]
        public void RefusedValueShowsWhyAndKeepsTheFile()
        {
            string dir = GameRun.NewRunDir();
            // 300 does not fit the Byte Markers setting. Typing 0 after the existing 80 gives 800,
            // which is over Opacity's range. Both are refused with a reason, and the file keeps 8
            // and 80.
            string output = Run(Open + "click \"Minimap  v2.1.0\"\nclick \"Markers 8\"\nkey Backspace\ntype \"300\"\nkey Return\n" +
                "click \"Opacity 80\"\ntype \"0\"\nkey Return\nscreen\n", dir);
            string screen = GameRun.Section(output, "[screen]");
            Assert.Contains("\"300\" is not a valid Byte", screen);
            Assert.Contains("Text \"Not allowed: Acceptable value range: From 0 to 100\"", screen);
            string cfg = Config(dir, "sample.minimap.cfg");
            Assert.Contains("Markers = 8", cfg);
            Assert.Contains("Opacity = 80", cfg);
        }

        [Fact]
        public void EscapeCancelsKeyCaptureWithoutClosing()
        {
            // While a key is being captured, Escape only cancels the capture: the window stays
            // open and the key stays M.
            string output = Run(Open + "click \"Minimap  v2.1.0\"\nclick \"ToggleKey M\"\nscreen\nkey Escape\nscreen\n");
            Assert.Contains("Press a key… (Esc cancels)", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Button \"ToggleKey M\"", GameRun.Section(output, "[screen]", 1));
        }
    }
}
