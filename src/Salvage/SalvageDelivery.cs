using System;
using System.Collections.Generic;

namespace ZalraRia.Kindle.Salvage
{
    public static class SalvageDelivery
    {
        /// <summary>
        /// Hands each line over in chunks of at most maxStack; add answers how many of a chunk it
        /// took, and the rest of that chunk goes to drop. stacked (optional) counts what of a line
        /// is already held, so an add that claims more than really arrived is held to the count.
        /// Returns how many units were dropped instead of delivered.
        /// </summary>
        public static int Deliver<T>(IEnumerable<(T entry, int amount, int maxStack)> lines,
            Func<T, int, int> add, Action<T, int> drop, Func<T, int> stacked)
        {
            int undelivered = 0;
            foreach (var line in lines)
            {
                int size = Math.Max(1, line.maxStack);
                for (int left = line.amount; left > 0; left -= size)
                {
                    int chunk = Math.Min(size, left);
                    int before = stacked != null ? stacked(line.entry) : 0;
                    int added = Math.Max(0, Math.Min(chunk, add(line.entry, chunk)));
                    if (stacked != null) added = Math.Max(0, Math.Min(added, stacked(line.entry) - before));
                    if (added < chunk)
                    {
                        drop(line.entry, chunk - added);
                        undelivered += chunk - added;
                    }
                }
            }
            return undelivered;
        }
    }
}
