// The category buttons over the crafting list: each picks a kind of item; picks combine.
using System;
using System.Collections.Generic;

namespace ZalraRia.Kindle.Recipes
{
    [Flags]
    public enum RecipeCategory
    {
        None = 0,
        Ammo = 1,
        Weapons = 2,
        Bows = 4,
        Armour = 8,
        Shields = 16,
        Tools = 32,
        Food = 64,
        Misc = 128
    }

    public static class RecipeCategories
    {
        /// <summary>The button order, which KindleRecipes' icons follow.</summary>
        public static readonly IReadOnlyList<RecipeCategory> All = new[]
        {
            RecipeCategory.Ammo, RecipeCategory.Weapons, RecipeCategory.Bows, RecipeCategory.Armour,
            RecipeCategory.Shields, RecipeCategory.Tools, RecipeCategory.Food, RecipeCategory.Misc
        };

        public static RecipeCategory Toggle(RecipeCategory picked, RecipeCategory category) => picked ^ category;

        public static bool IsPicked(RecipeCategory picked, RecipeCategory category) =>
            category != RecipeCategory.None && (picked & category) == category;
    }
}
