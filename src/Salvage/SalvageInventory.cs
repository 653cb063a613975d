using System.Collections.Generic;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    public static class SalvageInventory
    {
        /// <summary>
        /// Whether every return (chances counted as if they all came) fits once the item is gone:
        /// first onto stacks of the same item (quality 1, same world level), then into the free cells that count, plus the
        /// salvaged item's own cell when it counts.
        /// </summary>
        public static bool Fits(Inventory inventory, ItemDrop.ItemData item, List<SalvageReturn> returns)
        {
            Player player = Player.m_localPlayer;
            if (inventory == null || player == null) return false;
            int free = SalvageInterop.FreeCells(player, inventory);
            if (item != null && inventory.ContainsItem(item) && SalvageInterop.FreedCell(player, item)) free++;
            // Amounts per material, so two lines of one material share their stack space.
            var wanted = new Dictionary<string, KeyValuePair<SalvageReturn, int>>();
            foreach (SalvageReturn entry in returns)
            {
                wanted.TryGetValue(entry.Name, out var sum);
                wanted[entry.Name] = new KeyValuePair<SalvageReturn, int>(entry, sum.Value + entry.Amount);
            }
            foreach (var pair in wanted.Values)
            {
                int left = pair.Value;
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                {
                    if (held != item && held.m_shared != null && held.m_shared.m_name == pair.Key.Name && held.m_quality == 1 &&
                        held.m_worldLevel == pair.Key.Item.m_itemData.m_worldLevel)
                        left -= System.Math.Max(0, pair.Key.MaxStack - held.m_stack);
                }
                if (left > 0) free -= (left + pair.Key.MaxStack - 1) / pair.Key.MaxStack;
            }
            return free >= 0;
        }

        /// <summary>
        /// A fresh item of the prefab (quality 1) holding amount.
        /// </summary>
        public static ItemDrop.ItemData NewStack(ItemDrop prefab, int amount)
        {
            ItemDrop.ItemData stack = prefab.m_itemData.Clone();
            stack.m_dropPrefab = prefab.gameObject;
            stack.m_stack = amount;
            stack.m_quality = 1;
            return stack;
        }
    }
}
