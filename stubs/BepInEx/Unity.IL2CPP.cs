// Stand-in for BepInEx 6's IL2CPP part (BepInEx.Unity.IL2CPP): BasePlugin (Log, Config, Load, AddComponent<T>) and
// IL2CPPChainloader, which finds the [BepInPlugin] BasePlugin classes of the assemblies named on the command line,
// orders them by their dependencies, creates each and calls its Load(); a plug-in whose hard dependency is missing
// (or failed) is not created. Components a plug-in adds are registered with Il2CppInterop's ClassInjector and live on
// the loader's persistent manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of BepInEx 6 IL2CPP plug-ins: a plain object the chainloader creates before calling Load.</summary>
    public abstract partial class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it lacks the BepInPlugin attribute");
            Log = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Registers T with il2cpp when needed and adds it to the loader's persistent manager object.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase => (T)(object)IL2CPPChainloader.AddUnityComponent(typeof(T));
    }

    public partial class IL2CPPChainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static IL2CPPChainloader Instance { get; private set; }

        /// <summary>Every plug-in found, by GUID; Instance is null for one that could not be created.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        private GameObject _manager;

        /// <summary>The persistent object that carries the plug-ins' components (made on first use).</summary>
        private GameObject Manager
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                    if (HideManagerGameObject.Value) _manager.hideFlags = HideFlags.HideAndDontSave;
                }
                return _manager;
            }
        }

        private static ConfigEntry<bool> HideManagerGameObject => ConfigFile.CoreConfig.Bind("Chainloader", "HideManagerGameObject", false,
            "Hides the object that carries the plug-ins' components from the hierarchy.");

        public static Component AddUnityComponent(Type type)
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(type)) ClassInjector.RegisterTypeInIl2Cpp(type);
            return Instance.Manager.AddComponent(type);
        }

        /// <summary>The loader's start: what the game stand-in's Main hands to HostRunner.Run.</summary>
        public static void Boot(IReadOnlyList<string> assemblyPaths)
        {
            HarmonyLib.HarmonyWrapSafe.Install();
            Instance = new IL2CPPChainloader();
            Instance.Execute(assemblyPaths);
        }

        private void Execute(IReadOnlyList<string> assemblyPaths)
        {
            var ordered = BepInEx.Bootstrap.Chainloader.FindInOrder(assemblyPaths, typeof(BasePlugin), Log);
            BepInEx.Bootstrap.Chainloader.StartAll(ordered, Plugins, (type, info) =>
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type, true);
                info.Instance = plugin;
                plugin.Load();
                return plugin;
            }, Log);
        }
    }
}

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private static ConfigFile _coreConfig;

        /// <summary>BepInEx's own settings (BepInEx/config/BepInEx.cfg).</summary>
        public static ConfigFile CoreConfig => _coreConfig ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), true);

        /// <summary>The bound entries.</summary>
        public ICollection<ConfigEntryBase> Values => _entries.Values.ToList();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>The namespace the plug-ins import: coroutine start for managed IEnumerators on il2cpp behaviours.</summary>
    public static partial class MonoBehaviourExtensions
    {
        public static Coroutine StartCoroutine(this MonoBehaviour self, System.Collections.IEnumerator coroutine) => self.StartCoroutine(coroutine);
    }
}
