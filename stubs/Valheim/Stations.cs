// Stand-in for the game's crafting stations, chests and carts (no physics): using them opens the inventory or works the cart.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Effects to play; with no rendering there is nothing to show.</summary>
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot) { }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public Vector3 m_hoverOffset;
    public bool m_hasCraftTab = true;
    public bool m_canRepair = true;
    public bool m_upgrader;
    /// <summary>Host: how many extensions stand around the station; each adds a level.</summary>
    public int m_extensions;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();

    /// <summary>A station of that name whose build range (growing with its level) reaches the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.isActiveAndEnabled && s.m_name == name &&
                                Vector3.Distance(s.transform.position, point) < s.m_rangeBuild + s.m_extraRangePerLevel * (s.GetLevel() - 1));

    public int GetLevel(bool checkExtensions = true) => 1 + m_extensions;

    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }

    /// <summary>Roof and fire are always there in a plain world.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        return true;
    }

    /// <summary>Opens the inventory on this station for the local player within reach.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user != Player.m_localPlayer || !(user is Player player)) return false;
        if (!InUseDistance(user))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantuseatthisdistance");
            return false;
        }
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    /// <summary>Made on first use with the width and height.</summary>
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_width, m_height);
}

/// <summary>A cart; add its ZNetView before it. Use attaches it to (or detaches it from) the user.</summary>
public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();

    public ZNetView m_nview;
    public Humanoid m_attachedTo;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    private void OnDestroy() { m_instances.Remove(this); }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        m_attachedTo = m_attachedTo == character ? null : character;
        player.Message(MessageHud.MessageType.Center, m_attachedTo ? "$msg_cart_attached" : "$msg_cart_detached");
        return true;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize("$tool_cart\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_attachedTo ? "$piece_cart_detach" : "$piece_cart_attach"));
    }
}
