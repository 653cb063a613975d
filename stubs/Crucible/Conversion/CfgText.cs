// Stand-in for Crucible's .cfg text reader: flattens a BepInEx config file's text into "<source>.<Section>.<Key>" = value pairs.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CfgText
    {
        /// <summary>Pairs in file order; comment lines (#, ##) and blank lines are skipped, as BepInEx does.</summary>
        public static List<KeyValuePair<string, string>> Read(string cfgText, string source)
        {
            var result = new List<KeyValuePair<string, string>>();
            var section = "";
            foreach (var raw in (cfgText ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                if (split <= 0) continue;
                result.Add(new KeyValuePair<string, string>(source + "." + section + "." + line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
            }
            return result;
        }
    }
}
