/*
 * Serves as the plugin's entry point: on load it records itself as the shared instance, detaches
 * and hides its object, applies Harmony patches, adds the settings button, and each frame lets
 * live info lines refresh.
 */
using BepInEx;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace ModMenu;

[BepInPlugin("TalteRio.ModMenu", "ModMenu", "1.0.3")]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public class ModMenu : BaseUnityPlugin
{
    internal static ModMenu Instance { get; private set; } = null!;
    /// <summary>
    /// Reads through Instance, so it only works once Awake has set it.
    /// </summary>
    internal new static BepInEx.Logging.ManualLogSource Logger => Instance._logger;
    
    private BepInEx.Logging.ManualLogSource _logger => base.Logger;
    internal Harmony Harmony { get; set; } = null!;

    private void Awake()
    {
        Instance = this;
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Patch();
        Menus.Register();
        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    internal void Patch()
    {
        // Created once under the plugin's GUID; later calls reuse it.
        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();
    }

    internal void Unpatch() => Harmony?.UnpatchSelf();

    /// <summary>
    /// Tick throttles itself to one pass per quarter second.
    /// </summary>
    private void Update() => ModInfo.Tick();
}
