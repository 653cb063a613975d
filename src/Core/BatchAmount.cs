// How many items the next Craft press makes: the stepper's number, kept within the materials and the maximum.
using System;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Runtime;

namespace ZalraRia.Kindle.Core
{
    public static class BatchAmount
    {
        private static Recipe followed;

        public static int Value { get; private set; } = 1;

        public static void Reset()
        {
            Value = 1;
            followed = null;
        }

        public static void Set(int amount)
        {
            Value = Math.Max(1, amount);
        }

        /// <summary>Batch crafting is on, the Craft tab (not Upgrade) is shown and a recipe is selected.</summary>
        public static bool Applies(InventoryGui gui, Player player)
        {
            KindleConfig config = KindleBatch.Config;
            return config != null && config.Get(KindleSettings.Batch.Enabled) && gui && player
                && gui.InCraftTab() && gui.m_selectedRecipe.Recipe;
        }

        /// <summary>
        /// Fits the amount to the recipe: when the recipe changed or its limit fell below the
        /// amount, the amount drops to what can be made (never below 1).
        /// </summary>
        public static void Follow(Player player, Recipe recipe)
        {
            Value = Math.Max(1, Math.Min(Value, Limit(player, recipe)));
            followed = recipe;
        }

        /// <summary>
        /// The most one press may make: the Max Amount setting, or fewer when the materials run out.
        /// Needing 2 wood with 7 in the bag allows 3.
        /// </summary>
        public static int Limit(Player player, Recipe recipe)
        {
            KindleConfig config = KindleBatch.Config;
            if (!player || !recipe || config == null) return 0;
            int max = config.Get(KindleSettings.Batch.MaxAmount);
            if (player.NoCostCheat()) return Math.Max(0, max);
            CraftingStation station = player.GetCurrentCraftingStation();
            return Math.Max(0, Math.Min(max, Materials(player, recipe, station && station.m_upgrader)));
        }

        /// <summary>
        /// Crafts the bag allows at quality 1. As the game does, only materials of the station's
        /// kind count (upgrade materials only at an upgrader), and a recipe needing only one
        /// ingredient allows as many as its best one.
        /// </summary>
        private static int Materials(Player player, Recipe recipe, bool upgrader)
        {
            Inventory inventory = player.GetInventory();
            int least = int.MaxValue, most = 0;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null || !requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
                int need = requirement.GetAmount(1);
                if (need <= 0) continue;
                int crafts = inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) / need;
                least = Math.Min(least, crafts);
                most = Math.Max(most, crafts);
            }
            if (least == int.MaxValue) return int.MaxValue;
            return recipe.m_requireOnlyOneIngredient ? most : least;
        }

        /// <summary>Another step up still fits the recipe last followed.</summary>
        public static bool CanStepUp(Player player)
        {
            return followed && Value < Limit(player, followed);
        }

        /// <summary>The amount a press would craft now: 1 when batching does not apply.</summary>
        public static int NextCraft(InventoryGui gui, Player player)
        {
            if (!Applies(gui, player)) return 1;
            int limit = Math.Max(1, Limit(player, gui.m_selectedRecipe.Recipe));
            return Math.Min(Value, limit);
        }
    }
}
