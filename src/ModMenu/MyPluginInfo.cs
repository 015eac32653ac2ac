namespace ModMenu;

/// <summary>The plug-in's identity, as the BepInEx project template generates it from the project's properties.</summary>
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "ModMenu";
    public const string PLUGIN_NAME = "ModMenu";
    public const string PLUGIN_VERSION = "1.0.0";
}
