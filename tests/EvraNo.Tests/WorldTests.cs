using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>
    /// The World tab: Direct Place, Grid Snap, Grid Editor, outside furniture kept with the save, RV Repair
    /// Mode, time, money and the host relay, each driven through the game stand-in as a player would.
    /// </summary>
    public class WorldTests
    {
        private const string World = "wait 3\nloadgame\nwait 5\nkey Insert\nwait 2\nclick \"World\"\nwait 2\n";
        private const string CloseMenu = "key Insert\nwait 2\n";
        // The time, ATM, vending, cash rain and weather rows sit below the first screen of the tab.
        private const string ScrollToTime = "mouse 600 500\nscroll -7\nwait 2\n";
        // The Taco Ticklers grid (the backing of outside furniture) starts at (-73.2, 0, 67.1) with 0.5 m tiles.
        private const float TacoX = -73.2f, TacoZ = 67.1f;

        private static string Run(string script, string runDir = null) => StartTests.Run(script, runDir);

        /// <summary>The placed pieces of that item backed by Taco Ticklers: those Direct Place made.</summary>
        private static string[] Furniture(string output, string item) =>
            output.Split('\n').Where(l => l.StartsWith("[furniture] " + item + " ") && l.Contains("property=tacoticklers")).Select(l => l.Trim()).ToArray();

        /// <summary>The saved grid row of the piece Direct Place made (its coordinate is encoded).</summary>
        private static string OutsideRow(string runDir) =>
            File.ReadAllLines(Path.Combine(runDir, "Saves", "SaveGame_1", "Buildables.txt")).Single(l => !l.StartsWith("S|") && l.Contains("|500"));

        private static string Section(string output, int index) => GameRun.Section(output, "[state] scene=", index);

        private static string Store(string runDir, string keyEnd)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(runDir, "Sched1Menu_SaveData.txt")).Skip(1))
            {
                string[] f = line.Split('|');
                string key = Encoding.UTF8.GetString(Convert.FromBase64String(f[1]));
                if (key.EndsWith(keyEnd)) return Encoding.UTF8.GetString(Convert.FromBase64String(f[2]));
            }
            return null;
        }

        /// <summary>Whether a printed coordinate lies on the 0.5 m lattice through the origin.</summary>
        private static bool OnLattice(float value, float origin)
        {
            float tiles = (value - origin) / 0.5f;
            return Math.Abs(tiles - Math.Round(tiles)) < 0.03f;
        }

        private static float F(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        // ---- Jobs ----

        [Fact]
        public void DirectPlacePutsHeldFurnitureWhereTheGhostIsAndRearmsUntilTurnedOff()
        {
            string output = Run(World + "click \"Direct Place\"\nwait 2\n" + CloseMenu
                + "key Alpha2\nwait 3\nclick\nwait 5\nstate\nclick\nwait 5\nstate\n"
                + "key Alpha3\nwait 3\nclick\nwait 5\nfurniture\nstate\nquit\n");
            // A pot on the ground in front of the player, outside every property; the re-armed ghost puts the
            // second one where the player looks: on top of the first.
            Assert.Contains("2:plasticpotx1", Section(output, 0));
            Assert.Contains("2:- 3:wallshelfx1", Section(output, 1));
            string[] pots = Furniture(output, "plasticpot");
            Assert.Equal(2, pots.Length);
            Assert.Contains(pots, l => l.Contains("at (0.00,0.00,2.50)") && l.Contains("property=tacoticklers"));
            Assert.Contains(pots, l => l.Contains("at (0.00,1.00,2.50)") && l.Contains("property=tacoticklers"));
            // The wall shelf is created directly too, at its ghost.
            Assert.Single(Furniture(output, "wallshelf"), l => l.Contains("surface=Wall"));
            Assert.Contains("2:- 3:- ", Section(output, 2));
        }

        [Fact]
        public void WithDirectPlaceOffTheGamesOwnRulesRefuseFurnitureOutsideAProperty()
        {
            string output = Run(World + "click \"Direct Place\"\nwait 2\nclick \"Direct Place\"\nwait 2\n" + CloseMenu
                + "key Alpha2\nwait 3\nclick\nwait 5\nstate\nfurniture\nquit\n");
            Assert.Contains("2:plasticpotx2", Section(output, 0));
            Assert.Empty(Furniture(output, "plasticpot"));
        }

        [Fact]
        public void GridSnapPutsTheGhostOnTheBackingGridsLatticeAndQuarterTurnsRotateIt()
        {
            // Walk a little so the ghost is off the lattice, turn it once with R, then place.
            string runDir = GameRun.NewRunDir();
            string output = Run(World + "click \"Grid Snap\"\nwait 2\n" + CloseMenu
                + "hold W\nwait 13\nrelease W\nkey Alpha2\nwait 3\nkey R\nwait 3\nclick\nwait 5\nstate\nfurniture\nquit\n", runDir);
            string pot = Assert.Single(Furniture(output, "plasticpot"));
            Match m = Regex.Match(pot, @"at \(([-\d.]+),([-\d.]+),([-\d.]+)\) yaw=(\d+) tile=\((\d+),(\d+)\) rot=(\d+)");
            float x = F(m.Groups[1].Value), z = F(m.Groups[3].Value);
            Assert.True(OnLattice(x, TacoX) && OnLattice(z, TacoZ), pot);
            Assert.InRange(z, 2.5f, 4f);
            Assert.Equal("90", m.Groups[4].Value);
            Assert.Equal("90", m.Groups[7].Value);
            // The grid origin is the nearest tile of the backing grid, clamped to its 12 × 12 tiles.
            Assert.Equal("11,0", m.Groups[5].Value + "," + m.Groups[6].Value);
            // Grid Snap turned Direct Place on as well, and both are on again in the next session.
            string next = Run("wait 3\nloadgame\nwait 30\nkey Insert\nwait 2\nclick \"World\"\nwait 2\nscreen\nquit\n", runDir);
            Assert.Contains("Toggle[x] \"Direct Place\"", next);
            Assert.Contains("Toggle[x] \"Grid Snap\"", next);
        }

        [Fact]
        public void GridEditorAsksForFurnitureThenFollowsTheMouseAndSpaceSavesTheAnchor()
        {
            string runDir = GameRun.NewRunDir();
            string output = Run(World + "click \"Grid Editor\"\nwait 2\nscreen\nclick \"Grid Snap\"\nwait 130\n" + CloseMenu
                + "key Alpha2\nwait 3\nkey Insert\nwait 2\nclick \"Grid Editor\"\nwait 3\nstate\nscreen\n"
                + "mouse 700 300\nwait 3\nkey Space\nwait 3\nstate\nwait 80\nstate\nclick\nwait 5\nfurniture\nquit\n", runDir);
            Assert.Contains("Button \"HOLD A FURNITURE\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"GRID EDITOR\"", GameRun.Section(output, "[screen]", 1));
            // Movement stays, jumping is locked while editing and for a moment after the confirm, then comes back.
            Assert.Contains("canMove=True canJump=False", Section(output, 0));
            Assert.Contains("canJump=False", Section(output, 1));
            Assert.Contains("canJump=True", Section(output, 2));
            string anchor = Store(runDir, ".GridSnapAnchor");
            Assert.StartsWith("UGLYMENU_GRID_SNAP_ANCHOR_V1", anchor);
            string[] offset = anchor.Split('\n')[1].Trim().Split('|');
            Assert.NotEqual("0|0", anchor.Split('\n')[1].Trim());
            // With Grid Snap the next piece lands on the lattice through the confirmed anchor.
            Match m = Regex.Match(Assert.Single(Furniture(output, "plasticpot")), @"at \(([-\d.]+),[-\d.]+,([-\d.]+)\)");
            Assert.True(OnLattice(F(m.Groups[1].Value), TacoX + F(offset[0])) && OnLattice(F(m.Groups[2].Value), TacoZ + F(offset[1])), anchor + " / " + m.Value);
        }

        [Fact]
        public void TheMenuKeyCancelsTheGridEditorWithoutSavingAnAnchor()
        {
            string runDir = GameRun.NewRunDir();
            string output = Run(World + "click \"Grid Snap\"\nwait 2\n" + CloseMenu + "key Alpha2\nwait 3\nkey Insert\nwait 2\n"
                + "click \"Grid Editor\"\nwait 3\nmouse 700 300\nwait 3\nkey Insert\nwait 3\nstate\nscreen\nquit\n", runDir);
            Assert.Contains("canJump=True", Section(output, 0));
            Assert.Contains("Label \"Grid Editor: cancelled.\"", output);
            Assert.Null(Store(runDir, ".GridSnapAnchor"));
        }

        [Fact]
        public void OutsideFurnitureComesBackAfterASaveAndReload()
        {
            string runDir = GameRun.NewRunDir();
            string first = Run(World + "click \"Direct Place\"\nwait 2\n" + CloseMenu + "key Alpha2\nwait 3\nclick\nwait 5\n"
                + "key Alpha3\nwait 3\nclick\nwait 5\nfurniture\nsave\nwait 30\nquit\n", runDir);
            string shelf = Assert.Single(Furniture(first, "wallshelf"));
            // The game's save holds the pot on its backing grid at an encoded (fake) coordinate...
            string row = OutsideRow(runDir);
            Assert.Contains("|plasticpot|", row);
            Assert.EndsWith("|50011|50000|0", row);
            // ...and the menu keeps its real pose, one v2 row of ten fields.
            string[] rows = Store(runDir, ".OutsideFurniture").Split('\n');
            Assert.Equal("UGLYMENU_OUTSIDE_FURNITURE_V2", rows[0]);
            Assert.All(rows.Skip(1).Where(r => r.Length > 0), r => Assert.Equal(10, r.Split('|').Length));
            Assert.Contains(rows, r => r.StartsWith(row.Split('|')[0] + "|G|plasticpot|0|0|2.5|"));
            Assert.Contains(rows, r => r.Contains("|S|wallshelf|"));

            string reloaded = Run("wait 3\nloadgame\nwait 60\nfurniture\nquit\n", runDir);
            // Loaded back: the coordinate is decoded onto the grid, and the piece is moved back to where it stood.
            Assert.Single(Furniture(reloaded, "plasticpot"), l => l.Contains("at (0.00,0.00,2.50)") && l.Contains("tile=(11,0)"));
            Assert.Equal(shelf, Assert.Single(Furniture(reloaded, "wallshelf")));
        }

        [Fact]
        public void ASprinklerPlacedOutsideWatersTheOutsidePotNextToItOnly()
        {
            // Two pots five metres apart and a sprinkler on the second: all three sit on the same backing tile.
            string output = Run("wait 3\nloadgame\nwait 5\ngive sprinkler 1\nkey Insert\nwait 2\nclick \"World\"\nwait 2\nclick \"Direct Place\"\nwait 2\n"
                + CloseMenu + "key Alpha2\nwait 3\nclick\nwait 5\nhold W\nwait 90\nrelease W\nwait 3\nclick\nwait 5\nkey Alpha5\nwait 3\nclick\nwait 5\n"
                + "sprinklers\nfurniture\nquit\n");
            Assert.Contains("[sprinkler] watered 1 pot(s)", output);
            string[] pots = Furniture(output, "plasticpot");
            Assert.Contains(pots, l => l.Contains("at (0.00,0.00,2.50)") && l.Contains("water=0.0"));
            Assert.Contains(pots, l => l.Contains(",7.43)") && l.Contains("water=1.0"));
            Assert.Single(Furniture(output, "sprinkler"), l => l.Contains(",1.00,7.43)"));
        }

        [Fact]
        public void RvRepairModeIsKeptPerSaveAndReappliedOnLoad()
        {
            string runDir = GameRun.NewRunDir();
            // Destroy the RV and save the game, then repair it without saving again.
            string first = Run(World + "click \"RV Repair Mode\"\nwait 3\nstate\nsave\nwait 30\nclick \"RV Repair Mode\"\nwait 3\nstate\nquit\n", runDir);
            Assert.Contains("rvDestroyed=True", Section(first, 0));
            Assert.Contains("rvDestroyed=False", Section(first, 1));
            Assert.Equal("REPAIRED=1", Store(runDir, ".RVRepair"));
            // The save loads a destroyed RV; the menu repairs it again.
            string second = Run("wait 3\nloadgame\nwait 2\nstate\nwait 100\nstate\nquit\n", runDir);
            Assert.Contains("rvDestroyed=True", Section(second, 0));
            Assert.Contains("rvDestroyed=False", Section(second, 1));
        }

        [Fact]
        public void FreezeTimeHoldsTheClockAndTheTimeScaleIsSetAndReset()
        {
            // Freeze for two seconds, move the clock by hours, unfreeze; then set the scale from its slider and reset it.
            string output = Run(World + ScrollToTime + "click \"Freeze Time\"\nwait 120\nstate\nclick \"+1 HOUR\"\nwait 2\nstate\n"
                + "click \"-1 HOUR\"\nwait 2\nclick \"-1 HOUR\"\nwait 2\nstate\n"
                + "click \"Freeze Time\"\nwait 2\nmouse 320 393\nclick\nwait 2\nmouse 588 395\nclick\nwait 2\nstate\n"
                + "click \"RESET TIME SCALE\"\nwait 2\nstate\nquit\n");
            Assert.Contains("time=0700", Section(output, 0));
            Assert.Contains("time=0800", Section(output, 1));
            Assert.Contains("time=0600", Section(output, 2));
            Assert.Matches(@"timescale=1\.\d+ ", Section(output, 3));
            Assert.Contains("timescale=1 ", Section(output, 4));
        }

        [Fact]
        public void WorldTimeSetTakesTheSliderValueAsHhmm()
        {
            // Click the World Time slider, then its SET button.
            string output = Run(World + ScrollToTime + "mouse 750 393\nclick\nwait 2\nscreen\nmouse 989 395\nclick\nwait 1\nstate\nquit\n");
            int shown = int.Parse(Regex.Match(GameRun.Section(output, "[screen]"), @"HorizontalSlider ""(\d+)"" \(6\d\d,383,").Groups[1].Value);
            // Hours and minutes out of range are clamped by the game (e.g. 363 is 03:59).
            int hhmm = Math.Min(shown / 100, 23) * 100 + Math.Min(shown % 100, 59);
            Assert.Contains("time=" + hhmm.ToString("0000"), Section(output, 0));
        }

        [Fact]
        public void RainingCashAndTheVendingPrinterDropCashPickups()
        {
            string output = Run(World + ScrollToTime + "scroll -5\nwait 2\nclick \"Raining Cash ($10)\"\nwait 45\npickups\n"
                + "click \"Raining Cash ($10)\"\nwait 2\nclick \"Vending Machine Money Printer\"\nwait 160\npickups\nquit\n");
            // Rain: a $10 bill every half second (two in 0.75 s); then the machine prints $10 at once and again two seconds
            // later (two in 2.7 s).
            Assert.Contains("[pickups] cash=2 value=20", output);
            Assert.Contains("[pickups] cash=4 value=40", output);
        }

        [Fact]
        public void UnlimitedAtmDepositClearsTheWeeklyDepositTotal()
        {
            string limited = Run("wait 3\nloadgame\nwait 5\ndeposit 400\nwait 2\ndeposit 50\nquit\n");
            Assert.Contains("[atm] deposit 50 accepted weekly=450", limited);
            string unlimited = Run(World + ScrollToTime + "scroll -5\nwait 2\nclick \"Unlimited ATM Deposit\"\nwait 2\ndeposit 400\nwait 2\ndeposit 50\nquit\n");
            Assert.Contains("[atm] deposit 50 accepted weekly=50", unlimited);
        }

        [Fact]
        public void TheHostPlacesAClientsRequestOnceAndAnswersIt()
        {
            string payload = "grid\nplasticpot\n5\n0\n5\n0\n0\n0\n1";
            string wire = "UGLYMENU_HC|REQ|" + B64("Friend") + "|1|FURNITURE_DIRECT_PLACE|" + B64(payload);
            string output = Run("wait 3\nloadgame\nwait 5\nlobby host\nlobby player Friend 4 4\nwait 60\n"
                + "lobby set UGLYMENU_HC_Friend_1 " + wire + "\nwait 60\nfurniture\n"
                // The same request again in another slot (same nonce) is not placed twice.
                + "lobby set UGLYMENU_HC_Friend_2 " + wire + "\nwait 60\nfurniture\n"
                + string.Concat(Enumerable.Range(0, 8).Select(i => "lobby get UGLYMENU_HC_to_Friend_" + i + "\n"))
                // A world command from the client: the host moves its clock.
                + "lobby set UGLYMENU_HC_Friend_3 UGLYMENU_HC|REQ|" + B64("Friend") + "|2|WORLD_SHIFT_TIME|" + B64("1") + "\nwait 30\nstate\nquit\n");
            // One pot at the requested point in each listing.
            Assert.Equal(2, Furniture(output, "plasticpot").Count(l => l.Contains("at (5.00,0.00,5.00)")));
            Assert.Matches(@"time=080\d", Section(output, 0));
            string reply = output.Split('\n').Single(l => l.StartsWith("[lobby] UGLYMENU_HC_to_Friend_") && l.Contains("APPLY")).Trim();
            string[] f = reply.Substring(reply.IndexOf('=') + 1).Split('|');
            Assert.Equal(new[] { "UGLYMENU_HC", "APPLY", B64("Friend"), "1", "FURNITURE_DIRECT_PLACE_OK", B64("plasticpot") }, f);
        }

        [Fact]
        public void AClientArmsTheRelayAndItsClickGoesToTheHost()
        {
            string presence = "UGLYMENU_HC|APPLY|" + B64("*") + "|0|UGLY_PRESENCE_LIST|" + B64("Host\nPlayer_Local");
            string output = Run("wait 3\nloadgame\nwait 5\nlobby client\nlobby player Host 6 6\nwait 40\n"
                + "key Insert\nwait 2\nclick \"World\"\nwait 2\nscreen\n"
                + "lobby set UGLYMENU_HC_Host_0 " + presence + "\nwait 30\nscreen\nclick \"Direct Place\"\nwait 2\nclick \"Grid Snap\"\nwait 2\n" + CloseMenu
                + "hold W\nwait 13\nrelease W\nkey Alpha2\nwait 5\nclick\nwait 5\nkey Insert\nwait 2\n" + ScrollToTime + "click \"+1 HOUR\"\nwait 2\n"
                + string.Concat(Enumerable.Range(0, 8).Select(i => "lobby get UGLYMENU_HC_Player_Local_" + i + "\n")) + "state\nquit\n");
            // Before the host's menu answers, the relay is greyed out; after, it (and its Grid Snap) can be armed.
            Assert.Contains("Toggle[ ] \"Direct Place (Host only)\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Toggle[ ] \"Direct Place\"", GameRun.Section(output, "[screen]", 1));
            string request = output.Split('\n').Single(l => l.Contains("|FURNITURE_DIRECT_PLACE|")).Trim();
            string[] f = request.Substring(request.IndexOf('=') + 1).Split('|');
            Assert.Equal("REQ", f[1]);
            Assert.Equal("Player_Local", Encoding.UTF8.GetString(Convert.FromBase64String(f[2])));
            // The ghost 2.5 m ahead of z=0.76 is snapped to the 0.5 m world lattice by the relay's Grid Snap.
            Assert.StartsWith("grid\nplasticpot\n0\n0\n3.5\n", Encoding.UTF8.GetString(Convert.FromBase64String(f[5])));
            // Nothing is built on the client itself, and its +1 HOUR went to the host as a request.
            Assert.Contains("2:plasticpotx2", Section(output, 0));
            Assert.Matches(@"time=070\d", Section(output, 0));
            Assert.Contains(output.Split('\n'), l => l.Contains("|REQ|" + B64("Player_Local") + "|") && l.Contains("|WORLD_SHIFT_TIME|" + B64("1")));
        }

        // ---- Rules ----

        [Fact]
        public void AVersionOneRowOfEightFieldsStillPlacesThePieceAndOtherRowsAreSkipped()
        {
            string runDir = GameRun.NewRunDir();
            Run(World + "click \"Direct Place\"\nwait 2\n" + CloseMenu + "key Alpha2\nwait 3\nclick\nwait 5\nsave\nwait 30\nquit\n", runDir);
            string guid = OutsideRow(runDir).Split('|')[0];
            // An older menu kept its own file: GUID and seven numbers. A nine-field row is not a known version.
            File.Delete(Path.Combine(runDir, "Sched1Menu_SaveData.txt"));
            File.WriteAllLines(Path.Combine(runDir, "Saves", "SaveGame_1", "UglyMenu_OutsideFurniture.txt"), new[]
            {
                "UGLYMENU_OUTSIDE_FURNITURE_V1",
                guid + "|9|0|2|0|9|9|1",
                guid + "|3|0|4|0|0|0|1",
            });
            string output = Run("wait 3\nloadgame\nwait 60\nfurniture\nquit\n", runDir);
            Assert.Single(Furniture(output, "plasticpot"), l => l.Contains("at (3.00,0.00,4.00)"));
        }

        [Fact]
        public void ACoordinateOutsideTheFakeWindowIsLoadedAsAnOrdinaryTile()
        {
            string runDir = GameRun.NewRunDir();
            Run(World + "click \"Direct Place\"\nwait 2\n" + CloseMenu + "key Alpha2\nwait 3\nclick\nwait 5\nsave\nwait 30\nquit\n", runDir);
            string file = Path.Combine(runDir, "Saves", "SaveGame_1", "Buildables.txt");
            string row = OutsideRow(runDir);
            string[] f = row.Split('|');
            // 51001 is past the decode window (49000–51000): the loader keeps it and no tile exists there.
            File.WriteAllText(file, File.ReadAllText(file).Replace(row, string.Join("|", f[0], f[1], f[2], "51001", "50000", f[5])));
            string output = Run("wait 3\nloadgame\nwait 60\nfurniture\nquit\n", runDir);
            Assert.Single(Furniture(output, "plasticpot"), l => l.Contains("tile=(51001,50000)"));
        }
    }
}
