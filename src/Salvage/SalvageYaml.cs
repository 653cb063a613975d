/*
 * Loads salvage rule YAML files, sends them through SalvageModel, and publishes the accepted set
 * to SalvageRules. On the host they come from the config folder, and on remote clients from a
 * synced config entry. Every file in a set is packed into one JSON object that maps file name to
 * text. That string is what Apply parses and what the carrier stores. Initialize must run before
 * Tick, Reload or any document callback. Each file is also registered as a data file, and edits go
 * through a temp-file swap with backup and rollback. YamlGroupTable keeps a group graph that can
 * be walked upward to ancestors or flattened downward to leaf names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Static state is shared by Initialize, Tick, Reload, Apply and the document callbacks, and
    /// Shutdown resets it to its starting values.
    /// </summary>
    internal static class SalvageYaml
    {
        /// <summary>
        /// Synced entry holding the JSON file map; only the non-remote path amends it, while the
        /// remote path reads it.
        /// </summary>
        private static ConfigEntry<string> carrier;
        /// <summary>
        /// Last JSON text that Apply accepted; together with Ready it lets Apply skip re-parsing
        /// identical text.
        /// </summary>
        private static string applied;
        /// <summary>
        /// Unscaled time before which Tick will not reload; setting it to zero forces a reload on
        /// the next Tick.
        /// </summary>
        private static float nextRead;
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Both start at -1, so the first Tick treats the current session generation as new unless
        /// that generation is itself -1.
        /// </summary>
        private static long synchronizedGeneration = -1, observedGeneration = -1;
        private static KindleSyncReceipt syncReceipt = new KindleSyncReceipt();
        internal static IReadOnlyDictionary<string, string> Files { get; private set; } =
            new Dictionary<string, string>();
        private static bool initialized;
        /// <summary>
        /// Managed thread ID of the Initialize caller; DocumentOwner rejects document callbacks
        /// made from any other thread.
        /// </summary>
        private static int ownerThread;
        /// <summary>
        /// Live data-file registrations keyed by file name, compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, IDisposable> documents =
            new Dictionary<string, IDisposable>(StringComparer.OrdinalIgnoreCase);
        // The carrier is deliberately hidden from editing.
        internal static void Initialize(ConfigFile config, ProductRegistration registration)
        {
            // Autosave is turned off while binding and restored in finally even if BindConfig
            // throws; one explicit Save follows.
            bool save = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try
            {
                carrier = config.BindConfig("Salvage", "Managed YAML Content", "",
                    "Managed salvage rules; edit Kindle.Salvage*.yml instead.",
                    synced: true,
                    configAttributes: new ConfigurationManagerAttributes
                    { Browsable = false, ReadOnly = true });
            }
            finally { config.SaveOnConfigSet = save; }
            config.Save();
            SynchronizationManager.OnConfigurationSynchronized += Synchronized;
            // The capability returns a delegate that reads Files when called, so consumers see
            // each later replacement of the map.
            registration.AddCapability("cyribex.crafting.salvage_yaml", new Version(1, 0),
                new Func<IReadOnlyDictionary<string, string>>(() => Files));
            // The thread is recorded before initialized is set, since DocumentOwner checks both.
            ownerThread = Thread.CurrentThread.ManagedThreadId;
            initialized = true;
            Reload();
        }
        private static void Synchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            // Only syncs that list this plugin's GUID count; zeroing nextRead makes the next Tick
            // reload at once.
            if (Cyribex.Crucible.Plugin.IsReady && args.UpdatedPluginGUIDs != null &&
                args.UpdatedPluginGUIDs.Contains("com.cyribex.kindle"))
            { syncReceipt.Observe(); synchronizedGeneration = syncReceipt.CurrentGeneration; nextRead = 0f; }
        }
        internal static void Tick()
        {
            if (!initialized || !Cyribex.Crucible.Plugin.IsReady) return;
            long gen = Cyribex.Crucible.Plugin.Session.Generation;
            // A new session generation drops the live rules and Ready, so rules from the previous
            // session are never used, and forces an immediate reload.
            if (observedGeneration != gen)
            { observedGeneration = gen; applied = null; Ready = false; SalvageRules.Apply(null); nextRead = 0f; }
            // Throttle: after a reload at t=12.0 the next one runs at t=17.0 or later, unless
            // nextRead is zeroed first.
            if (Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + 5f; Reload();
        }
        internal static void Reload()
        {
            if (!initialized || !Cyribex.Crucible.Plugin.IsReady) return;
            try
            {
                bool remote = Cyribex.Crucible.Plugin.Session.Role == SessionRole.Remote;
                AuthorityDecision decision = CyribexAuthority.Decide(
                    "com.cyribex.kindle", ConfigScope.Shared, synchronizedBinding: true);
                // Remote client under synchronized authority: content comes from the carrier
                // value, not from local disk.
                if (remote && decision.Source == ConfigValueSource.Synchronized)
                {
                    synchronizedGeneration = syncReceipt.CurrentGeneration;
                    // Until the sync receipt matches the current session generation, the carrier
                    // may still hold the previous session's value, so Ready stays false.
                    if (synchronizedGeneration != Cyribex.Crucible.Plugin.Session.Generation)
                    { Ready = false; return; }
                    Apply(CyribexConfig.Effective(carrier, "com.cyribex.kindle",
                        ConfigScope.Shared, "", authoritativeRead: true)); return;
                }
                // A refused decision touches neither the files nor the carrier.
                if (decision.Source == ConfigValueSource.Refused) { Ready = false; return; }
                string main = Path.Combine(Paths.ConfigPath, "Kindle.Salvage.yml");
                // The main file gets sort key 0 and all others key 1, then ties sort by name, e.g.
                // Kindle.Salvage.yml, Kindle.Salvage.A.yml, Kindle.Salvage.b.yml.
                string[] paths = Directory.GetFiles(Paths.ConfigPath, "Kindle.Salvage*.yml")
                    .OrderBy(p => !Path.GetFileName(p)
                        .Equals("Kindle.Salvage.yml", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .ThenBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToArray();
                // With no files on disk, the embedded default is written; CreateNew throws if the
                // file appeared meanwhile, and the outer catch logs that.
                if (paths.Length == 0)
                {
                    using (Stream input = typeof(SalvageYaml).Assembly.GetManifestResourceStream("Kindle.config.Kindle.Salvage.yml"))
                    {
                        if (input == null) throw new InvalidOperationException("Embedded salvage rules missing.");
                        using (var reader = new StreamReader(input))
                        using (var output = new StreamWriter(new FileStream(main,
                            FileMode.CreateNew, FileAccess.Write, FileShare.Read))) output.Write(reader.ReadToEnd());
                    }
                    paths = new[] { main };
                }
                var docs = new Dictionary<string, string>();
                foreach (string path in paths) docs.Add(Path.GetFileName(path), File.ReadAllText(path));
                // Registration happens before Apply, so a file set with errors can still be opened
                // and corrected through the data-file layer.
                RegisterDocuments(docs.Keys);
                string text = JsonConvert.SerializeObject(docs);
                // On rejection the carrier is not amended, so it keeps the previously accepted
                // set.
                if (!Apply(text)) return;
                // The carrier is amended only off remote and only when the text differs.
                if (!remote && carrier.Value != text)
                    CyribexConfig.Amend(carrier, "com.cyribex.kindle", ConfigScope.Shared, text, null, true);
            }
            catch (Exception ex) { KindleSalvage.Warn("Salvage YAML reload refused: " + ex.GetType().Name); }
        }
        private static bool Apply(string text)
        {
            // Fast path: the same text is already live.
            if (text == applied && Ready) return true;
            // Null text becomes an empty string, which deserializes to null and returns false.
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(text ?? "");
            if (parsed == null || parsed.Count == 0) return false;
            // Each key must be a bare file name with no directory part, start with Kindle.Salvage
            // and end in .yml, and each value must be non-null; otherwise this throws and Reload's
            // catch logs it.
            foreach (var kv in parsed)
                if (Path.GetFileName(kv.Key) != kv.Key || !kv.Key.StartsWith("Kindle.Salvage", StringComparison.OrdinalIgnoreCase) ||
                    !kv.Key.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) || kv.Value == null)
                    throw new InvalidOperationException("Invalid salvage file-set shape.");
            var model = new SalvageModel();
            model.LoadAll(parsed);
            // On errors, Files, SalvageRules, applied and Ready keep their previous values.
            if (model.Errors.Count > 0)
            { KindleSalvage.Warn("Salvage YAML rejected; previous rules retained (" + model.Errors.Count + " errors)."); return false; }
            if (model.Warnings.Count > 0) KindleSalvage.Warn("Salvage YAML applied with " + model.Warnings.Count + " warnings.");
            Files = new ReadOnlyDictionary<string, string>(parsed);
            // Rules are published and applied and Ready are set before KindleSalvage.Rebuild runs.
            SalvageRules.Apply(model); applied = text; Ready = true; KindleSalvage.Rebuild();
            // On remote clients this is the only place documents get registered, because Reload's
            // remote branch returns before its own RegisterDocuments call.
            RegisterDocuments(parsed.Keys);
            return true;
        }
        private static void RegisterDocuments(IEnumerable<string> names)
        {
            var current = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            // ToArray snapshots the stale names so the dictionary is not modified while it is
            // being enumerated.
            foreach (string removed in documents.Keys.Where(name => !current.Contains(name)).ToArray())
            { documents[removed].Dispose(); documents.Remove(removed); }
            foreach (string name in current)
                if (!documents.ContainsKey(name))
                {
                    string captured = name;
                    // Each registration binds read, validate and apply callbacks to its own file
                    // name through the captured copy.
                    documents.Add(name, CyribexDataFiles.Register(new DataFileRegistration(
                        "com.cyribex.kindle", name, Path.Combine(Paths.ConfigPath, name),
                        () => ReadDocument(captured), text => ValidateDocument(captured, text),
                        (original, text) => ApplyDocument(captured, original, text))));
                }
        }
        private static void DocumentOwner()
        {
            if (!initialized || !Cyribex.Crucible.Plugin.IsReady || Thread.CurrentThread.ManagedThreadId != ownerThread)
                throw new InvalidOperationException("Salvage documents require their live owning thread.");
        }
        private static string ReadDocument(string name)
        {
            DocumentOwner();
            // Remote reads are served from the synced Files map, and only while Ready for the
            // current generation.
            if (Cyribex.Crucible.Plugin.Session.Role == SessionRole.Remote)
            {
                string current;
                if (!Ready || observedGeneration != Cyribex.Crucible.Plugin.Session.Generation ||
                    !Files.TryGetValue(name, out current))
                    throw new InvalidOperationException("Current-session salvage content is not ready.");
                return current;
            }
            return KindleConfigFiles.ReadText(Path.Combine(Paths.ConfigPath, name));
        }
        private static Dictionary<string, string> DiskDocuments()
        {
            // Names are keyed case-insensitively, so two files whose names differ only by case
            // make ToDictionary throw.
            return Directory.GetFiles(Paths.ConfigPath, "Kindle.Salvage*.yml")
                .ToDictionary(path => Path.GetFileName(path),
                    path => KindleConfigFiles.ReadText(path), StringComparer.OrdinalIgnoreCase);
        }
        private static IReadOnlyList<string> ValidateDocument(string name, string text)
        {
            DocumentOwner();
            // Null or oversized text, measured in UTF-8 bytes, is rejected with a single error
            // before any parsing.
            if (text == null || System.Text.Encoding.UTF8.GetByteCount(text) > KindleConfigFiles.MaxBytes)
                return new[] { "Salvage text exceeds 1 MiB." };
            // The edited file is validated inside the full set: the synced map on remote clients,
            // current disk contents otherwise.
            var docs = Cyribex.Crucible.Plugin.Session.Role == SessionRole.Remote ? Files.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase) : DiskDocuments();
            if (!docs.ContainsKey(name)) return new[] { "The registered salvage file no longer exists." };
            // Only this document's text is replaced; the other files stay as they are, so checks
            // across files see the proposed set.
            docs[name] = text;
            var model = new SalvageModel();
            model.LoadAll(KindleConfigFiles.Ordered(docs));
            if (Cyribex.Crucible.Plugin.Session.Role == SessionRole.Remote)
                model.Errors.Insert(0, "Salvage files are read-only on remote clients.");
            // An empty list means the text is valid.
            return model.Errors.AsReadOnly();
        }
        private static bool ApplyDocument(string name, string original, string text)
        {
            DocumentOwner(); KindleConfigFiles.Authority();
            long session = Cyribex.Crucible.Plugin.Session.Generation;
            var before = DiskDocuments();
            // The editor's original text must match disk exactly, using an ordinal comparison;
            // otherwise its view is stale.
            if (!before.TryGetValue(name, out string disk) || !string.Equals(disk, original, StringComparison.Ordinal))
                throw new InvalidOperationException("Salvage content changed; reload the document first.");
            if (ValidateDocument(name, text).Count > 0) return false;
            // Hash of the whole file set, compared again just before the swap to detect any file
            // added, removed or changed meanwhile.
            string beforeHash = KindleConfigFiles.SetHash(before);
            string path = Path.Combine(Paths.ConfigPath, name);
            // The temp file and backup are prepared before the try; the finally deletes any temp
            // file left over.
            string temp = KindleConfigFiles.Temporary(path, text);
            string backup = KindleConfigFiles.Backup(path);
            bool written = false;
            try
            {
                // Thread, authority, session and set hash are checked again immediately before the
                // swap.
                DocumentOwner(); KindleConfigFiles.Authority();
                if (Cyribex.Crucible.Plugin.Session.Generation != session || KindleConfigFiles.SetHash(DiskDocuments()) != beforeHash)
                    throw new InvalidOperationException("Salvage file-set or session changed during this edit.");
                // File.Replace moves the temp text into place and the prior contents to backup;
                // from here on, a failure calls for rollback.
                File.Replace(temp, path, backup); written = true;
                if (KindleConfigFiles.ReadText(path) != text)
                    throw new IOException("Salvage publication did not retain the requested text.");
                // Reload must accept the new set; if Apply rejects it, Ready or Files will not
                // match the requested text, and that counts as failure.
                Reload();
                // The out variable here is a local and is distinct from the static applied field.
                if (!Ready || !Files.TryGetValue(name, out string applied) || applied != text)
                    throw new InvalidOperationException("Salvage reload did not accept the requested file-set.");
                return true;
            }
            catch (Exception ex)
            {
                if (written)
                {
                    try
                    {
                        DocumentOwner(); KindleConfigFiles.Authority();
                        // Rollback is refused if the session changed or the file no longer holds
                        // this edit's text, so a later change is not overwritten.
                        if (Cyribex.Crucible.Plugin.Session.Generation != session || KindleConfigFiles.ReadText(path) != text)
                            throw new InvalidOperationException("Current authority/content changed; rollback refused.");
                        // A randomly named copy of the backup is swapped in, since File.Replace
                        // consumes its source and the backup must survive for manual recovery.
                        string restore = path + ".import-" + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            // Flush(true) forces the copied restore file to disk before it
                            // replaces the path.
                            File.Copy(backup, restore, false);
                            using (var stream = new FileStream(restore, FileMode.Open, FileAccess.Write, FileShare.None))
                                stream.Flush(true);
                            // A null backup argument means no second backup is made; Reload then
                            // re-applies the restored set.
                            File.Replace(restore, path, null); Reload();
                        }
                        finally { if (File.Exists(restore)) File.Delete(restore); }
                    }
                    catch (Exception restoreEx)
                    {
                        // The message carries the backup path, and the original failure is kept as
                        // the inner exception.
                        throw new IOException("Salvage edit failed; rollback failed: " +
                            restoreEx.GetBaseException().Message + ". Backup: " + backup, ex);
                    }
                }
                // Every failure ends in this throw, even after a successful rollback; the message
                // states whether a backup exists.
                throw new IOException("Salvage edit refused; backup: " + (written ? backup : "not written") +
                    ". " + ex.GetBaseException().Message, ex);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        internal static void Shutdown()
        {
            // Registrations are disposed, the sync handler is removed, state returns to its
            // pre-Initialize values with a fresh receipt, and the rules are cleared.
            foreach (IDisposable registration in documents.Values) registration.Dispose();
            documents.Clear();
            SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
            Ready = initialized = false; applied = null; carrier = null;
            synchronizedGeneration = observedGeneration = -1; syncReceipt = new KindleSyncReceipt();
            Files = new Dictionary<string, string>(); SalvageRules.Apply(null);
        }
    }
    /// <summary>
    /// Directed group graph: members maps a group to its direct entries, which may themselves be
    /// groups, and parents maps a name to every group that lists it.
    /// </summary>
    public sealed class YamlGroupTable
    {
        private readonly Dictionary<string, List<string>> members =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> parents =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyCollection<string> Names { get { return members.Keys; } }
        public bool IsGroup(string name) { return members.ContainsKey(name); }
        public void Add(string group, IEnumerable<string> names)
        {
            // Add appends; repeating a group extends its list, and duplicate entries are kept.
            List<string> list; if (!members.TryGetValue(group, out list)) { list = new List<string>(); members.Add(group, list); }
            foreach (string name in names) { list.Add(name); List<string> up; if (!parents.TryGetValue(name, out up)) { up = new List<string>(); parents.Add(name, up); } up.Add(group); }
        }
        /// <summary>
        /// Breadth-first walk up parents that returns each ancestor once, nearest first; e.g.
        /// Add("ores",["iron"]) then Add("metals",["ores"]) gives Resolve("iron") = [ores, metals].
        /// The name itself is returned only if it lies on a cycle.
        /// </summary>
        public IReadOnlyList<string> Resolve(string name)
        {
            var result = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(); queue.Enqueue(name);
            while (queue.Count > 0) { List<string> up; if (parents.TryGetValue(queue.Dequeue(), out up)) foreach (string parent in up) if (seen.Add(parent)) { result.Add(parent); queue.Enqueue(parent); } }
            return result;
        }
        /// <summary>
        /// Depth-first flattening to leaf names in insertion order, each listed once; e.g.
        /// Expand("metals") gives [iron], and a name that is not a group returns itself.
        /// </summary>
        public IReadOnlyList<string> Expand(string group)
        {
            var result = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); Expand(group, seen, result); return result;
        }
        /// <summary>
        /// seen is shared across branches, so a leaf reached through two groups appears once and
        /// cycles stop.
        /// </summary>
        private void Expand(string name, HashSet<string> seen, List<string> result)
        { if (!seen.Add(name)) return; List<string> list; if (!members.TryGetValue(name, out list)) { result.Add(name); return; } foreach (string member in list) Expand(member, seen, result); }
    }
}
