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

            var ordered = FindInOrder(assemblyPaths, typeof(BaseUnityPlugin), Log);
            StartAll(ordered, PluginInfos, (type, info) => ManagerObject.AddComponent(type), Log);
        }

        /// <summary>The [BepInPlugin] classes deriving from pluginBase in the named assemblies, dependencies first (hard
        /// and soft alike, when present), otherwise in the order found.</summary>
        internal static List<(PluginInfo info, Type type)> FindInOrder(IReadOnlyList<string> assemblyPaths, Type pluginBase, ManualLogSource log)
        {
            // Every named assembly is loaded before any is scanned, so a plug-in that references another one named
            // on the command line binds to that one.
            var loaded = new List<(Assembly asm, string path)>();
            foreach (string path in assemblyPaths)
            {
                try { loaded.Add((Assembly.LoadFrom(path), path)); }
                catch (Exception ex) { log.LogError("Failed to load " + path + ": " + ex.Message); }
            }
            var found = new List<(PluginInfo info, Type type)>();
            foreach (var (asm, path) in loaded)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.Where(t => !t.IsAbstract && pluginBase.IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    found.Add((PluginInfo.FromType(t, path), t));
            }
            log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            var byGuid = found.GroupBy(f => f.info.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var ordered = new List<(PluginInfo info, Type type)>();
            var visiting = new HashSet<string>();
            void Visit((PluginInfo info, Type type) p)
            {
                if (!visiting.Add(p.info.Metadata.GUID)) return;
                foreach (BepInDependency d in p.info.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                ordered.Add(p);
            }
            foreach (var p in byGuid.Values) Visit(p);
            return ordered;
        }

        /// <summary>Creates each plug-in in order, recording it in infos; one whose hard dependency did not load is skipped.</summary>
        internal static void StartAll(List<(PluginInfo info, Type type)> ordered, Dictionary<string, PluginInfo> infos, Func<Type, PluginInfo, object> create, ManualLogSource log)
        {
            foreach (var (info, type) in ordered)
            {
                infos[info.Metadata.GUID] = info;
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !infos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || dep.Instance == null)
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info}]");
                try { info.Instance = create(type, info); }
                catch (Exception ex)
                {
                    info.Instance = null;
                    log.LogError($"Error loading [{info}]: {(ex as TargetInvocationException)?.InnerException ?? ex}");
                }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
