using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Kindle.Salvage;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Salvages items held in nearby chests through a storage provider's capabilities, with at most
    /// one transfer in flight across frames.
    /// </summary>
    internal static class SalvageChests
    {
        // ---- nearby chests ------------------------------------------------------

        // Crucible's inventory-access contract — the shared way a chest feature reads and
        // moves items. Optional: nobody installed → no entry to the feature at all.
        private static readonly Version ContractVersion = new Version(1, 0);
        private const string ItemsId = "meadworks.storage.chest_items";
        private const string TakeId = "meadworks.storage.chest_take";
        /// <summary>
        /// The provider reports every chest item as a (chest, item) pair and takes one item with a
        /// delivery callback, answering with a status code.
        /// </summary>
        private static readonly CapabilityLink<Func<IReadOnlyList<Tuple<object, object>>>> items =
            new CapabilityLink<Func<IReadOnlyList<Tuple<object, object>>>>(ItemsId, ContractVersion);
        private static readonly CapabilityLink<Func<object, object, Action, int>> take =
            new CapabilityLink<Func<object, object, Action, int>>(TakeId, ContractVersion);
        private static CapabilityRegistry Registry => Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Services.Capabilities : null;

        // The take's answer for a chest that is not coming this way.
        private const int GivenUp = 3;

        // On while the setting is and both chest capabilities are registered. Evaluated
        // whenever something asks, because a provider can come and go at any time.
        internal static bool On
        {
            get
            {
                if (!SalvageSettings.NearbyChests.Value)
                {
                    return false;
                }
                // A provider that throws while being looked up counts as off, never as an error to
                // the caller.
                try
                {
                    CapabilityRegistry registry = Registry;
                    Func<IReadOnlyList<Tuple<object, object>>> read;
                    Func<object, object, Action, int> move;
                    return items.TryGet(registry, out read) && take.TryGet(registry, out move);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        // A transfer from a chest is still under way.
        internal static bool Busy => pending != null;

        // Every item the provider reports inside a chest that is still there and has an
        // inventory.
        internal static List<KeyValuePair<Container, ItemDrop.ItemData>> Items()
        {
            // The list comes back empty when the setting is off, a capability is missing, or
            // anything fails.
            var result = new List<KeyValuePair<Container, ItemDrop.ItemData>>();
            if (!SalvageSettings.NearbyChests.Value)
            {
                return result;
            }
            try
            {
                CapabilityRegistry registry = Registry;
                Func<IReadOnlyList<Tuple<object, object>>> read;
                Func<object, object, Action, int> move;
                if (!items.TryGet(registry, out read) || read == null || !take.TryGet(registry, out move))
                {
                    return result;
                }
                IReadOnlyList<Tuple<object, object>> list = read();
                if (list == null)
                {
                    return result;
                }
                foreach (Tuple<object, object> entry in list)
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    Container container = entry.Item1 as Container;
                    // Unity's bool conversion catches a destroyed chest, which the plain null
                    // check does not.
                    if (container == null || !container)
                    {
                        continue;
                    }
                    ItemDrop.ItemData item = entry.Item2 as ItemDrop.ItemData;
                    if (item == null || container.GetInventory() == null)
                    {
                        continue;
                    }
                    result.Add(new KeyValuePair<Container, ItemDrop.ItemData>(container, item));
                }
            }
            catch (Exception)
            {
                // Cleared on failure, so a caller never sees half a list.
                result.Clear();
            }
            return result;
        }

        // Whether the source list changed since the table last filled itself. Addresses the
        // items by identity, or a reshuffle of the same stacks would hide.
        internal static int Stamp()
        {
            // Each entry mixes identity, stack size and grid cell. Example: one item with identity
            // hash h, stack 5, at (2,1): 17*31 + 7h + 15 + 202 + 1 = 745 + 7h. An empty list gives
            // 17, and the same items in another order give another stamp.
            int hash = 17;
            foreach (KeyValuePair<Container, ItemDrop.ItemData> pair in Items())
            {
                hash = hash * 31 + RuntimeHelpers.GetHashCode(pair.Value) * 7 + pair.Value.m_stack * 3
                    + pair.Value.m_gridPos.x * 101 + pair.Value.m_gridPos.y;
            }
            return hash;
        }

        // ---- salvaging ----------------------------------------------------------

        internal static void Confirm(Player player, Container chest, ItemDrop.ItemData item, Action afterwards)
        {
            // A chest that is gone gets the busy message and no prompt.
            if (!chest)
            {
                Messages.Center(SalvageWords.ChestBusy);
                return;
            }
            SalvageActions.Ask(player, item, chest.GetInventory(), () => Salvage(player, chest, item, afterwards));
        }

        /// <summary>
        /// Every check is made again here, because this also runs as the prompt's callback and the
        /// chest, setting or provider can change in between.
        /// </summary>
        internal static void Salvage(Player player, Container chest, ItemDrop.ItemData item, Action afterwards)
        {
            // The order is blocker, then setting and provider, then a transfer already running,
            // then an empty return; the first that applies is the only message shown.
            string blocker = chest
                ? SalvageRules.Blocker(player, item, chest.GetInventory())
                : SalvageWords.ChestBusy;
            if (blocker == null && !On)
            {
                blocker = SalvageWords.Off;
            }
            if (blocker != null)
            {
                Messages.Center(blocker);
                return;
            }
            if (pending != null)
            {
                Messages.Center(SalvageWords.ChestWait);
                return;
            }
            // Rolled before anything is touched, so nothing is taken until there is
            // something to give.
            List<SalvageReturn> returns = SalvageActions.Returns(item);
            if (returns.Count == 0)
            {
                Messages.Center(SalvageWords.Nothing);
                return;
            }
            // Gems are counted against the rolled list, because a roll can drop them.
            List<SalvageReturn> rolled = SalvageRuneLink.Roll(returns);
            int lostGems = SalvageGemLink.Lost(item, rolled);
            // Summarised before the take: it must not depend on reconstructing the item
            // afterwards.
            string summary = SalvageActions.Summary(item, rolled);
            // The completion runs only on the delivered path; every other outcome skips the
            // summary and afterwards.
            Start(player, chest, item, rolled, () =>
            {
                // Only once it is really delivered.
                SalvageGemLink.ReportLost(lostGems);
                Messages.TopLeft(summary);
                if (afterwards != null)
                {
                    afterwards();
                }
            });
        }

        /// <summary>
        /// The one transfer in flight, or null. Only Start sets it; Attempt, Tick and Shutdown
        /// clear it.
        /// </summary>
        private static Pending pending;

        internal static void Start(Player player, Container chest, ItemDrop.ItemData item,
            List<SalvageReturn> rolled, Action done)
        {
            if (pending != null)
            {
                // One at a time.
                Messages.Center(SalvageWords.ChestWait);
                return;
            }
            // The retry counts from now.
            pending = new Pending
            {
                Chest = chest,
                Item = item,
                Player = player,
                Returns = rolled,
                Retry = new ChestTakeRetry(UnityEngine.Time.realtimeSinceStartupAsDouble),
                Done = done
            };
            // The first try can already finish the transfer, clearing pending and running done
            // before this returns.
            if (!Attempt())
            {
                // Not over yet: the next frames try again.
                Messages.Center(SalvageWords.ChestWait);
            }
        }

        // Next frame.
        internal static void Tick()
        {
            if (pending == null)
            {
                return;
            }
            // The world can change beneath a pending transfer (logout, scene change), and the
            // chest can go. Each ends it — delivering after either would put the return on
            // the wrong character.
            if (!KindleSalvage.Ready || pending.Player != Player.m_localPlayer || !pending.Chest)
            {
                pending = null;
                Messages.Center(SalvageWords.ChestBusy);
                return;
            }
            Attempt();
        }

        // Leaving a world must not leave a transfer holding a chest from the last one.
        internal static void Shutdown()
        {
            pending = null;
        }

        // One try. True when the transfer is over, because something was delivered or
        // the chest is not coming this way; false to retry next frame.
        private static bool Attempt()
        {
            // Kept locally because the outcome clears pending, and the callback must still deliver
            // to the player this job was started for.
            Pending job = pending;
            // Set by the delivery callback, which runs inside the take.
            bool delivered = false;
            int status;
            try
            {
                Func<object, object, Action, int> move;
                // A missing take is answered as GivenUp, ending the transfer the same way a
                // refusal does.
                status = take.TryGet(Registry, out move) && move != null
                    ? move(job.Chest, job.Item, () =>
                    {
                        delivered = true;
                        Deliver(job.Player, job.Returns);
                    })
                    : GivenUp;
            }
            catch (Exception)
            {
                status = GivenUp;
            }
            // The retry decides from the status, whether delivery happened, and the time since
            // Start. Any step other than the three named ends the transfer as busy.
            switch (job.Retry.Next(status, delivered, UnityEngine.Time.realtimeSinceStartupAsDouble))
            {
                case ChestTakeStep.Wait:
                    return false;

                case ChestTakeStep.Delivered:
                    // Cleared before Done runs, so Done may start the next transfer without being
                    // refused.
                    pending = null;
                    Guard(job.Done);
                    return true;

                case ChestTakeStep.NotIt:
                    pending = null;
                    // It was not there to be handed over: the item is still where it was,
                    // and the rows no longer reflect that.
                    Messages.Center(SalvageWords.ChestChanged);
                    KindleSalvage.Rebuild();
                    return true;

                default:
                    pending = null;
                    Messages.Center(SalvageWords.ChestBusy);
                    KindleSalvage.Rebuild();
                    return true;
            }
        }

        // The return, landed in the player's inventory.
        internal static void Deliver(Player player, List<SalvageReturn> returns)
        {
            Inventory inventory = player.GetInventory();
            // The add callback answers how many of the chunk went into the inventory. Example: a
            // chunk of 20 that leaves 6 on the new stack counts as 14.
            int undelivered = SalvageDelivery.Deliver(
                returns.Select(entry => (entry, entry.Amount, entry.MaxStack)),
                (entry, chunk) =>
                {
                    ItemDrop.ItemData stack = SalvageInventory.NewStack(entry.Item, chunk);
                    if (inventory.AddItem(stack))
                    {
                        return chunk;
                    }
                    // A single item that did not fit was not added at all.
                    if (entry.MaxStack <= 1)
                    {
                        return 0;
                    }
                    // What did not fit is left on the new stack.
                    return chunk - stack.m_stack;
                },
                (entry, count) =>
                {
                    // What does not fit is dropped at the player's feet rather than lost.
                    try
                    {
                        // Dropped one unit ahead of and above the player. A failure is only logged
                        // and nothing is retried.
                        Transform playerTransform = player.transform;
                        ItemDrop dropped = ItemDrop.DropItem(
                            SalvageInventory.NewStack(entry.Item, count),
                            count,
                            playerTransform.position + playerTransform.forward + playerTransform.up,
                            playerTransform.rotation);
                        if (dropped != null)
                        {
                            dropped.OnPlayerDrop();
                        }
                    }
                    catch (Exception error)
                    {
                        KindleSalvage.Warn("Salvage drop: " + error.GetType().Name);
                    }
                },
                entry => Stacked(inventory, entry));
            if (undelivered > 0)
            {
                Messages.Center(SalvageWords.Dropped);
            }
        }

        // How much of this return is already in the player's inventory.
        private static int Stacked(Inventory inventory, SalvageReturn entry)
        {
            int total = 0;
            // Matches stacks by drop prefab and skips empty ones.
            UnityEngine.GameObject prefab = entry.Item != null ? entry.Item.gameObject : null;
            foreach (var held in inventory.GetAllItems())
            {
                if (held != null && held.m_stack > 0 && held.m_dropPrefab == prefab)
                {
                    total += held.m_stack;
                }
            }
            return total;
        }

        /// <summary>
        /// A completion that throws is only logged; the transfer still counts as finished.
        /// </summary>
        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception error) { KindleSalvage.Warn("Salvage from chest: " + error.GetType().Name); }
        }

        /// <summary>
        /// Everything a transfer needs across frames, captured once at Start.
        /// </summary>
        private sealed class Pending
        {
            internal Container Chest;
            internal ItemDrop.ItemData Item;
            internal Player Player;
            internal List<SalvageReturn> Returns;
            internal ChestTakeRetry Retry;
            internal Action Done;
        }
    }

    // The socketed gems of an item, through a capability another plugin registers. When it
    // is absent every gem is simply kept.
    internal static class SalvageGemLink
    {
        /// <summary>
        /// The provider is (gem keys of an item, chance for that item, text for a lost count). If
        /// any of the three is null, the link counts as absent.
        /// </summary>
        public const string Id = "meadworks.crafting.salvage_gems";
        private static readonly Version Version = new Version(1, 0);
        private static readonly CapabilityLink<Tuple<Func<object, string[]>,
            Func<object, float>, Func<int, string>>> link =
            new CapabilityLink<Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>>>(Id, Version);

        private static bool TryGet(out Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>> provider)
        {
            provider = null;
            return Cyribex.Crucible.Plugin.IsReady
                && link.TryGet(Cyribex.Crucible.Plugin.Services.Capabilities, out provider)
                && provider != null && provider.Item1 != null && provider.Item2 != null && provider.Item3 != null;
        }

        // Adds the item's socketed gems to its returns, each with the provider's chance.
        public static void AddGems(ItemDrop.ItemData item, List<SalvageReturn> returns)
        {
            Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>> provider;
            if (item == null || ObjectDB.instance == null || !TryGet(out provider))
            {
                return;
            }
            string[] keys;
            float chance;
            try
            {
                keys = provider.Item1(item) ?? Array.Empty<string>();
                chance = provider.Item2(item);
            }
            catch (Exception)
            {
                return;
            }
            // Written as a negation so that NaN is rejected along with zero and below.
            if (!(chance > 0f))
            {
                return;
            }
            foreach (string key in keys)
            {
                // Empty or unknown keys are skipped. Each known gem returns one piece, with its
                // chance capped at 1.
                GameObject prefab = string.IsNullOrEmpty(key) ? null : ObjectDB.instance.GetItemPrefab(key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    returns.Add(new SalvageReturn(drop, 1, Mathf.Min(chance, 1f)));
                }
            }
        }

        // How many of the item's socketed gems did not make it into the returns. 0 when
        // nothing was lost.
        public static int Lost(ItemDrop.ItemData item, List<SalvageReturn> rolled)
        {
            if (item == null)
            {
                return 0;
            }
            Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>> provider;
            if (!TryGet(out provider))
            {
                return 0;
            }
            string[] gems;
            try
            {
                gems = provider.Item1(item) ?? Array.Empty<string>();
            }
            catch (Exception)
            {
                return 0;
            }
            // A return counts as kept when its prefab name is one of the keys. Example: gems A and
            // B, rolled holding A twice, gives kept 2 and lost 0. A third match would give -1,
            // which the Max clamps to 0.
            int kept = rolled.Count(r => r.Item != null && gems.Contains(r.Item.name));
            return Math.Max(0, gems.Length - kept);
        }

        // Prints the lost-gem summary. Nothing when no gem was lost, and nothing at all when
        // the capability is gone.
        public static void ReportLost(int lost)
        {
            if (lost <= 0)
            {
                return;
            }
            Tuple<Func<object, string[]>, Func<object, float>, Func<int, string>> provider;
            if (!TryGet(out provider))
            {
                return;
            }
            try
            {
                // The wording of the loss is the provider's own.
                Messages.Center(provider.Item3(lost));
            }
            catch (Exception)
            {
                // A summary is not worth a salvage.
            }
        }
    }
}
