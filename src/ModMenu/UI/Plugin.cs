using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ModMenu
{
    // Entry point of the title-screen mod settings window: its log, its one setting, and the
    // title-screen patches that add the Mods button.
    [BepInPlugin(Guid, "Mod Menu", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "modmenu.titlescreen";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> MenuScale;

        private void Awake()
        {
            Log = Logger;
            MenuScale = Config.Bind("General", "MenuScale", 1f,
                new ConfigDescription("Size of the mod settings window, relative to the screen height.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            new Harmony(Guid).PatchAll();
            Log.LogInfo("Mod Menu loaded");
        }
    }
}
