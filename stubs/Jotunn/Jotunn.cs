// Stand-in for Jotunn's config helpers: BindConfig, ConfigurationManagerAttributes, the config-sync event and NetworkCompatibility.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

/// <summary>Tags a config entry for config managers (global namespace, as the ConfigurationManager convention has it).</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? ReadOnly;
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds an entry whose description tags carry the manager attributes (syncing is the host's part).</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced, ConfigurationManagerAttributes configAttributes) =>
            configFile.Bind(section, key, defaultValue, new ConfigDescription(description, null, configAttributes));
    }
}

namespace Jotunn.Managers
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(HashSet<string> updatedPluginGUIDs) { UpdatedPluginGUIDs = updatedPluginGUIDs; }

        public HashSet<string> UpdatedPluginGUIDs { get; }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The host's part: a server's synced values have arrived for these plug-ins.</summary>
        public static void RaiseConfigurationSynchronized(bool initialSynchronization, params string[] updatedPluginGuids)
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(new HashSet<string>(updatedPluginGuids)));
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }

    public enum VersionStrictness { Minor }

    /// <summary>Read by no one here: there is no network.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}
