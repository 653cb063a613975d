// Stand-in for the game's inventory screen (no rendering): widget tree built from code, recipe list, craft timer, upgrade and repair.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the recipe list: the recipe, the item it upgrades (null for a new craft) and its row.</summary>
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    public RectTransform m_craftingStationLevelRoot;
    public TMP_Text m_craftingStationLevel;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 32f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public ScrollRectEnsureVisible m_recipeEnsureVisible;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public GameObject[] m_recipeRequirementList;
    public Button m_variantButton;
    public RectTransform m_qualityPanel;
    public Image m_minStationLevelIcon;
    public Button m_craftButton;
    public RectTransform m_craftProgressPanel;
    public Button m_repairButton;
    public Transform m_repairButtonGlow;
    public Transform m_repairPanel;
    public Transform m_repairPanelSelection;
    /// <summary>Focus groups: 0 player grid, 1 container, 2 recipe list, 3 craft panel.</summary>
    public UIGroupHandler[] m_uiGroups;
    public int m_activeGroup = 1;
    public ItemDrop.ItemData m_dragItem;
    public EffectList m_craftItemEffects = new EffectList();

    /// <summary>-1 while idle; counts up from 0 while a craft runs.</summary>
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 6f;
    public float m_upgraderDuration = 8f;
    public float m_upgraderDurationPerLevel = 1f;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public RecipeDataPair m_selectedRecipe;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private bool m_visible;

    /// <summary>Host: a full-screen inventory screen; it starts hidden.</summary>
    public static InventoryGui Create() => Hud.Screen<InventoryGui>("InventoryGui");

    private void Awake()
    {
        instance = this;
        Build();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        // The container argument is not used here; the game opens that container's inventory
        // beside the player's.
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        SetActiveGroup(m_uiGroups[activeGroup], false);
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        m_craftTimer = -1f;
    }

    private Inventory m_watched;
    private bool m_inventoryChanged;

    // Like the game: the inventory key toggles, Escape closes; while open the panel refreshes when the inventory changed, and the craft runs.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player && ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        if (!player || ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        Inventory inventory = player.GetInventory();
        m_playerGrid.UpdateInventory(inventory);
        UpdateRecipeGamepadInput();
        if (m_watched != inventory)
        {
            if (m_watched != null) m_watched.m_onChanged -= OnInventoryChanged;
            m_watched = inventory;
            m_watched.m_onChanged += OnInventoryChanged;
        }
        if (m_inventoryChanged)
        {
            m_inventoryChanged = false;
            UpdateCraftingPanel(false);
        }
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    private void OnInventoryChanged() { m_inventoryChanged = true; }

    public void SetActiveGroup(UIGroupHandler group, bool playSound = true)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) m_activeGroup = index;
    }

    /// <summary>The selected tab is the one that is not interactable.</summary>
    public bool InCraftTab() => !m_tabCraft.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(false);
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel(false);
    }

    /// <summary>Station header, tabs, and the list of what can be crafted (or upgraded) here.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station)
        {
            m_craftingStationName.text = Localization.instance.Localize(station.m_name);
            m_craftingStationIcon.gameObject.SetActive(true);
            m_craftingStationIcon.sprite = station.m_icon;
            m_craftingStationLevel.text = station.GetLevel().ToString();
            m_craftingStationLevelRoot.gameObject.SetActive(true);
        }
        else
        {
            m_craftingStationName.text = Localization.instance.Localize("$hud_crafting");
            m_craftingStationIcon.gameObject.SetActive(false);
            m_craftingStationLevelRoot.gameObject.SetActive(false);
        }

        bool craftShown = !station || station.m_hasCraftTab;
        bool upgradeShown = station || player.NoCostCheat();
        m_tabCraft.gameObject.SetActive(craftShown);
        m_tabUpgrade.gameObject.SetActive(upgradeShown);
        bool craft = InCraftTab();
        // Neither or both picked, or the picked tab hidden: the craft tab unless only upgrading is offered.
        if (craft == !m_tabUpgrade.interactable || craft && !craftShown || !craft && !upgradeShown) craft = craftShown || !upgradeShown;
        m_tabCraft.interactable = !craft;
        m_tabUpgrade.interactable = craft;

        // Crafting lists what the current station (or none) offers; upgrading checks the station per item.
        UpdateRecipeList(player.KnownRecipes().Where(r => !craft || player.RequiredCraftingStation(r, 1)).ToList());

        if (m_availableRecipes.Count > 0) SetRecipe(Mathf.Max(0, GetSelectedRecipeIndex()), focusView);
        else SetRecipe(-1, focusView);
    }

    /// <summary>One row per recipe (craft tab) or per inventory item the station can raise a level (upgrade tab).</summary>
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (var pair in m_availableRecipes)
            if (pair.InterfaceElement) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, 1));
                continue;
            }
            foreach (var item in player.GetInventory().GetAllItems().ToList())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality &&
                    player.RequiredCraftingStation(recipe, item.m_quality + 1))
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, item.m_quality + 1));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int count = m_availableRecipes.Count;
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.name = m_recipeElementPrefab.name;
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -count * m_recipeListSpace);
        Image icon = element.transform.Find("icon").GetComponent<Image>();
        icon.sprite = recipe.m_item.m_itemData.GetIcon();
        icon.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        name.color = canCraft ? Color.white : Color.gray;
        GuiBar durability = element.transform.Find("Durability").GetComponent<GuiBar>();
        bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        durability.gameObject.SetActive(worn);
        if (worn) durability.SetValue(item.GetDurabilityPercentage());
        TMP_Text quality = element.transform.Find("QualityLevel").GetComponent<TMP_Text>();
        quality.gameObject.SetActive(item != null);
        if (item != null) quality.text = item.m_quality.ToString();
        element.transform.Find("selected").gameObject.SetActive(false);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    // The row is looked up when clicked, since others may reorder the list after it is built.
    private void OnSelectedRecipe(GameObject button)
    {
        SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == button), false);
    }

    public void SetRecipe(int index, bool center)
    {
        if (m_selectedRecipe.InterfaceElement) m_selectedRecipe.InterfaceElement.transform.Find("selected")?.gameObject.SetActive(false);
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        GameObject row = m_selectedRecipe.InterfaceElement;
        if (!row) return;
        row.transform.Find("selected")?.gameObject.SetActive(true);
        if (center && m_recipeEnsureVisible) m_recipeEnsureVisible.CenterOnItem((RectTransform)row.transform);
    }

    /// <summary>The selected row's place in the list, -1 when none.</summary>
    public int GetSelectedRecipeIndex() => !m_selectedRecipe.Recipe ? -1 :
        m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData);

    private void UpdateRecipeGamepadInput()
    {
        if (m_availableRecipes.Count == 0) return;
        int index = GetSelectedRecipeIndex();
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) SetRecipe(Mathf.Min(m_availableRecipes.Count - 1, index + 1), true);
        if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) SetRecipe(Mathf.Max(0, index - 1), true);
    }

    /// <summary>Fills the recipe panel for the selection and runs the craft timer, crafting when it runs out.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        // The style button is always hidden here; the game shows it for items that come in more
        // than one variant.
        m_variantButton.gameObject.SetActive(false);
        m_qualityPanel.gameObject.SetActive(false);
        if (recipe)
        {
            ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
            int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
            ItemDrop.ItemData made = recipe.m_item.m_itemData;
            m_recipeIcon.enabled = true;
            m_recipeIcon.sprite = made.GetIcon();
            m_recipeName.enabled = true;
            m_recipeName.text = Localization.instance.Localize(made.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            m_recipeDecription.enabled = true;
            m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(made, quality, true, Game.m_worldLevel));
            m_itemCraftType.gameObject.SetActive(upgrade != null);
            if (upgrade != null) m_itemCraftType.text = Localization.instance.Localize("$item_quality " + upgrade.m_quality + " → " + quality);
            var needed = player.Needed(recipe.m_resources, quality).ToList();
            for (int i = 0; i < m_recipeRequirementList.Length; i++)
                if (i < needed.Count) SetupRequirement(m_recipeRequirementList[i].transform, needed[i], player, quality);
                else HideRequirement(m_recipeRequirementList[i].transform);
            CraftingStation station = player.GetCurrentCraftingStation();
            m_minStationLevelIcon.gameObject.SetActive(recipe.GetRequiredStation(quality) && station && station.GetLevel() < recipe.GetRequiredStationLevel(quality));
            m_craftButton.interactable = quality <= made.m_shared.m_maxQuality && player.HaveRequirements(recipe, quality) &&
                                         (upgrade != null || player.GetInventory().CanAddItem(made, recipe.m_amount));
            TMP_Text caption = m_craftButton.GetComponentInChildren<TMP_Text>(true);
            caption.text = Localization.instance.Localize(upgrade != null ? "$inventory_upgradebutton" : "$inventory_craftbutton");
        }
        else
        {
            m_recipeIcon.enabled = false;
            m_recipeName.enabled = false;
            m_recipeDecription.enabled = false;
            m_itemCraftType.gameObject.SetActive(false);
            m_minStationLevelIcon.gameObject.SetActive(false);
            foreach (GameObject row in m_recipeRequirementList) HideRequirement(row.transform);
            m_craftButton.interactable = false;
        }

        if (m_craftTimer < 0f)
        {
            m_craftProgressPanel.gameObject.SetActive(false);
            m_craftButton.gameObject.SetActive(true);
            return;
        }
        m_craftButton.gameObject.SetActive(false);
        m_craftProgressPanel.gameObject.SetActive(true);
        if (!m_craftRecipe)
        {
            m_craftTimer = -1f;
            return;
        }
        m_craftTimer += dt;
        CraftingStation at = player.GetCurrentCraftingStation();
        float duration = m_craftUpgradeItem != null && at && at.m_upgrader ? m_upgraderDuration + m_upgraderDurationPerLevel * m_craftUpgradeItem.m_quality
            : m_craftUpgradeItem == null && m_multiCrafting ? m_multiCraftDuration : m_craftDuration;
        if (m_craftTimer >= duration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    private static void SetupRequirement(Transform elementRoot, Piece.Requirement requirement, Player player, int quality)
    {
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        icon.gameObject.SetActive(true);
        name.gameObject.SetActive(true);
        amount.gameObject.SetActive(true);
        ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
        icon.sprite = item.GetIcon();
        icon.color = Color.white;
        name.text = Localization.instance.Localize(item.m_shared.m_name);
        int have = player.GetInventory().CountItems(item.m_shared.m_name);
        int need = requirement.GetAmount(quality);
        amount.text = have + "/" + need;
        amount.color = have < need && !player.NoCostCheat() ? Color.red : Color.white;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        foreach (string part in new[] { "res_icon", "res_name", "res_amount" })
            elementRoot.Find(part)?.gameObject.SetActive(false);
    }

    /// <summary>Starts the craft timer when the player can craft the selection (m_multiCraftAmount times when multi-crafting).</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe || m_craftTimer >= 0f) return;
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int crafts = upgrade == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || !player.HaveRequirements(recipe, quality, crafts)) return;
        if (upgrade == null && !player.GetInventory().CanAddItem(recipe.m_item.m_itemData, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        m_craftTimer = 0f;
    }

    /// <summary>Takes the materials and adds the item(s), or raises the upgraded item's quality.</summary>
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int crafts = upgrade == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        Inventory inventory = player.GetInventory();
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || upgrade != null && !inventory.ContainsItem(upgrade) ||
            !player.HaveRequirements(recipe, quality, crafts))
            return;
        if (!player.NoCostCheat())
        {
            Piece.Requirement[] taken = recipe.m_resources;
            // A recipe that needs only one of its ingredients takes the first one the player has enough of.
            if (recipe.m_requireOnlyOneIngredient)
                taken = player.Needed(recipe.m_resources, quality).Where(r => player.Has(r, quality, crafts)).Take(1).ToArray();
            player.ConsumeResources(taken, quality, crafts);
        }
        // m_craftItemEffects is never played here; the game plays craft effects when a craft
        // completes.
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            upgrade.m_worldLevel = Game.m_worldLevel;
            inventory.Changed();
        }
        else
        {
            for (int i = 0; i < crafts; i++)
            {
                // New items carry no crafter name or id here, unlike the game, which stamps the
                // crafting player's id and name on them.
                ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
                made.m_stack = recipe.m_amount;
                made.m_quality = 1;
                made.m_durability = made.GetMaxDurability();
                made.m_worldLevel = Game.m_worldLevel;
                made.m_equipped = false;
                made.m_dropPrefab = recipe.m_item.gameObject;
                if (!inventory.AddItem(made))
                    ItemDrop.DropItem(made, made.m_stack, player.transform.position + player.transform.forward, Quaternion.identity);
            }
        }
    }

    /// <summary>Repairs one worn item the station (or the no-cost cheat) can repair.</summary>
    public void OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station ? !station.m_canRepair : !player.NoCostCheat()) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        ItemDrop.ItemData item = worn.FirstOrDefault(i => CanRepair(player, station, i));
        if (item != null) item.m_durability = item.GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, item == null ? "No more item to repair" : "$msg_repaired " + item.m_shared.m_name);
        UpdateRepair();
    }

    // Repairable at the station that makes or repairs it (level high enough), or anywhere if made at a lower world level.
    private static bool CanRepair(Player player, CraftingStation station, ItemDrop.ItemData item)
    {
        if (!item.m_shared.m_canBeReparied) return false;
        if (player.NoCostCheat()) return true;
        if (!station) return false;
        Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
        if (!recipe || !recipe.m_craftingStation && !recipe.m_repairStation) return false;
        bool here = recipe.m_repairStation && recipe.m_repairStation.m_name == station.m_name ||
                    recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name ||
                    item.m_worldLevel < Game.m_worldLevel;
        return here && Mathf.Min(station.GetLevel(), 4) >= recipe.m_minStationLevel;
    }

    /// <summary>Shows the repair button where the station can repair (or under the no-cost cheat), lit when something can be.</summary>
    public void UpdateRepair()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        bool usable = station ? station.m_canRepair : player.NoCostCheat();
        m_repairPanel.gameObject.SetActive(usable);
        m_repairButton.gameObject.SetActive(usable);
        if (!usable) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        bool any = worn.Any(i => CanRepair(player, station, i));
        m_repairButton.interactable = any;
        m_repairButtonGlow.gameObject.SetActive(any);
    }

    // ---- the widget tree ---------------------------------------------------------------------

    private void Build()
    {
        // The game loads this screen from its prefab; here it is built in code, so all positions
        // and sizes are this file's own.
        var root = gameObject.AddComponent<RectTransform>();
        m_inventoryRoot = Node(root, "root", 0, 0, 0, 0);
        Stretch(m_inventoryRoot);

        var player = Node(m_inventoryRoot, "Player", 100, 100, 580, 300);
        m_playerGrid = Node(player, "PlayerGrid", 10, 10, 560, 280).gameObject.AddComponent<InventoryGrid>();
        var container = Node(m_inventoryRoot, "Container", 700, 100, 580, 300);
        container.gameObject.SetActive(false);

        m_crafting = Node(m_inventoryRoot, "Crafting", 100, 430, 900, 580);
        var tabs = Node(m_crafting, "TabsButtons", 10, 10, 400, 40);
        m_tabCraft = Btn(tabs, "Craft", 0, 0, 120, 40, "$inventory_craft", OnTabCraftPressed);
        m_tabUpgrade = Btn(tabs, "Upgrade", 130, 0, 120, 40, "$inventory_upgrade", OnTabUpgradePressed);
        m_tabCraft.interactable = false;
        m_craftingStationName = Text(m_crafting, "StationName", 420, 10, 260, 40);
        m_craftingStationIcon = Img(m_crafting, "StationIcon", 690, 10, 40, 40);
        m_craftingStationLevelRoot = Node(m_crafting, "LevelRoot", 740, 10, 40, 40);
        m_craftingStationLevel = Text(m_craftingStationLevelRoot, "Level", 0, 0, 40, 40);

        var column = Node(m_crafting, "RecipeList", 10, 60, 320, 510);
        // A fixed size (not stretched): Kindle's rows above the list shrink it through its sizeDelta.
        var scroll = Node(column, "Recipes", 0, 0, 320, 510);
        m_recipeListRoot = Node(scroll, "ListRoot", 0, 0, 0, 510);
        m_recipeListRoot.anchorMax = new Vector2(1f, 1f);
        m_recipeListBaseSize = 510f;
        scroll.gameObject.AddComponent<ScrollRect>().content = m_recipeListRoot;
        m_recipeEnsureVisible = scroll.gameObject.AddComponent<ScrollRectEnsureVisible>();

        // The row template: a full-width button with icon, name, quality, durability and a selection marker.
        var element = Node(root, "RecipeElement", 0, 0, 0, m_recipeListSpace - 2f);
        element.anchorMax = new Vector2(1f, 1f);
        element.gameObject.SetActive(false);
        element.gameObject.AddComponent<Image>();
        element.gameObject.AddComponent<Button>();
        Img(element, "icon", 2, 1, 28, 28);
        Text(element, "name", 34, 0, 220, 30);
        Text(element, "QualityLevel", 260, 0, 30, 30);
        Node(element, "Durability", 34, 26, 200, 4).gameObject.AddComponent<GuiBar>();
        var marker = Img(element, "selected", 0, 0, 0, 0);
        Stretch(marker.rectTransform);
        marker.gameObject.SetActive(false);
        m_recipeElementPrefab = element.gameObject;

        var description = Node(m_crafting, "Decription", 340, 60, 550, 430);
        m_recipeIcon = Img(description, "icon", 10, 10, 64, 64);
        m_recipeName = Text(description, "name", 84, 10, 456, 32);
        m_itemCraftType = Text(description, "craftType", 84, 44, 456, 24);
        m_recipeDecription = Text(description, "description", 10, 84, 530, 150);
        var requirements = Node(description, "requirements", 10, 244, 530, 70);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var slot = Node(requirements, "res_" + i, i * 132, 0, 126, 70);
            Img(slot, "res_icon", 0, 0, 40, 40);
            Text(slot, "res_amount", 44, 0, 82, 40);
            Text(slot, "res_name", 0, 44, 126, 26);
            m_recipeRequirementList[i] = slot.gameObject;
        }
        m_variantButton = Btn(description, "VariantButton", 10, 330, 80, 34, "$inventory_itemstyle", null);
        m_qualityPanel = Node(description, "QualityPanel", 100, 330, 160, 34);
        m_minStationLevelIcon = Img(description, "MinStationLevel", 270, 330, 34, 34);

        m_craftButton = Btn(m_crafting, "CraftButton", 560, 520, 200, 50, "$inventory_craftbutton", OnCraftPressed);
        m_craftProgressPanel = Node(m_crafting, "CraftProgress", 560, 520, 200, 50);
        m_craftProgressPanel.gameObject.SetActive(false);
        // The repair backing is a sibling of the button, not its parent.
        var repairPanel = Img(m_crafting, "RepairPanel", 780, 515, 60, 60).rectTransform;
        m_repairPanel = repairPanel;
        m_repairPanelSelection = Node(repairPanel, "selected", 0, 0, 0, 0);
        Stretch((RectTransform)m_repairPanelSelection);
        m_repairPanelSelection.gameObject.SetActive(false);
        m_repairButton = Btn(m_crafting, "RepairButton", 785, 520, 50, 50, null, OnRepairPressed);
        var glow = Node(m_repairButton.transform, "Glow", 0, 0, 0, 0);
        Stretch(glow);
        m_repairButtonGlow = glow;

        m_uiGroups = new[] { player, container, column, description }.Select(g => g.gameObject.AddComponent<UIGroupHandler>()).ToArray();
    }

    // A rectangle anchored at its parent's top-left corner, x right and y down from it.
    private static RectTransform Node(Transform parent, string name, float x, float y, float w, float h)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
    }

    private static TMP_Text Text(Transform parent, string name, float x, float y, float w, float h, string text = "")
    {
        var label = Node(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = 18f;
        label.text = Localization.instance.Localize(text);
        return label;
    }

    private static Image Img(Transform parent, string name, float x, float y, float w, float h) =>
        Node(parent, name, x, y, w, h).gameObject.AddComponent<Image>();

    private static Button Btn(Transform parent, string name, float x, float y, float w, float h, string caption, UnityAction click)
    {
        var rect = Node(parent, name, x, y, w, h);
        rect.gameObject.AddComponent<Image>();
        var button = rect.gameObject.AddComponent<Button>();
        if (caption != null) Stretch(Text(rect, "Text", 0, 0, w, h, caption).rectTransform);
        if (click != null) button.onClick.AddListener(click);
        return button;
    }
}
