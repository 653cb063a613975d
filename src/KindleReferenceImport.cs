/*
 * Imports another plugin's settings file and its salvage YAML files into this plugin's BepInEx
 * configuration in two phases, preview and apply. Preview reads every source file with a hash
 * check, parses and normalizes each mapped value, and builds a conversion plan. It then checks the
 * combined salvage YAML and the final shortcut chords, and records the session generation plus
 * source and target hashes in the returned document. Apply re-admits that document against the
 * current files and locks, writes settings through ImportTarget with a verified backup inside an
 * authority batch, then copies the YAML files and sets the marker. Tick starts these runs from
 * config toggles and copies per-player data once for each new local player. All work must run on
 * the constructing thread before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
namespace ZalraRia.Kindle.Runtime
{
using Cyribex = ZalraRia.Cyribex.Crucible;
public sealed class KindleReferenceImport : System.IDisposable
{
    private readonly BepInEx.Configuration.ConfigFile config;
    private readonly BepInEx.Configuration.ConfigEntry<string> marker;
    private readonly BepInEx.Configuration.ConfigEntry<bool> apply, preview;
    private readonly BepInEx.Configuration.ConfigEntry<string> overrides;
    /// <summary>
    /// Maps a source key of the form "prefix.section.key" to its target setting. Preview uses it to
    /// skip unmapped raw keys, the converter rules are built from it, and the apply callback uses
    /// its keys to tell source choices from binding values.
    /// </summary>
    private readonly Dictionary<string, Config.KindleSetting> mappings = new(StringComparer.Ordinal);
    private readonly Cyribex.ConfigConverter converter;
    private readonly Cyribex.CyribexLog log;
    private readonly KindleConfig settings;
    private System.IDisposable? registration;
    /// <summary>
    /// Captured at construction; Check rejects every preview or apply made from any other thread.
    /// </summary>
    private readonly int thread = Thread.CurrentThread.ManagedThreadId;
    private bool disposed;
    private Player? lastPlayer;
    /// <summary>
    /// Makes the automatic first-run preview in Tick happen at most once per instance.
    /// </summary>
    private bool offered;
    public string ReportPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Cyribex", "kindle", "import-report.txt");
    public KindleReferenceImport(BepInEx.Configuration.ConfigFile config, KindleConfig settings, Cyribex.CyribexLog log)
    {
        this.config = config; this.log = log; this.settings = settings;
        marker = Cyribex.CyribexConfig.BindHidden(config, "Import", "Imported Sources", "", "Managed by Kindle.");
        preview = Cyribex.CyribexConfig.Bind(config, "Import", "Preview OpenKeep", false, "Write a preview report without changing any source or target settings. Resets after running.");
        apply = Cyribex.CyribexConfig.Bind(config, "Import", "Apply OpenKeep", false, "Apply the previewed reference settings with a target backup. Source files remain intact. Resets after running.");
        overrides = Cyribex.CyribexConfig.Bind(config, "Import", "Binding Overrides", "", "Replacement shortcuts as Section.Key=value, separated by semicolons, for collisions shown by Preview.");
        foreach (var setting in Config.KindleSettings.All)
        {
            // Translates a target section into the numbered section name the source file uses. For
            // example, a Salvage setting with key K becomes "...3. Salvage.K". Sections not listed
            // give an empty string and are left unmapped.
            var section = setting.Section == "Recipe List" ? "12. Recipe List" : setting.Section == "Batch Crafting" ? "10. Batch Crafting" : setting.Section == "Recipe Tracker" ? "13. Recipe Tracker" : setting.Section == "Salvage" ? "3. Salvage" : setting.Section == "Cart Workbench" ? "6. Carts" : "";
            // Four recipe-list settings are kept out. The favourite key is added below under a
            // different source section, and the other three get no source key. Dictionary.Add
            // throws if two settings ever produce the same source key.
            if (section.Length != 0 && setting != Config.KindleSettings.RecipeList.FavouriteRecipeKey && setting != Config.KindleSettings.RecipeList.IgnoreAccents && setting != Config.KindleSettings.RecipeList.SortButton && setting != Config.KindleSettings.RecipeList.GamepadSortButton)
                mappings.Add("OpenKeep." + section + "." + setting.Key, setting);
        }
        mappings.Add("OpenKeep.2. Stow.Favourite Item Key", Config.KindleSettings.RecipeList.FavouriteRecipeKey);
        // Each rule carries the source key, the target id, a type name ("KeyboardShortcut" for the
        // three shortcut settings, otherwise the CLR type name), and the comma-joined allowed
        // choices.
        var rules = mappings.Select(pair => new Cyribex.ConversionRule(pair.Key, pair.Value.Id, IsShortcut(pair.Value)
            ? "KeyboardShortcut" : pair.Value.ValueType.Name, string.Join(",", pair.Value.Choices), false, IsShortcut(pair.Value)));
        converter = new(new Cyribex.ConversionMapping(1, "OpenKeep", default, rules));
        // The availability check turns false after Dispose and otherwise needs the source cfg or
        // at least one salvage YAML file. In the apply callback, a resolution keyed "binding:X"
        // becomes a binding override for X, with the 8-character prefix removed. A resolution
        // keyed by a shortcut setting id whose value is not a mapped source key also becomes a
        // binding override, and everything else is a source choice. An apply without a backup is
        // refused.
        registration = Cyribex.CyribexConversion.Register(new("kindle.openkeep","com.cyribex.kindle","milkyteam.openkeep","OpenKeep",
            () => !disposed && (System.IO.File.Exists(SourcePath) || System.IO.Directory.GetFiles(BepInEx.Paths.ConfigPath, "OpenKeep.Salvage*.yml").Length != 0),
            () => Preview(),
            (document, resolutions, backup) => { if (!backup) throw new System.InvalidOperationException("Kindle import requires a backup."); var configOverrides = new Dictionary<string, string>(StringComparer.Ordinal); var bindingOverrides = new Dictionary<string, string>(StringComparer.Ordinal); foreach (var resolution in resolutions) if (resolution.Key.StartsWith("binding:", StringComparison.Ordinal)) bindingOverrides.Add(resolution.Key[8..], resolution.Value); else if (Config.KindleSettings.All.Any(s => s.Id == resolution.Key && IsShortcut(s)) && !mappings.ContainsKey(resolution.Value)) bindingOverrides.Add(resolution.Key, resolution.Value); else configOverrides.Add(resolution.Key, resolution.Value); return Apply(document as KindleImportPreview ?? throw new System.ArgumentException("Wrong Kindle import preview."), configOverrides, bindingOverrides); }));
    }
    public string SourcePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "milkyteam.openkeep.cfg");
    private void Check()
    {
        // Any use after Dispose also fails here, so a preview document cannot be applied once the
        // importer is gone.
        if (disposed || Thread.CurrentThread.ManagedThreadId != thread)
            throw new System.InvalidOperationException("Kindle imports require their live owning thread.");
    }
    public void Dispose()
    {
        // Idempotent. Dropping the registration stops further external conversion requests.
        if (disposed) return; disposed = true; registration?.Dispose(); registration = null;
    }
    /// <summary>
    /// Exactly three settings count as shortcuts. They are parsed and serialized as
    /// KeyboardShortcut and take part in collision checks.
    /// </summary>
    private static bool IsShortcut(Config.KindleSetting setting) =>
        setting == Config.KindleSettings.RecipeList.SearchKey || setting == Config.KindleSettings.RecipeList.FavouriteRecipeKey || setting == Config.KindleSettings.Salvage.SalvageKey;
    /// <summary>
    /// Declares the source plugins only when nothing is declared yet for this product id. The
    /// result says whether this plugin should yield to them.
    /// </summary>
    public static bool DeclareAndYield()
    {
        if (!Cyribex.Plugin.Services.StepAside.Declared("com.cyribex.kindle").Any())
        {
            var sources = new List<Cyribex.SourceMod>();
            // The reference plugin counts only at version 2.0 or later.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("milkyteam.openkeep", out var openKeep) && openKeep.Metadata.Version >= new System.Version(2, 0)) sources.Add(new(openKeep.Metadata.GUID, "OpenKeep"));
            // Matches by GUID, display name or assembly name. A plugin already listed under the
            // same GUID is not added twice.
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info.Metadata.GUID == "com.examplemodder.valheim.craftingsearch" || string.Equals(info.Metadata.Name, "Crafting Search", StringComparison.OrdinalIgnoreCase) || string.Equals(info.Instance?.GetType().Assembly.GetName().Name, "CraftingSearch", StringComparison.OrdinalIgnoreCase))
                    if (!sources.Any(s => s.Guid == info.Metadata.GUID)) sources.Add(new(info.Metadata.GUID, "Crafting Search"));
            Cyribex.CyribexStepAside.Declare("com.cyribex.kindle", "Kindle", sources);
        }
        return Cyribex.CyribexStepAside.ShouldYield("com.cyribex.kindle");
    }
    public void Tick(bool active)
    {
        if (!offered)
        {
            offered = true;
            // Runs a preview only, never an apply, and only while the marker is still empty,
            // meaning no import has completed.
            if (marker.Value.Length == 0 && System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "milkyteam.openkeep.cfg"))) Run(false);
        }
        // If both toggles are set, apply wins. Run resets both in its finally block, so each
        // toggle fires once.
        if (preview.Value || apply.Value) Run(apply.Value);
        if (!active) return;
        var player = Player.m_localPlayer;
        // Comparing with lastPlayer keeps the copy below to once per new local player object
        // instead of once per tick.
        if (player == null || player == lastPlayer) return;
        lastPlayer = player;
        // Copies three custom-data entries under the new spelling. An entry is copied only when
        // the target key is absent, so existing data is never overwritten.
        foreach (var (source, target) in new[] { ("favouriteRecipes", "favoriteRecipes"), ("favouriteRecipesOnly", "favoriteRecipesOnly"), ("trackedRecipes", "trackedRecipes") })
            if (!player.m_customData.ContainsKey("Kindle." + target) && player.m_customData.TryGetValue("OpenKeep." + source, out var value)) player.m_customData["Kindle." + target] = value;
        // Copies the descending-sort flag once. The "importedCraftingSearch" marker stops a later
        // re-import after the user clears kindle_sort_desc.
        if (!player.TryGetUniqueKeyValue("kindle_sort_desc", out _) && !player.m_customData.ContainsKey("Kindle.importedCraftingSearch") && player.TryGetUniqueKeyValue("craftingsearch_desc", out _))
        {
            player.AddUniqueKeyValue("kindle_sort_desc", "1"); player.m_customData["Kindle.importedCraftingSearch"] = "1";
        }
    }
    public KindleImportPreview Preview()
    {
        Check();
        // Throws if any source file changes while it is being read.
        var sources = ReadSources(out var sourceHash);
        if (sources.Count == 0) throw new System.InvalidOperationException("No OpenKeep settings or salvage files were found to import.");
        // Setting values come only from the cfg file. When only salvage YAML exists, raw is empty
        // and just the YAML is imported.
        var raw = sources.TryGetValue(SourcePath, out var cfg) ? Cyribex.CfgText.Read(cfg, "OpenKeep") : [];
        var accepted = new List<KeyValuePair<string, string>>();
        var errors = new List<string>();
        var skipped = new List<string>();
        var normalizations = new List<string>();
        foreach (var pair in raw)
        {
            if (!mappings.TryGetValue(pair.Key, out var setting)) { skipped.Add(pair.Key + ": no Kindle mapping"); continue; }
            // A source value of "F" is skipped and the current target binding kept, so the plan
            // never overwrites it with F.
            if (setting == Config.KindleSettings.RecipeList.FavouriteRecipeKey && pair.Value == "F") { skipped.Add(pair.Key + ": default reference F binding retained as Kindle's configured binding"); continue; }
            var resolved = Cyribex.CyribexAuthority.Decide("com.cyribex.kindle", KindleConfig.Map(setting.Scope), true);
            // Locked targets and server-supplied values are reported as skipped, not as errors.
            if (settings.IsLocked(setting) || resolved.Source is Cyribex.ConfigValueSource.Server or Cyribex.ConfigValueSource.FileServer) { skipped.Add(pair.Key + ": target is locked or server-provided"); continue; }
            try
            {
                // Shortcuts go through KeyboardShortcut and enums parse case-insensitively. An
                // enum name that fails to parse quietly falls back to the default. Any other type
                // goes through TomlTypeConverter, whose failures land in the catch below as
                // errors.
                var type = setting.ValueType; var value = IsShortcut(setting)
                    ? KeyboardShortcut.Deserialize(pair.Value)
                    : type.IsEnum && Enum.TryParse(type, pair.Value, true, out var enumValue) ? enumValue
                    : type.IsEnum ? setting.DefaultValue : TomlTypeConverter.ConvertToValue(pair.Value, type);
                // Shortcut values skip NormalizeBoxed; every other value is clamped or adjusted by
                // the setting itself.
                var normalized = IsShortcut(setting) ? value : setting.NormalizeBoxed(value);
                // Invariant culture keeps decimals, and the cfg form keeps booleans lower-case, as in
                // the cfg text, so a value only appears as normalized when it really changed.
                var text = IsShortcut(setting) ? ((KeyboardShortcut)normalized).Serialize() : normalized is bool ? TomlTypeConverter.ConvertToString(normalized, type) : Convert.ToString(normalized, CultureInfo.InvariantCulture) ?? "";
                // For example, a float written as "0.50" serializes back as "0.5" and is listed as
                // normalized. An unchanged text adds nothing.
                if (text != pair.Value) normalizations.Add(pair.Key + ": " + pair.Value + " -> " + text + " (normalized)");
                accepted.Add(new(pair.Key, text));
            }
            catch (System.Exception error) { errors.Add(pair.Key + ": " + error.GetBaseException().Message); }
        }
        // The converter plans only from the accepted, already normalized text.
        var plan = converter.Preview(accepted);
        errors.AddRange(plan.Errors);
        var allYaml = ReadTargetYaml();
        // Each source YAML is placed at its destination path, replacing any existing target file
        // of that name in this in-memory set. The whole result is then loaded into one salvage
        // model, so conflicts show up as errors.
        foreach (var source in sources.Where(p => p.Key != SourcePath)) allYaml[Destination(source.Key)] = ImportedText(source.Key, source.Value);
        if (allYaml.Count != 0) { var model = new Runtime.Salvage.SalvageModel(); model.LoadAll(KindleConfigFiles.Ordered(allYaml)); errors.AddRange(model.Errors); }
        // Snapshot taken before the shortcut check. Apply refuses any document with prepare
        // errors, but a collision only blocks until Binding Overrides resolves it.
        var prepareErrors = errors.ToArray();
        // Checks using the overrides stored in config. Apply checks again with whatever overrides
        // it is given.
        try { ValidateFinalBindings(plan, ReadOverrides()); } catch (System.Exception error) { errors.Add(error.GetBaseException().Message); }
        // Each value pairs the raw source text, the planned value and the current serialized
        // target value. Single requires exactly one config entry whose "Section.Key" equals the
        // target id.
        var values = plan.Values.Select(v => new KindleImportValue(v.SourceId, v.TargetId, raw.First(p => p.Key == v.SourceId).Value, Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "", config[config.Keys.Single(k => k.Section + "." + k.Key == v.TargetId)].GetSerializedValue()));
        // The hashes and session generation stored here are what Admission later compares against.
        return new(this, plan, values, errors, prepareErrors, skipped, normalizations, sources, sourceHash, TargetHash(), Cyribex.Plugin.Session.Generation);
    }
    private System.Collections.Generic.Dictionary<string, string> ReadOverrides()
    {
        var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        // Splits on ';' and then on the first '='. Items with no '=' or an empty key are dropped,
        // and a later duplicate key wins. For example, "A.B=F2; bad" gives one entry, "A.B" mapped
        // to "F2".
        foreach (var item in overrides.Value.Split(';')) { var separator = item.IndexOf('='); if (separator > 0) result[item[..separator].Trim()] = item[(separator + 1)..].Trim(); }
        return result;
    }
    private Dictionary<string, string> ReadSources(out string hash)
    {
        var files = System.IO.Directory.GetFiles(BepInEx.Paths.ConfigPath, "OpenKeep.Salvage*.yml").OrderBy(p => p, StringComparer.Ordinal).ToList();
        // The cfg file always comes first, followed by the YAML files in ordinal order.
        if (System.IO.File.Exists(SourcePath)) files.Insert(0, SourcePath);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Hashing before and after each read detects a file that changed mid-read. The hash
        // recorded is the one taken before reading.
        foreach (var file in files) { var before = KindleConfigFiles.FileHash(file); var text = KindleConfigFiles.ReadText(file); if (KindleConfigFiles.FileHash(file) != before) throw new System.InvalidOperationException("Source changed while preparing the import."); result.Add(file, text); hashes.Add(file, before); }
        // The combined hash covers every file's hash keyed by path, so adding or removing a file
        // also changes it.
        hash = KindleConfigFiles.SetHash(hashes); return result;
    }
    private Dictionary<string, string> ReadTargetYaml() => System.IO.Directory.GetFiles(BepInEx.Paths.ConfigPath, "Kindle.Salvage*.yml").ToDictionary(p => p, KindleConfigFiles.ReadText, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the file name is rewritten, from the source prefix to the target prefix, and the result
    /// is placed directly in the config folder.
    /// </summary>
    private static string Destination(string source) => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, System.IO.Path.GetFileName(source).Replace("OpenKeep.", "Kindle."));
    /// <summary>
    /// The header comment makes every imported copy differ from its source bytes. Readback
    /// verification compares against this same text.
    /// </summary>
    private static string ImportedText(string path, string text) => "# Imported from " + System.IO.Path.GetFileName(path) + "; source preserved.\n" + text;
    private string TargetHash()
    {
        // Each row key is length-prefixed, for example section "Import" with key "Marker" becomes
        // "6:Import6:Marker". This keeps different section and key splits distinct, and the
        // ordinal sort keeps the hash independent of enumeration order.
        var rows = config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => new KeyValuePair<string, string>(k.Section.Length + ":" + k.Section + k.Key.Length + ":" + k.Key, TomlTypeConverter.ConvertToString(config[k].BoxedValue, config[k].SettingType))).ToList();
        // Also covers the raw config file bytes and the whole target YAML set, so any on-disk
        // change invalidates a preview.
        rows.Add(new("config-bytes", KindleConfigFiles.FileHash(config.ConfigFilePath))); rows.Add(new("yaml-set", KindleConfigFiles.SetHash(ReadTargetYaml()))); return KindleConfigFiles.SetHash(rows);
    }
    private void Admission(KindleImportPreview document, bool target = true)
    {
        // Admission checks, in order: same thread and not disposed, same owner, authority, same
        // session generation, unchanged sources, unchanged target (optional), and every planned
        // target still unlocked.
        Check(); if (document == null || !ReferenceEquals(document.Owner, this)) throw new System.ArgumentException("Preview belongs to another Kindle importer.");
        KindleConfigFiles.Authority();
        if (Cyribex.Plugin.Session.Generation != document.Generation) throw new System.InvalidOperationException("Session changed; preview again.");
        ReadSources(out var sourceHash); if (sourceHash != document.SourceSha256) throw new System.InvalidOperationException("Source files changed; preview again.");
        // After config is written the target hash has changed on purpose, so the post-write checks
        // pass target false.
        if (target && TargetHash() != document.TargetSha256) throw new System.InvalidOperationException("Target configuration or salvage files changed; preview again.");
        foreach (var value in document.Preview.Values)
        {
            var setting = Config.KindleSettings.All.Single(s => s.Id == value.TargetId);
            var resolved = Cyribex.CyribexAuthority.Decide("com.cyribex.kindle", KindleConfig.Map(setting.Scope), true);
            // Stricter than the Preview check: the decision must be allowed and must not need a
            // server amendment.
            if (settings.IsLocked(setting) || !resolved.Allowed || resolved.RequiresServerAmendment) throw new System.InvalidOperationException("An import target is now locked: " + value.TargetId);
        }
    }
    public KindleImportResult Apply(KindleImportPreview document, IReadOnlyDictionary<string, string> sourceChoices, IReadOnlyDictionary<string, string>? bindingOverrides = null)
    {
        // Apply always re-admits the document first, so a stale preview throws before anything is
        // written.
        Admission(document); if (document.PrepareErrors.Count != 0) throw new System.ArgumentException(string.Join("; ", document.PrepareErrors));
        bindingOverrides ??= new Dictionary<string, string>();
        // Uses the overrides passed in, which may differ from those the preview was checked
        // against.
        ValidateFinalBindings(document.Preview, bindingOverrides);
        var target = new ImportTarget(this, document);
        var result = converter.Apply(document.Preview, target, sourceChoices, bindingOverrides);
        var report = new List<string>(); var backups = new List<string>(target.Backups);
        // Config is already committed at this point. YAML copying and the final source check come
        // after it, and any failure is reported with the written count and the backup paths.
        try { CopyYaml(document, report, backups); Admission(document, false); }
        catch (System.Exception error) { throw new System.InvalidOperationException("Configuration committed " + result.Written + " settings before YAML/source verification stopped: " + error.GetBaseException().Message + ". Backups: " + string.Join(", ", backups), error); }
        // Set only after a full success. Once set, Tick no longer runs the automatic first
        // preview.
        marker.Value = "OpenKeep";
        return new(result, document.SourceSha256, TargetHash(), backups, report);
    }
    private void Run(bool write)
    {
        // The last line always carries the outcome, and it is what gets logged.
        var lines = new List<string> { "Kindle OpenKeep import: " + (write ? "apply" : "preview") };
        try
        {
            var document = Preview();
            lines.AddRange(document.Normalizations);
            lines.AddRange(document.Values.Select(v => v.SourceId + " -> " + v.TargetId + " = " + v.Value));
            lines.AddRange(document.Errors); lines.AddRange(document.Skipped);
            lines.AddRange(document.BindingConflicts.Select(c => "Shortcut collision: " + c.TargetId + " (set Binding Overrides)"));
            lines.Add("Source SHA256: " + document.SourceSha256 + "; target SHA256: " + document.TargetSha256);
            // A run from the toggles passes no source choices and uses the overrides stored in
            // config.
            if (write) { var result = Apply(document, new Dictionary<string, string>(), ReadOverrides()); lines.AddRange(result.Messages); lines.Add("Applied " + result.Written + " settings; target backup: " + result.BackedUp); }
            else lines.Add("Preview only; no settings changed.");
        }
        catch (System.Exception error) { lines.Add("Import stopped: " + error.GetType().Name + ": " + error.Message); }
        finally
        {
            // Runs in finally, so a failed run also clears both toggles and cannot repeat every
            // tick.
            preview.Value = apply.Value = false;
            // The report file is rewritten on every run, whether it was a preview or an apply.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ReportPath)!); System.IO.File.WriteAllLines(ReportPath, lines);
            log.Info(lines[^1] + " Report: " + ReportPath);
        }
    }
    private void ValidateFinalBindings(Cyribex.ConversionPreview plan, IReadOnlyDictionary<string, string> overrides)
    {
        var finals = new Dictionary<string, string>(StringComparer.Ordinal);
        // Final chords are layered: the current value of each shortcut setting, then planned
        // values, then overrides. An override for an id that is not a shortcut setting is ignored.
        foreach (var setting in Config.KindleSettings.All.Where(IsShortcut)) finals[setting.Id] = SettingsEntry(setting).GetSerializedValue();
        foreach (var value in plan.Values) if (finals.ContainsKey(value.TargetId)) finals[value.TargetId] = Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? "";
        foreach (var pair in overrides) if (finals.ContainsKey(pair.Key)) finals[pair.Key] = pair.Value;
        var chords = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in finals)
        {
            // A final value that cannot be parsed throws, naming the setting id.
            if (!Cyribex.HotkeyChord.TryParse(pair.Value, out var chord)) throw new System.ArgumentException("Unknown shortcut: " + pair.Key);
            // A canonical chord is the main key followed by the modifiers sorted ordinally, so
            // modifier order does not matter. An empty chord never collides.
            if (!chord.IsNone) chords[pair.Key] = string.Join(" + ", new[] { chord.Main }.Concat(chord.Modifiers.OrderBy(m => m, StringComparer.Ordinal)));
        }
        // Grouping ignores case, so two settings whose chords differ only in letter case still
        // count as a collision.
        var collisions = chords.GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1).ToArray();
        if (collisions.Length != 0)
            throw new System.ArgumentException("Final shortcut collision: " + string.Join("; ", collisions.Select(group => group.Key + " -> " + string.Join(", ", group.Select(pair => pair.Key)))));
    }

    /// <summary>
    /// Wraps the config conversion target with lock checks, value validation, a verified backup and
    /// a single write per instance.
    /// </summary>
    private sealed class ImportTarget(KindleReferenceImport owner, KindleImportPreview preview) : Cyribex.IValidatedConversionTarget
    {
        internal readonly List<string> Backups = [];
        private readonly Cyribex.IConversionTarget target = Cyribex.CyribexConversion.Target(owner.config);
        public int SchemaVersion => target.SchemaVersion;
        private BepInEx.Configuration.ConfigEntryBase[] Entries(IReadOnlyDictionary<string, object?> values)
        {
            var entries = new List<BepInEx.Configuration.ConfigEntryBase>();
            foreach (var value in values)
            {
                var setting = Config.KindleSettings.All.SingleOrDefault(s => s.Id == value.Key) ?? throw new System.ArgumentException("Unknown Kindle import target: " + value.Key);
                var entry = owner.SettingsEntry(setting);
                // Every entry must carry this product's metadata with an allowed decision, no
                // pending server amendment and no lock. Otherwise the whole batch is refused.
                if (!Cyribex.CyribexConfig.TryGetMetadata(entry, out var meta) || meta.ProductId != "com.cyribex.kindle" || !meta.Decision.Allowed || meta.Decision.RequiresServerAmendment || owner.settings.IsLocked(setting)) throw new System.InvalidOperationException("An import target is now locked: " + value.Key);
                // Values are converted to the entry's type through their invariant string form,
                // then checked against the entry's acceptable values.
                var typed = entry.SettingType.IsInstanceOfType(value.Value) ? value.Value : TomlTypeConverter.ConvertToValue(Convert.ToString(value.Value, CultureInfo.InvariantCulture), entry.SettingType);
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(typed)) throw new System.ArgumentException("Invalid Kindle import target value: " + value.Key);
                entries.Add(entry);
            }
            // Distinct keeps two values that map to the same entry from appearing twice in the
            // batch.
            return entries.Distinct().ToArray();
        }
        public void Validate(IReadOnlyDictionary<string, object?> values)
        {
            // Once written is set, the instance refuses any further write.
            if (written) throw new System.InvalidOperationException("This Kindle configuration import has already been applied.");
            owner.Admission(preview); ((Cyribex.IValidatedConversionTarget)target).Validate(values); Entries(values);
        }
        public void Backup()
        {
            owner.Admission(preview);
            if (!System.IO.File.Exists(owner.config.ConfigFilePath)) throw new System.InvalidOperationException("Save Kindle configuration before importing; a target backup is required.");
            // Only records the request. The actual copy is made inside the batch by
            // VerifiedBackup, so it matches the bytes immediately before the write.
            backupRequested = true;
        }
        private void VerifiedBackup()
        {
            var path = owner.config.ConfigFilePath; var directory = System.IO.Path.GetDirectoryName(path)!;
            // The new backup is found by comparing directory listings from before and after.
            // Exactly one new file must appear, and its hash must equal the config file's hash
            // from just before the copy.
            var pattern = System.IO.Path.GetFileName(path) + ".import-*.bak"; var before = System.IO.Directory.GetFiles(directory, pattern);
            var hash = KindleConfigFiles.FileHash(path); target.Backup();
            var created = System.IO.Directory.GetFiles(directory, pattern).Except(before, StringComparer.OrdinalIgnoreCase).ToArray();
            if (created.Length != 1 || KindleConfigFiles.FileHash(created[0]) != hash) throw new System.IO.IOException("The exact target backup could not be verified.");
            Backups.Add(created[0]);
        }
        private bool backupRequested, written;
        public void WriteAtomic(IReadOnlyDictionary<string, object?> values)
        {
            // An empty batch returns without writing and leaves written false.
            Validate(values); if (!backupRequested) throw new System.InvalidOperationException("Kindle import requires a backup.");
            var entries = Entries(values); if (entries.Length == 0) return;
            try
            {
                // Inside the batch callback the document is re-admitted, entries are revalidated,
                // the backup is taken, the write happens and written is set. A refused batch, or a
                // callback that never ran, throws. A failure after written is set becomes an
                // IOException saying local settings were saved but synchronization did not finish.
                if (!Cyribex.CyribexConfig.AmendBatch("com.cyribex.kindle", entries, () =>
                {
                    owner.Admission(preview); Entries(values); VerifiedBackup(); target.WriteAtomic(values); written = true;
                }, "Kindle import").Applied || !written) throw new System.InvalidOperationException("Current authority or synchronization refused the Kindle import before writing.");
            }
            catch (System.Exception error) when (written) { throw new System.IO.IOException("Kindle settings were saved locally, but synchronization did not complete. Salvage files and the import marker were not updated; review synchronization before continuing.", error); }
        }
    }
    /// <summary>
    /// Looks the entry up by section and key; it is the one every check and write acts on.
    /// </summary>
    private BepInEx.Configuration.ConfigEntryBase SettingsEntry(Config.KindleSetting setting) => config[new(setting.Section, setting.Key)];
    private void CopyYaml(KindleImportPreview document, List<string> report, List<string> backups)
    {
        // The baseline is refreshed after each file is published, so only changes made outside
        // this loop are detected.
        var start = TargetHash();
        foreach (var source in document.Sources.Where(p => p.Key != SourcePath))
        {
            // Checked before the temporary file is written and again just before it is published.
            Admission(document, false); if (TargetHash() != start) throw new System.InvalidOperationException("Target changed during YAML import.");
            var dest = Destination(source.Key); var content = ImportedText(source.Key, source.Value);
            // The content goes to a temporary file first. The finally block deletes that file if
            // it still exists after a failed replace or move.
            var previous = System.IO.File.Exists(dest) ? KindleConfigFiles.ReadText(dest) : null; var temp = KindleConfigFiles.Temporary(dest, content); string? backup = null;
            try
            {
                Admission(document, false); if (TargetHash() != start) throw new System.InvalidOperationException("Target changed at YAML publication.");
                // An existing target is swapped in with a backup kept; a missing target is created
                // by a move.
                if (previous != null) { backup = KindleConfigFiles.Backup(dest); System.IO.File.Replace(temp, dest, backup); backups.Add(backup); }
                else System.IO.File.Move(temp, dest);
                // Reads the file back and compares it with the exact intended text; the backup
                // path is included if it differs.
                if (KindleConfigFiles.ReadText(dest) != content) throw new System.IO.IOException("Imported YAML verification failed; backup: " + backup);
                start = TargetHash(); report.Add("Copied " + System.IO.Path.GetFileName(dest) + (backup != null ? " (existing target backed up)" : " (new target; no previous bytes)"));
            }
            finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
        }
    }
}
}
