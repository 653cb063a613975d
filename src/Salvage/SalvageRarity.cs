using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Tints a salvage icon by the item's rarity when its custom data carries one (a key ending in
    /// "rarity", e.g. a loot mod's); an item without one keeps the plain icon.
    /// </summary>
    internal static class SalvageRarity
    {
        private static readonly Dictionary<string, Color> colours = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Magic", new Color(0.3f, 0.6f, 1f) },
            { "Rare", new Color(1f, 0.85f, 0.2f) },
            { "Epic", new Color(0.75f, 0.4f, 1f) },
            { "Legendary", new Color(0.2f, 0.9f, 0.8f) },
            { "Mythic", new Color(1f, 0.5f, 0.2f) }
        };
        // Icons tinted here, so Shutdown can give them back their plain colour.
        private static readonly HashSet<Image> tinted = new HashSet<Image>();

        internal static void Apply(GameObject icon, ItemDrop.ItemData item)
        {
            Image image = icon != null ? icon.GetComponent<Image>() : null;
            if (image == null) return;
            Color colour;
            if (item?.m_customData != null && Rarity(item, out colour))
            {
                image.color = colour;
                tinted.Add(image);
            }
            else if (tinted.Remove(image)) image.color = Color.white;
        }

        private static bool Rarity(ItemDrop.ItemData item, out Color colour)
        {
            foreach (var pair in item.m_customData)
                if (pair.Key != null && pair.Key.EndsWith("rarity", StringComparison.OrdinalIgnoreCase) &&
                    pair.Value != null && colours.TryGetValue(pair.Value.Trim(), out colour))
                    return true;
            colour = Color.white;
            return false;
        }

        internal static void Shutdown()
        {
            foreach (Image image in tinted)
                if (image != null) image.color = Color.white;
            tinted.Clear();
        }
    }
}
