// Stand-in for another mod a user has installed beside the menu (BepInEx 6 IL2CPP): a minimap whose settings
// (bool, enum, numbers with and without a range, byte, string from a list, free string, keyboard shortcut) sit in
// static ConfigEntry fields bound on its Config, and whose waypoints live in a second ConfigFile held in a static
// field. It logs every change of its settings, so a change made elsewhere shows in the log.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace Il2CppSamplePlugin
{
    public enum MapCorner { TopLeft, TopRight, BottomLeft, BottomRight }

    [BepInPlugin("sample.minimap", "Minimap", "2.1.0")]
    public class MinimapPlugin : BasePlugin
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<MapCorner> Corner;
        internal static ConfigEntry<float> Zoom;
        internal static ConfigEntry<int> Opacity;
        internal static ConfigEntry<double> IconScale;
        internal static ConfigEntry<byte> Markers;
        internal static ConfigEntry<string> Theme;
        internal static ConfigEntry<string> Title;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        internal static ConfigFile Waypoints;
        internal static ConfigEntry<float> HomeX;
        internal static ConfigEntry<float> HomeZ;

        public override void Load()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Show the minimap.");
            Corner = Config.Bind("General", "Corner", MapCorner.TopRight, "Screen corner of the map.");
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.M), "Shows or hides the map.");
            Zoom = Config.Bind("Display", "Zoom", 1.5f, new ConfigDescription("Map zoom.", new AcceptableValueRange<float>(0.5f, 4f)));
            Opacity = Config.Bind("Display", "Opacity", 80, new ConfigDescription("Map opacity in percent.", new AcceptableValueRange<int>(0, 100)));
            IconScale = Config.Bind("Display", "IconScale", 1.0, "Size of the icons.");
            Markers = Config.Bind("Display", "Markers", (byte)8, "How many markers are shown at once.");
            Theme = Config.Bind("Display", "Theme", "Dark", new ConfigDescription("Colour theme.", new AcceptableValueList<string>("Dark", "Light", "Classic")));
            Title = Config.Bind("Display", "Title", "Map", "Caption over the map.");

            Waypoints = new ConfigFile(Path.Combine(Paths.ConfigPath, "sample.minimap.waypoints.cfg"), true);
            HomeX = Waypoints.Bind("Home", "X", 0f, "Home marker, east-west.");
            HomeZ = Waypoints.Bind("Home", "Z", 0f, "Home marker, north-south.");

            Config.SettingChanged += (_, e) => Log.LogInfo($"{e.ChangedSetting.Definition} = {e.ChangedSetting.GetSerializedValue()}");
            Waypoints.SettingChanged += (_, e) => Log.LogInfo($"waypoint {e.ChangedSetting.Definition} = {e.ChangedSetting.GetSerializedValue()}");
            Log.LogInfo($"Minimap ready: {Corner.Value}, zoom {Zoom.Value}, toggle with {ToggleKey.Value}");
        }
    }
}
