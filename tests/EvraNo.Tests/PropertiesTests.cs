using System;
using System.IO;
using System.Linq;
using System.Text;
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>
    /// The Events and Properties/Business tabs, the employee-positions save and Extra Storage, each driven
    /// from the start command as a user would (open the menu, click the tab's controls, save and load the game).
    /// </summary>
    public class PropertiesTests
    {
        private const string Open = "wait 3\nloadgame\nwait 5\nkey Insert\n";

        // Search the property list and select the single row left (rows are two-line buttons: clicked by position).
        private static string Select(string search) =>
            "click \"Properties/Business\"\nwait 2\nclick \"Search property/business...\"\ntype \"" + search + "\"\nwait 10\nmouse 480 300\nclick\nwait 2\n";

        private static string Last(string output, string prefix) =>
            output.Split('\n').Last(l => l.StartsWith(prefix, StringComparison.Ordinal)).Trim();

        /// <summary>The decoded lines of one section of the unified save store (Sched1Menu_SaveData.txt).</summary>
        private static string[] StoreSection(string runDir, string keySuffix)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(runDir, "Sched1Menu_SaveData.txt")))
            {
                string[] p = line.Trim().Split('|');
                if (p.Length == 3 && p[0] == "SECTION" && Encoding.UTF8.GetString(Convert.FromBase64String(p[1])).EndsWith(keySuffix, StringComparison.Ordinal))
                    return Encoding.UTF8.GetString(Convert.FromBase64String(p[2])).Split('\n');
            }
            return new string[0];
        }

        [Fact]
        public void EventsAreSearchedSummonedThroughThePhasePollerReplacedAndCleared()
        {
            string output = StartTests.Run(Open + "click \"Events\"\nwait 5\nclick \"Refresh Event List\"\nwait 2\nclick \"Biker Gang   [biker_gang]\"\nwait 2\n"
                + "click \"Summon Event\"\nwait 30\nstate\nwait 400\nstate\nclick \"Search events...\"\ntype \"party\"\nwait 3\nscreen\n"
                + "click \"Weekend Partygoers   [partygoers]\"\nwait 2\nclick \"Summon Event\"\nwait 400\nstate\nclick \"Clear Event\"\nwait 3\nstate\nquit\n");
            string screen = GameRun.Section(output, "[screen]");
            Assert.Contains("Weekend Partygoers   [partygoers]", screen);
            Assert.DoesNotContain("Biker Gang   [biker_gang]", screen);
            string[] events = output.Split('\n').Where(l => l.StartsWith("[state] event=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal("[state] event=biker_gang(WaitingForArrival)", events[0]);
            Assert.Equal("[state] event=biker_gang(arrived, 3 at camp)", events[1]);
            // Another group active: it is removed first, then the new one is queued and pushed to arrival.
            Assert.Equal("[state] event=partygoers(arrived, 2 at camp)", events[2]);
            Assert.Equal("[state] event=none", events[3]);
        }

        [Fact]
        public void TeleportSetIdleAllAndDisposalSpreadStaffOnTheGoldenAngleAndComeBackAfterLoad()
        {
            string output = StartTests.Run(Open + Select("sweat") + "click \"TELEPORT\"\nwait 2\nclick \"SET IDLE (ALL)\"\nwait 2\nclick \"SET DISPOSAL\"\nwait 400\nstate\n"
                + "save\nwait 20\nexitmenu\nwait 5\nloadgame\nwait 30\nstate\nwait 900\nstate\nquit\n");
            Assert.Contains("[state] player=(30.00,0.15,-21.00)", output);
            // Slot i sits 0.8*sqrt(i) from the spot, at i * 137.5 degrees: (0,0), (-0.59,0.54), (0.10,-1.13), (0.84,1.10).
            Assert.Equal("[state] staff=sweatshop:Sam Botanist(Botanist)@(30.0,-21.0)[idle (30.0,-21.0)] work=1x,Alex Handler(Handler)@(29.4,-20.5)[idle (29.4,-20.5)] work=1x,"
                + "Jo Chemist(Chemist)@(30.1,-22.1)[idle (30.1,-22.1)] work=1x,Kim Cleaner(Cleaner)@(30.8,-19.9)[idle (30.8,-19.9)] work=1x",
                output.Split('\n').First(l => l.StartsWith("[state] staff=", StringComparison.Ordinal)).Trim());
            // The cleaners stand 1.6 m behind the spot, along the player's facing.
            string[] disposal = output.Split('\n').Where(l => l.StartsWith("[state] disposal=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal("[state] disposal=sweatshop@(30.0,-22.6)", disposal[0]);
            // After saving and loading, the group spot is back at once (staff warped to their slots); the disposal
            // area follows 15 s later.
            string[] staff = output.Split('\n').Where(l => l.StartsWith("[state] staff=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal(staff[0], staff[1]);
            Assert.Equal("[state] disposal=sweatshop@(35.0,-12.0)", disposal[1]);
            Assert.Equal("[state] disposal=sweatshop@(30.0,-22.6)", disposal[2]);
        }

        [Fact]
        public void InfiniteEmployeeLiftsTheCapacityAndGivesItBackWhenTurnedOff()
        {
            string output = StartTests.Run(Open + Select("sweat") + "click \"Hire Cleaner [1]\"\nwait 2\nscreen\n"
                + "click \"Infinite Employee\"\nwait 2\nscreen\nclick \"Infinite Employee: ON\"\nwait 2\nscreen\nquit\n");
            // Full at the native 4: the hire is refused and its button flashes.
            Assert.Contains("[gui] Button \"Unavailable\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Available: ∞   •   Hired 4/∞", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("Available: 0   •   Hired 4/4", GameRun.Section(output, "[screen]", 2));
            Assert.Contains("[gui] Button \"Infinite Employee\"", GameRun.Section(output, "[screen]", 2));
        }

        [Fact]
        public void UnlockMakesTheBarnOwned()
        {
            string output = StartTests.Run(Open + Select("barn") + "click \"UNLOCK\"\nwait 2\nstate\nquit\n");
            Assert.Contains(",barn(owned),", Last(output, "[state] properties="));
        }

        [Fact]
        public void ResetManagementClipboardClosesTheOpenManagementOverlay()
        {
            string output = StartTests.Run("wait 3\nloadgame\nwait 5\nclipboard Jo 1 sweatshop\nstate\nkey Insert\nclick \"Properties/Business\"\nwait 2\n"
                + "click \"RESET MANAGEMENT CLIPBOARD\"\nwait 2\nstate\nquit\n");
            string[] management = output.Split('\n').Where(l => l.StartsWith("[state] management=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "[state] management=open(sweatshop)", "[state] management=closed" }, management);
        }

        [Fact]
        public void ClientsTpHereRequestBringsTheEmployeeToTheClient()
        {
            // Bob asks the host (at the origin) for Jo Chemist "here": Jo lands beside Bob at (50,50).
            string output = StartTests.Run("wait 3\nloadgame\nwait 5\nlobby host\nlobby player Bob 50 50\nwait 60\n"
                + "lobby set UGLYMENU_HC_Bob_1 UGLYMENU_HC|REQ|Qm9i|1|PROPERTY_EMPLOYEE_TP|c3dlYXRzaG9wCnN3ZWF0c2hvcHxlbXAwMw==\nwait 20\nnpcs\nquit\n");
            // From there Jo starts walking back to the idle point; 20 frames take Jo only a few centimetres.
            string[] at = GameRun.Section(output, "[npc] emp03 at (", 0).Split(')')[0].Split(',');
            Assert.InRange(float.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), 49.5f, 50.5f);
            Assert.InRange(float.Parse(at[2], System.Globalization.CultureInfo.InvariantCulture), 51f, 52f);
        }

        [Fact]
        public void EmployeeControlsTeleportScaleWorkForFreeAndFire()
        {
            string output = StartTests.Run(Open + Select("sweat") + "click \"Kim Cleaner  •  Cleaner\"\nwait 2\nclick \"TP HERE\"\nwait 1\nstate\nclick \"SET IDLE\"\nwait 2\n"
                + "mouse 853 546\nclick\nwait 2\nclick \"WORK FOR FREE\"\nwait 30\nstate\nclick \"Fire\"\nwait 5\nstate\nquit\n");
            string[] staff = output.Split('\n').Where(l => l.StartsWith("[state] staff=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            // TP HERE puts Kim 1.8 m in front of the player at the origin.
            Assert.Contains("Kim Cleaner(Cleaner)@(0.0,1.8)", staff[0]);
            // Scale 4x (the slider's 4/9) and the paid flag stay applied by the per-frame tick.
            Assert.Contains("Kim Cleaner(Cleaner)", staff[1]);
            Assert.Contains("work=4x paid", staff[1]);
            // SET IDLE made the spot where the player stands Kim's own idle point.
            Assert.Contains("[idle (0.0,0.0)]", staff[1]);
            Assert.Equal(3, staff[2].Split(" work=").Length - 1);
            Assert.Contains("employees=3", output.Split('\n').Last(l => l.StartsWith("[state] npcs=")));
        }

        [Fact]
        public void InfiniteRosterHiresFarFromThePropertyAndComesBackAfterSaveAndLoad()
        {
            string runDir = GameRun.NewRunDir();
            string output = StartTests.Run(Open + Select("barn") + "click \"TELEPORT\"\nwait 2\nclick \"Clear\"\nwait 2\n" + Select("sweat").Substring("click \"Properties/Business\"\nwait 2\n".Length)
                + "click \"Infinite Employee\"\nwait 2\nclick \"Hire Chemist [1]\"\nwait 60\nclick \"Hire Handler [1]\"\nwait 60\nstate\nsave\nwait 20\nexitmenu\nwait 5\nloadgame\nwait 120\nstate\nquit\n", runDir);
            string[] staff = output.Split('\n').Where(l => l.StartsWith("[state] staff=", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            // Hired 90 m away: each new employee is moved to the player at the barn.
            Assert.Contains("Lee Chemist(Chemist)@(80.0,51.5)", staff[0]);
            Assert.Contains("Max Handler(Handler)@(80.0,51.5)", staff[0]);
            // The roster holds only the two extras above the native four; the writer emits what the loader reads.
            string[] saved = StoreSection(runDir, ".EmployeePositions");
            Assert.Equal("UGLYMENU_EMPLOYEE_POSITIONS_V7", saved[0]);
            Assert.Contains(saved, l => l.StartsWith("INFINITE|", StringComparison.Ordinal) && l.EndsWith("|0|1|0|1", StringComparison.Ordinal));
            Assert.Equal(2, saved.Count(l => l.StartsWith("EMPLOYEE|", StringComparison.Ordinal)));
            Assert.Equal(2, saved.Count(l => l.StartsWith("IDLE|", StringComparison.Ordinal)));
            // After loading, the game brings back its four; the roster re-hires one Handler and one Chemist,
            // and their saved idle spot at the barn is applied to them.
            Assert.Contains("Handler(Handler)@(80.0,51.5)", staff[1]);
            Assert.Contains("Chemist(Chemist)@(80.0,51.5)", staff[1]);
            Assert.Contains("employees=6", output.Split('\n').Last(l => l.StartsWith("[state] npcs=")));
        }

        [Fact]
        public void ExtraStoragePagesSwitchWithNextAndBackAndKeepTheirItemsThroughSaveAndLoad()
        {
            string runDir = GameRun.NewRunDir();
            string output = StartTests.Run(Open + "click \"Misc\"\nwait 3\nclick \"Extra Storage Pages\"\nwait 70\nclick \"OPEN EXTRA STORAGE\"\nwait 5\nscreen\n"
                + "click \"Next\"\nwait 10\nscreen\nstash cuke 3\nclick \"Back\"\nwait 10\nscreen\nstash ogkush 2\nsave\nwait 20\nexitmenu\nwait 5\nloadgame\nwait 90\n"
                + "key Insert\nwait 2\nclick \"Misc\"\nwait 3\nclick \"OPEN EXTRA STORAGE\"\nwait 5\nstorage\nclick \"Next\"\nwait 10\nstorage\nquit\n", runDir);
            // The page label follows the opened storage (its page index), so Back and Next reopen the right page.
            Assert.Contains("[gui] Box \"Page 1 / 1\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("[gui] Box \"Page 2 / 2\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("[gui] Box \"Page 1 / 2\"", GameRun.Section(output, "[screen]", 2));
            Assert.Equal(2, StoreSection(runDir, ".MoreInventoryPages").Count(l => l.StartsWith("PAGE=", StringComparison.Ordinal)));
            string[] pages = output.Split('\n').Where(l => l.StartsWith("[storage]", StringComparison.Ordinal)).Select(l => l.Trim()).ToArray();
            Assert.Equal("[storage] Huge Storage Closet: ogkushx2 - - - - - - -", pages[0]);
            Assert.Equal("[storage] Huge Storage Closet: cukex3 - - - - - - -", pages[1]);
        }

        [Fact]
        public void ClipboardAssignsAnExtraWorkerToAPotInTheMotelRoomAndTheRosterRestoresHomeAndPotsAfterLoad()
        {
            string output = StartTests.Run(Open + Select("sweat") + "click \"Infinite Employee\"\nwait 2\nclick \"Hire Botanist [1]\"\nwait 30\n"
                + "clipboard Lee 0 sweatshop bed\nclipboard Lee 1 motelroom\nwait 200\nsave\nwait 20\nexitmenu\nwait 5\nloadgame\nwait 200\nfields Lee\nquit\n");
            // The game alone refuses an object of another property; the pot stays the motel room's.
            Assert.Contains("[clipboard] Lee Botanist field 1: Plastic Pot@motelroom", output);
            // After loading, the re-hired extra botanist gets its saved bed (home) and pot list back.
            Assert.Contains("[fields] Lee Botanist: Single Bed@sweatshop | [Plastic Pot@motelroom]", output);
        }
    }
}
