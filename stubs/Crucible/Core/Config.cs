// Stand-in for Crucible's config helpers: scoped binding on a BepInEx ConfigFile, effective values, amendments, schema migration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>What Crucible knows of an entry it bound: its product and scope, and the decision as of now.</summary>
    public sealed class ConfigMetadata
    {
        internal ConfigMetadata(string productId, ConfigScope scope) { ProductId = productId; Scope = scope; }

        public string ProductId { get; }
        public ConfigScope Scope { get; }
        public AuthorityDecision Decision => CyribexAuthority.Decide(ProductId, Scope);
    }

    public sealed class AmendResult
    {
        internal AmendResult(bool applied) { Applied = applied; }
        public bool Applied { get; }
    }

    public sealed class MigrationStep
    {
        public MigrationStep(int from, int to, Action run) { From = from; To = to; Run = run; }

        public int From { get; }
        public int To { get; }
        public Action Run { get; }
    }

    /// <summary>A description tag: the setting matters only while another one is on; the note is written into the description.</summary>
    public sealed class ConfigDependency
    {
        private readonly Func<string> note;

        public ConfigDependency(Func<bool> met, Func<string> note) { this.note = note; }

        public string Note => note();
    }

    public static class CyribexConfig
    {
        private const string SchemaSection = "Crucible";
        private const string SchemaKey = "Config Schema";

        private static readonly ConditionalWeakTable<ConfigEntryBase, ConfigMetadata> metadata =
            new ConditionalWeakTable<ConfigEntryBase, ConfigMetadata>();
        private static readonly Dictionary<ConfigEntryBase, object> serverValues = new Dictionary<ConfigEntryBase, object>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue,
            ConfigDescription description, ConfigScope scope)
        {
            object[] tags = description.Tags ?? Array.Empty<object>();
            // The dependency note goes into the text the .cfg shows.
            string text = description.Description;
            foreach (ConfigDependency dependency in tags.OfType<ConfigDependency>())
                text = (string.IsNullOrEmpty(text) ? "" : text + "\n") + dependency.Note;
            // A non-local entry carries a manager tag, so a remote client can show it read-only.
            if (scope != ConfigScope.Local && !tags.OfType<ConfigurationManagerAttributes>().Any())
                tags = tags.Concat(new object[] { new ConfigurationManagerAttributes() }).ToArray();
            return Record(file.Bind(section, key, defaultValue, new ConfigDescription(text, description.AcceptableValues, tags)), file, scope);
        }

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue,
            string description, ConfigScope scope = ConfigScope.Local)
        {
            return Bind(file, section, key, defaultValue, new ConfigDescription(description ?? ""), scope);
        }

        /// <summary>Bound for the product's own use: config managers do not list it.</summary>
        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue,
            string description, ConfigScope scope = ConfigScope.Local)
        {
            return Record(file.Bind(section, key, defaultValue, new ConfigDescription(description ?? "", null,
                new ConfigurationManagerAttributes { Browsable = false })), file, scope);
        }

        /// <summary>A cheat: its default is the safe value, which also holds wherever cheats are not allowed.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safe,
            string description, AcceptableValueBase acceptable)
        {
            return Bind(file, section, key, safe, new ConfigDescription(description ?? "", acceptable), ConfigScope.Cheat);
        }

        private static ConfigEntry<T> Record<T>(ConfigEntry<T> entry, ConfigFile file, ConfigScope scope)
        {
            // BepInEx names a plug-in's file after its GUID, which is the product id.
            metadata.AddOrUpdate(entry, new ConfigMetadata(Path.GetFileNameWithoutExtension(file.ConfigFilePath), scope));
            return entry;
        }

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigMetadata meta)
        {
            meta = null;
            return entry != null && metadata.TryGetValue(entry, out meta);
        }

        /// <summary>
        /// The value in force here: on a remote client, an authoritative read of a server scope gives
        /// the server's value (the fallback until it has arrived); a locked cheat gives its safe
        /// value; otherwise the entry's own value.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback, bool authoritativeRead)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(productId, scope);
            switch (decision.Source)
            {
                case ConfigValueSource.Refused:
                    return fallback;
                case ConfigValueSource.CheatLocked:
                    return (T)entry.DefaultValue;
                case ConfigValueSource.Server:
                case ConfigValueSource.Synchronized:
                    if (!authoritativeRead) return entry.Value;
                    object value;
                    lock (serverValues)
                        if (serverValues.TryGetValue(entry, out value)) return (T)value;
                    return fallback;
                default:
                    return entry.Value;
            }
        }

        /// <summary>Host: the value the server holds for an entry (text is read as the .cfg would), seen by a remote client.</summary>
        public static void SetServerValue(ConfigEntryBase entry, object value)
        {
            if (value is string text && entry.SettingType != typeof(string))
                value = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
            lock (serverValues) serverValues[entry] = value;
        }

        internal static void ClearServerValues()
        {
            lock (serverValues) serverValues.Clear();
        }

        /// <summary>Whether this machine may not write a scope; a labelled refusal is shown as a notice.</summary>
        private static bool Refused(string productId, ConfigScope scope, string label)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(productId, scope, requiresHost: true);
            if (decision.Allowed && !decision.RequiresServerAmendment) return false;
            if (label != null) CyribexBlockedOptions.Refuse(label, decision, true);
            return true;
        }

        /// <summary>Writes a value where this machine decides it; refused (with a notice when labelled) elsewhere.</summary>
        public static AmendResult Amend(ConfigEntryBase entry, string productId, ConfigScope scope, object value, string label, bool save)
        {
            if (Refused(productId, scope, label)) return new AmendResult(false);
            entry.BoxedValue = value;
            if (save) entry.ConfigFile.Save();
            return new AmendResult(true);
        }

        /// <summary>
        /// Runs one write over several entries only when every one of them may be changed here, with
        /// autosave held off so each file is saved once afterwards.
        /// </summary>
        public static AmendResult AmendBatch(string productId, IEnumerable<ConfigEntryBase> entries, Action write, string label)
        {
            ConfigEntryBase[] all = entries.ToArray();
            foreach (ConfigEntryBase entry in all)
            {
                ConfigMetadata meta;
                ConfigScope scope = TryGetMetadata(entry, out meta) ? meta.Scope : ConfigScope.Local;
                if ((meta != null && meta.ProductId != productId) || Refused(productId, scope, label)) return new AmendResult(false);
            }
            ConfigFile[] files = all.Select(e => e.ConfigFile).Distinct().ToArray();
            bool[] autosave = files.Select(f => f.SaveOnConfigSet).ToArray();
            foreach (ConfigFile file in files) file.SaveOnConfigSet = false;
            try { write(); }
            finally
            {
                for (int i = 0; i < files.Length; i++) files[i].SaveOnConfigSet = autosave[i];
            }
            foreach (ConfigFile file in files) file.Save();
            return new AmendResult(true);
        }

        /// <summary>
        /// Brings a file up to a schema: the hidden mark says where it is (no mark is schema 0); each
        /// step from there up to the target runs in order, then the mark records the target.
        /// </summary>
        public static void EnsureSchema(ConfigFile file, int schema, MigrationStep[] steps)
        {
            ConfigEntry<int> mark = BindHidden(file, SchemaSection, SchemaKey, 0, "Settings schema; managed by Crucible.");
            int stored = mark.Value;
            if (stored >= schema) return;
            foreach (MigrationStep step in steps.Where(s => s.From >= stored && s.To <= schema).OrderBy(s => s.From))
                step.Run();
            mark.Value = schema;
        }
    }
}
