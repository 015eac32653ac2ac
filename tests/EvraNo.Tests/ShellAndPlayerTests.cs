// The background parts that run after a reload, the menu shell (Settings overlay, dragging, host
// label, title panel), the Player tab (No Clip, Third Person, move speed, wanted level), the Online and Misc pages,
// ESP and the game input the open menu holds back; then the rules under No Clip, Third Person and the input block.
using System.Linq;
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    public class ShellAndPlayerTests
    {
        /// <summary>
        /// This InWorld stops after loading. Open adds the menu key and PlayerTab the Player page,
        /// so each test starts at the level it needs.
        /// </summary>
        private const string InWorld = "wait 2\nloadgame\nwait 3\n";
        private const string Open = InWorld + "key Insert\nwait 2\n";
        private const string PlayerTab = Open + "click \"Player\"\nwait 1\n";

        /// <summary>
        /// Appends quit, so test scripts leave it out. A runDir shared between calls carries stored
        /// settings and saves from one run to the next.
        /// </summary>
        private static string Run(string script, string runDir = null) => StartTests.Run(script + "quit\n", runDir);

        /// <summary>The n-th (0-based) output line that starts with the prefix.</summary>
        private static string Line(string output, string prefix, int index = 0) =>
            output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.Trim()).ElementAtOrDefault(index) ?? "";

        // ---- the background parts, checked by their effect after a reload ----

        [Fact]
        public void DeletedWorldEditModelStaysHiddenAfterAReload()
        {
            string dir = GameRun.NewRunDir();
            // The save and the long wait let the deletion reach the save file before the run
            // quits. The second run only loads and waits before checking the map.
            Run(Open + "click \"World Edit\"\nwait 2\nclick \"DELETE CLICK\"\nwait 2\nclick\nwait 2\nrclick\nwait 2\nsave\nwait 30\n", dir);
            string output = Run(InWorld + "wait 60\nstate\n", dir);
            // Only the deleted model is off and the other stays on, so the delete did not hide
            // everything.
            Assert.Contains("map=Billboard(off),Park Bench(on)", output);
        }

        [Fact]
        public void EmployeeSetIdleReturnsToItsSpotAfterAReload()
        {
            string dir = GameRun.NewRunDir();
            // Mouse 400 512 picks a property row lower in the list than the row at 405 used by the
            // hire test.
            Run(Open + "click \"Properties/Business\"\nwait 3\nmouse 400 512\nclick\nwait 2\nclick \"Sam Botanist  •  Botanist\"\nwait 2\n"
                + "click \"SET IDLE\"\nwait 30\nsave\nwait 30\n", dir);
            // Staff is dumped right after loading and again after 120 waits. The first shows where
            // the employee was saved, the second that it went back to its idle spot at the origin.
            string output = Run(InWorld + "staff\nwait 120\nstaff\n", dir);
            Assert.Contains("Sam=(26.0,0.0,-11.0)", Line(output, "[staff]", 0));
            Assert.Contains("Sam=(0.0,0.0,0.0)", Line(output, "[staff]", 1));
        }

        // ---- the menu shell ----

        [Fact]
        public void SettingsSizeSliderScalesTheMenuAndKeepsIt()
        {
            string dir = GameRun.NewRunDir();
            // The slider lies over the Player page's No Clip card: the click belongs to the overlay.
            string output = Run(Open + "click \"Settings\"\nwait 2\nmouse 736 285\nclick\nwait 2\nscreen\n", dir);
            Assert.Contains("Menu size: 60%", output);
            Assert.Contains("Toggle[ ] \"No Clip\"", output);
            // At 60% the button's full-size 92x32 becomes 55x19: 92 × 0.6 = 55.2 and 32 × 0.6 =
            // 19.2, shown as whole pixels.
            Assert.Contains("[gui] Button \"Settings\" (549,66,55,19)", output);
            // The second run never opens Settings, so the same rectangle proves the size was
            // stored.
            string again = Run(Open + "screen\n", dir);
            Assert.Contains("[gui] Button \"Settings\" (549,66,55,19)", again);
        }

        [Fact]
        public void DraggingTheTopBarMovesTheMenu()
        {
            // Dragging from (300,80) to (400,180) moves the top bar 100 pixels right and down, and
            // the Settings button, still 92x32 at full size, moves with it.
            string output = Run(Open + "mouse 300 80\nhold Mouse0\nmouse 400 180\nwait 1\nrelease Mouse0\nwait 2\nscreen\n");
            Assert.Contains("[gui] Button \"Settings\" (962,170,92,32)", output);
        }

        [Fact]
        public void TopBarShowsHostOrNotHostOnline()
        {
            // The waits let each lobby change reach the top bar. The second dump comes after
            // switching to client, with the menu still open.
            string output = Run(InWorld + "lobby host\nwait 40\nkey Insert\nwait 2\nscreen\nlobby client\nwait 40\nscreen\n");
            Assert.Contains("Label \"HOST\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"NOT HOST\"", GameRun.Section(output, "[screen]", 1));
            // Not being host also switches World Edit to its offline label.
            Assert.Contains("World Edit (Offline)", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void TitlePanelRebindsTheKeyAndStaysDismissedAfterRestart()
        {
            string dir = GameRun.NewRunDir();
            // The key is rebound from the title panel before any save loads, then Dismiss hides
            // the panel.
            string first = Run("wait 3\nclick \"Menu key: Insert\"\nwait 1\nkey F8\nwait 1\nscreen\nclick \"Dismiss\"\nwait 2\nscreen\n", dir);
            Assert.Contains("Load a save, then press F8 to open the menu.", GameRun.Section(first, "[screen]", 0));
            Assert.DoesNotContain("Dismiss", GameRun.Section(first, "[screen]", 1));
            // The second run dumps the title screen first to check the dismissal was stored, then
            // loads and opens with F8 to check the key was stored.
            string again = Run("wait 3\nscreen\nloadgame\nwait 3\nkey F8\nwait 2\n", dir);
            Assert.DoesNotContain("Dismiss", GameRun.Section(again, "[screen]"));
            Assert.Contains("Menu opened.", again);
        }

        // ---- Player tab ----

        [Fact]
        public void NoClipFliesWithTheKeysAndHandsTheBodyBackWhenOff()
        {
            // No Clip is toggled on the open Player page, and Insert closes the menu before each
            // flight because the open menu holds game input back.
            string output = Run(PlayerTab + "click \"No Clip\"\nwait 1\nkey Insert\nwait 1\nhold W\nwait 60\nrelease W\nstate\n"
                + "hold Space\nwait 30\nrelease Space\nstate\nkey Insert\nwait 1\nclick \"No Clip\"\nwait 1\nkey Insert\nwait 1\nhold W\nwait 60\nrelease W\nstate\n");
            // Sixty waits of W at flying speed reach about 10 along z. The next 30 waits with
            // Space climb to 5.17 while z stays at 10.17.
            Assert.Contains("player=(0.00,0.00,10.", Line(output, "[state] player", 0));
            Assert.Contains("player=(0.00,5.17,10.17)", Line(output, "[state] player", 1));
            // Off: the body stays where the flight ended and walks at the game's own speed again.
            Assert.Contains("player=(0.00,5.17,13.", Line(output, "[state] player", 2));
        }

        [Fact]
        public void ThirdPersonPutsTheCameraBehindAndCastsFromTheEyes()
        {
            string output = Run(PlayerTab + "click \"Third Person\"\nwait 1\nkey Insert\nwait 2\nview\n"
                + "key Insert\nwait 1\nclick \"Third Person\"\nwait 1\nkey Insert\nwait 2\nview\n");
            // In third person the camera sits 3 behind and 0.3 above the eye point, while the ray
            // still starts at the eyes (0,1.6,0). With it off, both sit at the eyes.
            Assert.Contains("[view] camera=(0.00,1.90,-3.00) pitch=0 yaw=0 ray=(0.00,1.60,0.00)", output);
            Assert.Contains("[view] camera=(0.00,1.60,0.00) pitch=0 yaw=0 ray=(0.00,1.60,0.00)", output);
        }

        [Fact]
        public void MoveSpeedSetMakesWalkingFaster()
        {
            // Slider to 4.35, then its SET; walk one second.
            string output = Run(PlayerTab + "mouse 500 437\nclick\nwait 1\nmouse 600 439\nclick\nwait 1\nkey Insert\nwait 1\nhold W\nwait 60\nrelease W\nstate\n");
            // The same 60 waits of W that cover about 3 at the game's own speed reach about 14 at
            // the set speed.
            Assert.Contains("player=(0.00,0.00,14.", output);
        }

        [Fact]
        public void WantedButtonsRaiseLowerAndClear()
        {
            string output = Run(PlayerTab + "click \"RAISE WANTED\"\nwait 1\nclick \"RAISE WANTED\"\nwait 1\nstate\nclick \"LOWER WANTED\"\nwait 1\nstate\n"
                + "click \"CLEAR WANTED\"\nwait 1\nstate\n");
            // Two raises step the level up to Arresting, one lower steps back to Investigating,
            // and clear drops straight to None.
            Assert.Contains("wanted=Arresting", Line(output, "[state] player", 0));
            Assert.Contains("wanted=Investigating", Line(output, "[state] player", 1));
            Assert.Contains("wanted=None", Line(output, "[state] player", 2));
        }

        // ---- Online, Misc, ESP ----

        [Fact]
        public void OnlinePageShowsRolePlayersAndTheSharedWorld()
        {
            // While hosting, a second player joins at (5,5). After the first dump the lobby turns
            // client and a host value carrying revision 7 is set, which the client applies.
            string output = Run(InWorld + "lobby host\nlobby player Bob 5 5\nwait 150\nkey Insert\nwait 1\nclick \"Online\"\nwait 2\nscreen\n"
                + "lobby client\nlobby set UGLYMENU_SW_RV 7|1\nwait 150\nscreen\n");
            string host = GameRun.Section(output, "[screen]", 0), client = GameRun.Section(output, "[screen]", 1);
            Assert.Contains("Role: HOST", host);
            Assert.Contains("RV Repair Mode published: ON", host);
            Assert.Contains("Player_Local  (you)   |   UglyMenu", host);
            Assert.Contains("Bob   |   no UglyMenu", host);
            Assert.Contains("Role: NOT HOST", client);
            Assert.Contains("Host RV Repair Mode applied (revision 7).", client);
        }

        [Fact]
        public void MiscGrowsColoniesClearsTrashAndSaves()
        {
            string output = Run(Open + "click \"Misc\"\nwait 2\ngarden\nclick \"GROW ALL PLANTS\"\nwait 1\nclick \"CLEAR TRASH\"\nwait 1\n"
                + "click \"SAVE GAME\"\nwait 2\ngarden\nstate\n");
            // The garden dumps are taken before the buttons and after the save, so the changed
            // counts come from GROW ALL PLANTS and CLEAR TRASH.
            Assert.Contains("[garden] colonies=2 grown=0 trash=3", output);
            Assert.Contains("[garden] colonies=2 grown=2 trash=0", output);
            // saves=1 counts the SAVE GAME click, as nothing else in the script saves.
            Assert.Contains("saves=1", output);
        }

        [Fact]
        public void MiscSetsTheHeldProductsQualityAndPackaging()
        {
            // Alpha1 equips hotbar slot 1, the save's OG Kush stack, before the menu opens, so the
            // Misc buttons have a held product to change.
            string output = Run(InWorld + "key Alpha1\nwait 1\nkey Insert\nwait 2\nclick \"Misc\"\nwait 2\nclick \"HEAVENLY\"\nwait 1\nclick \"PACK IN JAR\"\nwait 1\ninventory\n");
            Assert.Contains("[inventory] 1:ogkushx5 quality=Heavenly packaging=jar", output);
        }

        [Fact]
        public void NoClipKeepsTheHudOnOnlyWhileItFlies()
        {
            string output = Run(PlayerTab + "hud off\nwait 30\nhud\nclick \"No Clip\"\nwait 30\nhud\nclick \"No Clip\"\nwait 5\nhud off\nwait 30\nhud\n");
            // There are five [hud] lines, one per hud command including hud off. They read:
            // hidden, still hidden, shown while No Clip flies despite the earlier hud off, then
            // hidden again after No Clip is off and hud off is repeated.
            string[] hud = output.Split('\n').Where(l => l.StartsWith("[hud]", System.StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "[hud] crosshair=False", "[hud] crosshair=False", "[hud] crosshair=True", "[hud] crosshair=False", "[hud] crosshair=False" }, hud);
        }

        [Fact]
        public void EspLabelsNpcsAndPlayersNearestFirstUpToMaxLabels()
        {
            // A mouse move before the cursor is ever captured does not turn the view away from the labels.
            string output = Run(InWorld + "lobby player Bob 3 6\nmouse 640 360\nwait 1\nkey Insert\nwait 1\nclick \"World\"\nwait 1\nclick \"NPC ESP\"\nwait 1\n"
                + "click \"Player ESP\"\nwait 1\nkey Insert\nwait 60\nscreen\nview\nkey Insert\nwait 20\nmouse 672 631\nclick\nwait 1\n"
                + "mouse 980 633\nclick\nwait 1\nkey Insert\nwait 2\nscreen\n");
            // Max Labels slider to 1, then its REFRESH: only the nearest keeps a label.
            string all = GameRun.Section(output, "[screen]", 0), one = GameRun.Section(output, "[screen]", 1);
            // Each label carries the target's distance in whole metres. All three fit before the
            // slider lowers the limit.
            Assert.Contains("Label \"Bob  [7 m]\"", all);
            Assert.Contains("Label \"Kyle Cooley  [10 m]\"", all);
            Assert.Contains("Label \"Jessi Waters  [14 m]\"", all);
            // The mouse move to screen centre before capture left pitch and yaw at zero, so the
            // camera still faces the labelled targets.
            Assert.Contains("pitch=0 yaw=0", output);
            // With the limit at 1, only the joined player, the nearest at 7 m, keeps its label,
            // and the 10 m NPC loses its.
            Assert.Contains("Label \"Bob  [7 m]\"", one);
            Assert.DoesNotContain("Kyle Cooley", one);
        }

        [Fact]
        public void CompletedQuestEntryCanBeSetActiveAgain()
        {
            string output = Run(Open + "click \"Quests\"\nwait 2\nclick \"Welcome to Hyland Point   [Active]\"\nwait 1\nclick \"COMPLETE\"\nwait 1\nstate\n"
                + "click \"ACTIVE\"\nwait 1\nstate\n");
            // The runner clicks the last control with the label: the second entry's buttons.
            Assert.Contains("Collect the dead drop=Completed", Line(output, "[state] quest", 0));
            // ACTIVE turns the same entry back, so completing an entry can be undone.
            Assert.Contains("Collect the dead drop=Active", Line(output, "[state] quest", 1));
        }

        // ---- the rules underneath ----

        [Fact]
        public void NoClipShiftDoublesTheSpeedAndCtrlGoesDown()
        {
            // Shift with W for 30 waits covers about the 10 that plain W covers in 60, so Shift
            // doubles the flying speed.
            string output = Run(PlayerTab + "click \"No Clip\"\nwait 1\nkey Insert\nwait 1\nhold LeftShift\nhold W\nwait 30\nrelease W\nrelease LeftShift\nstate\n"
                + "hold LeftControl\nwait 30\nrelease LeftControl\nstate\n");
            Assert.Contains("player=(0.00,0.00,10.", Line(output, "[state] player", 0));
            // Control for 30 waits drops about 5 below the start, the same rate at which Space
            // climbs.
            Assert.Contains("player=(0.00,-5.", Line(output, "[state] player", 1));
        }

        [Fact]
        public void OpenMenuHoldsPunchesBackAndClosingGivesThemBack()
        {
            // The first click lands while the menu is open and is not passed on as a punch. After
            // Insert closes the menu, the same click is counted.
            string output = Run(Open + "mouse 700 650\nclick\nwait 1\npunches\nkey Insert\nwait 1\nclick\nwait 1\npunches\n");
            Assert.Contains("[punches] 0", output);
            Assert.Contains("[punches] 1", output);
        }

        [Fact]
        public void TypingHoldsBackHotbarKeysAndWalking()
        {
            string output = Run(Open + "click \"Spawnitems\"\nwait 1\nclick \"Search item...\"\nwait 1\nkey Alpha2\nhold W\nwait 30\nrelease W\nstate\n"
                + "key Return\nwait 1\nkey Insert\nwait 1\nkey Alpha2\nwait 1\nstate\n");
            // W is held and Alpha2 pressed while the search field has focus, yet the player stays
            // at the origin and no slot is equipped.
            Assert.Contains("player=(0.00,0.00,0.00)", Line(output, "[state] player", 0));
            Assert.Contains("equipped=0", Line(output, "[state] hotbar", 0));
            // Once Return ends the edit and Insert closes the menu, the same key equips slot 2.
            Assert.Contains("equipped=2", Line(output, "[state] hotbar", 1));
        }
    }
}
