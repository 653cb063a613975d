// Stand-in for Crucible's conversion model: rules from another mod's settings to a product's settings, and a converter's preview and result.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>One source setting feeding one target setting.</summary>
    public sealed class ConversionRule
    {
        /// <param name="choices">Comma-separated allowed values; empty allows any.</param>
        /// <param name="required">Not checked: Kindle marks no rule required.</param>
        public ConversionRule(string sourceId, string targetId, string valueType, string choices, bool required, bool isShortcut)
        {
            SourceId = sourceId; TargetId = targetId; IsShortcut = isShortcut;
            Choices = choices.Split(',').Select(c => c.Trim()).Where(c => c.Length != 0).ToArray();
        }
        public string SourceId { get; }
        public string TargetId { get; }
        public IReadOnlyList<string> Choices { get; }
        public bool IsShortcut { get; }
    }

    /// <summary>The rules from one source into one target schema version.</summary>
    public sealed class ConversionMapping
    {
        /// <param name="version">The target schema version the rules are written for.</param>
        /// <param name="sourceIds">How source ids compare; null means ordinal.</param>
        public ConversionMapping(int version, string source, StringComparer sourceIds, IEnumerable<ConversionRule> rules)
        {
            Version = version; Source = source;
            Rules = new Dictionary<string, ConversionRule>(sourceIds ?? StringComparer.Ordinal);
            foreach (var rule in rules)
                if (!Rules.TryAdd(rule.SourceId, rule)) throw new ArgumentException("Duplicate conversion source: " + rule.SourceId);
        }
        public int Version { get; }
        public string Source { get; }
        internal Dictionary<string, ConversionRule> Rules { get; }
    }

    /// <summary>A source value bound for a target.</summary>
    public sealed class ConversionValue
    {
        internal ConversionValue(string sourceId, string targetId, object value) { SourceId = sourceId; TargetId = targetId; Value = value; }
        public string SourceId { get; }
        public string TargetId { get; }
        public object Value { get; }
    }

    /// <summary>A target with several candidate values; one must be chosen (or, for shortcuts, replaced).</summary>
    public sealed class ConversionConflict
    {
        internal ConversionConflict(string targetId, IEnumerable<ConversionValue> choices) { TargetId = targetId; Choices = choices.ToArray(); }
        public string TargetId { get; }
        public IReadOnlyList<ConversionValue> Choices { get; }
    }

    public sealed class ConversionPreview
    {
        internal ConversionPreview(ConversionMapping mapping, List<ConversionValue> values, List<string> errors, List<ConversionConflict> conflicts, List<ConversionConflict> bindingConflicts)
        { Mapping = mapping; Values = values; Errors = errors; Conflicts = conflicts; BindingConflicts = bindingConflicts; }
        internal ConversionMapping Mapping { get; }
        /// <summary>Values that map without a choice (targets in Conflicts are not here).</summary>
        public IReadOnlyList<ConversionValue> Values { get; }
        public IReadOnlyList<string> Errors { get; }
        /// <summary>Targets that several sources map to with different values.</summary>
        public IReadOnlyList<ConversionConflict> Conflicts { get; }
        /// <summary>Shortcut targets whose chord collides with another mapped binding.</summary>
        public IReadOnlyList<ConversionConflict> BindingConflicts { get; }
    }

    public sealed class ConversionResult
    {
        internal ConversionResult(int written, bool backedUp) { Written = written; BackedUp = backedUp; }
        public int Written { get; }
        public bool BackedUp { get; }
    }
}
