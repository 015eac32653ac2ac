/*
 * Drives the built game with the mod menu and two other melon projects loaded, through scripted
 * input (waits, clicks, mouse moves, button holds, screen and state dumps), and checks the printed
 * output and the saved MelonPreferences.cfg. ModConfigRulesTests calls ModConfigManager's
 * formatting and stepping helpers directly on preference entries instead. Tests that check
 * persistence pass one run directory to several Run calls, so a later run starts from the cfg an
 * earlier one wrote.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mods.Tests;
using Xunit;

namespace BrutalistickModMenu.Tests
{
    public class ModMenuJobsTests
    {
        /// <summary>
        /// Builds the game plus the SampleMelon, PlainMelon and BrutalistickModMenu projects and
        /// runs the script against them. Passing the same runDir to two calls is what lets the
        /// second call see files written by the first.
        /// </summary>
        private static string Run(string script, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/Brutalistick", "Brutalistick"),
            new[]
            {
                GameRun.Built("stubs/Games/Brutalistick.SampleMelon", "Brutalistick.SampleMelon"),
                GameRun.Built("stubs/Games/Brutalistick.PlainMelon", "Brutalistick.PlainMelon"),
                GameRun.Built("src/BrutalistickModMenu", "BrutalistickModMenu"),
            },
            script, runDir);

        /// <summary>
        /// Every panel test first waits, then clicks the MODS [CFG] tab the menu adds to the game's
        /// menu, so the editor panel is open before the test's own steps run.
        /// </summary>
        private const string Open = "wait 3\nclick \"MODS [CFG]\"\n";

        private static string Prefs(string runDir) => File.ReadAllText(Path.Combine(runDir, "UserData", "MelonPreferences.cfg"));

        /// <summary>The centre of the n-th control with this label in a screen listing.</summary>
        private static string Centre(string screen, string label, int n)
        {
            // The four captured numbers are the button's x, y, width and height in GUI space, and
            // n counts matches from zero. Regex.Matches throws ArgumentOutOfRangeException when
            // there are fewer matches. Example: "(400,300,20,30)" gives x 400+20/2=410 and y
            // 300+30/2=315, printed as "mouse 410 315". The invariant culture keeps a half pixel
            // such as 12.5 written with a dot.
            var m = Regex.Matches(screen, "\\[ugui\\] Button \"" + Regex.Escape(label) + "\" \\((\\d+),(\\d+),(\\d+),(\\d+)\\)")[n];
            float x = float.Parse(m.Groups[1].Value) + float.Parse(m.Groups[3].Value) / 2, y = float.Parse(m.Groups[2].Value) + float.Parse(m.Groups[4].Value) / 2;
            return string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}\n", x, y);
        }

        [Fact]
        public void StartLogsModsAndAddsTabToGameMenu()
        {
            string output = Run("wait 3\nscreen\n");
            Assert.Contains("Loaded! Active mods/configs found: 3", output);
            Assert.Contains("-> Speedrun Timer (1.2.0) | CFG Categories: 1", output);
            Assert.Contains("-> LegacyHud (CFG) | CFG Categories: 1", output);
            Assert.Contains("[ugui] Button \"MODS [CFG]\"", output);
        }

        [Fact]
        public void TabIsBuiltAgainAfterTheMenuSceneReloads()
        {
            // The first screen dump is taken right after the reload, before the tab is rebuilt.
            // After wait 100 the tab is back and still opens the panel.
            string output = Run("wait 3\nscene MainMenu\nscreen\nwait 100\nclick \"MODS [CFG]\"\nscreen\n");
            Assert.DoesNotContain("MODS [CFG]", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("ACTIVE MODS & CONFIG EDITOR", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void PanelOpensClosesWithXAndHidesWhenGameChangesTab()
        {
            // Split puts the text before the first marker in screens[0], so screens[1] to [3] are
            // the dumps after opening, after X, and after switching to CONTROLS. activeTab=1 from
            // the state line shows that the game itself changed tab.
            string output = Run(Open + "screen\nclick \"X\"\nscreen\n" + "click \"MODS [CFG]\"\nclick \"CONTROLS\"\nscreen\nstate\n");
            string[] screens = output.Split("[screen]");
            Assert.Contains("ACTIVE MODS & CONFIG EDITOR", screens[1]);
            Assert.Contains("[ON] Speedrun Timer", screens[1]);
            Assert.DoesNotContain("ACTIVE MODS & CONFIG EDITOR", screens[2]);
            Assert.DoesNotContain("ACTIVE MODS & CONFIG EDITOR", screens[3]);
            Assert.Contains("activeTab=1", output);
        }

        [Fact]
        public void ModWithoutEntriesShowsNotice()
        {
            string output = Run(Open + "click \"[ON] Fps Unlock\"\nscreen\n");
            Assert.Contains("Mod 'Fps Unlock' (0.3.0)\nNo config entries in MelonPreferences.cfg.", output);
            Assert.DoesNotContain("RESET DEFAULTS", GameRun.Section(output, "[screen]"));
        }

        [Fact]
        public void DisablingStopsTheModAndSurvivesRestart()
        {
            string dir = GameRun.NewRunDir();
            string first = Run(Open + "click \"MOD STATUS: ENABLED\"\nstate\nwait 30\nstate\n", dir);
            Assert.Contains("Mod 'Speedrun Timer' set to DISABLED", first);
            // Each state line's hud value is captured. The two must match across the 30-wait gap,
            // which shows the disabled mod no longer updates the hud.
            var states = Regex.Matches(first, "hud=(.*)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(states[0], states[1]);
            Assert.Contains("Enabled_Speedrun_Timer = false", Prefs(dir));

            string second = Run(Open + "screen\nstate\nclick \"MOD STATUS: DISABLED\"\nwait 5\n", dir);
            Assert.Contains("[OFF] Speedrun Timer", second);
            // Removing "\r" lets the empty-hud check hold with either line ending. The empty value
            // shows that the mod starts disabled after the restart.
            Assert.Contains("hud=\n", second.Replace("\r", ""));
            Assert.Contains("Mod 'Speedrun Timer' set to ENABLED", second);
            Assert.Contains("Enabled_Speedrun_Timer = true", Prefs(dir));
        }

        [Fact]
        public void BoolTogglesAndEnumCyclesAndSave()
        {
            string dir = GameRun.NewRunDir();
            string output = Run(Open + "click \"OFF\"\nclick \"TopLeft\"\nscreen\n", dir);
            string screen = GameRun.Section(output, "[screen]");
            // Clicking a control saves at once, since the cfg read after the run already holds
            // ShowMillis = true and Corner = TopRight.
            Assert.Equal(2, Regex.Matches(screen, "Button \"ON\"").Count);
            Assert.Contains("Button \"TopRight\"", screen);
            Assert.Contains("ShowMillis = true", Prefs(dir));
            Assert.Contains("Corner = \"TopRight\"", Prefs(dir));
        }

        [Fact]
        public void StepButtonsStepOnceOnTapAndRepeatFasterWhileHeld()
        {
            string dir = GameRun.NewRunDir();
            string listing = Run(Open + "screen\n", dir);
            // The first run only dumps the screen, to find where the first "+" is drawn. The
            // second run moves the mouse there before holding Mouse0.
            string plus = Centre(GameRun.Section(listing, "[screen]"), "+", 0);
            string output = Run(Open + plus + "hold Mouse0\nrelease Mouse0\nscreen\n" + "hold Mouse0\nwait 180\nrelease Mouse0\nscreen\n", dir);
            Assert.Contains("Text \"4\"", GameRun.Section(output, "[screen]", 0));
            // Takes the Text printed right after the "Precision" label, which is the value shown
            // after the long hold.
            string held = Regex.Match(GameRun.Section(output, "[screen]", 1), "Text \"Precision\".*\n\\[ugui\\] Text \"(\\d+)\"").Groups[1].Value;
            // 1.2 s of single steps, 1 s more of steps of 1, then steps of 5: far more than 3 s of single steps.
            Assert.True(int.Parse(held) > 4 + 3 * 60 / 5, "held value " + held);
            Assert.Contains("Precision = " + held, Prefs(dir));
        }

        [Fact]
        public void ResetOneEntryAndResetDefaults()
        {
            string dir = GameRun.NewRunDir();
            string listing = Run(Open + "click \"OFF\"\nclick \"TopLeft\"\nscreen\n", dir);
            // The second "R" button, index 1, is the one this test resets. The bare click that
            // follows in the script comes straight after the mouse line that moves onto that
            // button.
            string resetShowMillis = Centre(GameRun.Section(listing, "[screen]"), "R", 1);
            string output = Run(Open + resetShowMillis + "click\nscreen\nclick \"RESET DEFAULTS\"\nscreen\n", dir);
            string afterOne = GameRun.Section(output, "[screen]", 0), afterAll = GameRun.Section(output, "[screen]", 1);
            Assert.Contains("Button \"OFF\"", afterOne);
            Assert.Contains("Button \"TopRight\"", afterOne);
            Assert.Contains("Button \"TopLeft\"", afterAll);
            Assert.Contains("Corner = \"TopLeft\"", Prefs(dir));
        }

        [Fact]
        public void PagingWrapsBothWays()
        {
            // There are two pages, so NEXT on page 2 returns to page 1, and PREV on page 1 goes to
            // page 2.
            string output = Run(Open + "click \"NEXT >\"\nscreen\nclick \"NEXT >\"\nscreen\nclick \"< PREV\"\nscreen\n");
            Assert.Contains("Page 2 / 2", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Text \"Splits\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Page 1 / 2", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("Page 2 / 2", GameRun.Section(output, "[screen]", 2));
        }
    }

    public class ModConfigRulesTests
    {
        [Fact]
        public void FormatValueShowsOnOffTwoDecimalsAndNull()
        {
            var cat = MelonLoader.MelonPreferences.CreateCategory("RulesTest");
            Assert.Equal("ON", ModConfigManager.FormatValue(cat.CreateEntry("b", true)));
            // The float 0.30000001f prints as "0.3", so float noise beyond two decimals is not
            // shown.
            Assert.Equal("0.3", ModConfigManager.FormatValue(cat.CreateEntry("f", 0.30000001f)));
            Assert.Equal("null", ModConfigManager.FormatValue(cat.CreateEntry<string>("s", null)));
            Assert.Equal("null", ModConfigManager.FormatValue(null));
        }

        [Fact]
        public void StepNumericRoundsIntDeltaAndFloatResult()
        {
            var cat = MelonLoader.MelonPreferences.CreateCategory("RulesStep");
            var i = cat.CreateEntry("i", 10);
            var f = cat.CreateEntry("f", 0.2f);
            // With saveImmediately false nothing is written to the cfg. The int delta 0.4 rounds
            // to 0, so 10 stays 10, while 0.2 + 0.1 is rounded to exactly 0.3f.
            ModConfigManager.StepNumericEntry(i, 0.4f, saveImmediately: false);
            ModConfigManager.StepNumericEntry(f, 0.1f, saveImmediately: false);
            Assert.Equal(10, i.Value);
            Assert.Equal(0.3f, f.Value);
        }
    }
}
