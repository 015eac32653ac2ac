/*
 * Runs the built game with MenuLib, the pages mod and, when asked, the sample plug-in through
 * GameRun scripts, then reads the [screen], [menu] and [state] prints. The tests check where Mod
 * settings sits in the settings column and the order of mods and elements. They also check
 * filtering during a run, when each control commits, how refused values are shown, and Esc and
 * Back navigation. Output is split on "[menu] page" or "[state] level=", so index 0 holds
 * everything before the first print, including commit logs, and each later index holds one print.
 */
using System.Linq;
using Mods.Tests;
using Xunit;

namespace ModMenu.MenuLibPages.Tests
{
    // The jobs of the MenuLib pages, each driven through the game stand-in as the README's start command runs it.
    public class PagesJobsTests
    {
        /// <summary>
        /// Take(2) leaves out the sample plug-in, so the settings column can be checked with no
        /// pages registered.
        /// </summary>
        private static string Run(string script, bool withSample = true, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/Repo", "Repo"),
            new[]
            {
                GameRun.Built("stubs/Games/Repo.MenuLib", "MenuLib"),
                GameRun.Built("src/ModMenu.MenuLibPages", "ModMenu.MenuLibPages"),
                GameRun.Built("stubs/Games/Repo.SamplePlugin", "Repo.SamplePlugin"),
            }.Take(withSample ? 3 : 2).ToArray(),
            script, runDir);

        /// <summary>
        /// Opens the sample's Run Tweaks page from the main menu.
        /// </summary>
        private const string OpenPage = "wait 2\nclick \"Settings\"\nwait 3\nclick \"Mod settings\"\nclick \"Run Tweaks\"\n";

        [Fact]
        public void SettingsButtonOnlyWithVisibleContentFittedIntoTheColumn()
        {
            string without = Run("wait 2\nclick \"Settings\"\nwait 3\nstate\n", withSample: false);
            // With no page, buttons sit 60 apart and Back is at 640; with the sample, Mod settings
            // takes 640 and Back moves down to 580.
            Assert.Contains("settings column: Graphics@100,880, Audio@100,820, Gameplay@100,760, Controls@100,700, Back@100,640", without);

            string with = Run("wait 2\nclick \"Settings\"\nwait 3\nstate\n");
            Assert.Contains("TalteRio.ModMenu v1.0.3 has loaded!", with);
            Assert.Contains("Controls@100,700, Mod settings@100,640, Back@100,580", with);
        }

        [Fact]
        public void ModListAndPageOpenWithElementsInOrder()
        {
            string output = Run("wait 2\nclick \"Settings\"\nwait 3\nclick \"Mod settings\"\nscreen\nclick \"Run Tweaks\"\nmenu\nstate\n");
            string list = GameRun.Section(output, "[screen]");
            // Lobby Music must be listed before Run Tweaks.
            Assert.True(list.IndexOf("\"Lobby Music\"") < list.IndexOf("\"Run Tweaks\""));
            Assert.Contains("[menu] page \"Run Tweaks\"\n[menu]   Label \"Player\"\n[menu]   Toggle \"Infinite stamina\" = OFF\n" +
                            "[menu]   Slider \"Extra jumps\" = 1\n[menu]   Slider \"Walk speed\" = 1.00\n[menu]   Label \"Look\"", output);
            Assert.Contains("[menu]   Input \"Max players\" = \"4\"\n[menu]   Button \"Reset run stats\"", output);
            Assert.Contains("[menu]   Button \"Back\"", output);
            Assert.Contains("pages=Main Menu > Settings > Run Tweaks (top)", output);
        }

        [Fact]
        public void InARunOnlyInGameModsAndElementsShow()
        {
            string output = Run("wait 2\nclick \"Singleplayer\"\nwait 2\nkey Escape\nclick \"Settings\"\nwait 3\nclick \"Mod settings\"\nscreen\nclick \"Run Tweaks\"\nmenu\n");
            // Only output from the first screen print onward counts, so earlier lines naming Lobby
            // Music don't matter.
            Assert.DoesNotContain("Lobby Music", output.Substring(output.IndexOf("[screen]")));
            Assert.Contains("[menu]   Slider \"Extra jumps\" = 1\n[menu]   Button \"Reset run stats\"", output);
            Assert.DoesNotContain("\"Look\"", output);
        }

