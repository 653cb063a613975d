/*
 * Supplies the tracker's font, size and colours from settings. Font resolves and caches a
 * TextMeshPro font asset keyed by the font setting and current language. Languages that use the
 * game font pick a named asset already loaded in memory, others build an asset from a CyribexFonts
 * font, and KitCanvas.Font is the final fallback. Assets created here are destroyed by Shutdown,
 * which also runs before every re-resolve.
 */
using TMPro;
using UnityEngine;
using ZalraRia.Kindle.Config;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Kindle.Runtime;

internal static class TrackerStyle
{
    private static readonly string[] names =
    {
        "Valheim-AveriaSansLibre",
        "Valheim-AveriaSerifLibre",
        "Valheim-Norsebold"
    };

    private static TMP_FontAsset resolved;
    private static TMP_FontAsset ownedAsset;
    private static UnityEngine.Font ownedFont;
    /// <summary>
    /// Cache key of the last resolve; empty means nothing has been resolved.
    /// </summary>
    private static string loaded = "";

    internal static float Size => KindleTracker.Settings.Get(KindleSettings.Tracker.FontSize);

    internal static Color Dim => new(0.72f, 0.72f, 0.72f, 1f);

    internal static Color Have => Colour(KindleSettings.Tracker.HaveColour, Color.white);

    internal static Color Missing => Colour(KindleSettings.Tracker.MissingColour, new Color(1f, 0.42f, 0.35f));

    internal static Color Ready => Colour(KindleSettings.Tracker.ReadyColour, new Color(1f, 0.713f, 0.361f));

    private static string Language
    {
        get
        {
            return Localization.instance == null
                ? "English"
                : Localization.instance.GetSelectedLanguage();
        }
    }

    /// <summary>
    /// Changes whenever font, size, language or recipe count changes, giving callers one string to
    /// compare.
    /// </summary>
    internal static string Signature
    {
        get
        {
            int recipes = ObjectDB.instance ? ObjectDB.instance.m_recipes.Count : 0;

            return KindleTracker.Settings.Get(KindleSettings.Tracker.Font) + "|" +
                   Size + "|" +
                   Language + "|" +
                   recipes;
        }
    }

    private static Color Colour(KindleSetting<string> setting, Color fallback)
    {
        // An unparsable or empty colour string falls back to the given default.
        return ColorUtility.TryParseHtmlString(KindleTracker.Settings.Get(setting), out Color parsed)
            ? parsed
            : fallback;
    }

    internal static TMP_FontAsset Font
    {
        get
        {
            string key = KindleTracker.Settings.Get(KindleSettings.Tracker.Font) + "|" + Language;

            // The cached asset is reused only while it still exists; a destroyed asset forces a
            // rebuild even for the same key.
            if (loaded == key && resolved)
                return resolved;

            Shutdown();
            loaded = key;

            if (!FontResolver.UsesGameFont(Language))
            {
                FontChoice choice = CyribexFonts.Choose(Language);
                UnityEngine.Font font = CyribexFonts.For(Language, Mathf.RoundToInt(Size));

                // Only a dynamic font is kept for destruction; other kinds are not destroyed here.
                if (choice.Kind == FontKind.Dynamic)
                    ownedFont = font;

                if (font)
                {
                    try
                    {
                        ownedAsset = TMP_FontAsset.CreateFontAsset(font);
                        resolved = ownedAsset;
                    }
                    catch (System.Exception)
                    {
                        resolved = null;
                    }
                }
            }
            else
            {
                TrackerFont selected = KindleTracker.Settings.Get(KindleSettings.Tracker.Font);
                // The setting's enum value indexes names and is clamped, so out-of-range values
                // pick the first or last name.
                string wanted = names[Mathf.Clamp((int) selected, 0, names.Length - 1)];

                foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset && asset.name == wanted)
                    {
                        resolved = asset;
                        break;
                    }
                }
            }

            if (!resolved)
                resolved = KitCanvas.Font;

            return resolved;
        }
    }

    internal static void Shutdown()
    {
        // Atlas textures and the material are destroyed along with the asset made by
        // CreateFontAsset.
        if (ownedAsset)
        {
            foreach (Texture2D texture in ownedAsset.atlasTextures)
            {
                if (texture)
                    Object.Destroy(texture);
            }

            if (ownedAsset.material)
                Object.Destroy(ownedAsset.material);

            Object.Destroy(ownedAsset);
        }

        if (ownedFont)
            Object.Destroy(ownedFont);

        ownedAsset = null;
        ownedFont = null;
        resolved = null;
        loaded = "";
    }
}
