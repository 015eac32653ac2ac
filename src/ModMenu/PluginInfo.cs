/*
 * Declares the plugin's identity and its BepInEx entry point. Awake binds the config settings and
 * loads favourites from a pipe-separated setting. It then creates a hidden, persistent GameObject
 * carrying Menu, sets up the open key and applies the chat patch. Favourites are kept in memory,
 * and SetFavourite writes the whole set back to config on each change.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ModMenu
{
    public static class PluginInfo
    {
        public const string Guid = "modder.lethalcompany.modmenu";
        public const string Name = "ModMenu";
        public const string Version = "0.1.0";
    }

    /// <summary>
    /// The entry point: settings, favourites, the menu object, the open key and the chat patch.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency(InputUtilsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Declared as a soft dependency, so the plugin loads with or without InputUtils.
        /// </summary>
        internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static bool InputUtilsLoaded;

        internal static ConfigEntry<string> OpenKey;
        internal static ConfigEntry<string> LastTab;
        internal static ConfigEntry<bool> CheatsEnabled;
        internal static ConfigEntry<bool> Announce;
        private static ConfigEntry<string> _favourites;

        /// <summary>Favourited tools by key ("Tab/Label"), kept in the config file.</summary>
        internal static HashSet<string> Favourites = new HashSet<string>();

        private void Awake()
        {
            Log = Logger;
            // Keys.Init reads this, so it must be set before that call.
            InputUtilsLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(InputUtilsGuid);

            OpenKey = Config.Bind("Keys", "OpenKey", "<Keyboard>/f6",
                "Key that opens the menu (an Input System path), used when LethalCompanyInputUtils is not installed.");
            CheatsEnabled = Config.Bind("Menu", "CheatsEnabled", false, "List the tools that mods mark as cheats.");
            Announce = Config.Bind("Menu", "AnnounceCheats", true, "Say in chat when a cheat is used.");
            LastTab = Config.Bind("Menu", "LastTab", "", "The tab that was open when the menu was last closed.");
            _favourites = Config.Bind("Menu", "Favourites", "", "Favourited tools, as Tab/Label separated by |.");
            // RemoveEmptyEntries makes an empty setting an empty set; "A/x|B/y" gives two keys.
            Favourites = new HashSet<string>(_favourites.Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));

            var go = new GameObject(PluginInfo.Name);
            // Keeps the object out of the hierarchy and out of saved scenes; DontDestroyOnLoad
            // keeps it across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Menu>();

            // Runs after the config is bound, because the fallback action reads OpenKey.
            Keys.Init();
            Harmony.CreateAndPatchAll(typeof(Patches), PluginInfo.Guid);
            Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded.");
        }

        internal static void SetFavourite(string key, bool on)
        {
            if (on) Favourites.Add(key);
            else Favourites.Remove(key);
            // Writes the whole set each time, for example {"A/x", "B/y"} as "A/x|B/y", in the
            // set's enumeration order.
            _favourites.Value = string.Join("|", Favourites);
        }
    }
}
