using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ModMenu.Configs
{
    // Every .cfg file in the config folder: loaded mods first, then BepInEx's own file, then files of
    // mods that are not loaded; by name within each group.
    internal static class ConfigCatalog
    {
        public static List<ModConfig> Build()
        {
            // A loaded plug-in owns the file its Config writes to.
            var owners = new Dictionary<string, (PluginInfo info, ConfigFile config)>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance is BaseUnityPlugin plugin && plugin)
                    owners[Path.GetFullPath(plugin.Config.ConfigFilePath)] = (info, plugin.Config);
            }

            var mods = new List<ModConfig>();
            if (!Directory.Exists(Paths.ConfigPath)) return mods;
            foreach (var path in Directory.GetFiles(Paths.ConfigPath, "*.cfg", SearchOption.AllDirectories))
            {
                try
                {
                    owners.TryGetValue(Path.GetFullPath(path), out var owner);
                    mods.Add(new ModConfig(path, owner.info, owner.config));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Couldn't read {path}: {e.Message}");
                }
            }
            return mods
                .OrderBy(m => m.IsCore ? 1 : m.IsLive ? 0 : 2)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
