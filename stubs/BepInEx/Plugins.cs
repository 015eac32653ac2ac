// Stand-in for BepInEx 5's plug-in types: the [BepInPlugin]/[BepInDependency]/[BepInProcess] attributes,
// PluginInfo (what the chainloader knows of each plug-in) and BaseUnityPlugin (Info, Logger, Config).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        /// <summary>
        /// Attributes that name a plug-in, its dependencies and processes, the record kept per
        /// plug-in, and the plug-in base class. Constructing a BaseUnityPlugin reads its
        /// BepInPlugin attribute, throwing without one. It reuses the chainloader's PluginInfo for
        /// that GUID or builds one from the type, points it at the new instance, and opens the
        /// plug-in's own log source and GUID-named .cfg in the config folder.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; protected set; }
    }

    /// <summary>What the chainloader knows of a plug-in. Instance is the created plug-in (a BaseUnityPlugin under
    /// BepInEx 5, a BasePlugin under BepInEx 6), null when it could not be created.</summary>
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public dynamic Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        internal static PluginInfo FromType(Type type, string location) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Dependencies = type.GetCustomAttributes<BepInDependency>(true),
            Location = location,
        };
    }

    /// <summary>The base of BepInEx 5 plug-ins: a MonoBehaviour on the chainloader's manager object.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it lacks the BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = PluginInfo.FromType(GetType(), GetType().Assembly.Location);
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
