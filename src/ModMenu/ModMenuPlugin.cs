/*
 * Runs as a BepInEx plugin. On Awake it stores the plugin logger in a static field, applies every
 * Harmony patch in this assembly, and creates a hidden GameObject that hosts the ModMenuWindow
 * component.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace ModMenu
{
    [BepInPlugin(Guid, Name, Version)]
    public class ModMenuPlugin : BaseUnityPlugin
    {
        public const string Guid = "modmenu.lethalcompany";
        public const string Name = "ModMenu";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(Guid).PatchAll(typeof(ModMenuPlugin).Assembly);

            var go = new GameObject(Name);
            // Hiding the object and marking it DontDestroyOnLoad keeps the window host alive
            // across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ModMenuWindow>();

            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }
}
