using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime;

/// <summary>Human- and JSON-renderable read-only import preview; tokens are capabilities for one generation.</summary>
public sealed class KindleImportPreview
{
    internal KindleImportPreview(KindleReferenceImport owner, ConversionPreview plan, IEnumerable<KindleImportValue> values, IEnumerable<string> errors, IEnumerable<string> prepareErrors, IEnumerable<string> skipped, IEnumerable<string> normalizations, IReadOnlyDictionary<string, string> sources, string sourceHash, string targetHash, long generation)
    {
        Owner = owner; Preview = plan; Values = Array.AsReadOnly(values.ToArray()); Errors = Array.AsReadOnly(errors.ToArray());
        // Sources are copied into a case-insensitive dictionary. Keys that differ only by case
        // would make ToDictionary throw.
        PrepareErrors = Array.AsReadOnly(prepareErrors.ToArray()); Skipped = Array.AsReadOnly(skipped.ToArray()); Normalizations = Array.AsReadOnly(normalizations.ToArray()); Sources = new ReadOnlyDictionary<string, string>(sources.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
        SourceSha256 = sourceHash; TargetSha256 = targetHash; Generation = generation;
    }
    internal KindleReferenceImport Owner { get; }
    internal IReadOnlyDictionary<string, string> Sources { get; }
    internal IReadOnlyList<string> PrepareErrors { get; }
    internal long Generation { get; }
    /// <summary>Exact conversion plan separating auto-resolved and human-choice conflicts.</summary>
    public ConversionPreview Preview { get; }
    /// <summary>High-setting values that differ from their target value.</summary>
    public IReadOnlyList<KindleImportValue> Values { get; }
    /// <summary>Unrecognized or unsafe sidecar settings requiring explicit acknowledgement.</summary>
    public IReadOnlyList<string> Errors { get; }
    /// <summary>High-setting settings whose semantic values meet or exceed the target.</summary>
    public IReadOnlyList<string> Skipped { get; }
    /// <summary>Automatically normalized source values.</summary>
    public IReadOnlyList<string> Normalizations { get; }
    /// <summary>Unresolved overlapping source conflicts.</summary>
    public IReadOnlyList<ConversionConflict> Conflicts => Preview.Conflicts;
    /// <summary>Unresolved literal keyboard-binding collisions with non-binding targets.</summary>
    public IReadOnlyList<ConversionConflict> BindingConflicts => Preview.BindingConflicts;
    /// <summary>SHA256 of the exact source sidecar text checked for stale overlap/collision decisions.</summary>
    public string SourceSha256 { get; }
    /// <summary>SHA256 of the exact target configuration text checked for stale overlap/collision decisions.</summary>
    public string TargetSha256 { get; }

    public override string ToString()
    {
        var lines = new List<string> { KindleText.Text("import_review") };
        lines.AddRange(Values.Select(v => v.SourceId + " → " + v.TargetId + ": " + v.CurrentValue + " → " + v.Value + " (source: " + v.SourceValue + ")"));
        lines.AddRange(Normalizations.Select(v => "Normalized: " + v));
        lines.AddRange(Skipped.Select(v => "Skipped: " + v));
        lines.AddRange(Errors.Select(v => "Invalid: " + v));
        lines.AddRange(Conflicts.Select(c => "Choice required: " + c.TargetId + " = " + string.Join(" or ", c.Choices.Select(v => v.SourceId))));
        lines.AddRange(BindingConflicts.Select(c => "Shortcut collision: " + c.TargetId + "; replace binding:<target>=<shortcut>"));
        // Non-.cfg sources are listed as salvage files, showing the name with "OpenKeep." replaced
        // by "Kindle.".
        lines.AddRange(Sources.Where(p => !p.Key.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)).Select(p => "Salvage file: " + Path.GetFileName(p.Key) + " → " + Path.GetFileName(p.Key).Replace("OpenKeep.", "Kindle.")));
        lines.Add("Overrides: binding:<Section.Key>=<shortcut>; conflicts: <Section.Key>=<source id>.");
        lines.Add("Source SHA256: " + SourceSha256); lines.Add("Target SHA256: " + TargetSha256);
        return string.Join("\n", lines);
    }
}

