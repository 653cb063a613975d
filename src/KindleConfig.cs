/*
 * Binds every Kindle setting into a BepInEx ConfigFile and hands out effective values by scope.
 * Local settings use the stored value. Server-authoritative settings go through
 * CyribexConfig.Effective, and cheat settings through KindleCheats with the cheat lock state. Bind
 * is the entry point: the constructor binds all entries with autosave suspended, runs schema
 * migration, saves once and forwards file changes to Changed. Bind then registers the non-local
 * entries with CyribexBlockedOptions. Tick refreshes the read-only state of the nearby-chests
 * option on a throttle, and Shutdown undoes the event wiring and tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Recipes;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using Object = UnityEngine.Object;

namespace ZalraRia.Kindle.Runtime
{
    public sealed class KindleConfig
    {
        public const string LockedValuesKey = "Locked Player Values";

        private const string Product = "com.cyribex.kindle";
        /// <summary>
        /// Minimum gap between refreshes, in the same units as the time passed to Tick.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        private readonly ConfigFile file;
        /// <summary>
        /// Filled together with settingsByEntry in BindSetting, so the two maps always hold the
        /// same pairs, one each way.
        /// </summary>
        private readonly Dictionary<KindleSetting, ConfigEntryBase> entries = new Dictionary<KindleSetting, ConfigEntryBase>();
        private readonly Dictionary<ConfigEntryBase, KindleSetting> settingsByEntry =
            new Dictionary<ConfigEntryBase, KindleSetting>();
        /// <summary>
        /// One attributes object shared with the config manager through the nearby-chests
        /// description. Refresh mutates it in place instead of rebinding.
        /// </summary>
        private readonly ConfigurationManagerAttributes nearbyTag = new ConfigurationManagerAttributes();
        /// <summary>
        /// Starts at zero, so the first Tick with a non-negative time refreshes at once.
        /// </summary>
        private float nextRefresh;

        /// <summary>
        /// Raised with empty args for any setting change in the file, not only Kindle entries.
        /// </summary>
        public event EventHandler Changed;

        private KindleConfig(ConfigFile file, CyribexLog log)
        {
            this.file = file;

            // Autosave is turned off so that binding every entry and migrating does not rewrite
            // the file on each set. The finally block restores the previous flag even if binding
            // throws.
            bool autosave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // All settings must be bound first. The lookup on the next line throws if the
                // nearby-chests entry is absent, and MigrateDefaults reads entries by key.
                foreach (KindleSetting setting in KindleSettings.All) BindSetting(setting);

                ConfigDescription nearbyDescription =
                    entries[KindleSettings.Tracker.CountNearbyChests].Description;
                // Appends nearbyTag to the entry's existing tags by writing the description's
                // private tag field. If that field is not found, the null-conditional call leaves
                // the description unchanged.
                typeof(ConfigDescription)
                    .GetField("<Tags>k__BackingField",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.SetValue(nearbyDescription,
                        nearbyDescription.Tags.Concat(new object[] { nearbyTag }).ToArray());

                // Bound with an empty default, synced from the server and hidden from the config
                // manager as read-only.
                file.BindConfig("Server", LockedValuesKey, "",
                    "Retained compatibility carrier. Client-local settings always use their own values.",
                    synced: true,
                    configAttributes: new ConfigurationManagerAttributes { Browsable = false, ReadOnly = true });
                // Brings the file to schema version 1. The single step from 0 to 1 runs
                // MigrateDefaults, which relies on the entries bound above.
                CyribexConfig.EnsureSchema(file, 1,
                    new[] { new MigrationStep(0, 1, () => MigrateDefaults(log)) });
            }
            finally { file.SaveOnConfigSet = autosave; }
            // One explicit save after the flag is restored writes the bound entries and any
            // migrated values.
            file.Save();
            // Subscribed last, so value writes made during binding or migration do not reach
            // Changed.
            file.SettingChanged += OnSettingChanged;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rejects null arguments before constructing, so a half-built config is never returned.
        /// </summary>
        public static KindleConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (log == null) throw new ArgumentNullException(nameof(log));
            var config = new KindleConfig(file, log);
            // Only non-local settings are tracked. Shutdown untracks exactly this same set.
            foreach (var setting in config.entries.Where(p => p.Key.Scope != SettingScope.Local))
                CyribexBlockedOptions.Track(Product, setting.Value,
                    Map(setting.Key.Scope), gamepadAccessible: true);
            // Sets the nearby-chests read-only state before the first Tick.
            config.Refresh();
            // Counts come from the full setting list, not from the bound entries.
            log.Verbose("Configuration bound: " + Count(SettingScope.Local) + " Local, "
                + Count(SettingScope.ServerAuthoritative) + " ServerAuthoritative, "
                + Count(SettingScope.Cheat) + " Cheat.");
            return config;
        }

        private static int Count(SettingScope scope)
        {
            int count = 0;
            foreach (KindleSetting setting in KindleSettings.All) if (setting.Scope == scope) count++;
            return count;
        }

        /// <summary>
        /// One-to-one mapping. An unrecognized scope value throws ArgumentException instead of
        /// defaulting.
        /// </summary>
        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.Local: return ConfigScope.Local;
                case SettingScope.ServerAuthoritative: return ConfigScope.ServerAuthoritative;
                case SettingScope.Cheat: return ConfigScope.Cheat;
                default: throw new ArgumentException("Unknown scope.", nameof(scope));
            }
        }

        // ---- typed access ------------------------------------------------

        public ConfigEntryBase Entry(KindleSetting setting)
        {
            // A null setting throws ArgumentNullException, and one that was never bound throws
            // ArgumentException.
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException(nameof(setting)), out var e))
                throw new ArgumentException("Not a Kindle setting.", nameof(setting));
            return e;
        }

        /// <summary>
        /// These string settings are stored as KeyboardShortcut entries. Get refuses them because
        /// its cast to ConfigEntry&lt;string&gt; would not match, and Shortcut accepts only them.
        /// </summary>
        private static readonly HashSet<KindleSetting> Shortcuts = BuildShortcuts();

        private static HashSet<KindleSetting> BuildShortcuts()
        {
            _ = KindleSettings.All;
            return new HashSet<KindleSetting>
            {
                KindleSettings.RecipeList.SearchKey,
                KindleSettings.RecipeList.FavouriteRecipeKey,
                KindleSettings.Salvage.SalvageKey,
                KindleSettings.VirtualWorkbench.Key,
            };
        }

        /// <summary>
        /// The value path depends on scope. Server-authoritative values are resolved against the
        /// setting's default and then normalized. Cheat values are passed to KindleCheats with the
        /// current lock state and the stored value. Local values are just normalized.
        /// </summary>
        public T Get<T>(KindleSetting<T> setting)
        {
            if (Shortcuts.Contains(setting))
                throw new ArgumentException(setting.Id + " is a keyboard shortcut; use Shortcut.", nameof(setting));
            var entry = (ConfigEntry<T>)Entry(setting);
            switch (setting.Scope)
            {
                case SettingScope.ServerAuthoritative:
                    return setting.Normalize(CyribexConfig.Effective(
                        entry, Product, ConfigScope.ServerAuthoritative, setting.Default, true));
                case SettingScope.Cheat:
                    return KindleCheats.Effective(setting, CheatLocked(), entry.Value);
                default:
                    return setting.Normalize(entry.Value);
            }
        }

        /// <summary>
        /// Returns the stored shortcut directly, with no scope resolution or normalization.
        /// </summary>
        public KeyboardShortcut Shortcut(KindleSetting<string> setting)
        {
            if (!Shortcuts.Contains(setting))
                throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", nameof(setting));
            return ((ConfigEntry<KeyboardShortcut>)Entry(setting)).Value;
        }

        /// <summary>
        /// An empty configured string means no button (null). An unparsable string falls back to
        /// the default's button, and a default that also fails to parse gives null. Example: "Foo"
        /// unparsable leads to the default being parsed.
        /// </summary>
        public PadButton? GamepadSortButton
        {
            get
            {
                KindleSetting<string> setting = KindleSettings.RecipeList.GamepadSortButton;
                string configured = Get(setting);
                if (configured.Length == 0) return null;
                PadButton button;
                if (GamepadMap.TryParse(configured, out button)) return button;
                return GamepadMap.TryParse(setting.Default, out button) ? (PadButton?)button : null;
            }
        }

        // ---- effective values --------------------------------------------

        public float CraftSpeed => Get(KindleSettings.Batch.CraftSpeed);
        public bool InstantCrafting => Get(KindleSettings.Batch.InstantCrafting);
        public bool CartWorkbench => Get(KindleSettings.Cart.CartWorkbench);
        public LockList Locks => LockList.Empty;
        public bool IsLocked(KindleSetting setting) => false;

        /// <summary>
        /// Throws for null or any non-cheat setting. Otherwise the blocked-options service decides
        /// whether the cheat may be used.
        /// </summary>
        public bool TryUseCheat(KindleSetting cheat, string label = null)
        {
            if (cheat == null || cheat.Scope != SettingScope.Cheat)
                throw new ArgumentException("Expected a Kindle cheat.", nameof(cheat));
            return CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label,
                gamepadAccessible: true);
        }

        /// <summary>
        /// Changing the nearby-chests count is refused while it is unavailable. The message is
        /// shown only when a HUD exists and the UI is allowed, but false is returned either way.
        /// Local settings are always changeable, and other scopes ask the blocked-options service.
        /// </summary>
        public bool TryChange(KindleSetting setting, string label = null)
        {
            if (setting == null) throw new ArgumentNullException(nameof(setting));
            if (setting == KindleSettings.Tracker.CountNearbyChests && !KindleTracker.NearbyAvailable)
            {
                if (MessageHud.instance != null && CyribexHeadless.AllowsUi)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        KindleText.Text("needs_burrow"));
                return false;
            }
            return setting.Scope == SettingScope.Local
                || CyribexBlockedOptions.TryEdit(Product, setting.Id, Map(setting.Scope), label,
                    gamepadAccessible: true);
        }

        // ---- refresh from config managers / file -------------------------

        public void Tick(float now)
        {
            // Throttle. Example: with nextRefresh 10.0, Tick(10.2) refreshes and sets the next
            // refresh to 10.7. Tick(10.5) then returns without work.
            if (now < nextRefresh) return;
            nextRefresh = now + RefreshSeconds;
            Refresh();
        }

        public void Shutdown()
        {
            file.SettingChanged -= OnSettingChanged;
            // Drops every subscriber so nothing outside holds this instance through the event.
            Changed = null;
            // Uses the same non-local filter as Bind, so each tracked entry is untracked once.
            foreach (var setting in settingsByEntry.Values.Where(s => s.Scope != SettingScope.Local))
                CyribexBlockedOptions.Untrack(entries[setting]);
        }

        private void Refresh()
        {
            // A null ReadOnly clears the override when nearby counting is available. True locks
            // the option in the config manager when it is not.
            nearbyTag.ReadOnly = KindleTracker.NearbyAvailable ? (bool?)null : true;
        }

        /// <summary>
        /// For each listed string setting, reads the current value as a string, with shortcuts
        /// serialized first. A null from Migrate means the value is kept. Any other result is
        /// written back, deserialized for shortcut entries, and the setting id is logged.
        /// </summary>
        private void MigrateDefaults(CyribexLog log)
        {
            var migrated = new List<string>();
            foreach (KeyValuePair<KindleSetting<string>, string> change in KindleDefaultsMigration.Changes)
            {
                ConfigEntryBase entry = entries[change.Key];
                string current = entry is ConfigEntry<KeyboardShortcut> shortcut
                    ? shortcut.Value.Serialize() : entry.BoxedValue as string;
                string replacement = KindleDefaultsMigration.Migrate(change.Key, current);
                if (replacement == null) continue;
                entry.BoxedValue = entry is ConfigEntry<KeyboardShortcut>
                    ? KeyboardShortcut.Deserialize(replacement) : (object)replacement;
                migrated.Add(change.Key.Id);
            }
            if (migrated.Count > 0)
                log.Info("Moved unchanged old input defaults to the new defaults: "
                    + string.Join(", ", migrated) + ". Customized values were kept.");
        }

        private static bool CheatLocked()
        {
            // IsLocked shorthand for the cheat scope.
            return CyribexAuthority.Decide(Product, ConfigScope.Cheat, true).Source
                == ConfigValueSource.CheatLocked;
        }

        // ---- binding ------------------------------------------------------

        private void BindSetting(KindleSetting setting)
        {
            ConfigEntryBase entry;
            // This setting is bound hidden as a server-authoritative string, with no range or
            // dependency.
            if (setting == KindleSettings.Server.LockedPlayerSettings)
            {
                entry = CyribexConfig.BindHidden(file, setting.Section, setting.Key,
                    (string)setting.DefaultValue, setting.Description,
                    ConfigScope.ServerAuthoritative);
            }
            else if (Shortcuts.Contains(setting))
            {
                // The string default is deserialized into a KeyboardShortcut. No range applies and
                // no custom text is passed to Describe.
                entry = CyribexConfig.Bind(file, setting.Section, setting.Key,
                    KeyboardShortcut.Deserialize((string)setting.DefaultValue),
                    Describe(setting, null), Map(setting.Scope));
            }
            else
            {
                // Int and float settings get their Minimum–Maximum range as the acceptable values.
                // The other listed types are unrestricted. Any other value type throws, which
                // aborts construction.
                switch (setting)
                {
                    case KindleSetting<bool> b: entry = Bind(b, null); break;
                    case KindleSetting<int> n:
                        entry = Bind(n, new AcceptableValueRange<int>(n.Minimum, n.Maximum)); break;
                    case KindleSetting<float> f:
                        entry = Bind(f, new AcceptableValueRange<float>(f.Minimum, f.Maximum)); break;
                    case KindleSetting<string> s: entry = Bind(s, null); break;
                    case KindleSetting<RecipeView> rv: entry = Bind(rv, null); break;
                    case KindleSetting<TrackerFont> tf: entry = Bind(tf, null); break;
                    case KindleSetting<RoundingMode> sr: entry = Bind(sr, null); break;
                    default: throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
                }
            }
            // Dictionary.Add throws on a duplicate setting or entry, so each setting must be bound
            // exactly once.
            entries.Add(setting, entry);
            settingsByEntry.Add(entry, setting);
        }

        private ConfigDescription Describe(KindleSetting setting, AcceptableValueBase acceptable,
            string text = null)
        {
            // Attaches at most one dependency. The checks match disjoint groups, so no later
            // branch overwrites an earlier one. The lambdas call Get when evaluated, so each gate
            // follows the parent's current effective value rather than its value at bind time.
            ConfigDependency dependency = null;
            if (setting == KindleSettings.Tracker.MaxTracked ||
                setting == KindleSettings.Tracker.CountNearbyChests ||
                setting == KindleSettings.Tracker.HideInCombat ||
                setting == KindleSettings.Tracker.HideWithMap ||
                setting == KindleSettings.Tracker.Font ||
                setting == KindleSettings.Tracker.FontSize ||
                setting == KindleSettings.Tracker.HaveColour ||
                setting == KindleSettings.Tracker.MissingColour ||
                setting == KindleSettings.Tracker.ReadyColour ||
                setting == KindleSettings.Tracker.BackgroundOpacity)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.Tracker.Enabled),
                    () => "Requires " + KindleSettings.Tracker.Enabled.Section + ": "
                        + KindleSettings.Tracker.Enabled.Key + ".");
            if (setting == KindleSettings.RecipeList.FavouritesFirst
                || setting == KindleSettings.RecipeList.FavouriteRecipeKey)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.RecipeList.Favourites),
                    () => "Requires " + KindleSettings.RecipeList.Favourites.Section + ": "
                        + KindleSettings.RecipeList.Favourites.Key + ".");
            if (setting == KindleSettings.RecipeList.SearchKey)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.RecipeList.Search),
                    () => "Requires " + KindleSettings.RecipeList.Search.Section + ": "
                        + KindleSettings.RecipeList.Search.Key + ".");
            if (setting == KindleSettings.RecipeList.GamepadSortButton)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.RecipeList.GamepadControls),
                    () => "Requires " + KindleSettings.RecipeList.GamepadControls.Section + ": "
                        + KindleSettings.RecipeList.GamepadControls.Key + ".");
            if (setting == KindleSettings.Batch.MaxAmount)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.Batch.Enabled),
                    () => "Requires " + KindleSettings.Batch.Enabled.Section + ": "
                        + KindleSettings.Batch.Enabled.Key + ".");
            if (setting == KindleSettings.VirtualWorkbench.Key)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.VirtualWorkbench.Enabled),
                    () => "Requires " + KindleSettings.VirtualWorkbench.Enabled.Section + ": "
                        + KindleSettings.VirtualWorkbench.Enabled.Key + ".");
            if (setting == KindleSettings.Salvage.SalvageKey)
                dependency = new ConfigDependency(
                    () => Get(KindleSettings.Salvage.Enabled),
                    () => "Requires " + KindleSettings.Salvage.Enabled.Section + ": "
                        + KindleSettings.Salvage.Enabled.Key + ".");
            // Custom text, when given, replaces the setting's own description. Settings without a
            // dependency get an empty tag array.
            return new ConfigDescription(text ?? setting.Description, acceptable,
                dependency == null ? System.Array.Empty<object>() : new object[] { dependency });
        }

        private ConfigEntry<T> Bind<T>(KindleSetting<T> setting, AcceptableValueBase acceptable)
        {
            // Non-cheat settings bind with their default and a full description, including any
            // range and dependency.
            if (setting.Scope != SettingScope.Cheat)
                return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default,
                    Describe(setting, acceptable), Map(setting.Scope));
            // Cheat settings bind through BindCheat with the setting's Safe value, its plain
            // description and the range, but no dependency tag.
            return CyribexConfig.BindCheat(file, setting.Section, setting.Key,
                setting.Safe, setting.Description, acceptable);
        }
    }
}
