// Stand-in for the game's items, recipes and inventories (no physics): item data, stacking grid inventory, recipes and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Imitates the game's item classes without physics or networking. DropItem clones an ItemData onto
/// a prefab copy or a bare GameObject and records the result in s_instances. Inventory tops up
/// matching stacks before it takes free cells, and calls m_onChanged after each edit. ObjectDB
/// finds prefabs and recipes by name. InventoryGrid lays out one RectTransform per cell, so a
/// screen point or the gamepad cell can be turned into an item.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    /// <summary>Every item lying in the world, so the host can show them.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>Spawns a copy of the item (amount in the stack) lying at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab) : new GameObject(item.m_shared.m_name);
        go.name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        go.SetActive(true);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        s_instances.Add(drop);
        return drop;
    }

    /// <summary>Nothing picks items up here, so there is no pickup to hold off.</summary>
    public void OnPlayerDrop() { }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy sharing the item's shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// This stub always returns the first icon, or null when there are none, whereas the game's
        /// ItemData picks the icon for the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons?.FirstOrDefault();

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The game's tooltip text for an item at a quality level (still holding `$` tokens).</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel)
        {
            // The game's tooltip also lists damage, armour, food values and other stats; this stub
            // builds only the description, quality, durability, world level and weight lines.
            var sb = new StringBuilder(item.m_shared.m_description ?? "");
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (item.m_shared.m_useDurability)
            {
                var at = item.Clone();
                at.m_quality = qualityLevel;
                float max = at.GetMaxDurability();
                sb.Append(crafting
                    ? "\n$item_durability: <color=orange>" + max + "</color>"
                    : "\n$item_durability: <color=orange>" + Mathf.CeilToInt(item.m_durability) + "/" + max + "</color>");
            }
            if (item.m_worldLevel > 0 || worldLevel > 0) sb.Append("\n$item_newgameplusitem: <color=orange>" + (crafting ? worldLevel : item.m_worldLevel) + "</color>");
            sb.Append("\n$item_weight: <color=orange>" + item.m_shared.m_weight * (crafting ? 1 : item.m_stack) + "</color>");
            return sb.ToString();
        }

        public enum ItemType
        {
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Legs = 11, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
        }
    }
}

/// <summary>How to craft an item: at which station, from what.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public int m_listSortWeight = 100;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality)
    {
        if (m_craftingStation) return m_craftingStation;
        return quality > 1 ? m_repairStation : null;
    }

    /// <summary>Each quality level above 1 needs one station level more.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Taken only at an upgrader station (and only there).</summary>
        public bool m_upgraderResource;

        /// <summary>Quality 1 takes m_amount; each higher quality takes m_amountPerLevel per level above 1.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

/// <summary>The item database: item prefabs and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p && p.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>A grid of item stacks; every change calls Changed.</summary>
public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
                (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        return count;
    }

    private bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>Whether `stack` of the item would fit.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (var held in m_inventory)
            if (Stacks(held, item)) room += Mathf.Max(0, max - held.m_stack);
        return room >= stack;
    }

    /// <summary>Fills existing stacks of the same item and quality, then empty cells; false when not all of it fits,
    /// the remainder then staying on the stack passed in.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        bool changed = false;
        foreach (var held in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (held == item || !Stacks(held, item) || held.m_stack >= max) continue;
            int take = Mathf.Min(max - held.m_stack, item.m_stack);
            held.m_stack += take;
            item.m_stack -= take;
            changed = true;
        }
        while (item.m_stack > 0)
        {
            Vector2i? slot = FindEmptySlot(TopFirst(item));
            if (slot == null) break;
            if (item.m_stack <= max)
            {
                item.m_gridPos = slot.Value;
                m_inventory.Add(item);
                Changed();
                return true;
            }
            var part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = slot.Value;
            m_inventory.Add(part);
            item.m_stack -= max;
            changed = true;
        }
        if (changed) Changed();
        return item.m_stack <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes `amount` of the named item (any quality), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void Changed() { m_onChanged?.Invoke(); }

    // Weapons and tools go to the top (hotbar) row first, everything else fills from the bottom.
    private static bool TopFirst(ItemDrop.ItemData item) =>
        item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    private Vector2i? FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return null;
    }
}

/// <summary>The on-screen grid of an inventory: one RectTransform per cell, so the cell under the pointer can be found.</summary>
public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public List<Element> m_elements = new List<Element>();
    /// <summary>The cell the gamepad cursor is on (host-settable).</summary>
    public Vector2i m_selected;

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        if (m_elements.Count == inventory.GetWidth() * inventory.GetHeight()) return;
        foreach (var element in m_elements) Destroy(element.m_go);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("cell_" + x + "_" + y, typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(transform, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                rect.sizeDelta = new Vector2(64f, 64f);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
    }

    /// <summary>The item in the cell under a screen position, or null.</summary>
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        if (m_inventory == null) return null;
        var point = new Vector2(cursorPosition.x, cursorPosition.y);
        foreach (var element in m_elements)
            if (element.m_go && element.m_go.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)element.m_go.transform, point))
                return m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        return null;
    }

    public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory?.GetItemAt(m_selected.x, m_selected.y);
}