        [Fact]
        public void CheckboxAndChoiceCommitAtOnceSliderAfterItIsStill()
        {
            string output = Run(OpenPage + "pick \"Infinite stamina\" \"ON\"\nmenu\npick \"Extra jumps\" \">\"\npick \"Extra jumps\" \">\"\nwait 5\nmenu\nwait 20\nmenu\n" +
                                "pick \"Difficulty\" \">\"\n");
            string[] menus = output.Split("[menu] page");
            Assert.Contains("Infinite stamina = True", menus[0]);
            Assert.Contains("Toggle \"Infinite stamina\" = ON", menus[1]);
            // Two > presses take the slider from 1 to 3; the value is not committed by the first
            // menu print, is committed after wait 20, and appears only once.
            Assert.Contains("Slider \"Extra jumps\" = 3", menus[2]);
            Assert.DoesNotContain("Extra jumps =", menus[1]);
            Assert.Contains("Extra jumps = 3", menus[2]);
            // A single commit line in the whole output shows the two presses were not committed
            // one by one.
            Assert.Single(output.Split('\n'), l => l.Contains("Extra jumps = "));
            Assert.Contains("Difficulty = Hard", menus[3]);
        }

        [Fact]
        public void RefusedChoiceRevertsWithARedFrameThatFades()
        {
            string output = Run(OpenPage + "pick \"Hat\" \">\"\nmenu\nwait 70\nmenu\n");
            string[] menus = output.Split("[menu] page");
            // The refused Hat reverts to Cap with a red frame and an error sound; after wait 70
            // the frame is gone, and no commit line is printed.
            Assert.Contains("Slider \"Hat\" = Cap [red frame]", menus[1]);
            Assert.Contains("menu sound Error on Run Tweaks", menus[0]);
            Assert.Contains("Slider \"Hat\" = Cap\n", menus[2]);
            Assert.DoesNotContain("Hat = ", output);
        }

        [Fact]
        public void TextboxCommitsOnFocusLossAndARefusedOneHoldsTheFirstBack()
        {
            string dir = GameRun.NewRunDir();
            // Typing 7 after 42 gives 427, which is still being edited and uncommitted after wait
            // 30; picking Max players takes focus and commits it. Typing 9 then makes 49, refused
            // on Return. The first Back stays on the page and the second leaves it.
            string output = Run(OpenPage + "pick \"Seed\"\ntype \"7\"\nwait 30\nmenu\npick \"Max players\"\nmenu\n" +
                                "type \"9\"\nkey Return\nmenu\npick \"Back\"\nstate\npick \"Back\"\nstate\n", runDir: dir);
            string[] menus = output.Split("[menu] page");
            Assert.Contains("Input \"Seed\" = \"427\" (editing)", menus[1]);
            Assert.DoesNotContain("Seed = ", menus[1]);
            Assert.Contains("Seed = 427", menus[2]);
            Assert.Contains("Input \"Max players\" = \"49\" [red frame]", menus[3]);
            string[] states = output.Split("[state] level=");
            Assert.Contains("Run Tweaks (top)", states[1]);
            Assert.Contains("Mod settings (top)", states[2]);
            // The refused 49 never reaches the file, so MaxPlayers is still 4.
            Assert.Contains("MaxPlayers = 4\n", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "BepInEx", "config", "sample.runtweaks.cfg")));
        }

        [Fact]
        public void EscLeavesThePageAndButtonAndInfoLineWork()
        {
            // Reset run stats runs once, the info line shows the new count after wait 30, and
            // Escape returns to Settings.
            string output = Run(OpenPage + "pick \"Reset run stats\"\nwait 30\nmenu\nkey Escape\nstate\n");
            Assert.Contains("Run stats reset (1)", output);
            Assert.Contains("Label \"Jumps: 1, resets: 1,", output);
            Assert.Contains("pages=Main Menu > Settings (top)", output);
        }
    }
}
