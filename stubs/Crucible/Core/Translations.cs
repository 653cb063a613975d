// Stand-in for Crucible's translations: a product's flat JSON text per language, looked up in the game's selected language.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        /// <summary>The game's language names, as Localization.GetSelectedLanguage gives them.</summary>
        public static IReadOnlyList<string> Supported { get; } = new[]
        {
            "English", "Swedish", "French", "Italian", "German", "Spanish", "Russian", "Romanian", "Bulgarian",
            "Macedonian", "Finnish", "Danish", "Norwegian", "Icelandic", "Turkish", "Lithuanian", "Czech",
            "Hungarian", "Slovak", "Polish", "Dutch", "Portuguese_European", "Portuguese_Brazilian", "Chinese",
            "Chinese_Trad", "Japanese", "Korean", "Hindi", "Thai", "Croatian", "Georgian", "Greek", "Serbian",
            "Ukrainian", "Latvian"
        };
    }

    /// <summary>A product's texts: language name to the JSON object {"key": "text"} of that language.</summary>
    public sealed class ProductTranslations
    {
        public ProductTranslations(string productKey, IDictionary<string, string> languageToJson)
        {
            Languages = new Dictionary<string, string>(languageToJson, StringComparer.OrdinalIgnoreCase);
        }

        internal IReadOnlyDictionary<string, string> Languages { get; }
        /// <summary>Moves whenever the shown texts may have changed (a language change).</summary>
        public long Revision { get; internal set; } = 1L;
    }

    public sealed class CyribexTranslations : IDisposable
    {
        private readonly Dictionary<string, Dictionary<string, string>> texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly string fallbackLanguage;
        private string seenLanguage;

        private CyribexTranslations(ProductTranslations translations, string fallbackLanguage)
        {
            Translations = translations;
            this.fallbackLanguage = fallbackLanguage ?? "English";
            seenLanguage = Selected;
        }

        public ProductTranslations Translations { get; }

        /// <summary>Parses every language; one that is not a flat JSON object is skipped with a warning.</summary>
        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, string fallbackLanguage, ManualLogSource log)
        {
            var catalog = new CyribexTranslations(translations, fallbackLanguage);
            foreach (KeyValuePair<string, string> language in translations.Languages)
            {
                try
                {
                    Dictionary<string, string> table = JsonConvert.DeserializeObject<Dictionary<string, string>>(language.Value ?? "");
                    if (table != null) catalog.texts[language.Key] = table;
                }
                catch (JsonException error)
                {
                    log?.LogWarning((metadata != null ? metadata.Name + ": " : "") + language.Key + " texts skipped: " + error.Message);
                }
            }
            Localization.OnLanguageChange += catalog.Update;
            return catalog;
        }

        private static string Selected => Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";

        /// <summary>The selected language's text, else the fallback language's, else the key itself.</summary>
        public string Text(string key)
        {
            if (key == null) return "";
            string text;
            Dictionary<string, string> table;
            if (texts.TryGetValue(Selected, out table) && table.TryGetValue(key, out text) && text != null) return text;
            if (texts.TryGetValue(fallbackLanguage, out table) && table.TryGetValue(key, out text) && text != null) return text;
            return key;
        }

        public string Format(string key, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, Text(key), args ?? Array.Empty<object>());
        }

        /// <summary>Called each frame (and on the game's language event): a new language moves the revision.</summary>
        public void Update()
        {
            string language = Selected;
            if (language == seenLanguage) return;
            seenLanguage = language;
            Translations.Revision++;
        }

        public void Dispose() => Localization.OnLanguageChange -= Update;
    }
}
