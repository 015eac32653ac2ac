// Stand-in for MelonLoader's loading part: loads the mod assemblies named on the command line, creates each
// melon from its [assembly: MelonInfo], gives it a real Harmony, applies its [HarmonyPatch] classes, and calls
// the melon callbacks from the engine loop (initialization, scenes, update, late update, GUI, quit).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public static class MelonHost
    {
        public static void Boot(IReadOnlyList<string> assemblyPaths)
        {
            var created = new List<MelonBase>();
            foreach (string path in assemblyPaths)
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(path); }
                catch (Exception ex) { HostRunner.Log("[MelonLoader] [ERROR] Failed to load " + path + ": " + ex.Message); continue; }
                MelonInfoAttribute info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) { HostRunner.Log("[MelonLoader] [ERROR] No MelonInfo attribute found in " + asm.GetName().Name); continue; }
                MelonBase melon;
                try { melon = (MelonBase)Activator.CreateInstance(info.SystemType, true); }
                catch (Exception ex) { HostRunner.Log("[MelonLoader] [ERROR] Failed to create " + info.SystemType + ": " + ex); continue; }
                melon.Info = info;
                melon.MelonAssembly = new MelonAssembly(asm);
                melon.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                melon.LoggerInstance = new MelonLogger.Instance(info.Name);
                // Every Harmony patch class in the assembly is applied here without exception,
                // whereas MelonLoader skips PatchAll for an assembly marked with
                // HarmonyDontPatchAll.
                try { melon.HarmonyInstance.PatchAll(asm); }
                catch (Exception ex) { HostRunner.Log("[MelonLoader] [ERROR] Harmony patching of " + info.Name + " failed: " + ex); }
                MelonBase._registered.Add(melon);
                created.Add(melon);
                HostRunner.Log($"[MelonLoader] Melon Assembly loaded: {info.Name} v{info.Version} by {info.Author}");
            }
            // Melons get each callback in the order their paths were given on the command line;
            // MelonLoader sorts them by MelonPriority first.
            foreach (MelonBase m in created) Call(m, x => x.OnPreInitialization());
            foreach (MelonBase m in created) Call(m, x => x.OnInitializeMelon());

            bool late = false;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                foreach (MelonMod m in MelonBase._registered.OfType<MelonMod>().ToList()) Call(m, x => ((MelonMod)x).OnSceneWasLoaded(scene.buildIndex, scene.name));
                foreach (MelonMod m in MelonBase._registered.OfType<MelonMod>().ToList()) Call(m, x => ((MelonMod)x).OnSceneWasInitialized(scene.buildIndex, scene.name));
                if (!late) { late = true; foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnLateInitializeMelon()); }
            };
            SceneManager.sceneUnloaded += scene =>
            {
                foreach (MelonMod m in MelonBase._registered.OfType<MelonMod>().ToList()) Call(m, x => ((MelonMod)x).OnSceneWasUnloaded(scene.buildIndex, scene.name));
            };
            Engine.FixedUpdated += () => { foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnFixedUpdate()); };
            Engine.Updated += () => { foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnUpdate()); };
            Engine.LateUpdated += () => { foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnLateUpdate()); };
            Engine.GuiCallbacks += () => { foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnGUI()); };
            HostRunner.Quitting += () =>
            {
                foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnApplicationQuit());
                MelonPreferences.Save();
                foreach (MelonBase m in MelonBase._registered.ToList()) Call(m, x => x.OnDeinitializeMelon());
            };
        }

        private static void Call(MelonBase melon, Action<MelonBase> callback)
        {
            try { callback(melon); }
            catch (Exception ex) { HostRunner.Log($"[{melon.Info?.Name}] [ERROR] {ex}"); }
        }
    }
}
