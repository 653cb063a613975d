// Stand-in for the game's characters (no physics or animation): the local player, its inventory, recipes, data and station.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Host-settable.</summary>
    public bool m_dead;

    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    /// <summary>8 by 4 unless the host replaces it.</summary>
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    /// <summary>Host: the player the game is played as.</summary>
    public static Player m_localPlayer;

    public long m_playerID = 1;
    /// <summary>Item names (`$item_x`) whose recipes the player knows.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    /// <summary>Host-settable states.</summary>
    public bool m_noPlacementCost, m_teleporting, m_inCutscene, m_placeMode, m_targeted;
    /// <summary>Every RaiseSkill call, in order.</summary>
    public List<KeyValuePair<Skills.SkillType, float>> m_skillRaises = new List<KeyValuePair<Skills.SkillType, float>>();
    private CraftingStation m_currentStation;

    public long GetPlayerID() => m_playerID;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InPlaceMode() => m_placeMode;
    public bool IsTargeted() => m_targeted;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }
    public void RemoveUniqueKeyValue(string key) { m_uniqueKeyValues.Remove(key); }
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skillRaises.Add(new KeyValuePair<Skills.SkillType, float>(skill, value));
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        m_currentStation = station;
    }

    // The game drops the station once the player walks out of its reach (closing the inventory) or closes the inventory.
    private void Update()
    {
        if (this != m_localPlayer || !m_currentStation) return;
        if (!m_currentStation.InUseDistance(this))
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            SetCraftingStation(null);
        }
        else if (!InventoryGui.IsVisible()) SetCraftingStation(null);
    }

    /// <summary>Recipes the player knows (all with the no-cost cheat) that the current station (or none) offers.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (!ObjectDB.instance) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item &&
                (IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) || NoCostCheat()) && RequiredCraftingStation(recipe, 1, true))
                available.Add(recipe);
    }

    /// <summary>Whether the current station suits the recipe at this quality (name, and level when asked); the no-cost
    /// cheat and the no-workbench world key need none.</summary>
    internal bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required)
        {
            if (!m_currentStation || required.m_name != m_currentStation.m_name) return false;
            return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
        }
        return !m_currentStation || m_currentStation.m_showBasicRecipies;
    }

    // A requirement counts when it has an item, is of this station's kind (upgrader or not) and needs some.
    internal IEnumerable<Piece.Requirement> Needed(Piece.Requirement[] requirements, int qualityLevel)
    {
        bool upgrader = m_currentStation && m_currentStation.m_upgrader;
        return requirements.Where(r => r != null && r.m_resItem && r.m_upgraderResource == upgrader && r.GetAmount(qualityLevel) > 0);
    }

    internal bool Has(Piece.Requirement requirement, int qualityLevel, int amount) =>
        m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= requirement.GetAmount(qualityLevel) * amount;

    /// <summary>Station suits and the materials for `amount` crafts are in the inventory (any one of them when the recipe
    /// needs only one); the no-cost cheat skips the materials.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        if (NoCostCheat()) return true;
        var needed = Needed(recipe.m_resources, qualityLevel).ToList();
        return recipe.m_requireOnlyOneIngredient
            ? needed.Count == 0 || needed.Any(r => Has(r, qualityLevel, amount))
            : needed.All(r => Has(r, qualityLevel, amount));
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in Needed(requirements, qualityLevel).ToList())
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

/// <summary>Moves the local player with the movement buttons while TakeInput allows it.</summary>
public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    private void Update()
    {
        if (!m_character || m_character != Player.m_localPlayer || !TakeInput()) return;
        float x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        float z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        var move = new Vector3(x, 0f, z);
        if (move.sqrMagnitude > 0f) transform.position += move / move.magnitude * m_speed * Time.deltaTime;
    }

    private bool TakeInput()
    {
        return !m_character.IsDead() && !Minimap.IsOpen() && !UnifiedPopup.IsVisible();
    }
}
