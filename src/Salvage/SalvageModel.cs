/*
 * Turns a set of YAML texts into salvage rules: named item groups, one exclusion set and an
 * ordered list of fractions for items or groups. LoadAll hands each text to Load, which checks the
 * sections, adds groups straight to Groups and gathers exclusion entries and fractions in
 * collections shared across files. Only after the last file does LoadAll turn the gathered strings
 * into matchers, through ItemGroups built from the full table. YAML problems never stop loading:
 * each becomes a message in Errors or Warnings naming the file and line, and the faulty entry is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// The salvage rules read from the Kindle.Salvage*.yml set, in the order given. Each file is a
    /// mapping with up to three sections: groups (name: [items]), exclude ([items]) and fractions
    /// (item or group: fraction from 0 to 1). Groups from every file are known before any entry is
    /// parsed, so a file may use a group another file defines; a group named again gains members.
    /// </summary>
    public sealed class SalvageModel
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public YamlGroupTable Groups { get; } = new YamlGroupTable();
        /// <summary>
        /// Stays ItemMatchSet.Empty until LoadAll has read every file and replaces it.
        /// </summary>
        public ItemMatchSet Exclusions { get; private set; } = ItemMatchSet.Empty;
        public List<FractionOverride> Fractions { get; } = new List<FractionOverride>();

        public void LoadAll(IEnumerable<KeyValuePair<string, string>> files)
        {
            var excluded = new List<string>();
            // The same key in a later file replaces the earlier fraction.
            var fractions = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Keys in first-seen order. A key set again keeps its first place but takes the last
            // value, so Wood: 0.2 in one file and wood: 0.8 in a later one give a single override,
            // named Wood, at the first spot with 0.8.
            var order = new List<string>();
            foreach (var file in files)
            {
                string name = Path.GetFileName(file.Key);
                // stream.Load in Load parses the whole text before any section is read, so a file
                // with a syntax error adds nothing and the next file still loads.
                try { Load(name, file.Value, excluded, fractions, order); }
                catch (YamlException error) { Errors.Add(name + ": line " + error.Start.Line + ": " + error.Message); }
            }
            var groups = new ItemGroups(Groups);
            Exclusions = ItemMatchSet.Parse(excluded, groups);
            foreach (string key in order)
                Fractions.Add(new FractionOverride(key, fractions[key]) { Matcher = ItemMatcher.Parse(key, groups) });
        }

        private void Load(string file, string text, List<string> excluded, Dictionary<string, float> fractions, List<string> order)
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(text ?? ""));
            // An empty text, or a document that is only an empty value, is a valid file with no
            // rules and raises no error.
            if (stream.Documents.Count == 0 || Empty(stream.Documents[0].RootNode)) return;
            if (!(stream.Documents[0].RootNode is YamlMappingNode root))
            {
                Error(file, stream.Documents[0].RootNode, "expected the sections groups, exclude and fractions");
                return;
            }
            foreach (var section in root.Children)
            {
                // A key that is not plain text reads as null and is reported as unknown below.
                string key = (section.Key as YamlScalarNode)?.Value;
                if (key != "groups" && key != "exclude" && key != "fractions")
                {
                    Error(file, section.Key, "unknown key '" + key + "' (expected groups, exclude or fractions)");
                    continue;
                }
                // A section left empty, such as a bare exclude:, is skipped without an error.
                if (Empty(section.Value)) continue;
                switch (key)
                {
                    case "groups":
                        if (!(section.Value is YamlMappingNode groups)) { Error(file, section.Value, "groups must map each group name to a list of items"); break; }
                        foreach (var group in groups.Children)
                        {
                            string groupName = (group.Key as YamlScalarNode)?.Value?.Trim();
                            List<string> members = Items(file, group.Value);
                            // Items runs first, so errors inside the member list are reported even
                            // when the group name is missing; a null list means those errors are
                            // already recorded and the group is left out.
                            if (string.IsNullOrEmpty(groupName)) Error(file, group.Key, "a group needs a name");
                            else if (members != null)
                            {
                                // An empty group is still added, with only a warning.
                                if (members.Count == 0) Warnings.Add(file + ": group " + groupName + " is empty");
                                Groups.Add(groupName, members);
                            }
                        }
                        break;
                    case "exclude":
                        List<string> items = Items(file, section.Value);
                        if (items != null) excluded.AddRange(items);
                        break;
                    case "fractions":
                        if (!(section.Value is YamlMappingNode map)) { Error(file, section.Value, "fractions must map items or groups to a fraction"); break; }
                        foreach (var pair in map.Children)
                        {
                            string item = (pair.Key as YamlScalarNode)?.Value?.Trim();
                            string value = (pair.Value as YamlScalarNode)?.Value;
                            if (string.IsNullOrEmpty(item)) { Error(file, pair.Key, "a fraction needs an item or group"); continue; }
                            // Parsed with the invariant culture, so 0.5 reads the same everywhere
                            // and 0,5 is rejected. The range test is a negated conjunction, so
                            // NaN, which fails every comparison, is rejected too.
                            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction) || !(fraction >= 0f && fraction <= 1f))
                            { Error(file, pair.Value, "the fraction for " + item + " must be a number from 0 to 1"); continue; }
                            if (fractions.ContainsKey(item)) Warnings.Add(file + ": fraction for " + item + " replaces an earlier one");
                            else order.Add(item);
                            fractions[item] = fraction;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A list of item entries, or a single entry on its own; null (after an error) otherwise.
        /// </summary>
        private List<string> Items(string file, YamlNode node)
        {
            var result = new List<string>();
            if (Empty(node)) return result;
            // A lone name is taken as a one-item list, so exclude: Wood works like exclude:
            // [Wood].
            if (node is YamlScalarNode single) { result.Add(single.Value.Trim()); return result; }
            if (!(node is YamlSequenceNode list)) { Error(file, node, "expected a list of items"); return null; }
            foreach (YamlNode entry in list.Children)
            {
                // One bad entry makes the whole list null, so none of its entries are used.
                if (entry is YamlScalarNode scalar && !string.IsNullOrWhiteSpace(scalar.Value)) result.Add(scalar.Value.Trim());
                else { Error(file, entry, "each item must be a plain name"); return null; }
            }
            return result;
        }

        private static bool Empty(YamlNode node)
        {
            // Only plain scalars count as empty, so a quoted "null" or "~" is kept as a name.
            return node is YamlScalarNode scalar && scalar.Style == ScalarStyle.Plain &&
                   (string.IsNullOrEmpty(scalar.Value) || scalar.Value == "~" || scalar.Value == "null");
        }

        private void Error(string file, YamlNode node, string text)
        {
            // The line comes from the start of the node, so the report points to where the faulty
            // key or value begins.
            Errors.Add(file + ": line " + node.Start.Line + ": " + text);
        }
    }
}
