/*
 * Derives names for items: a prefab name taken from the drop prefab and cached per GameObject,
 * falling back to the shared name token, plus a localized display name and a same-item test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime.Salvage;

public static class ItemNames
{
    private static readonly Dictionary<GameObject, string> prefabNames = new();

    public static string PrefabName(ItemDrop.ItemData item)
    {
        if (item == null)
            return "";

        // Instance names carry the "(Clone)" that every list here excludes.
        return item.m_dropPrefab != null
            ? PrefabName(item.m_dropPrefab)
            : item.m_shared?.m_name ?? "";
    }

    private static string PrefabName(GameObject prefab)
    {
        if (prefabNames.TryGetValue(prefab, out string known))
            return known;

        string name = Utils.GetPrefabName(prefab);

        // Once the cache holds more than 8192 entries it is cleared wholesale, bounding memory
        // instead of evicting single prefabs.
        if (prefabNames.Count > 8192)
            prefabNames.Clear();

        prefabNames[prefab] = name;
        return name;
    }

    public static string DisplayName(ItemDrop.ItemData item)
    {
        return item == null || item.m_shared == null
            ? ""
            : InscribeDetails.Name(
                item,
                Cyribex.Crucible.UI.KitLocalize.Text(item.m_shared.m_name)
            );
    }


    /// <summary>
    /// Only the shared name is compared, so items differing in quality or custom data still count
    /// as the same.
    /// </summary>
    public static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != null && b != null &&
               a.m_shared != null && b.m_shared != null &&
               a.m_shared.m_name == b.m_shared.m_name;
    }
}
