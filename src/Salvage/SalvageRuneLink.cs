using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// The chance side of salvage: rolls the chance lines (socketed gems) and names the item data
    /// the gem link turns into returns, so that data does not count as foreign mod data.
    /// </summary>
    internal static class SalvageRuneLink
    {
        private static readonly Random dice = new Random();
        private static readonly CapabilityLink<Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>>> gems =
            new CapabilityLink<Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>>>(SalvageGemLink.Id, new Version(1, 0));
        // Custom data words that mark sockets, gems and runes.
        private static readonly string[] words = { "socket", "gem", "rune" };

        /// <summary>
        /// Certain lines stay; each chance line stays with its chance.
        /// </summary>
        internal static List<SalvageReturn> Roll(List<SalvageReturn> returns)
        {
            var rolled = new List<SalvageReturn>();
            foreach (SalvageReturn entry in returns)
                if (entry.IsCertain || dice.NextDouble() < entry.Chance) rolled.Add(entry);
            return rolled;
        }

        /// <summary>
        /// Only while the gem link is registered: without it the gems would be lost, so their data
        /// still blocks as mod data.
        /// </summary>
        internal static bool Handles(string key)
        {
            if (string.IsNullOrEmpty(key) || !Cyribex.Crucible.Plugin.IsReady ||
                !gems.TryGet(Cyribex.Crucible.Plugin.Services.Capabilities, out var provider) || provider == null)
                return false;
            foreach (string word in words)
                if (key.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
