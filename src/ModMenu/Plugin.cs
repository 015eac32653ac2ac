/*
 * BepInEx IL2CPP entry point that keeps the log for MenuOverlay and attaches that overlay
 * component on load.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Logging;

namespace ModMenu;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]

[BepInDependency("dev.gatekeeper.gatekeeper", 
    BepInDependency.DependencyFlags.SoftDependency)]

public class Plugin : BasePlugin
{
    internal static ManualLogSource LogSource;

    public override void Load()
    {
        // Set before AddComponent so MenuOverlay can log from its first OnGUI call.
        LogSource = Log;
        AddComponent<MenuOverlay>();
        Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} loaded!");
    }
}
