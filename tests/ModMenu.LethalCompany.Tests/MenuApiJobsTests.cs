/*
 * Drives the built game with the MenuApi overlay and the sample plug-in through GameRun scripts,
 * then checks what it prints. The tests cover when F6 may open the overlay, how keys, clicks,
 * search and the wheel act on its rows, and that favourites persist across a restart. They also
 * cover host-only and cheat rows, tools registered later, and the open key when InputUtils is
 * loaded. A script is a newline-separated list of commands; each screen or state print is later
 * picked out by its index with GameRun.Section or State. Tests that need settings write the
 * overlay's config file into a fresh run directory before the game starts.
 */
using System.IO;
using Mods.Tests;
using Xunit;

namespace ModMenu.LethalCompany.Tests
{
    /// <summary>The MenuApi overlay's jobs, started as the README starts it: the game with the overlay and the sample
    /// plug-in (which registers its tools).</summary>
    public class MenuApiJobsTests
    {
        /// <summary>
        /// Mods are passed in list order: the overlay, InputUtils only when asked, then the sample
        /// plug-in that registers the tools. A given runDir lets a test pre-seed files or reuse
        /// them in a second run.
        /// </summary>
        private static string Run(string script, string runDir = null, bool inputUtils = false)
        {
            var mods = new System.Collections.Generic.List<string> { GameRun.Built("src/ModMenu.MenuApi", "ModMenu.MenuApi") };
            if (inputUtils) mods.Add(GameRun.Built("stubs/Games/LethalCompanyInputUtils", "LethalCompanyInputUtils"));
            mods.Add(GameRun.Built("stubs/Games/LethalCompany.SamplePlugin", "LethalCompany.SamplePlugin"));
            return GameRun.Run(GameRun.Built("stubs/Games/LethalCompany", "LethalCompany"), mods.ToArray(), script, runDir);
        }

        /// <summary>
        /// Reaches a hosted game through the LAN menu; Join takes the same path ending in Join, so
        /// the overlay runs as a client.
        /// </summary>
        private const string Host = "wait 2\nclick \"> LAN\"\nwait 2\nclick \"> Host\"\nwait 2\n";
        private const string Join = "wait 2\nclick \"> LAN\"\nwait 2\nclick \"> Join\"\nwait 2\n";
        /// <summary>The k-th `state` print (its player, chat and tip lines).</summary>
        private static string State(string output, int k) =>
            System.Text.RegularExpressions.Regex.Matches(output, @"\[state\] scene=.*\n\[state\] chat:.*\n\[state\] tip:.*")[k].Value;

        /// <summary>
        /// Clicks a row by position: y is 368 plus 64 per slot, so slot 0 is at 368 and slot 1 at
        /// 432.
        /// </summary>
        private static string Row(int slot) => $"mouse 1104 {368 + 64 * slot}\nclick\n";

