using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalraRia.Kindle.Runtime.Salvage;

/// <summary>
/// The group names of the salvage files, as the matchers expand them.
/// </summary>
public sealed class ItemGroups
{
    private readonly YamlGroupTable table;

    public ItemGroups(YamlGroupTable table)
    {
        this.table = table;
    }

    public bool IsGroup(string name) => table.IsGroup(name);

    public IReadOnlyList<string> Expand(string group) => table.Expand(group);
}

/// <summary>
/// One rule entry: a prefab name (Wood), a shared name token ($item_wood), a group name, or a
/// wildcard pattern (*Trophy*). Names compare ignoring case.
/// </summary>
public sealed class ItemMatcher
{
    private readonly string text;
    private readonly string name;
    private readonly bool token;
    private readonly Regex pattern;
    private readonly List<ItemMatcher> members;

    private ItemMatcher(string text, string name, bool token, Regex pattern, List<ItemMatcher> members)
    {
        this.text = text;
        this.name = name;
        this.token = token;
        this.pattern = pattern;
        this.members = members;
    }

    /// <summary>
    /// A single item named outright; groups and patterns are not exact.
    /// </summary>
    public bool IsExactName => name != null;

    public static ItemMatcher Parse(string entry, ItemGroups groups)
    {
        string text = (entry ?? "").Trim();
        if (groups != null && groups.IsGroup(text))
        {
            // Expand gives the leaves only, so nested groups and cycles are already flat here.
            var members = new List<ItemMatcher>();
            foreach (string member in groups.Expand(text))
                if (!string.IsNullOrWhiteSpace(member)) members.Add(Parse(member, null));
            return new ItemMatcher(text, null, false, null, members);
        }
        if (text.IndexOf('*') >= 0 || text.IndexOf('?') >= 0)
        {
            string regex = "^" + Regex.Escape(text).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return new ItemMatcher(text, null, false, new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), null);
        }
        return new ItemMatcher(text, text, text.StartsWith("$", StringComparison.Ordinal), null, null);
    }

    public bool Matches(ItemDrop.ItemData item)
    {
        return item is { m_shared: not null } && Matches(ItemNames.PrefabName(item), item.m_shared);
    }

    /// <summary>
    /// A token compares with the shared name, a prefab name with the prefab name; a pattern tries
    /// both.
    /// </summary>
    public bool Matches(string prefabName, ItemDrop.ItemData.SharedData shared)
    {
        string sharedName = shared?.m_name ?? "";
        if (members != null)
        {
            foreach (ItemMatcher member in members)
                if (member.Matches(prefabName, shared)) return true;
            return false;
        }
        if (pattern != null)
            return pattern.IsMatch(prefabName ?? "") || pattern.IsMatch(sharedName);
        return string.Equals(token ? sharedName : prefabName, name, StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString() => text;
}
