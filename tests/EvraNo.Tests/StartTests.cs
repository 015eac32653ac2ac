/*
 * Boots the built game with the built mod, loads a save and checks from the printed log that the
 * mod loaded, that both scenes were reached and that nothing logged an error.
 */
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The other test classes call this to get the same game and mod build. Passing the same
        /// runDir lets successive runs share their files.
        /// </summary>
        internal static string Run(string script, string runDir = null) => GameRun.Run(
            GameRun.Built("stubs/Games/ScheduleOne", "ScheduleOne"),
            new[] { GameRun.Built("src/EvraNo", "EvraNo") },
            script, runDir);

        [Fact]
        public void GameStartsWithTheModLoaded()
        {
            string output = Run("wait 3\nstate\nloadgame\nwait 3\nstate\nquit\n");
            Assert.Contains("[MelonLoader] Melon Assembly loaded: Schedule 1 Menu", output);
            Assert.Contains("[state] scene=Menu loaded=False", output);
            Assert.Contains("[state] scene=Main loaded=True", output);
            Assert.DoesNotContain("[ERROR]", output);
        }
    }
}
