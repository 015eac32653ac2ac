using System;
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
    /// <summary>
    /// Shared plugin identity. Keep Guid unchanged, because the plugin is identified by this
    /// string.
    /// </summary>
    public static class PluginInfo
    {
        public const string Guid = "modder.lethalcompany.modmenu";
        public const string Name = "ModMenu";
        public const string Version = "0.1.0";
    }
}
