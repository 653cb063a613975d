// A character's favourite recipes and the only-favourites switch, as kept in its custom data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Kindle.Recipes
{
    public enum OnlyToggle
    {
        Enabled,
        Disabled,
        Empty
    }

    public sealed class FavouriteRecipes
    {
        private readonly HashSet<string> keys;
        private bool only;

        private FavouriteRecipes(HashSet<string> keys, bool only)
        {
            this.keys = keys;
            this.only = only && keys.Count > 0;
        }

        public int Count => keys.Count;

        /// <summary>The set is recipe keys joined by commas; the switch is on when stored as "1" or "true".</summary>
        public static FavouriteRecipes Parse(string set, string only)
        {
            HashSet<string> keys = new HashSet<string>(
                (set ?? "").Split(',').Select(key => key.Trim()).Where(key => key.Length != 0),
                StringComparer.Ordinal);
            string flag = (only ?? "").Trim();
            return new FavouriteRecipes(keys, flag == "1" || flag.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string key) => !string.IsNullOrEmpty(key) && keys.Contains(key);

        /// <summary>True when the recipe is a favourite afterwards. Removing the last one ends only-favourites.</summary>
        public bool Toggle(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (keys.Add(key)) return true;
            keys.Remove(key);
            if (keys.Count == 0) only = false;
            return false;
        }

        public void Clear()
        {
            keys.Clear();
            only = false;
        }

        public bool OnlyFavourites() => only;

        /// <summary>Switches only-favourites; with no favourites it stays off and says Empty.</summary>
        public OnlyToggle ToggleOnly()
        {
            if (only)
            {
                only = false;
                return OnlyToggle.Disabled;
            }
            if (keys.Count == 0) return OnlyToggle.Empty;
            only = true;
            return OnlyToggle.Enabled;
        }

        public string SerializeSet() =>
            keys.Count == 0 ? null : string.Join(",", keys.OrderBy(key => key, StringComparer.Ordinal));

        public string SerializeOnly() => only ? "1" : null;
    }
}
