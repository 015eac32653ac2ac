// The World Edit tab (model catalogue, placement preview, Delete Click, undo/restore, per-save persistence,
// the online lock) and the Teleport tab (quick teleports, saved locations, the full-screen Phone Map TP with its
// calibration), each driven through the game stand-in with the runner's commands.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>
    /// Each test boots the game with the mod, runs one command script and reads the numbered
    /// [state] and [screen] dumps. Tests that pass a run directory also check the files the mod
    /// wrote there.
    /// </summary>
    public class WorldEditTeleportTests
    {
        /// <summary>
        /// Loads a game, opens the menu with Insert and switches to World Edit, with waits between
        /// the steps.
        /// </summary>
        private const string WorldEdit = "wait 2\nloadgame\nwait 3\nkey Insert\nwait 2\nclick \"World Edit\"\nwait 2\n";
        /// <summary>
        /// Refresh starts the model scan, and the long wait lets it finish; the list test confirms
        /// this with the scan-complete message.
        /// </summary>
        private const string Scanned = WorldEdit + "click \"Refresh\"\nwait 30\n";
        private const string TeleportTab = "wait 2\nloadgame\nwait 3\nkey Insert\nwait 2\nclick \"Teleport\"\nwait 3\n";
        // Opens the full-screen map: Phone Map TP on, menu closed, the map key (C).
        private const string MapOpen = TeleportTab + "click \"Phone Map TP\"\nwait 1\nkey Insert\nwait 2\nkey C\nwait 10\n";
        // On the 1920x1080 screen the 512 px map sprite fills a 1026 px square centred at (960,540); the map covers
        // 400 m, so one metre is 2.565 px (x east, z north = up).
        private static string ScreenOf(float x, float z, float eastPx = 0f) => FormattableString.Invariant($"mouse {960f + x * 1026f / 400f + eastPx:F2} {540f - z * 1026f / 400f:F2}\n");

        /// <summary>
        /// Delegates to StartTests.Run, so these scripts use the same game and mod build.
        /// </summary>
        private static string Run(string script, string runDir = null) => StartTests.Run(script, runDir);
        /// <summary>
        /// Returns the text from the last state dump to the end of the output, so it reads the
        /// state after every step. With no dump, LastIndexOf gives -1 and Substring throws.
        /// </summary>
        private static string LastState(string output) => output.Substring(output.LastIndexOf("[state] scene=", StringComparison.Ordinal));

        /// <summary>
        /// Looks up one entry of the shared save-data file, whose lines are SECTION|base64
        /// key|base64 value. Base64 never contains '|', so Split('|')[2] is the whole value.
        /// Returns null when the key has no line.
        /// </summary>
        private static string StoreSection(string runDir, string key)
        {
            string b64Key = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
            string line = File.ReadAllLines(Path.Combine(runDir, "Sched1Menu_SaveData.txt")).FirstOrDefault(l => l.StartsWith("SECTION|" + b64Key + "|"));
            return line == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(line.Split('|')[2]));
        }

        [Fact]
        public void RefreshSearchAndPlaceSelectedWithThePreviewKeys()
        {
            // Search narrows the list; the wheel pushes the preview to 5 m, E turns it 15°, G drops it on the ground.
            string output = Run(Scanned + "mouse 500 221\nclick\ntype \"bench\"\nwait 2\nscreen\nclick \"Park Bench\"\nclick \"PLACE SELECTED\"\nwait 2\n"
                + "screen\nscroll 10\nkey E\nkey G\nwait 2\nclick\nwait 2\nstate\nquit\n");
            // Index 0 is the list after the bench search: it must show the bench and no longer
            // show the billboard.
            string list = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("World Edit: scan complete - 6 individual world models.", list);
            Assert.Contains("[gui] Button \"Park Bench\"", list);
            Assert.DoesNotContain("[gui] Button \"Billboard\"", list);
            Assert.Contains("Wheel = distance | Q/E = rotate | R = snap/free | G = ground snap | V = collision", GameRun.Section(output, "[screen]", 1));
            // A distance of 5 m along z and one E press of 15° give the logged copy Park
            // Bench@(0.0,0.0,5.0)/15.
            Assert.Contains("copies=1 Park Bench@(0.0,0.0,5.0)/15", output);
        }

        [Fact]
        public void RightClickCancelsAndDeleteLastRemovesTheLastPlacement()
        {
            // The right click cancels the preview, so the first dump shows no copy. Insert brings
            // the menu back before each further button click; the second placement is clicked into
            // the world, and DELETE LAST removes it.
            string output = Run(Scanned + "click \"Lamp Post\"\nclick \"PLACE SELECTED\"\nwait 2\nrclick\nwait 2\nstate\nscreen\n"
                + "key Insert\nwait 2\nclick \"PLACE SELECTED\"\nwait 2\nclick\nwait 2\nstate\nkey Insert\nwait 2\nclick \"DELETE LAST\"\nwait 2\nstate\nquit\n");
            Assert.Contains("copies=0", GameRun.Section(output, "[state] scene=", 0));
            Assert.DoesNotContain("WORLD EDIT - MODEL PLACEMENT", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("copies=1 Lamp Post@", GameRun.Section(output, "[state] scene=", 1));
            Assert.Contains("copies=0", GameRun.Section(output, "[state] scene=", 2));
        }

        [Fact]
        public void WithCollisionOnAPreviewInsideAnotherModelCannotBePlaced()
        {
            // 8.1 m ahead the trash can stands inside the billboard: V (collision) blocks it, V again lets it through.
            string output = Run(Scanned + "click \"Trash Can\"\nclick \"PLACE SELECTED\"\nwait 2\nscroll 19\nkey G\nkey V\nwait 2\nscreen\nclick\nwait 2\nstate\n"
                + "key V\nwait 2\nclick\nwait 2\nstate\nquit\n");
            Assert.Contains("[gui] Label \"COLLIDING WITH WALL / OBJECT\"", GameRun.Section(output, "[screen]"));
            Assert.Contains("[gui] Label \"Blocker: Map/Billboard\"", GameRun.Section(output, "[screen]"));
            // The first click happens with collision on and places nothing. After V turns
            // collision off, the same spot takes the copy.
            Assert.Contains("copies=0", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("copies=1 Trash Can@(0.0,0.0,8.1)/0", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void ADeleteStaysUndoableUntilTheGameSaves()
        {
            // Undo Delete right after DELETE LAST restores the lamp post. After the second delete
            // the game saves, and the later Undo Delete leaves zero copies.
            string output = Run(Scanned + "click \"Lamp Post\"\nclick \"PLACE SELECTED\"\nwait 2\nclick\nwait 2\nkey Insert\nwait 2\nclick \"DELETE LAST\"\nwait 2\n"
                + "click \"Undo Delete\"\nwait 2\nstate\nclick \"DELETE LAST\"\nwait 2\nsave\nwait 30\nclick \"Undo Delete\"\nwait 2\nstate\nquit\n");
            Assert.Contains("copies=1 Lamp Post@", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("copies=0", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void PlacedVendingMachineSellsACuke()
        {
            // Turned to face the player (12 x 15°), set 2.2 m ahead on the ground; then look down at it and press E.
            string output = Run(Scanned + "click \"VendingMachine\"\nclick \"PLACE SELECTED\"\nwait 2\nscroll 2\n" + string.Concat(Enumerable.Repeat("key E\n", 12))
                + "key G\nwait 2\nclick\nwait 5\nstate\nmouse 322.5 415\nwait 2\nkey E\nwait 5\nstate\nquit\n");
            // Twelve E presses at 15° each make the 180° turn. The cash in the first dump is the
            // amount before the purchase.
            Assert.Contains("copies=1 VendingMachine@(0.0,0.0,2.2)/180", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("cash=500 ", GameRun.Section(output, "[state] scene=", 0));
            // The E press on the machine takes 2 from the 500, so the sale goes through the placed
            // copy.
            Assert.Contains("cash=498 ", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void SelectLookedAtPicksTheModelUnderTheCrosshair()
        {
            // The spawn point looks north at the billboard.
            string output = Run(WorldEdit + "click \"SELECT LOOKED AT\"\nwait 2\nscreen\nquit\n");
            Assert.Contains("World Edit selected crosshair model: Billboard", output);
            Assert.Contains("[gui] Label \"Selected: Billboard\"", output);
            // Picked while the scan still runs, it stays selected when the finished scan sorts the list.
            string early = Run("wait 2\nloadgame\nwait 3\nkey Insert\nwait 2\nclick \"World Edit\"\nclick \"SELECT LOOKED AT\"\nwait 30\nscreen\nquit\n");
            Assert.Contains("World Edit: scan complete - 6 individual world models.", early);
            Assert.Contains("[gui] Label \"Selected: Billboard\"", early);
        }

        [Fact]
        public void DeleteClickHidesTheLookedAtModelUndoAndRestoreAllBringItBack()
        {
            // Four dumps: Delete Click hides the billboard, Undo Delete shows it, another click
            // hides it, and Restore All shows it again. Insert reopens the menu between the
            // clicks.
            string output = Run(WorldEdit + "click \"DELETE CLICK\"\nwait 2\nclick\nwait 2\nstate\nkey Insert\nwait 2\nclick \"Undo Delete\"\nwait 2\nstate\n"
                + "key Insert\nwait 2\nclick\nwait 2\nstate\nkey Insert\nwait 2\nclick \"Restore All\"\nwait 2\nstate\nquit\n");
            Assert.Contains("map=Billboard(off)", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("map=Billboard(on)", GameRun.Section(output, "[state] scene=", 1));
            Assert.Contains("map=Billboard(off)", GameRun.Section(output, "[state] scene=", 2));
            Assert.Contains("map=Billboard(on)", GameRun.Section(output, "[state] scene=", 3));
        }

        [Fact]
        public void PlacedAndDeletedModelsSurviveASaveAndReload()
        {
            string dir = GameRun.NewRunDir();
            // Deletes the billboard, turns Delete Click off (its button then reads DELETE CLICK:
            // ON) and rescans. It then places a trash can turned back one step by Q, hence 345° at
            // the 1.5 m reached with no wheel step. Finally it saves, leaves to the menu and
            // reloads with a long wait.
            string output = Run(WorldEdit + "click \"DELETE CLICK\"\nwait 2\nclick\nwait 2\nkey Insert\nwait 2\nclick \"DELETE CLICK: ON\"\nclick \"Refresh\"\nwait 30\n"
                + "click \"Trash Can\"\nclick \"PLACE SELECTED\"\nwait 2\nkey Q\nkey G\nwait 2\nclick\nwait 2\nstate\nsave\nwait 30\nexitmenu\nwait 10\nloadgame\nwait 150\nstate\nquit\n", dir);
            Assert.Contains("map=Billboard(off),Park Bench(on),Lamp Post(on),Trash Can(on),ATM(on),VendingMachine(on) copies=1 Trash Can@(0.0,0.0,1.5)/345", GameRun.Section(output, "[state] scene=", 0));
            // After the reload the same hidden billboard and the same copy must be back, read from
            // the last dump.
            Assert.Contains("map=Billboard(off),Park Bench(on),Lamp Post(on),Trash Can(on),ATM(on),VendingMachine(on) copies=1 Trash Can@(0.0,0.0,1.5)/345", LastState(output));

            // The per-save file: header, the save's identity, then MODEL|b64 path|b64 name|position|rotation.
            string[] lines = File.ReadAllLines(Path.Combine(dir, "Saves", "SaveGame_1", "UglyMenu_WorldEditPlacedModels.txt"));
            Assert.Equal("UGLYMENU_WORLD_EDIT_PLACED_MODELS_V1", lines[0]);
            Assert.StartsWith("SAVE_IDENTITY|", lines[1]);
            string[] model = lines[2].Split('|');
            // MODEL, the path and the name take three fields, which leaves seven for position and
            // rotation.
            Assert.Equal(10, model.Length);
            Assert.Equal("MODEL", model[0]);
            Assert.Equal("Map/Trash Can", Encoding.UTF8.GetString(Convert.FromBase64String(model[1])));
            Assert.Equal("Trash Can", Encoding.UTF8.GetString(Convert.FromBase64String(model[2])));
            // The deleted billboard is kept under a global key in the shared save-data file, not
            // in the per-save file.
            Assert.Contains("Map/Billboard", StoreSection(dir, "GLOBAL.WorldEditDeletedModels"));
        }

        [Fact]
        public void WorldEditIsLockedOnlineAndShowsDeletedModelsAgain()
        {
            // Hosting a lobby takes the game online, and the tab's button is then labelled World
            // Edit (Offline).
            string output = Run(WorldEdit + "click \"DELETE CLICK\"\nwait 2\nclick\nwait 2\nlobby host\nwait 30\nstate\nkey Insert\nwait 2\nclick \"World Edit (Offline)\"\nwait 2\nscreen\nquit\n");
            // Online, the deleted billboard is shown again and the tab offers no placement
            // controls.
            Assert.Contains("map=Billboard(on)", LastState(output));
            Assert.Contains("WORLD EDIT DISABLED ONLINE", GameRun.Section(output, "[screen]"));
            Assert.DoesNotContain("PLACE SELECTED", GameRun.Section(output, "[screen]"));
        }

        [Fact]
        public void QuickTeleportsGoToTheDeadDropAndTheOngoingDeal()
        {
            string output = Run(TeleportTab + "click \"COLLECT DEAD DROP\"\nwait 2\nstate\nclick \"ONGOING DEAL\"\nwait 2\nstate\nquit\n");
            // Both quick teleports set y to 0.50, while the map click tested below sets y to 0.00.
            Assert.Contains("player=(12.00,0.50,-30.00)", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("player=(6.00,0.50,12.00)", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void DeletedSavedLocationStaysGoneAfterRestart()
        {
            string dir = GameRun.NewRunDir();
            // Clicks the name field by its position, saves Home at the current spot, dumps the
            // screen, then deletes the entry. The shared directory carries the result into the
            // second run.
            string first = Run(TeleportTab + "mouse 600 472\nclick\ntype \"Home\"\nclick \"SAVE\"\nwait 2\nscreen\nclick \"DELETE\"\nwait 2\nquit\n", dir);
            Assert.Contains("Home  [SAVED]", GameRun.Section(first, "[screen]"));
            string output = Run(TeleportTab + "screen\nquit\n", dir);
            Assert.DoesNotContain("Home", GameRun.Section(output, "[screen]"));
            // The save's list of saved teleports is kept, now empty.
            string[] section = File.ReadAllLines(Path.Combine(dir, "Sched1Menu_SaveData.txt")).Select(l => l.Split('|'))
                .Where(p => p.Length == 3 && Encoding.UTF8.GetString(Convert.FromBase64String(p[1])).EndsWith(".CustomTeleports")).Single();
            // Single() fails the test unless exactly one three-field line has a key ending in
            // .CustomTeleports. Only three-field lines are decoded, so other lines never reach
            // FromBase64String.
            Assert.Equal("", Encoding.UTF8.GetString(Convert.FromBase64String(section[2])));
        }

        private static float Value(string line, string key)
        {
            // Checks the key prefix so that each line must hold the expected value, then parses
            // the rest with the invariant culture, so 4.99 reads the same under any locale.
            Assert.StartsWith(key, line);
            return float.Parse(line.Substring(key.Length), System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void PhoneMapShowsMarkersAndAClickTeleportsThere()
        {
            // ScreenOf(20, -20) gives mouse 1011.30 591.30, because 20 m is 51.30 px east of 960
            // and 51.30 px down from 540.
            string output = Run(MapOpen + "screen\n" + ScreenOf(20f, -20f) + "click\nwait 40\nstate\nscreen\nquit\n");
            string map = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("CLICK MAP TO TELEPORT  |  PRESS C TO CLOSE", map);
            // Gas-Mart stands at (50, 0): its label is centred 128 px east of the map centre.
            Assert.Contains("[gui] Label \"Gas-Mart\" (1057,512,63,18)", map);
            Assert.Contains("[gui] Label \"Motel Room\"", map);
            // The click lands on the ground at the clicked point; the map closes and gives the input back.
            string state = LastState(output);
            Assert.Contains("player=(20.00,0.00,-20.00) canMove=True canJump=True", state);
            Assert.DoesNotContain("CLICK MAP TO TELEPORT", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void TheRebindableMapKeyOpensAndClosesTheMapAndTheInfoBarNamesIt()
        {
            // In Settings the script clicks the button showing C and presses M, which rebinds the
            // map key. The asserts then expect M to open and close the map and the info bar to
            // name it.
            string output = Run("wait 2\nloadgame\nwait 3\nkey Insert\nwait 2\nclick \"Settings\"\nwait 1\nclick \"C\"\nwait 1\nkey M\nwait 1\nclick \"Settings\"\n"
                + "wait 1\nclick \"Teleport\"\nwait 2\nclick \"Phone Map TP\"\nwait 1\nkey Insert\nwait 2\nkey M\nwait 5\nscreen\nstate\nkey M\nwait 5\nscreen\nstate\nquit\n");
            Assert.Contains("CLICK MAP TO TELEPORT  |  PRESS M TO CLOSE", GameRun.Section(output, "[screen]", 0));
            // While the map is open the player stands still; closing it gives movement, look and the hotbar back.
            Assert.Contains("canMove=False canJump=False", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("hotbarEnabled=False", GameRun.Section(output, "[state] scene=", 0));
            Assert.DoesNotContain("CLICK MAP TO TELEPORT", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("canMove=True canJump=True", GameRun.Section(output, "[state] scene=", 1));
            Assert.Contains("hotbarEnabled=True", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void RecalibrationFitsTwoClicksAndSaveAndDefaultKeepItsFile()
        {
            // Both clicks are 10 px east of where the player stands: the fit keeps scale 1 and moves x by 5 map pixels.
            string dir = GameRun.NewRunDir();
            // The first click is taken at the player's spot (0,0) and the second after the
            // dead-drop teleport to (12,-30), both 10 screen px east. At 1026/512 screen px per
            // map px, 10 px is about 4.99 map px, which is the asserted ox.
            string output = Run(MapOpen + "click \"RECALIBRATE\"\nwait 2\n" + ScreenOf(0f, 0f, 10f) + "click\nwait 2\nkey C\nwait 2\nkey Insert\nwait 2\n"
                + "click \"COLLECT DEAD DROP\"\nwait 2\nkey Insert\nwait 2\nkey C\nwait 10\n" + ScreenOf(12f, -30f, 10f) + "click\nwait 2\nclick \"SAVE\"\nwait 2\nquit\n", dir);
            // The saved calibration is four lines, sx, ox, sy and oy, each read back by Value.
            string file = Path.Combine(dir, "UserData", "UglyMenu", "MapTpCalibration.txt");
            string[] saved = File.ReadAllLines(file);
            Assert.Equal(1f, Value(saved[0], "sx="), 3);
            Assert.Equal(4.99f, Value(saved[1], "ox="), 2);
            Assert.Equal(1f, Value(saved[2], "sy="), 3);
            Assert.Equal(0f, Value(saved[3], "oy="), 2);

            // The second run reuses the directory. The screen first reports the saved calibration,
            // then DEFAULT loads the built-in one and removes the file.
            string again = Run(MapOpen + "screen\nclick \"DEFAULT\"\nwait 2\nscreen\nquit\n", dir);
            Assert.Contains("Saved custom calibration is active.", GameRun.Section(again, "[screen]", 0));
            Assert.Contains("[gui] Label \"CUSTOM\"", GameRun.Section(again, "[screen]", 0));
            Assert.Contains("Loaded default map calibration.", GameRun.Section(again, "[screen]", 1));
            Assert.False(File.Exists(file));
        }
    }
}
