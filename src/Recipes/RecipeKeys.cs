// Stable text keys for recipes (kept in character data) and a lookup from key back to recipe.
using System;
using System.Collections.Generic;

namespace ZalraRia.Kindle.Recipes
{
    public static class RecipeKeys
    {
        /// <summary>
        /// "Recipe_SwordIron" making "SwordIron" gives "Recipe_SwordIron:SwordIron". Commas, pipes
        /// and semicolons separate saved entries, so they never appear in a key.
        /// </summary>
        public static string Of(string recipeName, string itemPrefabName)
        {
            string recipe = Clean(recipeName);
            string item = Clean(itemPrefabName);
            if (recipe.Length == 0) return item;
            if (item.Length == 0) return recipe;
            return recipe + ":" + item;
        }

        private static string Clean(string text) =>
            (text ?? "").Trim().Replace(',', '_').Replace('|', '_').Replace(';', '_');
    }

    /// <summary>Finds a recipe by key; the index is rebuilt when the recipe database or its size changes.</summary>
    public sealed class RecipeKeyIndex<T> where T : class
    {
        private readonly Func<T, string> key;
        private readonly Func<T, bool> valid;
        private readonly Dictionary<string, T> byKey = new Dictionary<string, T>(StringComparer.Ordinal);
        private object builtFor;
        private int builtCount = -1;

        public RecipeKeyIndex(Func<T, string> key, Func<T, bool> valid)
        {
            this.key = key;
            this.valid = valid;
        }

        public T Find(ObjectDB owner, List<T> recipes, string wanted)
        {
            if (recipes == null || string.IsNullOrEmpty(wanted)) return null;
            if (!ReferenceEquals(owner, builtFor) || recipes.Count != builtCount) Build(owner, recipes);
            if (!byKey.TryGetValue(wanted, out T found)) return null;
            if (valid(found)) return found;
            // A recipe destroyed in place: index again once.
            Build(owner, recipes);
            return byKey.TryGetValue(wanted, out found) ? found : null;
        }

        private void Build(ObjectDB owner, List<T> recipes)
        {
            byKey.Clear();
            foreach (T recipe in recipes)
            {
                if (recipe == null || !valid(recipe)) continue;
                string text = key(recipe);
                // The first recipe with a key wins, as the game's own lookups do.
                if (!string.IsNullOrEmpty(text) && !byKey.ContainsKey(text)) byKey.Add(text, recipe);
            }
            builtFor = owner;
            builtCount = recipes.Count;
        }
    }
}
