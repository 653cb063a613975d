// Stand-in for Crucible's config converter: plans a mapping's values, finds overlaps and shortcut collisions, and writes through a target.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ConfigConverter
    {
        private readonly ConversionMapping mapping;

        public ConfigConverter(ConversionMapping mapping) { this.mapping = mapping; }

        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> accepted)
        {
            var errors = new List<string>();
            var seen = new HashSet<string>(mapping.Rules.Comparer);
            var byTarget = new Dictionary<string, List<ConversionValue>>(StringComparer.Ordinal);
            foreach (var pair in accepted)
            {
                var text = pair.Value ?? "";
                if (!mapping.Rules.TryGetValue(pair.Key, out var rule)) { errors.Add(pair.Key + ": no conversion rule in " + mapping.Source); continue; }
                if (!seen.Add(pair.Key)) { errors.Add(pair.Key + ": given more than once"); continue; }
                if (rule.IsShortcut && !HotkeyChord.TryParse(text, out _)) { errors.Add(pair.Key + ": unknown shortcut " + text); continue; }
                if (rule.Choices.Count != 0 && !rule.Choices.Contains(text, StringComparer.OrdinalIgnoreCase)) { errors.Add(pair.Key + ": " + text + " is not one of " + string.Join(", ", rule.Choices)); continue; }
                if (!byTarget.TryGetValue(rule.TargetId, out var list)) byTarget.Add(rule.TargetId, list = new List<ConversionValue>());
                list.Add(new ConversionValue(rule.SourceId, rule.TargetId, text));
            }
            var values = new List<ConversionValue>();
            var conflicts = new List<ConversionConflict>();
            foreach (var group in byTarget)
            {
                // Sources that agree resolve themselves; differing ones wait for a choice.
                if (group.Value.Select(v => (string)v.Value).Distinct(StringComparer.Ordinal).Count() == 1) values.Add(group.Value[0]);
                else conflicts.Add(new ConversionConflict(group.Key, group.Value));
            }
            return new ConversionPreview(mapping, values, errors, conflicts,
                Collisions(values.ToDictionary(v => v.TargetId, v => (object)v.Value, StringComparer.Ordinal), values.ToDictionary(v => v.TargetId, v => v.SourceId, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Resolves overlaps from sourceChoices (target id → chosen source id), applies
        /// bindingOverrides (shortcut target id → shortcut), then validates, backs up and writes
        /// the target once. Anything left unresolved throws before the target is touched.
        /// </summary>
        public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> sourceChoices, IReadOnlyDictionary<string, string> bindingOverrides)
        {
            if (!ReferenceEquals(preview.Mapping, mapping)) throw new ArgumentException("The preview belongs to another conversion.");
            if (preview.Errors.Count != 0) throw new ArgumentException("The preview has errors: " + string.Join("; ", preview.Errors));
            if (target.SchemaVersion != mapping.Version) throw new InvalidOperationException("Target schema " + target.SchemaVersion + " does not match conversion schema " + mapping.Version + ".");
            var values = preview.Values.ToDictionary(v => v.TargetId, v => v.Value, StringComparer.Ordinal);
            var sources = preview.Values.ToDictionary(v => v.TargetId, v => v.SourceId, StringComparer.Ordinal);
            foreach (var conflict in preview.Conflicts)
            {
                string chosen = null;
                var choice = sourceChoices != null && sourceChoices.TryGetValue(conflict.TargetId, out chosen) ? conflict.Choices.FirstOrDefault(c => c.SourceId == chosen) : null;
                if (choice == null) throw new InvalidOperationException("Choose a source for " + conflict.TargetId + ": " + string.Join(" or ", conflict.Choices.Select(c => c.SourceId)));
                values[conflict.TargetId] = choice.Value; sources[conflict.TargetId] = choice.SourceId;
            }
            foreach (var pair in bindingOverrides ?? new Dictionary<string, string>())
            {
                if (!mapping.Rules.Values.Any(r => r.IsShortcut && r.TargetId == pair.Key)) throw new ArgumentException("Not a shortcut target: " + pair.Key);
                if (!HotkeyChord.TryParse(pair.Value, out _)) throw new ArgumentException("Unknown shortcut for " + pair.Key + ": " + pair.Value);
                values[pair.Key] = pair.Value; sources[pair.Key] = "binding:" + pair.Key;
            }
            var left = Collisions(values, sources);
            if (left.Count != 0) throw new InvalidOperationException("Unresolved shortcut collision: " + string.Join(", ", left.Select(c => c.TargetId)));
            if (values.Count == 0) return new ConversionResult(0, false);
            if (target is IValidatedConversionTarget validated) validated.Validate(values);
            target.Backup();
            target.WriteAtomic(values);
            return new ConversionResult(values.Count, true);
        }

        /// <summary>
        /// Shortcut targets whose chord equals another shortcut target's (Kindle has no KeyCode-typed
        /// target). Modifier order and letter case do not matter; empty chords never collide.
        /// </summary>
        private List<ConversionConflict> Collisions(IReadOnlyDictionary<string, object> values, IReadOnlyDictionary<string, string> sources)
        {
            var shortcuts = new HashSet<string>(mapping.Rules.Values.Where(r => r.IsShortcut).Select(r => r.TargetId), StringComparer.Ordinal);
            var chords = new List<(string Target, string Chord)>();
            foreach (var pair in values)
                if (shortcuts.Contains(pair.Key) && HotkeyChord.TryParse(Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture), out var chord) && !chord.IsNone)
                    chords.Add((pair.Key, string.Join(" + ", new[] { chord.Main }.Concat(chord.Modifiers.OrderBy(m => m, StringComparer.Ordinal)))));
            var result = new List<ConversionConflict>();
            foreach (var group in chords.GroupBy(c => c.Chord, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (var item in group)
                    result.Add(new ConversionConflict(item.Target, group.Select(c => new ConversionValue(sources[c.Target], c.Target, values[c.Target]))));
            return result;
        }
    }
}
