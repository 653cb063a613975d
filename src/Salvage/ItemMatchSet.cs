/*
 * Holds a list of item matchers parsed from text entries and answers whether an item matches any
 * of them. Parse drops blank entries and returns the shared Empty instance when nothing remains.
 * Matching tries each matcher in list order and stops at the first hit.
 */
using System.Collections.Generic;

namespace ZalraRia.Kindle.Runtime.Salvage;

public sealed class ItemMatchSet
{
    private readonly List<ItemMatcher> matchers;

    private ItemMatchSet(List<ItemMatcher> matchers)
    {
        this.matchers = matchers;
    }

    public static ItemMatchSet Empty { get; } = new(new());

    public bool IsEmpty => matchers.Count == 0;

    public IReadOnlyList<ItemMatcher> Matchers => matchers;

    public static ItemMatchSet Parse(IEnumerable<string> entries, ItemGroups groups)
    {
        List<ItemMatcher> parsed = new();

        if (entries != null)
        {
            foreach (string entry in entries)
            {
                if (!string.IsNullOrWhiteSpace(entry))
                    parsed.Add(ItemMatcher.Parse(entry, groups));
            }
        }

        // Reusing Empty avoids allocating a new set for every blank or null entry list.
        return parsed.Count == 0 ? Empty : new(parsed);
    }

    public bool Matches(ItemDrop.ItemData item)
    {
        if (matchers.Count == 0)
            return false;

        // Items without shared data never match; otherwise the ItemNames prefab name is tested
        // together with the shared data.
        return item is { m_shared: not null } &&
               Matches(ItemNames.PrefabName(item), item.m_shared);
    }

    public bool Matches(string prefabName, ItemDrop.ItemData.SharedData shared)
    {
        foreach (ItemMatcher matcher in matchers)
        {
            if (matcher.Matches(prefabName, shared))
                return true;
        }

        return false;
    }

    public override string ToString()
    {
        return string.Join(", ", matchers);
    }
}
