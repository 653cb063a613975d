// The list orders the sort button cycles, and how one is kept in the character's unique keys.
using System;

namespace ZalraRia.Kindle.Recipes
{
    public enum RecipeSort
    {
        Default,
        AZ,
        ZA,
        Type,
        Weight
    }

    public static class RecipeSorts
    {
        private const int Count = 5;

        public static RecipeSort Next(RecipeSort sort) => (RecipeSort)(((int)sort + 1) % Count);

        public static RecipeSort Previous(RecipeSort sort) => (RecipeSort)(((int)sort + Count - 1) % Count);

        /// <summary>
        /// Reads the "sortcraft" value: "name" is A-Z, or Z-A when marked descending; "type" and
        /// "weight" are those orders; anything else is the game's order.
        /// </summary>
        public static RecipeSort FromStored(string key, bool descending)
        {
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "name": return descending ? RecipeSort.ZA : RecipeSort.AZ;
                case "type": return RecipeSort.Type;
                case "weight": return RecipeSort.Weight;
                default: return RecipeSort.Default;
            }
        }

        /// <summary>The "sortcraft" value (null for the game's order) and the descending mark.</summary>
        public static (string key, bool desc) ToStored(RecipeSort sort)
        {
            switch (sort)
            {
                case RecipeSort.Default: return (null, false);
                case RecipeSort.AZ: return ("name", false);
                case RecipeSort.ZA: return ("name", true);
                case RecipeSort.Type: return ("type", false);
                case RecipeSort.Weight: return ("weight", false);
                default: throw new ArgumentOutOfRangeException(nameof(sort));
            }
        }
    }
}
