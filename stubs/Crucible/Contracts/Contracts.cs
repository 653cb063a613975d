// Stand-in for the Meadworks contracts: ids, versions and readers of the capability shapes other mods offer.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Meadworks.Contracts
{
    /// <summary>Favourite items: a provider answers the favourite names (prefab or shared names), or null while it has not loaded them.</summary>
    public static class FavouritesContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        public static bool TryRead(Func<IReadOnlyCollection<string>> provider, out IReadOnlyCollection<string> names)
        {
            names = provider?.Invoke();
            return names != null;
        }

        public static bool Contains(IReadOnlyCollection<string> names, string prefab, string sharedName)
        {
            if (names == null) return false;
            foreach (string name in names)
                if (name != null && (string.Equals(name, prefab, StringComparison.Ordinal) || string.Equals(name, sharedName, StringComparison.Ordinal)))
                    return true;
            return false;
        }
    }

    /// <summary>An inventory band: whether it lays out the grid, its width, its rows, and the blocked cells at the end of the last row.</summary>
    public struct InventoryLayout
    {
        public bool LaysOut;
        public int Width;
        public int Rows;
        public int Blocked;
    }

    public static class InventoryLayoutContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        /// <summary>The provider answers (lays out, width, rows, blocked), or null when it has no band now.</summary>
        public static bool TryRead(Func<Tuple<bool, int, int, int>> read, ref InventoryLayout layout)
        {
            Tuple<bool, int, int, int> band = read?.Invoke();
            if (band == null) return false;
            layout = new InventoryLayout { LaysOut = band.Item1, Width = band.Item2, Rows = band.Item3, Blocked = band.Item4 };
            return true;
        }
    }

    public static class FeatureOwnerContract
    {
        /// <summary>The capability id a mod registers to claim a feature (e.g. "inventory").</summary>
        public static string Id(string feature) => "meadworks.features." + feature + ".owner";
    }

    public static class ItemDecorationContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>Who asks for a count: the player, world and session, and this request.</summary>
    public sealed class AsyncResourceContext
    {
        public AsyncResourceContext(string playerId, long worldId, string sessionId, string requestId) { PlayerId = playerId; }

        public string PlayerId { get; }
    }

    /// <summary>Counts a resource the player can reach besides the inventory (e.g. nearby chests); negative for unknown.</summary>
    public interface IAsyncResourceProvider
    {
        Task<int> GetAvailableAsync(AsyncResourceContext context, string prefab, CancellationToken cancellation);
    }
}
