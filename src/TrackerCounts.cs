/*
 * Tracks how many of each material the tracked recipes need, optionally counting nearby storage
 * through an async resource provider resolved as a capability. Tick is polled to reset state when
 * the provider, local player, session, world or generation changes, to drop materials no longer
 * tracked, and to harvest finished queries and start new ones. Have prefers the last completed
 * provider count and otherwise counts the local player's inventory by shared item name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Meadworks.Contracts;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime;

internal static class TrackerCounts
{
    /// <summary>
    /// Keyed by resource prefab name with ordinal comparison, matching the names gathered in Tick.
    /// </summary>
    private static readonly Dictionary<string, Count> counts = new(StringComparer.Ordinal);
    private static IAsyncResourceProvider provider;
    private static CancellationTokenSource cancellation;
    private static Player actor;
    private static long world;
    private static string session = "";
    private static long generation;

    internal static bool NearbyAvailable
    {
        get
        {
            return Cyribex.Crucible.Plugin.IsReady &&
                   Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                       "meadworks.resources.async",
                       new(2, 0),
                       out IAsyncResourceProvider _
                   );
        }
    }

    internal static bool Shows(Piece.Requirement requirement, TrackedRecipe entry)
    {
        return requirement != null &&
               requirement.m_resItem &&
               requirement.m_upgraderResource == entry.Upgrader &&
               requirement.GetAmount(entry.Quality) > 0;
    }

    internal static int Need(Piece.Requirement requirement, TrackedRecipe entry)
    {
        // Multiplying in long keeps a large per-craft amount times a large craft count from
        // overflowing; the result is clamped to int.MaxValue.
        long need = (long) requirement.GetAmount(entry.Quality) * entry.Amount;

        return (int) Math.Min(int.MaxValue, need);
    }

    internal static int Have(Piece.Requirement requirement)
    {
        Player player = Player.m_localPlayer;

        if (!player || requirement == null || !requirement.m_resItem)
            return 0;

        string prefab = requirement.m_resItem.name;

        // A provider count is used only while a provider is active and this prefab's last query
        // finished with a non-negative result.
        if (provider != null &&
            counts.TryGetValue(prefab, out Count counted) &&
            counted.Available.HasValue)
        {
            return counted.Available.Value;
        }

        string name = requirement.m_resItem.m_itemData?.m_shared?.m_name
            ?? requirement.m_resItem.name;

        return player.GetInventory() == null
            ? 0
            : player.GetInventory().CountItems(name);
    }

    internal static void Shutdown()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
        counts.Clear();
        provider = null;
        actor = null;
        session = "";
        world = generation = 0;
    }

    internal static void Tick(IReadOnlyList<TrackedRecipe> tracked)
    {
        SessionSnapshot snapshot = Cyribex.Crucible.Plugin.Session;
        IAsyncResourceProvider next = null;

        if (KindleTracker.Active &&
            snapshot.AuthorityReady &&
            snapshot.WorldId != 0 &&
            !string.IsNullOrEmpty(snapshot.SessionId) &&
            KindleTracker.Settings.Get(Config.KindleSettings.Tracker.CountNearbyChests))
        {
            Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                "meadworks.resources.async",
                new(2, 0),
                out next
            );
        }

        // Any change of provider, player, session, world or generation cancels outstanding queries
        // and clears counts, so results from an old session never show in a new one.
        if (provider != next ||
            actor != Player.m_localPlayer ||
            session != snapshot.SessionId ||
            world != snapshot.WorldId ||
            generation != snapshot.Generation)
        {
            Shutdown();
            provider = next;
            actor = Player.m_localPlayer;
            session = snapshot.SessionId;
            world = snapshot.WorldId;
            generation = snapshot.Generation;

            // The query loop needs this token, so it is created only when a provider will issue
            // queries.
            if (provider != null)
                cancellation = new();
        }

        if (provider == null ||
            !actor)
        {
            return;
        }

        string[] wanted = tracked
            .Where(entry => entry.Recipe)
            .SelectMany(entry => entry.Recipe.m_resources.Where(requirement => Shows(requirement, entry)))
            .Select(requirement => requirement.m_resItem.name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Counts for prefabs no longer required by any shown requirement are removed; ToArray
        // snapshots the keys before removal changes the dictionary.
        foreach (string removed in counts.Keys.Except(wanted).ToArray())
        {
            counts.Remove(removed);
        }

        foreach (string prefab in wanted)
        {
            if (!counts.TryGetValue(prefab, out Count count))
                counts.Add(prefab, count = new());

            if (count.Pending != null)
            {
                // A query still running is left alone, so each prefab has at most one in flight.
                if (!count.Pending.IsCompleted)
                    continue;

                // Failed, cancelled or negative results clear Available, making Have fall back to
                // the inventory count.
                count.Available = count.Pending.Status == TaskStatus.RanToCompletion &&
                    count.Pending.Result >= 0
                    ? count.Pending.Result
                    : null;
                count.Pending = null;
            }

            // A new query starts as soon as the previous one is harvested, so each prefab is
            // requeried on every Tick where its last query has finished.
            try
            {
                AsyncResourceContext context = new(
                    actor.GetPlayerID().ToString(CultureInfo.InvariantCulture),
                    world,
                    session,
                    Guid.NewGuid().ToString("N")
                );

                count.Pending = provider.GetAvailableAsync(
                    context,
                    prefab,
                    cancellation.Token
                );
            }
            catch (Exception)
            {
                // A synchronous throw from the provider leaves this prefab without a count until
                // the next Tick retries.
                count.Available = null;
                count.Pending = null;
            }
        }
    }

    private sealed class Count
    {
        internal Task<int> Pending;
        internal int? Available;
    }
}
