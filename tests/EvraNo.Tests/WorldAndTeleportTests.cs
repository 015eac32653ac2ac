/*
 * Drives the World and Teleport tabs with command scripts. Each script opens the menu in a loaded
 * game and clicks by label or by screen position, and the asserts read the state dumps it prints
 * in order.
 */
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>The World and Teleport tabs, driven through the game stand-in.</summary>
    public class WorldAndTeleportTests
    {
        private const string OpenMenu = "loadgame\nwait 5\nkey Insert\nwait 2\n";
        // The World tab's time and weather rows sit below the first screen of its scroll view.
        private const string WorldTabScrolled = OpenMenu + "click \"World\"\nwait 2\nmouse 600 500\nscroll -30\nwait 2\n";
        private const string TeleportTab = OpenMenu + "click \"Teleport\"\nwait 3\n";

        /// <summary>
        /// Clicks the Teleport tab's filter field at its screen position before typing, so the text
        /// goes into that field.
        /// </summary>
        private static string Filter(string text) => "mouse 600 408\nclick\nwait 1\ntype \"" + text + "\"\nwait 2\n";

        [Fact]
        public void ForceRainAndStopRainChangeTheWeather()
        {
            string output = StartTests.Run(WorldTabScrolled + "click \"FORCE RAIN\"\nwait 2\nstate\nclick \"STOP RAIN\"\nwait 2\nstate\nquit\n");
            Assert.Contains("raining=True", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("raining=False", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void KnownLocationTeleportsAndASavedPositionIsKeptAfterRestart()
        {
            // Both runs share this directory, so the location saved in the first run is read back
            // in the second.
            string runDir = GameRun.NewRunDir();
            string first = StartTests.Run(TeleportTab + Filter("laund") + "click \"TELEPORT\"\nwait 3\nstate\n"
                + "mouse 600 472\nclick\nwait 1\ntype \"Spot\"\nwait 1\nclick \"SAVE\"\nwait 2\nquit\n", runDir);
            Assert.Contains("player=(-40.00,0.50,-30.00)", first);

            // Filtering by the lower-case spot still lists Spot, and teleporting to it repeats the
            // first run's position.
            string second = StartTests.Run(TeleportTab + Filter("spot") + "screen\nclick \"TELEPORT\"\nwait 3\nstate\nquit\n", runDir);
            Assert.Contains("Spot  [SAVED]", GameRun.Section(second, "[screen]"));
            Assert.Contains("player=(-40.00,0.50,-30.00)", GameRun.Section(second, "[state] scene="));
        }
    }
}
