// Stand-in for Jotunn's config helpers: BindConfig, ConfigurationManagerAttributes, the config-sync event and NetworkCompatibility.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

/// <summary>Tags a config entry for config managers (global namespace, as the ConfigurationManager convention has it).</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? ReadOnly;
    /// <summary>Set by Jotunn for synced entries: only an admin may change them on a server.</summary>
    public bool? IsAdminOnly;
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds an entry whose description tags carry the manager attributes; synced marks it admin-only.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, ConfigurationManagerAttributes configAttributes = null)
        {
            ConfigurationManagerAttributes attributes = configAttributes ?? new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = synced;
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description, null, attributes));
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<string> updatedPluginGUIDs)
        {
            InitialSynchronization = initialSynchronization;
            UpdatedPluginGUIDs = updatedPluginGUIDs;
        }

        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The host's part: a server's synced values have arrived for these plug-ins.</summary>
        public static void RaiseConfigurationSynchronized(bool initialSynchronization, params string[] updatedPluginGuids)
        {
            OnConfigurationSynchronized?.Invoke(null,
                new ConfigurationSynchronizationEventArgs(initialSynchronization, new HashSet<string>(updatedPluginGuids)));
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
