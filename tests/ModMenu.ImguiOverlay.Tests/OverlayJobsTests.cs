/*
 * Runs the game with the overlay mod and a sample plug-in, opens the Mods panel from the main menu
 * and works its controls through scripts. Mouse targets come from one shared screen dump: ClickIn
 * finds a row's label there and turns the next matching control's rectangle into a click at its
 * centre. Tests that pass a run directory then read the plug-in's config file, so they check both
 * what the panel shows and what it wrote.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mods.Tests;
using Xunit;

namespace ModMenu.ImguiOverlay.Tests
{
    /// <summary>The overlay's jobs and its number editing, driven through the game stand-in as the README starts it.</summary>
    public class OverlayJobsTests
    {
        private static string Run(string script, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/Gatekeeper", "Gatekeeper"),
            new[]
            {
                GameRun.Built("src/ModMenu.ImguiOverlay", "ModMenu.ImguiOverlay"),
                GameRun.Built("stubs/Games/Il2CppSamplePlugin", "Il2CppSamplePlugin"),
            },
            script, runDir);

        // The menu fades in for half a second; the Mods button is cloned once it takes input.
        private const string Open = "wait 40\nclick \"Mods\"\n";

        /// <summary>
        /// Lazy runs the game once to dump the open panel and shares that dump across all tests, so
        /// click positions are read from the drawn layout instead of being written into each
        /// script.
        /// </summary>
        private static readonly Lazy<string> Panel = new(() => GameRun.Section(Run(Open + "screen\n"), "[screen]"));

        /// <summary>A mouse click on the first control with this text drawn after the row's label.</summary>
        private static string ClickIn(string row, string control)
        {
            // Starts from the row's label, so the match below finds the first control after it. If
            // the label is absent, IndexOf returns -1 and Substring throws.
            string after = Panel.Value.Substring(Panel.Value.IndexOf("Label \"" + row + "\""));
            Match m = Regex.Match(after, "\\[gui\\] \\w+ \"" + Regex.Escape(control) + "\" \\((\\d+),(\\d+),(\\d+),(\\d+)\\)");
            // Takes the centre of the (x,y,w,h) rectangle: a control at (100,200,40,20) gives
            // mouse 120 210.
            float x = float.Parse(m.Groups[1].Value) + float.Parse(m.Groups[3].Value) / 2, y = float.Parse(m.Groups[2].Value) + float.Parse(m.Groups[4].Value) / 2;
            return string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}\nclick\n", x, y);
        }

        /// <summary>
        /// Drops the lines that start with #, so the asserts see only section headers and key =
        /// value lines.
        /// </summary>
        private static string Cfg(string runDir) =>
            string.Join("\n", File.ReadAllLines(Path.Combine(runDir, "BepInEx", "config", "sample.minimap.cfg")).Where(l => !l.StartsWith("#")));

        [Fact]
        public void ModsButtonIsClonedAfterSettingsAndTogglesThePanel()
        {
            // The first screen shows the cloned Mods button right after Settings. Clicking it
            // opens the panel and hides the menu, and X reverses both.
            string output = Run("wait 40\nscreen\nclick \"Mods\"\nscreen\nstate\nclick \"X\"\nscreen\nstate\n");
            Assert.Contains("Added Mods button by cloning Doozy menu button 'SettingsButton'.", output);
            Assert.Matches("UIButton \"Settings\" \\([\\d,]+\\)\n\\[ugui\\] UIButton \"Mods\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"MOD CONFIGURATION\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("menu=hidden", GameRun.Section(output, "[state]", 0));
            Assert.DoesNotContain("MOD CONFIGURATION", GameRun.Section(output, "[screen]", 2));
            Assert.Contains("menu=shown", GameRun.Section(output, "[state]", 1));
        }

        [Fact]
        public void MenuWithoutDoozyButtonsGetsFallbackButton()
        {
            // This scene has no suitable menu button, so the panel is reached through a plain
            // button at a fixed bottom-right rectangle.
            string output = Run("scene MainMenuLite\nwait 40\nscreen\nclick \"Mods\"\nscreen\n");
            Assert.Contains("MainMenuController has no active Settings or Start button in scene 1.", output);
            Assert.Contains("[gui] Button \"Mods\" (1770,1008,130,42)", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("MOD CONFIGURATION", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void EscapeAndLeavingTheSceneClose()
        {
            string output = Run(Open + "key Escape\nscreen\nstate\nclick \"Mods\"\nscene Level1\nscreen\n");
            Assert.DoesNotContain("MOD CONFIGURATION", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("menu=shown", GameRun.Section(output, "[state]", 0));
            Assert.DoesNotContain("MOD CONFIGURATION", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void EntriesOfEachKindChangeAndSave()
        {
            string dir = GameRun.NewRunDir();
            // One click per kind: ON turns the bool off, > and < step the two lists, and + and −
            // step the two numbers. The run's config file then holds each new value.
            string output = Run(Open + "click \"ON\"\n" + ClickIn("Display / Theme", ">") + ClickIn("General / Corner", "<") +
                ClickIn("Display / Opacity", "+") + ClickIn("Display / Markers", "−") + "screen\n", dir);
            // A string without a list of allowed values is shown read-only.
            Assert.Matches("Label \"Display / Title\" \\([\\d,]+\\)\n\\[gui\\] Label \"Map\"", Panel.Value);
            Assert.Contains("Toggle[ ] \"OFF\"", GameRun.Section(output, "[screen]"));
            string cfg = Cfg(dir);
            foreach (string line in new[] { "Enabled = false", "Theme = Light", "Corner = TopLeft", "Opacity = 85", "Markers = 7" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void TypedNumberTakesDigitsMinusAndOneDecimalAndIsClamped()
        {
            string dir = GameRun.NewRunDir();
            // Ctrl+A selects the field's text, so the typed value replaces it.
            string clear = "hold LeftControl\nkey A\nrelease LeftControl\n";
            string output = Run(Open + "click \"80\"\n" + clear + "type \"4x2.5\"\nscreen\nkey Return\n" +
                "click \"1.5\"\n" + clear + "type \"-0.2.5\"\nscreen\nclick \"Apply\"\n", dir);
            // The opacity field kept only the digits of 4x2.5, and Return clamps 425 to 100. The
            // zoom field kept the minus and the first point of -0.2.5, and Apply clamps -0.25 to
            // 0.5.
            Assert.Contains("Label \"425 \"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"-0.25 \"", GameRun.Section(output, "[screen]", 1));
            string cfg = Cfg(dir);
            Assert.Contains("Opacity = 100", cfg);
            Assert.Contains("Zoom = 0.5", cfg);
        }

        [Fact]
        public void EscapeCancelsAnEditAndKeepsThePanelOpen()
        {
            string dir = GameRun.NewRunDir();
            // Backspace and 3 change the text, but Escape drops the edit: the button shows 8 again
            // and the file still says 8.
            string output = Run(Open + "click \"8\"\nkey Backspace\ntype \"3\"\nkey Escape\nscreen\n", dir);
            string screen = GameRun.Section(output, "[screen]");
            Assert.Contains("MOD CONFIGURATION", screen);
            Assert.Contains("Button \"8\"", screen);
            Assert.Contains("Markers = 8", Cfg(dir));
        }

        [Fact]
        public void InvalidNumberStaysInEditWithHint()
        {
            // Deleting the only digit leaves no number, so Return keeps the field in edit and
            // shows the hint.
            string output = Run(Open + "click \"8\"\nkey Backspace\nkey Return\nscreen\n");
            Assert.Contains("Invalid number. Enter applies; Esc cancels.", GameRun.Section(output, "[screen]"));
        }

        [Fact]
        public void StepButtonsStopAtTheRange()
        {
            string dir = GameRun.NewRunDir();
            string plus = ClickIn("Display / Zoom", "+");
            // After sixteen + clicks both the log and the file show 4, the top of the range. The
            // newline appended to the file text lets Zoom = 4\n match even on the last line while
            // not matching values such as 4.5.
            string output = Run(Open + string.Concat(Enumerable.Repeat(plus, 16)) + "screen\n", dir);
            Assert.Contains("Display.Zoom = 4", output);
            Assert.Contains("Zoom = 4\n", Cfg(dir) + "\n");
        }
    }
}
