namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// The applied salvage rules and the settings, as one answer per item. Null rules (none loaded
    /// yet, or a session change) turn salvage off.
    /// </summary>
    public static class SalvageRules
    {
        private static SalvageModel rules;

        public static void Apply(SalvageModel model)
        {
            rules = model;
        }

        /// <summary>
        /// An override that names the item outright beats one through a group or pattern; among
        /// those the first written wins. Without one, the Return Fraction setting.
        /// </summary>
        public static float Fraction(ItemDrop.ItemData item)
        {
            SalvageModel model = rules;
            if (model != null && item != null)
            {
                FractionOverride loose = null;
                foreach (FractionOverride entry in model.Fractions)
                {
                    if (!entry.Matches(item)) continue;
                    if (entry.IsExact) return entry.Fraction;
                    if (loose == null) loose = entry;
                }
                if (loose != null) return loose.Fraction;
            }
            return SalvageSettings.ReturnFraction.Value;
        }

        /// <summary>
        /// Why the player cannot salvage the item, or null. Source is the inventory that holds the
        /// item; null means the player's own, where an equipped item is refused.
        /// </summary>
        public static string Blocker(Player player, ItemDrop.ItemData item, Inventory source)
        {
            SalvageModel model = rules;
            if (model == null || !SalvageYaml.Ready || !SalvageSettings.Enabled.Value || player == null) return SalvageWords.Off;
            if (item?.m_shared == null || ObjectDB.instance == null) return SalvageWords.Cannot;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) return SalvageWords.NoRecipe;
            if (!Returnable(recipe)) return SalvageWords.Cannot;
            if (SalvageInterop.Favourite(item)) return SalvageWords.Favourite;
            if (model.Exclusions.Matches(item)) return SalvageWords.Excluded;
            if (ModDataCheck.Carries(item)) return SalvageWords.ModData;
            if ((source == null || source == player.GetInventory()) && item.m_equipped) return SalvageWords.Equipped;
            // The no-cost cheat and the no-workbench world key lift what the game's crafting lifts.
            bool free = player.NoCostCheat();
            if (SalvageSettings.RequireKnownRecipe.Value && !free && !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
                return SalvageWords.Unknown;
            bool noBench = free || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            if (SalvageSettings.RequireStation.Value && !noBench && !StationNear(player, recipe, item.m_quality)) return SalvageWords.NoStation;
            return null;
        }

        /// <summary>
        /// Whether any line of the recipe could come back; upgrader-only lines never do.
        /// </summary>
        private static bool Returnable(Recipe recipe)
        {
            if (recipe.m_resources == null) return false;
            foreach (var requirement in recipe.m_resources)
                if (requirement.m_resItem != null && !requirement.m_upgraderResource) return true;
            return false;
        }

        /// <summary>
        /// The station the recipe needs for the item's quality, at its level: the one in use, or
        /// one in build range. A recipe without a station needs none.
        /// </summary>
        private static bool StationNear(Player player, Recipe recipe, int quality)
        {
            CraftingStation needed = recipe.GetRequiredStation(quality);
            if (needed == null) return true;
            int level = recipe.GetRequiredStationLevel(quality);
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || station.m_name != needed.m_name)
                station = CraftingStation.HaveBuildStationInRange(needed.m_name, player.transform.position);
            return station != null && station.GetLevel() >= level;
        }
    }
}
