// Stand-in for BepInEx 5's chainloader: finds the [BepInPlugin] classes (BaseUnityPlugin) of the assemblies named
// on the command line, orders them by their dependencies, and creates each as a component of the persistent manager
// object; a plug-in whose hard dependency is missing (or failed) is not created. The engine loop then calls their
// Awake/Start/Update like any MonoBehaviour's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using StandIn;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Every plug-in found, by GUID; Instance is null for one that could not be created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static GameObject ManagerObject;

        /// <summary>The loader's start: what the game stand-in's Main hands to HostRunner.Run.</summary>
        public static void Boot(IReadOnlyList<string> assemblyPaths)
        {
            HarmonyLib.HarmonyWrapSafe.Install();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            // Every named assembly is loaded before any is scanned, so a plug-in that references another one named
            // on the command line binds to that one.
            var loaded = new List<(Assembly asm, string path)>();
            foreach (string path in assemblyPaths)
            {
                try { loaded.Add((Assembly.LoadFrom(path), path)); }
                catch (Exception ex) { Log.LogError("Failed to load " + path + ": " + ex.Message); }
            }
            var found = new List<(PluginInfo info, Type type)>();
            foreach (var (asm, path) in loaded)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    found.Add((PluginInfo.FromType(t, path), t));
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            // Dependencies first (hard and soft alike, when present), otherwise in the order found.
            var byGuid = found.GroupBy(f => f.info.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var ordered = new List<(PluginInfo info, Type type)>();
            var visiting = new HashSet<string>();
            void Visit((PluginInfo info, Type type) p)
            {
                if (ordered.Contains(p) || !visiting.Add(p.info.Metadata.GUID)) return;
                foreach (BepInDependency d in p.info.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                ordered.Add(p);
            }
            foreach (var p in byGuid.Values) Visit(p);

            foreach (var (info, type) in ordered)
            {
                PluginInfos[info.Metadata.GUID] = info;
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || dep.Instance == null)
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    info.Instance = plugin;
                }
                catch (Exception ex)
                {
                    info.Instance = null;
                    Log.LogError($"Error loading [{info}]: {(ex as TargetInvocationException)?.InnerException ?? ex}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
