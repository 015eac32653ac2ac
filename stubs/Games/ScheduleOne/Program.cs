// Stand-in for the game's executable: registers the scenes (main menu, then the loaded save), boots MelonLoader on
// the mod assemblies named on the command line and runs the host runner.
using MelonLoader;
using StandIn;

namespace Il2CppScheduleOne.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            World.RegisterScenes();
            return HostRunner.Run(args, dlls => MelonHost.Boot(dlls), World.StateText);
        }
    }
}