/// <summary>Authority conclusion after backup/rollback.</summary>
public sealed class KindleImportResult
{
    internal KindleImportResult(ConversionResult result, string sourceHash, string targetHash, IEnumerable<string> backups, IEnumerable<string> messages) { Written = result.Written; BackedUp = result.BackedUp; SourceSha256 = sourceHash; TargetSha256 = targetHash; Backups = Array.AsReadOnly(backups.ToArray()); Messages = Array.AsReadOnly(messages.ToArray()); }
    /// <summary>Settings changed beyond the configuration header.</summary>
    public int Written { get; }
    /// <summary>True when an auditable byte snapshot was created before mutation.</summary>
    public bool BackedUp { get; }
    /// <summary>SHA256 of the exact reviewed sidecar text.</summary>
    public string SourceSha256 { get; }
    /// <summary>SHA256 of the exact reviewed target configuration text.</summary>
    public string TargetSha256 { get; }
    /// <summary>Full-file rollback snapshots created before replacing changed targets.</summary>
    public IReadOnlyList<string> Backups { get; }
    /// <summary>Verified close-only guidance, never an apply request.</summary>
    public IReadOnlyList<string> Messages { get; }
    /// <summary>
    /// BackedUp false is reported as "no config changes" rather than as a missing backup.
    /// </summary>
    public override string ToString() => string.Join("\n", new[] { "Applied " + Written.ToString() + " settings; config backup " + (BackedUp ? "created" : "no config changes") }.Concat(Messages).Concat(Backups.Select(p => "Backup: " + p)).Concat(new[] { "Source SHA256: " + SourceSha256, "Target SHA256: " + TargetSha256 }));
}

internal static class KindleConfigFiles
{
    internal const int MaxBytes = 1048576;
    /// <summary>
    /// The length check runs before any decoding, so a file over 1 MiB is refused without being
    /// read. The strict UTF-8 decoder throws on invalid bytes rather than substituting characters,
    /// and a byte-order mark still selects its encoding.
    /// </summary>
    internal static string ReadText(string path) { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > MaxBytes) throw new InvalidDataException("Registered text exceeds 1 MiB."); using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd(); } }
    /// <summary>
    /// Hashes the UTF-8 encoding of the decoded text, so two files differing only in a byte-order
    /// mark hash the same.
    /// </summary>
    internal static string Hash(string text) { using (var crypto = SHA256.Create()) return Hex(crypto.ComputeHash(Encoding.UTF8.GetBytes(text))); }
    /// <summary>
    /// An absent file hashes to the literal "missing" instead of throwing. Unlike Hash, this hashes
    /// raw bytes, so a byte-order mark or invalid UTF-8 changes the result.
    /// </summary>
    internal static string FileHash(string path) { if (!File.Exists(path)) return "missing"; using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var crypto = SHA256.Create()) return Hex(crypto.ComputeHash(stream)); }
    /// <summary>
    /// Uppercase two-digit hex per byte gives 64 characters for a SHA256 digest.
    /// </summary>
    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    /// <summary>
    /// Each entry is written as key length, ':', key, value length, ':', value, so moving text
    /// across a key/value boundary changes the hash. Ordinal key ordering makes the hash
    /// independent of enumeration order.
    /// </summary>
    internal static string SetHash(IEnumerable<KeyValuePair<string, string>> files) { var sb = new StringBuilder(); foreach (var p in files.OrderBy(p => p.Key, StringComparer.Ordinal)) sb.Append(p.Key.Length).Append(':').Append(p.Key).Append(p.Value.Length).Append(':').Append(p.Value); return Hash(sb.ToString()); }
    /// <summary>
    /// The salvage YAML always sorts first, then the remaining files sort by file name ignoring
    /// case; directory parts do not affect the order.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> Ordered(IEnumerable<KeyValuePair<string, string>> files) => files.OrderBy(p => Path.GetFileName(p.Key).Equals("Kindle.Salvage.yml", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(p => Path.GetFileName(p.Key), StringComparer.OrdinalIgnoreCase);

    internal static void Authority()
    {
        // Both plugins must be ready before asking for an authority decision; otherwise the import
        // is refused outright.
        if (!Cyribex.Crucible.Plugin.IsReady || !Plugin.Ready) throw new InvalidOperationException("Kindle configuration owner is unavailable.");
        var decision = CyribexAuthority.Decide(
            "com.cyribex.kindle",
            Cyribex.Crucible.ConfigScope.Client,
            requiresHost: true);
        // Decisions that refuse the change or need a server amendment are refused, so Apply
        // proceeds only on the authority machine (solo or host).
        if (!decision.Allowed || decision.RequiresServerAmendment) throw new InvalidOperationException("Apply this import on the authority machine; this client cannot replace server-controlled configuration.");
    }
    /// <summary>
    /// The limit counts encoded UTF-8 bytes rather than characters, matching the read-side cap.
    /// CreateNew with a random name never overwrites an existing file. Flush(true) forces the bytes
    /// to disk before the path is returned, and a partial temporary file is deleted on any failure.
    /// </summary>
    internal static string Temporary(string path, string text) { if (Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new InvalidDataException("Registered text exceeds 1 MiB."); var temp = path + ".import-" + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { using (var w = new StreamWriter(stream, new UTF8Encoding(false), 1024, true)) { w.Write(text); w.Flush(); } stream.Flush(true); } return temp; } catch { if (File.Exists(temp)) File.Delete(temp); throw; } }
    /// <summary>
    /// UTC ticks keep backup names in time order, and the GUID keeps two backups made in the same
    /// tick distinct.
    /// </summary>
    internal static string Backup(string path) => path + ".import-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".bak";
}
