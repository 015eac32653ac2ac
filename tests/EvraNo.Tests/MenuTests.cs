// The menu's jobs: the menu key, the sidebar pages, Settings, the input block while typing, and
// the NPC, Spawnitems, Vehicle Spawner, Quests and Properties/Business actions, each driven through the runner.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Shared script prefix: load the save, then press the menu key, so each test starts with
        /// the menu open. The waits give loading and the opening time to finish.
        /// </summary>
        private const string InWorld = "wait 2\nloadgame\nwait 3\nkey Insert\nwait 2\n";

        /// <summary>
        /// The whole run comes back as one string. Passing the same runDir to two runs lets the
        /// second start from whatever the first stored there, which the Settings and Favourites
        /// tests rely on.
        /// </summary>
        private static string Run(string script, string runDir = null) => StartTests.Run(script, runDir);

        [Fact]
        public void TitleScreenShowsTheMenuKeyPanel()
        {
            // No save is loaded here, so the screen dump shows the title screen's menu key panel.
            string output = Run("wait 3\nscreen\nquit\n");
            Assert.Contains("Load a save, then press Insert to open the menu.", output);
            Assert.Contains("[gui] Button \"Menu key: Insert\"", output);
        }

        [Fact]
        public void MenuKeyOpensAndClosesTheMenu()
        {
            // There are two screen/state pairs. Index 0 of each section is taken with the menu
            // open, and index 1 after the second Insert has closed it.
            string output = Run(InWorld + "screen\nstate\nkey Insert\nwait 2\nscreen\nstate\nquit\n");
            Assert.Contains("Insert to close", GameRun.Section(output, "[screen]", 0));
            // While open the camera does not follow the mouse; closing gives the look back.
            Assert.Contains("canLook=False", GameRun.Section(output, "[state] scene", 0));
            Assert.Contains("canLook=True", GameRun.Section(output, "[state] scene", 1));
            // Quests is a sidebar button, so finding it shows the open menu drew the sidebar and
            // not only the top bar.
            Assert.Contains("[gui] Button \"Quests\"", GameRun.Section(output, "[screen]", 0));
            Assert.DoesNotContain("Insert to close", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("Menu opened.", output);
            Assert.Contains("Menu closed.", output);
        }

        [Fact]
        public void EachSidebarTabOpensItsPage()
        {
            // Each row pairs a sidebar label with text that only its page draws. The row order
            // fixes which screen dump each row is checked against.
            string[,] pages =
            {
                { "Player", "No Clip" }, { "Online", "REFRESH PLAYERS" }, { "Weapon", "Label \"Weapon\"" },
                { "Spawnitems", "CLEAR INVENTORY" }, { "NPC", "Multi-select" }, { "Properties/Business", "RESET MANAGEMENT CLIPBOARD" },
                { "Region", "Label \"Region\"" }, { "Shops", "SHOPS" }, { "Vehicle Spawner", "SPAWN SELECTED" },
                { "Product Creator", "Base Product" }, { "World", "FURNITURE PLACEMENT" }, { "World Edit", "SELECT LOOKED AT" },
                { "Events", "Refresh Event List" }, { "Misc", "GROW ALL PLANTS" }, { "Teleport", "QUICK TELEPORT" },
                { "Quests", "Check Welcome Quest" }
            };
            string script = InWorld;
            // Each row adds one click, wait and screen, so the i-th screen section belongs to row
            // i.
            for (int i = 0; i < pages.GetLength(0); i++)
                script += "click \"" + pages[i, 0] + "\"\nwait 2\nscreen\n";
            string output = Run(script + "quit\n");
            for (int i = 0; i < pages.GetLength(0); i++)
                Assert.Contains(pages[i, 1], GameRun.Section(output, "[screen]", i));
            // All sixteen pages are opened in one run, so none of them may put an [ERROR] line
            // into the output.
            Assert.DoesNotContain("[ERROR]", output);
        }

        [Fact]
        public void SettingsRebindsTheMenuKeyAndKeepsIt()
        {
            // A fresh directory keeps the stored key out of other tests and carries it from the
            // first run into the second.
            string dir = GameRun.NewRunDir();
            // Clicking the button that shows the current key, Insert, starts the rebind. The next
            // key pressed, F8, becomes the menu key.
            string output = Run(InWorld + "click \"Settings\"\nwait 1\nclick \"Insert\"\nwait 1\nkey F8\nwait 1\nscreen\nquit\n", dir);
            Assert.Contains("Menu key set to F8.", output);
            Assert.Contains("F8 to close", output);
            // The second run never presses Insert, so a menu that closes with F8 proves the key
            // was read back from the run directory.
            string again = Run("wait 2\nloadgame\nwait 3\nkey F8\nwait 2\nscreen\nquit\n", dir);
            Assert.Contains("Menu key: F8.", again);
            Assert.Contains("F8 to close", GameRun.Section(again, "[screen]"));
        }

        [Fact]
        public void TypingInAFieldBlocksMovementUntilTheEditEnds()
        {
            // Return ends the edit. The first state is taken while the field still has focus, and
            // the second after typing has ended.
            string output = Run(InWorld + "click \"Spawnitems\"\nwait 1\nclick \"Search item...\"\nwait 1\ntype \"kush\"\nwait 1\nscreen\nstate\nkey Return\nwait 2\nstate\nquit\n");
            // The trailing bar is the text caret. Seeing OG Kush listed shows the typed text
            // already filters the list before Return.
            Assert.Contains("[gui] Label \"kush|\"", output);
            Assert.Contains("[gui] Button \"OG Kush\"", output);
            Assert.Contains("canMove=False", GameRun.Section(output, "[state] scene", 0));
            Assert.Contains("canMove=True", GameRun.Section(output, "[state] scene", 1));
        }

        [Fact]
        public void NpcTeleportMovesThePlayerToTheNpc()
        {
            string output = Run(InWorld + "click \"NPC\"\nwait 2\nclick \"Kyle Cooley   9 m\"\nwait 1\nclick \"TELEPORT TO NPC\"\nwait 2\nstate\nquit\n");
            // The NPC stands at (5.0,0.0,8.0), so the player lands beside it rather than on it:
            // 1.3 to the side (5.0 + 1.3 = 6.30) and 0.2 up.
            Assert.Contains("player=(6.30,0.20,8.00)", output);
        }

        [Fact]
        public void SpawnGivesTheItemToTheInventory()
        {
            // The default quantity is 10. Hotbar slots 1 to 4 already hold the save's starting
            // items, so the stack lands in slot 5.
            string output = Run(InWorld + "click \"Spawnitems\"\nwait 3\nclick \"Drugs\"\nwait 1\nclick \"Meth\"\nwait 1\nclick \"SPAWN\"\nwait 2\nstate\nquit\n");
            Assert.Contains("[ITEM SPAWNER] Spawned 10x Meth.", output);
            Assert.Contains("5:methx10", output);
        }

        [Fact]
        public void VehicleSpawnerSpawnsAnOwnedVehicle()
        {
            string output = Run(InWorld + "click \"Vehicle Spawner\"\nwait 6\nclick \"Veeper   [veeper]\"\nwait 1\nclick \"SPAWN SELECTED\"\nwait 8\nscreen\nstate\nquit\n");
            // The save starts with one vehicle, so a count of 2 is that vehicle plus the spawned
            // one, which also appears as a button in the owned list.
            Assert.Contains("vehicles=2", output);
            Assert.Contains("[gui] Button \"Veeper\"", output);
            Assert.Contains("Spawned vehicle: Veeper", output);
        }

        [Fact]
        public void QuestEntryAndQuestCanBeCompleted()
        {
            // COMPLETE finishes only the selected entry and leaves the quest Active. COMPLETE
            // QUEST then finishes the quest and its remaining entry.
            string output = Run(InWorld + "click \"Quests\"\nwait 2\nclick \"Welcome to Hyland Point   [Active]\"\nwait 1\nclick \"COMPLETE\"\nwait 1\nstate\nclick \"COMPLETE QUEST\"\nwait 1\nstate\nquit\n");
            Assert.Contains("quest=Welcome to Hyland Point:Active Go to the motel room=Active,Collect the dead drop=Completed", output);
            Assert.Contains("quest=Welcome to Hyland Point:Completed Go to the motel room=Completed,Collect the dead drop=Completed", output);
        }

        [Fact]
        public void HireAddsAnEmployeeToTheSelectedProperty()
        {
            // The Motel Room row of the property list, then its hire button.
            string output = Run(InWorld + "click \"Properties/Business\"\nwait 3\nmouse 400 405\nclick\nwait 2\nclick \"Hire Botanist [0]\"\nwait 3\nscreen\nstate\nquit\n");
            Assert.Contains("employees=5", output);
            // The bracketed count on the hire button goes from 0 to 1 along with the staff count.
            Assert.Contains("[gui] Button \"Hire Botanist [1]\"", output);
        }

        [Fact]
        public void SavedWorldEditBuildIsPlacedAgainWhenTheSaveLoads()
        {
            // The build is kept in the unified store's GLOBAL.WorldEditBuild section (as SaveWorldEditBuild writes it).
            string dir = GameRun.NewRunDir();
            // Base64 of the UTF-8 bytes, used for both a section's name and its payload.
            static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            // The file holds a header line and one SECTION line whose name and payload are split
            // by |. The payload is a single piece, hence the expected count of 1.
            File.WriteAllText(Path.Combine(dir, "Sched1Menu_SaveData.txt"), "S1MENU_SAVE_DATA_V1\nSECTION|" + B64("GLOBAL.WorldEditBuild") + "|"
                + B64("STUDIO|Block|3|0|4|0|45|0|2|1|2|1|0|0|1|Solid|1|1") + "\n");
            // The longer wait after loadgame gives the stored build time to be placed before the
            // World page is opened.
            string output = Run("wait 2\nloadgame\nwait 5\nkey Insert\nwait 1\nclick \"World\"\nwait 1\nscreen\nquit\n", dir);
            Assert.Contains("World Edit loaded 1 pieces.", output);
        }

        [Fact]
        public void FavouriteItemIsKeptInTheFavouritesFilter()
        {
            string dir = GameRun.NewRunDir();
            // This first run only marks the item and its output is not checked. The proof is the
            // second run reading the favourite back.
            Run(InWorld + "click \"Spawnitems\"\nwait 3\nclick \"Drugs\"\nwait 1\nclick \"Meth\"\nwait 1\nclick \"FAVOURITE ITEM\"\nwait 1\nquit\n", dir);
            string output = Run(InWorld + "click \"Spawnitems\"\nwait 3\nclick \"Favourites\"\nwait 1\nscreen\nquit\n", dir);
            Assert.Contains("[gui] Button \"Meth\"", output);
            // The Favourites filter lists only marked items, so exactly one match means exactly
            // one favourite was kept.
            Assert.Contains("1 matching item(s)", output);
        }

        [Fact]
        public void FavouriteSavedAfterALockedFirstReadKeepsTheOtherSavedSections()
        {
            // The store's file is held locked while the menu first reads it at start, and freed before the favourite is saved.
            string dir = GameRun.NewRunDir(), file = Path.Combine(dir, "Sched1Menu_SaveData.txt");
            static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            File.WriteAllText(file, "S1MENU_SAVE_DATA_V1\nSECTION|" + B64("GLOBAL.WorldEditBuild") + "|"
                + B64("STUDIO|Block|3|0|4|0|45|0|2|1|2|1|0|0|1|Solid|1|1") + "\n");
            // FileShare.None stops the game from opening the file at all while the lock is held,
            // so its first read at start fails.
            var locked = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using Process game = GameRun.Start(GameRun.Built("stubs/Games/ScheduleOne", "ScheduleOne"), new[] { GameRun.Built("src/EvraNo", "EvraNo") }, dir);
            // The first [state] reply shows the game has started and made its first read, so
            // releasing the lock after it cannot race that read.
            game.StandardInput.WriteLine("state");
            // Lines before the reply are skipped. If the output closes, ReadLine returns null,
            // which also ends the loop.
            while (game.StandardOutput.ReadLine() is string line && !line.StartsWith("[state]")) { }
            locked.Dispose();
            game.StandardInput.Write(InWorld + "click \"Spawnitems\"\nwait 3\nclick \"Drugs\"\nwait 1\nclick \"Meth\"\nwait 1\nclick \"FAVOURITE ITEM\"\nwait 1\nquit\n");
            // Closing input ends the script after quit. Reading all output before WaitForExit
            // stops a full pipe from stalling the game.
            game.StandardInput.Close();
            game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            string saved = File.ReadAllText(file);
            Assert.Contains("SECTION|" + B64("GLOBAL.SpawnerFavourites") + "|" + B64("meth"), saved);
            // The new favourite section must sit beside the build written before start, so the
            // save after the failed read cannot have replaced the file with the favourite alone.
            Assert.Contains("SECTION|" + B64("GLOBAL.WorldEditBuild") + "|", saved);
        }

        [Fact]
        public void ShopsPageTeleportsToAShop()
        {
            string output = Run(InWorld + "click \"Shops\"\nwait 2\nclick \"Gas-Mart   -   TELEPORT\"\nwait 2\nstate\nquit\n");
            Assert.Contains("player=(50.00,0.50,0.00)", output);
        }
    }
}
