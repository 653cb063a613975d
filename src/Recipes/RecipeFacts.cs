// What the crafting list knows about one row, and the list's current filters and order.
using System;

namespace ZalraRia.Kindle.Recipes
{
    /// <summary>
    /// One material row of a recipe; a null name or prefab becomes an empty string, so callers can
    /// compare them without null checks.
    /// </summary>
    public sealed class RecipeMaterial
    {
        public RecipeMaterial(string name, string prefab, int amount, bool upgrader)
        {
            Name = name ?? "";
            Prefab = prefab ?? "";
            Upgrader = upgrader;
        }

        public string Name { get; }
        public string Prefab { get; }
        /// <summary>Needed only at an upgrading station.</summary>
        public bool Upgrader { get; }
    }

    /// <summary>
    /// Read-only facts about one crafting-list row; every text property is non-null and falls back
    /// to an empty string.
    /// </summary>
    public sealed class RecipeFacts
    {
        public RecipeFacts(string key, string name, string itemPrefab, RecipeMaterial[] required, bool canCraft,
            int sortWeight, int quality, RecipeCategory category)
        {
            Key = key ?? "";
            Name = name ?? "";
            Item = itemPrefab ?? "";
            // A null material list becomes the shared empty array, so loops over Required need no
            // null check.
            Required = required ?? Array.Empty<RecipeMaterial>();
            SortWeight = sortWeight;
            Category = category;
        }

        public string Key { get; }
        /// <summary>The item's shown (translated) name.</summary>
        public string Name { get; }
        public string Item { get; }
        public RecipeMaterial[] Required { get; }
        public int SortWeight { get; }
        public RecipeCategory Category { get; }
    }

    /// <summary>
    /// An immutable snapshot of the list's filters and order; every property is get-only, so a
    /// change means building a new state.
    /// </summary>
    public sealed class RecipeListState
    {
        public RecipeListState(RecipeQuery query, FavouriteRecipes favourites, RecipeSort sort, bool favouritesOn,
            bool favouritesFirst, bool upgrader, RecipeCategory picked)
        {
            // A null query falls back to RecipeQuery.All, which keeps Query non-null for Narrows.
            Query = query ?? RecipeQuery.All;
            Favourites = favourites;
            Sort = sort;
            // FavouritesOn is forced false when there is no favourites object, which lets
            // OnlyFavourites call Favourites without a null check.
            FavouritesOn = favouritesOn && favourites != null;
            FavouritesFirst = favouritesFirst;
            Upgrader = upgrader;
            Picked = picked;
        }

        public RecipeQuery Query { get; }
        public FavouriteRecipes Favourites { get; }
        public RecipeSort Sort { get; }
        public bool FavouritesOn { get; }
        public bool FavouritesFirst { get; }
        /// <summary>The open station upgrades items.</summary>
        public bool Upgrader { get; }
        /// <summary>Picked categories; None shows every category.</summary>
        public RecipeCategory Picked { get; }

        public bool OnlyFavourites => FavouritesOn && Favourites.OnlyFavourites();

        /// <summary>Something narrows the list.</summary>
        public bool Narrows => !Query.IsAll || OnlyFavourites || Picked != RecipeCategory.None;
    }
}
