// The schema 0 to 1 step: input settings whose default changed move to the new default if untouched.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Kindle.Config
{
    public static class KindleDefaultsMigration
    {
        /// <summary>Each changed setting with its OLD default.</summary>
        public static IEnumerable<KeyValuePair<KindleSetting<string>, string>> Changes
        {
            get
            {
                // The favourite key shared F with the search key; the gamepad sort button took Y,
                // which the game's inventory uses.
                yield return new KeyValuePair<KindleSetting<string>, string>(
                    KindleSettings.RecipeList.FavouriteRecipeKey, "F");
                yield return new KeyValuePair<KindleSetting<string>, string>(
                    KindleSettings.RecipeList.GamepadSortButton, "JoyButtonY");
            }
        }

        /// <summary>
        /// The new default when the current value is still the old default, else null (the value
        /// was customized, or is already current).
        /// </summary>
        public static string Migrate(KindleSetting<string> setting, string current)
        {
            if (setting == null || current == null) return null;
            foreach (KeyValuePair<KindleSetting<string>, string> change in Changes)
            {
                if (change.Key != setting) continue;
                string now = Canonical(current);
                if (now != Canonical(change.Value) || now == Canonical(setting.Default)) return null;
                return setting.Default;
            }
            return null;
        }

        /// <summary>
        /// Shortcut text compared without case, spacing or modifier order: "f + leftalt" and
        /// "F+LeftAlt" are the same chord.
        /// </summary>
        private static string Canonical(string text)
        {
            string[] keys = text.Split('+').Select(key => key.Trim().ToLowerInvariant())
                .Where(key => key.Length != 0).ToArray();
            if (keys.Length == 0) return "";
            return string.Join("+", new[] { keys[0] }.Concat(keys.Skip(1).OrderBy(key => key, StringComparer.Ordinal)));
        }
    }
}
