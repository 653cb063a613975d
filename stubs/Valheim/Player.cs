// Stand-in for the game's characters (no physics or animation): the local player, its inventory, recipes, data and station.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    /// <summary>8 by 4 unless the host replaces it.</summary>
    public Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Nothing fights or dies in a plain world.</summary>
    public bool IsDead() => false;
}

public class Player : Humanoid
{
    /// <summary>Host: the player the game is played as.</summary>
    public static Player m_localPlayer;

    /// <summary>Item names (`$item_x`) whose recipes the player knows.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    /// <summary>Host-settable states.</summary>
    public bool m_noPlacementCost, m_targeted;
    private CraftingStation m_currentStation;

    /// <summary>The one player of this world.</summary>
    public long GetPlayerID() => 1;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>No teleports, cutscenes or building here.</summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool InPlaceMode() => false;
    public bool IsTargeted() => m_targeted;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }
    public void RemoveUniqueKeyValue(string key) { m_uniqueKeyValues.Remove(key); }
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    /// <summary>Skills have no levels here.</summary>
    public readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    public void RaiseSkill(Skills.SkillType skill, float value) { m_skills[skill] = m_skills.GetValueOrDefault(skill) + value; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    // The game drops the station once the player walks out of its reach (closing the inventory) or closes the inventory.
    private void Update()
    {
        if (this != m_localPlayer || !m_currentStation) return;
        if (!m_currentStation.InUseDistance(this) && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        if (!InventoryGui.IsVisible()) SetCraftingStation(null);
    }

    /// <summary>The enabled recipes the player knows (all with the no-cost cheat).</summary>
    internal IEnumerable<Recipe> KnownRecipes() =>
        ObjectDB.instance ? ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item &&
            (IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) || NoCostCheat())) : Enumerable.Empty<Recipe>();

    /// <summary>Whether the current station suits the recipe at this quality (name and level); the no-cost cheat needs none.</summary>
    internal bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        if (NoCostCheat()) return true;
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required)
        {
            if (!m_currentStation || required.m_name != m_currentStation.m_name) return false;
            return m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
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
    public bool HaveRequirements(Recipe recipe, int qualityLevel, int amount = 1)
    {
        if (!RequiredCraftingStation(recipe, qualityLevel)) return false;
        if (NoCostCheat()) return true;
        var needed = Needed(recipe.m_resources, qualityLevel).ToList();
        return recipe.m_requireOnlyOneIngredient
            ? needed.Count == 0 || needed.Any(r => Has(r, qualityLevel, amount))
            : needed.All(r => Has(r, qualityLevel, amount));
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int multiplier)
    {
        foreach (var requirement in Needed(requirements, qualityLevel).ToList())
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier);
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
        return !Minimap.IsOpen() && !UnifiedPopup.IsVisible();
    }
}
