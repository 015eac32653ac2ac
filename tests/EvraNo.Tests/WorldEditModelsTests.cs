using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>The World Edit tab's model catalogue: copies of scene models placed, deleted and kept with the save.</summary>
    public class WorldEditModelsTests
    {
        private const string PlaceBench = "loadgame\nwait 5\nkey Insert\nwait 2\nclick \"World Edit\"\nwait 3\nclick \"Park Bench\"\nwait 1\n"
            + "click \"PLACE SELECTED\"\nwait 3\nmouse 960 540\nclick\nwait 3\n";

        [Fact]
        public void PlaceSelectedCopiesTheModelAndDeleteLastRemovesIt()
        {
            string output = StartTests.Run(PlaceBench + "state\nkey Insert\nwait 2\nclick \"World Edit\"\nwait 1\nclick \"DELETE LAST\"\nwait 2\nstate\nquit\n");
            Assert.Contains("copies=1 Park Bench@", GameRun.Section(output, "[state] scene=", 0));
            Assert.Contains("copies=0", GameRun.Section(output, "[state] scene=", 1));
        }

        [Fact]
        public void PlacedModelsAreKeptWithTheGameSave()
        {
            string runDir = GameRun.NewRunDir();
            StartTests.Run(PlaceBench + "save\nwait 40\nquit\n", runDir);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(runDir, "Saves", "SaveGame_1", "UglyMenu_WorldEditPlacedModels.txt")));
            string output = StartTests.Run("loadgame\nwait 120\nstate\nquit\n", runDir);
            Assert.Contains("copies=1 Park Bench@", output);
        }
    }
}
