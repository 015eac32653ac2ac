// Stand-in for BepInEx.Paths: the loader's folders, kept under the run's folder (<run dir>/BepInEx/...).
using System.IO;
using StandIn;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string GameRootPath => HostRunner.RunFolder;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
