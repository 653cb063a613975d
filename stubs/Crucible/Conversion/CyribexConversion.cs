// Stand-in for Crucible's conversion registry and its BepInEx ConfigFile target (backup, validate, one-save write).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Where a conversion writes: backed up first, then written in one go.</summary>
    public interface IConversionTarget
    {
        int SchemaVersion { get; }
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>A target that checks the values before anything is backed up or written.</summary>
    public interface IValidatedConversionTarget : IConversionTarget
    {
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>A product's import from another mod: its preview, and its apply (document, resolutions, backup).</summary>
    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string productId, string sourcePluginId, string sourceName, Func<bool> available, Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id; Preview = preview; Apply = apply;
        }
        public string Id { get; }
        public Func<object> Preview { get; }
        public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
    }

    public static class CyribexConversion
    {
        private static readonly Dictionary<string, ConversionRegistration> registered = new(StringComparer.Ordinal);

        /// <summary>Registers an import under its id until the returned handle is disposed.</summary>
        public static IDisposable Register(ConversionRegistration registration)
        {
            lock (registered)
                if (!registered.TryAdd(registration.Id, registration)) throw new InvalidOperationException("Conversion already registered: " + registration.Id);
            return new Handle(registration);
        }

        /// <summary>The import registered under the id (as Crucible's import window lists them), or null.</summary>
        public static ConversionRegistration Find(string id)
        {
            lock (registered) return registered.TryGetValue(id, out var found) ? found : null;
        }

        public static IConversionTarget Target(ConfigFile config) => new ConfigFileTarget(config);

        private sealed class Handle(ConversionRegistration registration) : IDisposable
        {
            public void Dispose()
            {
                lock (registered)
                    if (registered.TryGetValue(registration.Id, out var current) && ReferenceEquals(current, registration)) registered.Remove(registration.Id);
            }
        }

        /// <summary>Targets are "Section.Key" ids of the file's entries.</summary>
        private sealed class ConfigFileTarget(ConfigFile config) : IValidatedConversionTarget
        {
            public int SchemaVersion => 1;

            public void Validate(IReadOnlyDictionary<string, object> values) => Entries(values);

            /// <summary>Copies the saved file to &lt;file&gt;.import-&lt;UtcTicks&gt;-&lt;guid&gt;.bak.</summary>
            public void Backup()
            {
                var path = config.ConfigFilePath;
                File.Copy(path, path + ".import-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".bak");
            }

            /// <summary>Converts every value first, so a bad one changes nothing; then sets them all and saves once.</summary>
            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            {
                var typed = Entries(values).Select(e => (e.Entry, Value: e.Entry.SettingType.IsInstanceOfType(e.Value) ? e.Value
                    : TomlTypeConverter.ConvertToValue(Convert.ToString(e.Value, CultureInfo.InvariantCulture), e.Entry.SettingType))).ToList();
                var save = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
                try { foreach (var (entry, value) in typed) entry.BoxedValue = value; }
                finally { config.SaveOnConfigSet = save; }
                config.Save();
            }

            private List<(ConfigEntryBase Entry, object Value)> Entries(IReadOnlyDictionary<string, object> values)
            {
                var result = new List<(ConfigEntryBase, object)>();
                foreach (var pair in values)
                {
                    var key = config.Keys.FirstOrDefault(k => k.Section + "." + k.Key == pair.Key) ?? throw new ArgumentException("No such setting in " + Path.GetFileName(config.ConfigFilePath) + ": " + pair.Key);
                    result.Add((config[key], pair.Value));
                }
                return result;
            }
        }
    }
}
