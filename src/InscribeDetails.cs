/*
 * Reads item names and tooltip rows from an optional item-decoration capability. Each call first
 * asks the plugin host for that capability, and a missing host or provider gives a null result.
 * Name and Lines catch any exception from the provider chain and return their own fallback instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Kindle.Runtime
{
    internal static class InscribeDetails
    {
        // Resolved provider shape: Item1 Name(item), Item3 Details(item) -> tooltip rows.
        private static Tuple<Func<object, string>, Func<object, string>,
            Func<object, Tuple<string, string, float, string, string, string>[]>> Resolve()
        {
            // Until the host reports ready, no capability lookup is attempted and callers get
            // their fallbacks.
            if (!Cyribex.Crucible.Plugin.IsReady) return null;
            Tuple<Func<object, string>, Func<object, string>,
                Func<object, Tuple<string, string, float, string, string, string>[]>> provider;
            return Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                "meadworks.items.decoration",
                Meadworks.Contracts.ItemDecorationContract.ContractVersion, out provider)
                ? provider : null;
        }

        internal static string Name(ItemDrop.ItemData item, string fallback)
        {
            try
            {
                string name = Resolve()?.Item1(item);
                // Both a null name and an empty name fall back. Example: a provider returning ""
                // yields the caller's fallback.
                return string.IsNullOrEmpty(name) ? fallback : name;
            }
            catch (Exception) { return fallback; } // third-party chain
        }

        // inscribe.* rows only, deduped per tag. Empty when there is no integrator or the chain threw.
        internal static string Lines(ItemDrop.ItemData item)
        {
            try
            {
                // A null provider and a provider that returns no rows both end up as an empty
                // string.
                var rows = Resolve()?.Item3(item);
                if (rows == null) return "";
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var kept = new List<string>();
                foreach (var row in rows)
                {
                    // At most 128 rows are kept. Any rows after that are ignored, even if they
                    // would pass the filter.
                    if (kept.Count == 128) break;
                    // A tag is marked seen before the value and text checks run. So a later row
                    // with the same tag is skipped even when the first row was rejected for a
                    // NaN/infinite Item3 or empty Item6.
                    if (row == null || row.Item1 == null || !row.Item1.StartsWith("inscribe.", StringComparison.Ordinal)
                        || !seen.Add(row.Item1) || float.IsNaN(row.Item3) || float.IsInfinity(row.Item3)
                        || string.IsNullOrEmpty(row.Item6)) continue;
                    kept.Add(row.Item6);
                }
                return string.Join("\n", kept);
            }
            catch (Exception) { return ""; }
        }
    }
}
