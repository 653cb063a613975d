// Narrows and orders the game's crafting list: search, favourites, categories, then the sort.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Kindle.Recipes
{
    public static class RecipePipeline
    {
        private sealed class Row
        {
            internal InventoryGui.RecipeDataPair Pair;
            internal RecipeFacts Facts;
            internal int Index;
        }

        /// <summary>
        /// Keeps the rows the state lets through, calls remove on each dropped row, and orders the
        /// rest in place. Rows without facts stay unless something narrows the list.
        /// </summary>
        public static void Apply(List<InventoryGui.RecipeDataPair> pairs,
            Func<InventoryGui.RecipeDataPair, RecipeFacts> facts, RecipeListState state,
            Action<InventoryGui.RecipeDataPair> remove)
        {
            if (pairs == null || state == null) return;
            List<Row> kept = new List<Row>(pairs.Count);
            for (int i = 0; i < pairs.Count; i++)
            {
                Row row = new Row { Pair = pairs[i], Facts = facts(pairs[i]), Index = i };
                if (Keeps(row.Facts, state)) kept.Add(row);
                else remove?.Invoke(row.Pair);
            }

            IEnumerable<Row> ordered = Order(kept, state.Sort);
            // OrderBy is stable, so favourites keep the chosen order among themselves.
            if (state.FavouritesOn && state.FavouritesFirst)
                ordered = ordered.OrderBy(row => row.Facts != null && state.Favourites.Contains(row.Facts.Key) ? 0 : 1);

            List<InventoryGui.RecipeDataPair> result = ordered.Select(row => row.Pair).ToList();
            pairs.Clear();
            pairs.AddRange(result);
        }

        private static bool Keeps(RecipeFacts facts, RecipeListState state)
        {
            if (facts == null) return !state.Narrows;
            if (!state.Query.Matches(facts, state.Upgrader)) return false;
            if (state.OnlyFavourites && !state.Favourites.Contains(facts.Key)) return false;
            return state.Picked == RecipeCategory.None || (facts.Category & state.Picked) != 0;
        }

        private static IEnumerable<Row> Order(List<Row> rows, RecipeSort sort)
        {
            StringComparer names = StringComparer.InvariantCultureIgnoreCase;
            switch (sort)
            {
                case RecipeSort.AZ:
                    return rows.OrderBy(row => Name(row), names).ThenBy(row => row.Index);
                case RecipeSort.ZA:
                    return rows.OrderByDescending(row => Name(row), names).ThenBy(row => row.Index);
                case RecipeSort.Type:
                    return rows.OrderBy(row => TypeRank(row)).ThenBy(row => Name(row), names).ThenBy(row => row.Index);
                case RecipeSort.Weight:
                    return rows.OrderBy(row => row.Facts?.SortWeight ?? int.MaxValue).ThenBy(row => Name(row), names)
                        .ThenBy(row => row.Index);
                default:
                    return rows;
            }
        }

        private static string Name(Row row) => row.Facts?.Name ?? "";

        /// <summary>Rows follow the category buttons' order; rows of no category come last.</summary>
        private static int TypeRank(Row row)
        {
            if (row.Facts == null) return int.MaxValue;
            for (int i = 0; i < RecipeCategories.All.Count; i++)
            {
                if ((row.Facts.Category & RecipeCategories.All[i]) != 0) return i;
            }
            return RecipeCategories.All.Count;
        }
    }
}