        /// <summary>
        /// Seeds the overlay's config file in BepInEx/config and returns the directory to pass to
        /// Run.
        /// </summary>
        private static string WithSettings(string lines)
        {
            string dir = GameRun.NewRunDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "modder.lethalcompany.modmenu.cfg"), lines);
            return dir;
        }

        [Fact]
        public void F6OpensOnlyInAGameAndEscClosesItWithThePauseMenu()
        {
            // Host.Substring(7) drops its leading "wait 2\n" (7 characters), since the script
            // already waited before the first F6, which must be refused on the main menu.
            string output = Run("wait 2\nkey F6\n" + Host.Substring(7) + "key F6\nscreen\nstate\nkey Escape\nwait 1\nstate\nscreen\n");
            Assert.Contains("ModMenu: can't open (not in a game).", output);
            string open = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("\"MOD MENU\"", open);
            Assert.Contains("\"F6 / Esc to close\"", open);
            Assert.Contains("[ugui] Button \"Flashlight\"", open);
            Assert.Contains("[ugui] Button \"Crew\"", open);
            Assert.Contains("\"Recharge battery [ RUN ] +\"", open);
            Assert.Contains("\"Flash signal three short flashes [ RUN ] +\"", open);
            Assert.Contains("Cheats: hidden, announced in chat", open);
            // While open, the overlay keeps the pause menu open with its container hidden; after
            // Escape both close and the cursor is locked again.
            Assert.Contains("pauseMenuOpen=True pauseContainer=hidden", State(output, 0));
            Assert.Contains("cursor=Locked", State(output, 1));
            Assert.Contains("pauseMenuOpen=False", State(output, 1));
            Assert.DoesNotContain("MOD MENU", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void RefusesAtTheTerminalWhileTypingInThePauseMenuAndWhenDead()
        {
            // Each refusal is set up in turn: F6 at the terminal, F6 with chat opened by Slash,
            // and F6 in the pause menu opened by the second Escape. The F6 before die opens the
            // overlay, the screen after death must not show it, and the last F6 is refused.
            string output = Run(Host + "terminal\nkey F6\nterminal\nkey Slash\nkey F6\nkey Escape\nkey Escape\nkey F6\nkey Escape\n" +
                                "key F6\ndie\nwait 1\nscreen\nkey F6\n");
            Assert.Contains("ModMenu: can't open (not at the terminal).", output);
            Assert.Contains("ModMenu: can't open (not while typing).", output);
            Assert.Contains("ModMenu: can't open (not in the pause menu).", output);
            Assert.DoesNotContain("MOD MENU", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("ModMenu: can't open (not while dead).", output);
        }

        [Fact]
        public void KeysAndClicksMoveRunAndShowTheResultAsATip()
        {
            // The first Return runs Strobe; four Downs reach Flash signal, which is refused while
            // the strobe is on. RightArrow shows Crew, the click at 509,321 picks the first tab
            // button, and Row(0) runs Recharge battery.
            string output = Run(Host + "key F6\nkey DownArrow\nkey Return\nstate\nwait 20\nscreen\nkey DownArrow\nkey DownArrow\nkey DownArrow\nkey DownArrow\nkey Return\nstate\n" +
                                "key RightArrow\nscreen\nmouse 509 321\nclick\n" + Row(0) + "state\n");
            Assert.Contains("ModMenu: Flashlight/Strobe -> strobe on", output);
            Assert.Contains("[state] tip: Flashlight / Strobe on.", State(output, 0));
            // A blocked row shows its reason between label and [ RUN ]; a trailing + marks a row
            // that is not yet a favourite, and * marks one that is.
            Assert.Contains("\"Flash signal turn the strobe off first · three short flashes [ RUN ] +\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("\"Strobe [ ON ] +\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("[state] tip: Flashlight / Flash signal: turn the strobe off first.", State(output, 1));
            Assert.Contains("\"CREW\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("ModMenu: Flashlight/Recharge battery -> battery recharged to 10 minutes", output);
            Assert.Contains("[state] tip: Flashlight / Battery recharged to 10 minutes.", State(output, 2));
        }

        [Fact]
        public void TypingFiltersEveryTabAndTheWheelScrolls()
        {
            string dir = WithSettings("[Menu]\nCheatsEnabled = true\n");
            // Text is typed straight into the search, and scroll -1 moves the window one row down.
            // After Backspace clears "e", 30 characters are typed but only the first 24 are kept.
            string output = Run(Host + "key F6\ntype \"e\"\nwait 1\nscreen\nscroll -1\nscreen\nkey Backspace\ntype \"abcdefghijklmnopqrstuvwxyz0123\"\nwait 1\nscreen\n", dir);
            string found = GameRun.Section(output, "[screen]", 0);
            // With cheats on, "e" matches 7 rows; with headings the list has 9 rows, 8 fit, and
            // scrolling shows rows 2-9, reaching the cheat row.
            Assert.Contains("\"7 MATCHES\"", found);
            Assert.Contains("\"Search: e_\"", found);
            Assert.Contains("[ugui] Button \"FLASHLIGHT\"", found);
            Assert.Contains("rows 1-8 of 9", found);
            Assert.DoesNotContain("Flash signal", found);
            Assert.Contains("rows 2-9 of 9", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("\"Infinite battery cheat [ RUN ] +\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("\"Search: abcdefghijklmnopqrstuvwx_\"", GameRun.Section(output, "[screen]", 2));
        }

        [Fact]
        public void FavouritesComeFirstAndAreKeptAfterARestart()
        {
            string dir = GameRun.NewRunDir();
            // The click at 692,432 lies on slot 1 (368 + 64) and marks Strobe as a favourite, as
            // the saved Favourites line shows. The second run reuses dir, so that setting carries
            // over.
            string first = Run(Host + "key F6\nmouse 692 432\nclick\nwait 1\nscreen\nmouse 509 321\nclick\nkey Escape\n", dir);
            Assert.Contains("[ugui] Button \"Favourites\" (384,300,250,42)", GameRun.Section(first, "[screen]", 0));
            Assert.Contains("Favourites = Flashlight/Strobe", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "modder.lethalcompany.modmenu.cfg")));
            string second = Run(Host + "key F6\nscreen\n", dir);
            string shown = GameRun.Section(second, "[screen]", 0);
            Assert.Contains("\"FAVOURITES\"", shown);
            // After the restart the Favourites tab opens first and holds only Strobe, marked *.
            Assert.Contains("\"Strobe [ OFF ] *\"", shown);
            Assert.DoesNotContain("Recharge battery", shown);
        }

        [Fact]
        public void HostOnlyRowsAreBlockedForAClientAndCheatsAreAnnouncedInChat()
        {
            string dir = WithSettings("[Menu]\nCheatsEnabled = true\n");
            // As a client, RightArrow shows Crew; Row(0) is host-only and must not run, while
            // Row(1) is a cheat that runs and is announced in chat.
            string output = Run(Join + "key F6\nkey RightArrow\nscreen\n" + Row(0) + "state\n" + Row(1) + "state\n", dir);
            Assert.Contains("\"Give everyone flashlights host only [ RUN ] +\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("[state] tip: Crew / Give everyone flashlights: host only.", State(output, 0));
            Assert.DoesNotContain("flashlights handed out", output);
            Assert.Contains("[state] chat: <color=#9a9a9a>Employee infinite battery on [Mod Menu]</color>", State(output, 1));
            Assert.Contains("[state] tip: Crew / Infinite battery on.", State(output, 1));
        }

        [Fact]
        public void ToolsRegisteredLaterAppearWhileTheMenuIsOpen()
        {
            // The wait of 150 gives the sample plug-in time to register its Ship tools; the new
            // tab must appear without reopening the overlay.
            string output = Run(Host + "key F6\nscreen\nwait 150\nscreen\n");
            Assert.DoesNotContain("\"Ship\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("[ugui] Button \"Ship\"", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void ChatDoesNotOpenWhileTheMenuIsOpen()
        {
            // The first Slash is taken while the overlay is open; after F6 closes it, Slash opens
            // chat and the typed line is sent.
            string output = Run(Host + "key F6\nkey Slash\nstate\nkey F6\nkey Slash\ntype \"hi\"\nkey Return\nstate\n");
            Assert.Contains("typingChat=False", State(output, 0));
            Assert.Contains("[state] chat: Employee: hi", State(output, 1));
        }

        [Fact]
        public void WithInputUtilsTheOpenKeyComesFromItsActionNotTheSetting()
        {
            // The setting names F7, but with InputUtils loaded F7 does nothing and F6 opens the
            // overlay.
            string dir = WithSettings("[Keys]\nOpenKey = <Keyboard>/f7\n");
            string output = Run(Host + "key F7\nscreen\nkey F6\nscreen\n", dir, inputUtils: true);
            Assert.Contains("InputUtils loaded", output);
            Assert.DoesNotContain("MOD MENU", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("\"MOD MENU\"", GameRun.Section(output, "[screen]", 1));
        }
    }
}
