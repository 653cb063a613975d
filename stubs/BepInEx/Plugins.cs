// Stand-in for BepInEx's plug-in model: the plug-in attributes, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>Null for a plug-in that is only declared as present.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where plug-ins keep their .cfg files; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// As in BepInEx, the constructor sets Info, Config and Logger, so they are there before Awake
    /// (which the engine runs inside AddComponent).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Loads one plug-in as BepInEx does: checks its hard dependencies against the plug-ins
        /// already known, registers its info and adds it to the host object (Awake runs there).
        /// Does not load it when a dependency is missing or too old.
        /// </summary>
        public static void Load(GameObject host, Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dependency in pluginType.GetCustomAttributes<BepInDependency>())
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo present)
                    || present.Metadata.Version < dependency.MinimumVersion)
                {
                    log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it needs "
                        + dependency.DependencyGUID + " " + dependency.MinimumVersion + " or newer.");
                    return;
                }
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            host.AddComponent(pluginType);
        }

        /// <summary>Makes another plug-in known as present (no instance), e.g. a mod Kindle steps aside for.</summary>
        public static void Declare(string guid, string name, string version) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
    }
}
