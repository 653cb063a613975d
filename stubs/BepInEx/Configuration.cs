// Stand-in for BepInEx.Configuration: a .cfg file of bound entries (bind, save, reload, SettingChanged, acceptable values).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Any section and key are accepted here, null included; BepInEx's constructor throws on
        /// null, on leading or trailing whitespace, and on characters such as '=', newlines or
        /// square brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Objects for other mods (config managers); an auto-property, as callers write its backing field.</summary>
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is taken here; BepInEx throws unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    /// <summary>
    /// No data is carried here, unlike BepInEx, whose arguments name the changed entry in
    /// ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // The description is kept as given, so a null one fails at the first clamp in this
            // stub; BepInEx substitutes an empty description.
            Description = configDescription;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Flags enums get no extra line here saying values can be combined with commas, a line
            // BepInEx writes after the acceptable values.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Setting a different value raises the file's SettingChanged (and saves when SaveOnConfigSet).</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values in the file that no entry is bound to; kept and written back.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ICollection<ConfigDefinition> Keys => entries.Keys.ToList();

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase raw);
            entry = raw as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Binds an entry (or returns the one bound already); a value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string stored))
            {
                entry.SetSerializedValue(stored);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            orphans.Clear();
            reloading = true;
            try
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(section, split[0].Trim());
                    string value = split[1].Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            finally { reloading = false; }
        }

        /// <summary>Writes every entry (with its description, type, default and range) and every orphan, by section.</summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (directory != null) Directory.CreateDirectory(directory);
            var text = new StringWriter { NewLine = "\n" };
            if (owner != null)
            {
                text.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.WriteLine("## Plugin GUID: " + owner.GUID);
                text.WriteLine();
            }
            var all = entries.Select(p => (definition: p.Key, entry: p.Value, value: p.Value.GetSerializedValue()))
                .Concat(orphans.Select(p => (definition: p.Key, entry: (ConfigEntryBase)null, value: p.Value)));
            foreach (var section in all.GroupBy(x => x.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.WriteLine("[" + section.Key + "]");
                foreach (var item in section)
                {
                    text.WriteLine();
                    item.entry?.WriteDescription(text);
                    text.WriteLine(item.definition.Key + " = " + item.value);
                }
                text.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender)
        {
            if (SaveOnConfigSet && !reloading) Save();
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers == null) return;
            var args = new SettingChangedEventArgs();
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception e) { Log.LogError(e); }
            }
        }
    }
}
