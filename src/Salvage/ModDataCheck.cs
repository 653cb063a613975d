/*
 * Decides whether an item carries custom data from other mods by checking its custom data keys
 * against configured prefixes. The prefix list is re-split only when the setting text changes, and
 * keys that SalvageRuneLink handles are not counted.
 */
using System;
using ZalraRia.Kindle.Config;

namespace ZalraRia.Kindle.Runtime.Salvage;

public static class ModDataCheck
{
    private static readonly char[] separators = { ',', ';', ' ' };
    private static string[] prefixes = Array.Empty<string>();

    /// <summary>
    /// Text the cached prefixes came from; it starts null, so the first call always parses, even
    /// for an empty setting.
    /// </summary>
    private static string parsedFrom;

    public static bool Carries(ItemDrop.ItemData item)
    {
        if (!SalvageSettings.SkipModData.Value ||
            item.m_customData == null ||
            item.m_customData.Count == 0)
        {
            return false;
        }

        string[] list = Prefixes();

        if (list.Length == 0)
            return false;

        foreach (var pair in item.m_customData)
        {
            if (StartsWithAny(pair.Key, list) &&
                !SalvageRuneLink.Handles(pair.Key))
            {
                return true;
            }
        }

        return false;
    }

    private static bool StartsWithAny(string key, string[] list)
    {
        if (key == null)
            return false;

        foreach (string prefix in list)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static string[] Prefixes()
    {
        string text = SalvageSettings.ModDataPrefixes.Value ?? "";

        if (text != parsedFrom)
        {
            // Commas, semicolons and spaces all separate prefixes and empty pieces are dropped, so
            // "a,, b" yields two prefixes.
            prefixes = text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            parsedFrom = text;
        }

        return prefixes;
    }
}
