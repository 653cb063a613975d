// What the recipe search field asks for: words that must all appear in a recipe's names.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalraRia.Kindle.Recipes
{
    public sealed class RecipeQuery
    {
        public static readonly RecipeQuery All = new RecipeQuery(Array.Empty<string>(), false);

        private readonly string[] words;
        private readonly bool ignoreAccents;

        private RecipeQuery(string[] words, bool ignoreAccents)
        {
            this.words = words;
            this.ignoreAccents = ignoreAccents;
        }

        public bool IsAll => words.Length == 0;

        /// <summary>Blank text asks for everything. "Iron  sword" asks for "iron" and "sword".</summary>
        public static RecipeQuery Parse(string text, bool ignoreAccents)
        {
            string[] words = Fold(text, ignoreAccents)
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return words.Length == 0 ? All : new RecipeQuery(words, ignoreAccents);
        }

        /// <summary>
        /// Every word must occur in the item's shown name, its prefab name, or the name of a
        /// material it needs at this station (upgrade-only materials count only at an upgrader).
        /// </summary>
        public bool Matches(RecipeFacts facts, bool upgrader)
        {
            if (IsAll) return true;
            if (facts == null) return false;
            StringBuilder text = new StringBuilder();
            text.Append(Fold(facts.Name, ignoreAccents)).Append('\n').Append(Fold(facts.Item, ignoreAccents));
            foreach (RecipeMaterial material in facts.Required)
            {
                if (material.Upgrader && !upgrader) continue;
                text.Append('\n').Append(Fold(material.Name, ignoreAccents))
                    .Append('\n').Append(Fold(material.Prefab, ignoreAccents));
            }
            string haystack = text.ToString();
            return words.All(word => haystack.Contains(word, StringComparison.Ordinal));
        }

        /// <summary>Lower case; with accents ignored, "Épée" folds to "epee".</summary>
        private static string Fold(string text, bool ignoreAccents)
        {
            string lower = (text ?? "").ToLowerInvariant();
            if (!ignoreAccents) return lower;
            StringBuilder plain = new StringBuilder(lower.Length);
            foreach (char c in lower.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
            }
            return plain.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
