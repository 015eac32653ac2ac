/*
 * Registers the plugin; on load it publishes its log source and an added Window component as
 * shared statics, then applies the MenuButtons and InputBlock patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace ModMenu;

[BepInPlugin("megabonk.modmenu", "ModMenu", "1.0.0")]
public class Plugin : BasePlugin
{
    internal static BepInEx.Logging.ManualLogSource Logger = null!;
    internal static Window Host = null!;

    public override void Load()
    {
        Logger = Log;
        Host = AddComponent<Window>();
        // Patching comes after Logger and Host are set, because the injected Mods button logs
        // through Logger and opens Host.
        Harmony.CreateAndPatchAll(typeof(MenuButtons));
        Harmony.CreateAndPatchAll(typeof(InputBlock));
    }

    internal static IEnumerable<PluginRef> LoadedPlugins() =>
        IL2CPPChainloader.Instance.Plugins.Values.Select(p => new PluginRef
        {
            Name = p.Metadata.Name,
            Version = p.Metadata.Version.ToString(),
            Instance = p.Instance,
            Assembly = p.Instance?.GetType().Assembly,
        });
}
