/*
 * Runs ModMenu.WristMenu in the Bonelab game build, with LabFusion loaded first when fusion is
 * set, and plays it like a headset user. Scripts place hands, push sticks, triggers and grips, and
 * touch tiles by label. The tests check "[screen]" dumps and "[state]" lines (pelvis position and
 * velocity, health, spawned objects), fusion status and the saved preferences. Tap and Open build
 * the gesture that shows the menu, and Touch, Number, PelvisY and Pill are the shared helpers.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mods.Tests;
using Xunit;

namespace ModMenu.WristMenu.Tests
{
    /// <summary>The wrist menu driven through the game stand-in, as a player in the headset would.</summary>
    public class WristMenuTests
    {
        /// <summary>
        /// Every script gets "quit" added so the run ends. With fusion, LabFusion is listed before
        /// the menu.
        /// </summary>
        private static string Run(string script, bool fusion = false, string runDir = null)
        {
            var mods = fusion
                ? new[] { GameRun.Built("stubs/Games/Bonelab.LabFusion", "LabFusion"), GameRun.Built("src/ModMenu.WristMenu", "ModMenu.WristMenu") }
                : new[] { GameRun.Built("src/ModMenu.WristMenu", "ModMenu.WristMenu") };
            return GameRun.Run(GameRun.Built("stubs/Games/Bonelab", "Bonelab"), mods, script + "quit\n", runDir);
        }

        /// <summary>One tap: hands together, then apart.</summary>
        private const string Tap = "hand left -0.03 0.2 0.3\nhand right 0.03 0.2 0.3\nwait 3\nhand left -0.3 0.2 0.3\nhand right 0.3 0.2 0.3\nwait 3\n";
        /// <summary>
        /// Two taps in a row open the menu, then both hands move down and apart before any tile is
        /// touched.
        /// </summary>
        private const string Open = Tap + Tap + "hand left -0.25 -0.1 0.15\nhand right 0.25 -0.1 0.15\nwait 2\n";

        /// <summary>
        /// Repeats the touch command the given number of times. A stepper of "+" or "-" picks that
        /// side of a stepper row, so Touch("Amount", 2, "+") presses plus twice.
        /// </summary>
        private static string Touch(string label, int times = 1, string stepper = null) =>
            string.Concat(Enumerable.Repeat("touch right \"" + label + "\"" + (stepper != null ? " " + stepper : "") + "\n", times));

        /// <summary>
        /// Parses the first capture group with the invariant culture. When the pattern does not
        /// match, the group is empty and float.Parse throws, which fails the test.
        /// </summary>
        private static float Number(string text, string pattern) =>
            float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes the y value from the first "pelvis (x, y," in the text.
        /// </summary>
        private static float PelvisY(string state) => Number(state, @"pelvis \([-\d.]+, ([-\d.]+),");

        /// <summary>The text on the line after a row's label (a toggle's pill).</summary>
        private static string Pill(string screen, string row)
        {
            // Lines are trimmed so that the "[ugui] Text" prefix can be matched at the start.
            var lines = screen.Split('\n').Select(l => l.Trim()).ToList();
            int i = lines.FindIndex(l => l.StartsWith("[ugui] Text \"" + row));
            return Regex.Match(lines[i + 1], "Text \"(\\w+)\"").Groups[1].Value;
        }

        // ---- Jobs ----

        [Fact]
        public void DoubleHandTapOpensAndClosesTheMenu()
        {
            // A second pair of taps closes the menu again.
            string output = Run(Open + "screen\n" + Tap + Tap + "screen\n");
            Assert.Contains("Text \"MOD MENU\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Text \"Settings\"", GameRun.Section(output, "[screen]", 0));
            Assert.DoesNotContain("MOD MENU", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void FingertipPushAndDwellPressButtons()
        {
            // Touching Player opens that page, where Fly speed shows. Pointing at "< Home" and
            // holding still presses it by dwell, which brings back the home hint.
            string output = Run(Open + Touch("Player") + "screen\npoint right \"< Home\"\nwait 40\nscreen\n");
            Assert.Contains("Text \"Fly speed\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Touch a tile with your fingertip", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void FlyMovesTheRigAndZeroGravityKeepsItAloft()
        {
            // Gravity goes down ten steps, Fly is switched on, and the stick lifts the rig before
            // Fly is switched off. The rig is still above 3 afterwards. Raising gravity ten steps
            // then brings it back down to about 1.
            string output = Run(Open + Touch("Player") + Touch("Gravity", 10, "-") + Touch("Fly") +
                                "stick right 0 1\nwait 30\nstick right 0 0\n" + Touch("Fly") + "wait 60\nstate\n" +
                                Touch("Gravity", 10, "+") + "wait 90\nstate\n");
            // The section text gets "pelvis" put back in front so that PelvisY's pattern can find
            // the position.
            Assert.True(PelvisY("pelvis" + GameRun.Section(output, "[state] pelvis", 0)) > 3f);
            Assert.Equal(1f, PelvisY("pelvis" + GameRun.Section(output, "[state] pelvis", 1)), 2);
        }

        [Fact]
        public void FlapFlightLiftsOnADownStroke()
        {
            // Both hands raised and then swept down in one stroke lift the pelvis above 1.5.
            string output = Run(Open + Touch("Player") + Touch("Flap flight") + "hand left -0.4 0.5 0\nhand right 0.4 0.5 0\nwait 10\n" +
                                "hand left -0.4 -0.2 0\nhand right 0.4 -0.2 0\nwait 10\nstate\n");
            Assert.True(PelvisY(output) > 1.5f);
        }

        [Fact]
        public void StrengthScalesJumpPower()
        {
            // Two plus presses show "Strength x2", and the jump power reads 10.00.
            string output = Run(Open + Touch("Player") + Touch("Strength", 2, "+") + "screen\nstate\n");
            Assert.Contains("Text \"Strength x2\"", output);
            Assert.Contains("[state] jump power 10.00", output);
        }

        [Fact]
        public void ScaleSetsFusionAvatarHeight()
        {
            // Four plus presses show x2, and Fusion's avatar height of 1.76 m is shown at 3.52 m,
            // which is 1.76 × 2.
            string output = Run(Open + Touch("Player") + Touch("Scale", 4, "+") + "screen\nstate\n", fusion: true);
            Assert.Contains("Text \"Size x2 (Fusion height)\"", output);
            Assert.Contains("avatar Strong height 1.76 m, shown at 3.52 m", output);
        }

        [Fact]
        public void PeeStreamsWhileBIsHeld()
        {
            // Holding JoystickButton1, the B button, builds up more than eight spheres. Some time
            // after release the count is back to two.
            string output = Run(Open + Touch("Player") + Touch("Pee (hold B)") +
                                "hold JoystickButton1\nwait 40\nstate\nrelease JoystickButton1\nwait 120\nstate\n");
            Assert.True(Number(GameRun.Section(output, "[state] pelvis", 0), @"primitives Sphere x(\d+)") > 8);
            Assert.Equal(2f, Number(GameRun.Section(output, "[state] pelvis", 1), @"primitives Sphere x(\d+)"));
        }

        [Fact]
        public void GodModeKeepsHealth()
        {
            // Damage of 30 leaves health at 100 while God mode is on. After it is switched off the
            // same damage brings health to 70.
            string output = Run(Open + Touch("Combat") + Touch("God mode") + "damage 30\nwait 20\nstate\n" +
                                Touch("God mode") + "damage 30\nstate\n");
            Assert.Contains("[state] health 100/100 Invincible", GameRun.Section(output, "[state] pelvis", 0));
            Assert.Contains("[state] health 70/100 Mortal", GameRun.Section(output, "[state] pelvis", 1));
        }

        [Fact]
        public void InfiniteAmmoRefillsNearbyMagazine()
        {
            // The first state, taken before the menu opens, shows the magazine at 2/8. After
            // Infinite ammo is switched on it reads 8/8, and the page reports one magazine nearby.
            string output = Run("state\n" + Open + Touch("Combat") + Touch("Infinite ammo") + "wait 20\nstate\nscreen\n");
            Assert.Contains("M1911 at (-0.35, 0.97, 0.70) velocity (0.00, 0.00, 0.00), magazine 2/8", GameRun.Section(output, "[state] pelvis", 0));
            Assert.Contains("magazine 8/8", GameRun.Section(output, "[state] pelvis", 1));
            Assert.Contains("Ammo: 1 mags, 1 near", output);
        }

        [Fact]
        public void PunchFlingPushesAProp()
        {
            // The right hand is raised, then driven forward and down through the box. The hit
            // leaves the box moving along z faster than 2.
            string output = Run(Open + Touch("Combat") + Touch("Punch fling") +
                                "hand right 0.35 0.5 0.1\nwait 30\nhand right 0.35 0.05 0.7\nwait 2\nstate\nscreen\n");
            Assert.True(Number(output, @"Cardboard Box at [^\n]* velocity \([-\d.]+, [-\d.]+, ([-\d.]+)\)") > 2f);
            Assert.Contains("Text \"Punch: hit an object\"", output);
        }

        [Fact]
        public void VoidShooterFiresTheProjectileOnTrigger()
        {
            // A full left trigger spawns one Void Energy Ball, moving along negative x faster than
            // 5.
            string output = Run(Open + Touch("Combat") + Touch("Void shooter") + "trigger left 1\nwait 20\nstate\n");
            Assert.Contains("[state] spawned 1: Void Energy Ball x1", output);
            Assert.True(Number(output, @"  Void Energy Ball at [^\n]* velocity \(([-\d.]+),") < -5f);
        }

        [Fact]
        public void ClawsHoldABladeAndSwordFistThrowsSwords()
        {
            // Gripping with Claws on spawns a Katana. Turning on Sword fist shows Claws as OFF,
            // and the next grip throws a Laser Sword out past x -0.8. The coordinate fragment in
            // "Claws\" (776" narrows the match to a single Claws text.
            string output = Run(Open + Touch("Claws") + Touch("Claws") + "grip left 1\nwait 30\nstate\ngrip left 0\nwait 30\n" +
                                Touch("Sword fist") + "screen\ngrip left 1\nwait 30\nstate\n");
            Assert.Contains("[state] spawned 1: Katana x1", output);
            string screen = GameRun.Section(output, "[screen]", 0);
            Assert.Equal("OFF", Pill(screen, "Claws\" (776"));
            Assert.Equal("ON", Pill(screen, "Sword fist\""));
            Assert.Contains("[state] spawned 1: Laser Sword x1", output);
            Assert.True(Number(output, @"  Laser Sword at \(([-\d.]+),") < -0.8f);
        }

        [Fact]
        public void SpawnPlacesThePickedItemInFront()
        {
            // A picked item spawns once, at x 0 and a height between 1 and 2.
            string output = Run(Open + Touch("Spawn") + Touch("Laser Sword") + "screen\nstate\n");
            Assert.Contains("Text \"Spawned: Laser Sword\"", output);
            Assert.Contains("[state] spawned 1: Laser Sword x1", output);
            Assert.Contains("Laser Sword at (0.00, 1.", output);
        }

        [Fact]
        public void SpawnAmountFillsAGridAndStopSpawningStops()
        {
            // Two plus presses give a grid of ten ducks. The later, larger batch is stopped
            // partway, and the count stays the same in the state taken after a further wait, so no
            // more ducks spawn once it is stopped.
            string output = Run(Open + Touch("Spawn") + Touch("Amount", 2, "+") + Touch("Rubber Duck") + "wait 60\nstate\n" +
                                Touch("Amount", 6, "+") + Touch("Rubber Duck") + "wait 20\n" + Touch("Stop spawning") + "state\nwait 30\nstate\nscreen\n");
            Assert.Contains("[state] spawned 10: Rubber Duck x10", GameRun.Section(output, "[state] pelvis", 0));
            Assert.Contains("Rubber Duck at (-1.35, 0.05, 1.50)", output);
            int stopped = (int)Number(GameRun.Section(output, "[state] pelvis", 1), @"spawned (\d+)");
            Assert.InRange(stopped, 40, 900);
            Assert.Contains("[state] spawned " + stopped + ":", GameRun.Section(output, "[state] pelvis", 2));
            Assert.Contains("Text \"Stopped spawning\"", output);
        }

        [Fact]
        public void SearchWithTheOnScreenKeyboard()
        {
            // Touching D and U on the keyboard types "du", which leaves one spawnable, the Rubber
            // Duck.
            string output = Run(Open + Touch("Spawn") + Touch("Search") + Touch("D") + Touch("U") + Touch("Done") + "screen\n");
            Assert.Contains("Text \"Spawn: du\"", output);
            Assert.Contains("Text \"Rubber Duck\"", output);
            Assert.Contains("Text \"Spawnables: 1\"", output);
        }

        [Fact]
        public void AvatarPickSwapsTheAvatar()
        {
            // Picking Robot swaps in a 2.10 m avatar, and "Show stock content" brings the avatar
            // count to 4.
            string output = Run(Open + Touch("Avatars") + Touch("Robot") + "state\n" + Touch("Show stock content") + "screen\n");
            Assert.Contains("[state] avatar Robot height 2.10 m", output);
            Assert.Contains("Text \"Avatars: 4\"", output);
        }

        [Fact]
        public void OnlinePageActionsGoThroughFusion()
        {
            // The random name shown on the page must match the nickname in Fusion's status. The
            // lobby turns private, and the test ping comes back to this player, with two players
            // counted.
            string output = Run("fusion host\n" + Open + Touch("Online") + Touch("Random Fusion name") + "screen\n" +
                                Touch("Make lobby private") + "screen\n" + Touch("Send test ping to other players") + "wait 2\n" +
                                Touch("Refresh status") + "screen\nfusion status\n", fusion: true);
            string name = Regex.Match(GameRun.Section(output, "[screen]", 0), "Text \"Name: (\\w+)\"").Groups[1].Value;
            Assert.NotEqual("", name);
            Assert.Contains("Text \"Lobby privacy: Private\"", GameRun.Section(output, "[screen]", 1));
            string last = GameRun.Section(output, "[screen]", 2);
            Assert.Contains("Text \"Test ping received from another player!\"", last);
            Assert.Contains("Text \"In lobby: yes, host, 2 players   Other bodies seen: 1\"", last);
            Assert.Contains("Text \"Got: punch/ping 1 (hit me 0)\"", last);
            Assert.Contains("privacy Private; nickname \"" + name + "\"", output);
        }

        [Fact]
        public void RemotePunchFlingComesBackThroughTheLoopback()
        {
            // A punch into empty space ahead goes out through Fusion and is delivered back to this
            // player. It pushes the pelvis along z faster than 1 and shows "You got punched!".
            string punch = Touch("Punch fling") + "hand right 0 0.5 0.6\nwait 30\nhand right 0 0.1 1.0\nwait 1\nstate\n";
            string output = Run("fusion host\n" + Open + Touch("Combat") + punch + "screen\nfusion status\n", fusion: true);
            Assert.Contains("Text \"You got punched!\"", output);
            Assert.True(Number(output, @"pelvis [^\n]* velocity \([-\d.]+, [-\d.]+, ([-\d.]+)\)") > 1f);
            Assert.Contains("relayed 1, delivered 1", output);
        }

        [Fact]
        public void ThemeIsSavedAndComesBackAfterRestart()
        {
            string dir = GameRun.NewRunDir();
            // Both runs share one directory, so the second run reads the preferences file the
            // first one saved. Turning off fingertip dots leaves no spheres, and the saved theme
            // is shown selected when the menu opens again.
            string first = Run(Open + Touch("Settings") + Touch("Show fingertip dots") + Touch("Graffiti") + "screen\nstate\n", runDir: dir);
            Assert.DoesNotContain("primitives Sphere", first);
            Assert.Contains("Text \"Theme: Graffiti\"", first);
            Assert.DoesNotContain("[WARNING]", first);
            Assert.Contains("Theme = 6", File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg")));
            string output = Run(Open + Touch("Settings") + "screen\n", runDir: dir);
            Assert.Contains("Text \"[Graffiti]\"", output);
        }

        // ---- Rules underneath ----

        [Fact]
        public void TapsMoreThanASecondApartDoNotOpenTheMenu()
        {
            // The wait between the two taps puts them too far apart to count as one open gesture.
            string output = Run(Tap + "wait 40\n" + Tap + "screen\n");
            Assert.DoesNotContain("MOD MENU", output);
        }

        [Fact]
        public void OnlineSpawnsAreCappedAt25AndSynced()
        {
            // In a lobby a large batch stops at 25 spawns, each synced, and the status text
            // reports the limit.
            string output = Run("fusion host\n" + Open + Touch("Spawn") + Touch("Amount", 5, "+") + Touch("Rubber Duck") +
                                "wait 240\nstate\nscreen\nfusion status\n", fusion: true);
            Assert.Contains("[state] spawned 25: Rubber Duck x25", output);
            Assert.Contains("Text \"Spawned 25 (limit): Rubber Duck\"", output);
            Assert.Contains("synced spawns 25", output);
        }

        [Fact]
        public void OfflineSpawnsAreCappedAt1000()
        {
            // Offline, eight plus presses reach the cap of 1000, and the long wait gives the whole
            // batch time to finish spawning.
            string output = Run(Open + Touch("Spawn") + Touch("Amount", 8, "+") + Touch("Rubber Duck") + "wait 600\nstate\nscreen\n");
            Assert.Contains("[state] spawned 1000: Rubber Duck x1000", output);
            Assert.Contains("Text \"Spawned 1000: Rubber Duck\"", output);
        }

        [Fact]
        public void FlingFromOthersIsIgnoredWhenNotAllowed()
        {
            // With "Let others punch-fling me" turned off in Settings, the punch is still relayed
            // and delivered, but the pelvis does not move and no message shows.
            string output = Run("fusion host\n" + Open + Touch("Settings") + Touch("Let others punch-fling me") + Touch("< Home") +
                                Touch("Combat") + Touch("Punch fling") + "hand right 0 0.5 0.6\nwait 30\nhand right 0 0.1 1.0\nwait 1\nstate\nfusion status\n",
                                fusion: true);
            Assert.Contains("velocity (0.00, 0.00, 0.00)", GameRun.Section(output, "[state] pelvis", 0));
            Assert.Contains("relayed 1, delivered 1", output);
            Assert.DoesNotContain("You got punched!", output);
        }

        [Fact]
        public void FlingAimedMoreThanOneAndAHalfMetresAwayIsIgnored()
        {
            // Flying backwards puts the pelvis behind z -0.8, and the punch is thrown well out in
            // front of it. The punch arrives, but the Online page counts it as not hitting this
            // player, and the pelvis stays still.
            string output = Run("fusion host\n" + Open + Touch("Player") + Touch("Fly") + "stick left 0 -1\nwait 15\nstick left 0 0\n" + Touch("Fly") +
                                Touch("< Home") + Touch("Combat") + Touch("Punch fling") + "hand right 0 0.5 1.6\nwait 30\nhand right 0 0.1 2.2\nwait 1\nstate\n" +
                                Touch("< Home") + Touch("Online") + "screen\n", fusion: true);
            Assert.True(Number(output, @"pelvis \([-\d.]+, [-\d.]+, ([-\d.]+)\)") < -0.8f);
            Assert.Contains("velocity (0.00, 0.00, 0.00)", GameRun.Section(output, "[state] pelvis", 0));
            Assert.Contains("Text \"Got: punch/ping 1 (hit me 0)\"", output);
        }

        [Fact]
        public void FailedListRefreshAfterASuccessSaysSoAndRetries()
        {
            // The warehouse is unloaded between two refreshes, so the second one reports it is not
            // ready. After the warehouse is loaded again, the Spawn page lists six spawnables,
            // which shows the lists were fetched again.
            string output = Run(Open + Touch("Online") + Touch("Refresh spawn + avatar lists") + "screen\nwarehouse unload\n" +
                                Touch("Refresh spawn + avatar lists") + "screen\nwarehouse load\n" + Touch("< Home") + Touch("Spawn") + "screen\n");
            Assert.Contains("Text \"Lists refreshed\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Text \"Warehouse not ready\"", GameRun.Section(output, "[screen]", 1));
            Assert.Contains("Text \"Spawnables: 6\"", GameRun.Section(output, "[screen]", 2));
        }

        [Fact]
        public void WithoutLabFusionTheOnlineActionsSaySo()
        {
            // Without LabFusion, each online action and the Fusion status line report that it was
            // not found.
            string output = Run(Open + Touch("Online") + Touch("Make lobby private") + "screen\n" + Touch("Send test ping to other players") + "screen\n");
            Assert.Contains("Text \"LabFusion not found\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Text \"Fusion: LabFusion not found   [PC]\"", output);
            Assert.Contains("Text \"Fusion sync not loaded: LabFusion not found\"", GameRun.Section(output, "[screen]", 1));
        }
    }
}
