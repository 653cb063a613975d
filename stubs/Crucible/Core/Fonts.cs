// Stand-in for Crucible's font choice: the game's fonts for Latin-script languages, an OS font for the others.
using System;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public enum FontKind { Game, Dynamic }

    public sealed class FontChoice
    {
        internal FontChoice(FontKind kind, string name) { Kind = kind; Name = name; }

        public FontKind Kind { get; }
        public string Name { get; }
    }

    public static class FontResolver
    {
        private static readonly string[] NonLatin =
        {
            "Russian", "Ukrainian", "Bulgarian", "Macedonian", "Serbian", "Greek", "Georgian",
            "Chinese", "Chinese_Trad", "Japanese", "Korean", "Hindi", "Thai"
        };

        /// <summary>True where the game's own (Latin) fonts cover the language's script.</summary>
        public static bool UsesGameFont(string language) =>
            !NonLatin.Contains(language ?? "English", StringComparer.OrdinalIgnoreCase);
    }

    public static class CyribexFonts
    {
        public static FontChoice Choose(string language)
        {
            if (FontResolver.UsesGameFont(language)) return new FontChoice(FontKind.Game, "Valheim-AveriaSansLibre");
            switch ((language ?? "").ToLowerInvariant())
            {
                case "chinese": return new FontChoice(FontKind.Dynamic, "Noto Sans CJK SC");
                case "chinese_trad": return new FontChoice(FontKind.Dynamic, "Noto Sans CJK TC");
                case "japanese": return new FontChoice(FontKind.Dynamic, "Noto Sans CJK JP");
                case "korean": return new FontChoice(FontKind.Dynamic, "Noto Sans CJK KR");
                case "hindi": return new FontChoice(FontKind.Dynamic, "Noto Sans Devanagari");
                case "thai": return new FontChoice(FontKind.Dynamic, "Noto Sans Thai");
                case "georgian": return new FontChoice(FontKind.Dynamic, "Noto Sans Georgian");
                default: return new FontChoice(FontKind.Dynamic, "Noto Sans");
            }
        }

        /// <summary>A game font already loaded (null when it is not), or a new dynamic OS font the caller owns.</summary>
        public static UnityEngine.Font For(string language, int size)
        {
            FontChoice choice = Choose(language);
            if (choice.Kind == FontKind.Dynamic) return UnityEngine.Font.CreateDynamicFontFromOSFont(choice.Name, size);
            return UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>().FirstOrDefault(f => f && f.name == choice.Name);
        }
    }
}
