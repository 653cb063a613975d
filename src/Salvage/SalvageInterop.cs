using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Meadworks.Contracts;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Reads other plugins' state, optionally: favourites for sorting, and the inventory layout for
    /// which cells count.
    /// </summary>
    internal static class SalvageInterop
    {
        // ---- favourites ---------------------------------------------------------

        // Meadworks Items' asterisk, for the sort. Optional: with it absent every item
        // simply sorts as unstarred, exactly as in a stock game.
        private static readonly CapabilityLink<Func<IReadOnlyCollection<string>>> favourites =
            new CapabilityLink<Func<IReadOnlyCollection<string>>>("meadworks.items.favorites", FavouritesContract.ContractVersion);
        private static CapabilityRegistry Registry => Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Services.Capabilities : null;

        internal static bool Favourite(ItemDrop.ItemData item)
        {
            if (item == null || Player.m_localPlayer == null)
            {
                return false;
            }
            try
            {
                Func<IReadOnlyCollection<string>> provider;
                if (!favourites.TryGet(Registry, out provider))
                {
                    return false;
                }
                IReadOnlyCollection<string> names;
                if (!FavouritesContract.TryRead(provider, out names))
                {
                    // Present and unanswered — hold off while it answers, rather than
                    // sorting against an empty set.
                    return true;
                }
                // An item matches by prefab name or by its shared name.
                return FavouritesContract.Contains(names, ItemNames.PrefabName(item), item.m_shared.m_name);
            }
            catch
            {
                // A provider that fails is treated like one that has not answered.
                return true;
            }
        }

        // Whether the set changed — polled, because the asterisk is toggled from inside the
        // craft list itself, which nothing here hooks. 0 when there is no provider, 1 when
        // it has not answered.
        internal static int FavouritesStamp()
        {
            try
            {
                Func<IReadOnlyCollection<string>> provider;
                if (!favourites.TryGet(Registry, out provider))
                {
                    return 0;
                }
                IReadOnlyCollection<string> names;
                if (!FavouritesContract.TryRead(provider, out names))
                {
                    return 1;
                }
                // The count seeds the hash, so sets of different sizes start apart.
                int hash = 17 + names.Count;
                foreach (string name in names)
                {
                    hash = hash * 31 + StringComparer.Ordinal.GetHashCode(name ?? "");
                }
                // Never 0 or 1, which mean no provider and no answer.
                return hash == 0 || hash == 1 ? 2 : hash;
            }
            catch
            {
                // A failure reads as "not answered", never as "no provider".
                return 1;
            }
        }

        // ---- which cells count --------------------------------------------------

        // Meadworks Plus's inventory band, and whether it owns the inventory feature.
        private static readonly FeatureLink inventoryOwner = new FeatureLink(FeatureOwnerContract.Id(
            "inventory"));
        private static readonly CapabilityLink<Func<Tuple<bool, int, int, int>>> layout =
            new CapabilityLink<Func<Tuple<bool, int, int, int>>>("meadworks.inventory.layout",
                InventoryLayoutContract.ContractVersion);

        /// <summary>
        /// Only a plugin whose instance exists and is active and enabled counts as loaded.
        /// </summary>
        private static bool Loaded(string id)
        {
            BepInEx.PluginInfo info;
            return Chainloader.PluginInfos.TryGetValue(id, out info)
                && info.Instance != null && info.Instance.isActiveAndEnabled;
        }

        // Whether Pack Panel is loaded with its grid enabled. Read through BepInEx rather
        // than a hard reference; a missing setting counts as enabled.
        private static bool PackPanelGrid()
        {
            if (!Loaded("milkyteam.packpanel"))
            {
                return false;
            }
            ConfigEntry<bool> enabled;
            // Loaded has just found this id.
            return !Chainloader.PluginInfos["milkyteam.packpanel"].Instance.Config
                .TryGetEntry("1. Inventory", "Enabled", out enabled) || enabled.Value;
        }

        // Whether a cell is inside the player-inventory grid that applies: Meadworks Plus's
        // band when it owns the inventory, Pack Panel's when only that is active, the game's
        // own grid otherwise.
        internal static bool ListedCell(Player player, ItemDrop.ItemData item)
        {
            // A listing skips the hotbar row and falls back to the game's eight by four when no
            // band can be read.
            return MainCell(player, item.m_gridPos, true);
        }

        /// <summary>
        /// Freeing counts no cell when a plugin governs but its band cannot be read.
        /// </summary>
        internal static bool FreedCell(Player player, ItemDrop.ItemData item)
        {
            return MainCell(player, item.m_gridPos, false);
        }

        // How many of the cells that count are still free.
        internal static int FreeCells(Player player, Inventory inventory)
        {
            // Counts with the freeing rule, so an unreadable band gives 0.
            int free = 0;
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null && MainCell(player, new Vector2i(x, y), false))
                    {
                        free++;
                    }
                }
            }
            return free;
        }

        private static bool MainCell(Player player, Vector2i cell, bool listing)
        {
            // A listing never takes from the hotbar row.
            if (cell.x < 0 || cell.y < 0 || listing && cell.y == 0 && cell.x < 8)
            {
                return false;
            }
            CapabilityRegistry registry = Registry;
            bool plus = inventoryOwner.On(registry);
            bool panel = PackPanelGrid();
            if (plus == panel)
            {
                // Neither governs, or both claim it: the listing keeps to the game's eight by
                // four, and only a stock inventory frees cells.
                if (!listing)
                {
                    return !plus && cell.x < player.GetInventory().GetWidth() && cell.y < player.GetInventory().GetHeight();
                }
                return cell.x < 8 && cell.y < 4;
            }
            int width;
            int rows;
            int blocked;
            Func<Tuple<bool, int, int, int>> read;
            InventoryLayout band = default(InventoryLayout);
            if (plus)
            {
                if (!layout.TryGet(registry, out read)
                    || !InventoryLayoutContract.TryRead(read, ref band) || !band.LaysOut)
                {
                    return listing && cell.x < 8 && cell.y < 4;
                }
                width = band.Width;
                rows = band.Rows;
                blocked = band.Blocked;
            }
            else
            {
                string stored;
                // The stored value is "width|rows|blocked", for example "8|5|3".
                if (!player.m_customData.TryGetValue("PackPanel.mainGrid", out stored) || stored == null || stored.Length > 40)
                {
                    // Pack Panel governs, but its key is absent or implausible: the stock grid.
                    return listing && cell.x < 8 && cell.y < 4;
                }
                string[] parts = stored.Split('|');
                // NumberStyles.None rejects signs and spaces, so no parsed value is negative.
                if (parts.Length != 3
                    || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                    || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out rows)
                    || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out blocked))
                {
                    return listing && cell.x < 8 && cell.y < 4;
                }
            }
            // A band this body's inventory could not carry is no band.
            if (width < 1 || width > 12 || rows < 0 || rows > 128 || blocked < 0 || blocked >= width
                || rows == 0 && blocked != 0
                || player.GetInventory().GetWidth() != width || rows > player.GetInventory().GetHeight())
            {
                return listing && cell.x < 8 && cell.y < 4;
            }
            // The last row's trailing cells are blocked.
            return cell.x < width && cell.y < rows && (cell.y != rows - 1 || cell.x < width - blocked);
        }
    }
}
