/*
 * Extends the game's crafting recipe list with a search row, an optional row of category filter
 * buttons, favourite and track buttons beside the variant button, and gamepad shortcuts with grid
 * navigation. Initialize installs two Harmony patch classes. Prepare lazily builds the rows for
 * the bound InventoryGui, and Apply filters and sorts m_availableRecipes through RecipePipeline,
 * lays the rows out as tiles and wires per-row input in Decorate. Tick runs Prepare,
 * RefreshActions and InputTick each frame while the inventory is visible. All state is static and
 * tied to one InventoryGui through Bind, and ClearUi or Changed tear the UI down so the next
 * Prepare rebuilds it. Favourites live in the local player's m_customData, the sort order lives in
 * player unique key values, and Rebuild re-runs UpdateCraftingPanel with a reentrancy guard.
 */
namespace ZalraRia.Kindle.Runtime {
  using ZalraRia.Cyribex.Crucible;
  using ZalraRia.Cyribex.Crucible.UI;
  using ZalraRia.Kindle.Config;
  using ZalraRia.Kindle.Recipes;
  using HarmonyLib;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using TMPro;
  using UnityEngine;
  using UnityEngine.UI;

  public static class KindleRecipes {
    /// <summary>
    /// Prefab names looked up by the same index i as RecipeCategories.All in BuildCategories, so
    /// entry i supplies the icon sprite for category i.
    /// </summary>
    private static readonly string[] categoryIcons = new string[] {"ArrowWood", "SwordIron", "Bow", "HelmetBronze", "ShieldWood", "Hammer", "CookedMeat", "Wood"};
    /// <summary>
    /// Glyph colour for categories that are not picked while at least one other category is picked.
    /// </summary>
    private static readonly Color categoryDim = new Color(0.5f, 0.5f, 0.5f, 0.75f);
    private static readonly KitListShrink categoryShrink = new KitListShrink();
    private static readonly List<KitIconButton> categoryButtons = new List<KitIconButton>();

    private static RecipeCategory picked = RecipeCategory.None;
    /// <summary>
    /// Reports the selection only while the category row exists and is active, so hiding the row
    /// stops filtering without forgetting the stored picks.
    /// </summary>
    public static RecipeCategory PickedCategories => categoryRow && categoryRow.gameObject.activeSelf ? picked : RecipeCategory.None;

    /// <summary>
    /// Maps an item to a filter category by item type. A null item or missing shared data gives
    /// None. A consumable counts as Food only when it restores health, stamina, eitr or regen, so
    /// one with all four at 0 gives None. Types not listed fall to Weapons when IsWeapon is true,
    /// else None.
    /// </summary>
    private static RecipeCategory CategoryOf(ItemDrop.ItemData item) {
      ItemDrop.ItemData.SharedData data = item?.m_shared;
      if (data == null) return RecipeCategory.None;

      switch (data.m_itemType) {
        case ItemDrop.ItemData.ItemType.Consumable:
          return data.m_food > 0 || data.m_foodStamina > 0 || data.m_foodEitr > 0 || data.m_foodRegen > 0 ? RecipeCategory.Food : RecipeCategory.None;
        case ItemDrop.ItemData.ItemType.Material: return RecipeCategory.Misc;
        case ItemDrop.ItemData.ItemType.Bow: return RecipeCategory.Bows;
        case ItemDrop.ItemData.ItemType.Helmet:
        case ItemDrop.ItemData.ItemType.Chest:
        case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Shoulder:
        case ItemDrop.ItemData.ItemType.Utility: return RecipeCategory.Armour;
        case ItemDrop.ItemData.ItemType.Ammo:
        case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return RecipeCategory.Ammo;
        case ItemDrop.ItemData.ItemType.Shield: return RecipeCategory.Shields;
        case ItemDrop.ItemData.ItemType.Tool: return RecipeCategory.Tools;
        default: return item.IsWeapon() ? RecipeCategory.Weapons : RecipeCategory.None;
      }
    }

    private static void BuildCategories() {
      // Builds the row at most once, and only after the search row exists, because the row is
      // placed relative to it.
      if (categoryRow || search == null || !search.List) return;

      RectTransform list = search.List;
      GameObject go = new GameObject("Kindle_recipe_categories", typeof(RectTransform));
      go.layer = list.gameObject.layer;
      categoryRow = (RectTransform)go.transform;
      categoryRow.SetParent(list.parent, false);
      // Puts the category row directly after the search row in sibling order.
      categoryRow.SetSiblingIndex(search.Row.GetSiblingIndex() + 1);
      categoryRow.anchorMin = categoryRow.anchorMax = categoryRow.pivot = new Vector2(0f, 1f);

      for (int i = 0; i < RecipeCategories.All.Count; i++) {
        RecipeCategory category = RecipeCategories.All[i];
        string token = category.ToString().ToLowerInvariant();
        // Buttons start at the origin and are positioned later by LayoutCategories. The click
        // handler goes through Guard so an exception is logged instead of escaping the UI event.
        KitIconButton button = KitIconButton.Create(categoryRow, "Kindle_recipe_category_" + token, KitGlyph.View, Vector2.zero, 26f, _ => Guard(() => PickCategory(category)));
        if (button == null) continue;

        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(categoryIcons[i]) : null;
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (item) button.SetSprite(item.m_itemData.GetIcon(), false);
        button.Tooltip(KindleText.Text("recipe_cat_" + token), KindleText.Text("recipe_cat_tip"));
        categoryButtons.Add(button);
      }
      // Left inactive so TickRows alone decides visibility and applies the list shrink.
      go.SetActive(false);
    }

    /// <summary>
    /// Toggles the category in the picked set, scrolls the list to the top because the filtered
    /// list changes length, redraws the button states, then rebuilds the panel.
    /// </summary>
    private static void PickCategory(RecipeCategory category) {
      if (!Active) return;
      picked = RecipeCategories.Toggle(picked, category);
      InventoryGui gui = InventoryGui.instance;
      ScrollRect scroll = gui && gui.m_recipeListRoot ? gui.m_recipeListRoot.GetComponentInParent<ScrollRect>() : null;
      if (scroll) scroll.verticalNormalizedPosition = 1f;
      RefreshCategories();
      Rebuild();
    }

    /// <summary>
    /// Layout inputs recorded at the end of the last full TickRows pass; when they all still match,
    /// the list is not shrunk again.
    /// </summary>
    private static bool steady;
    private static bool steadySearch;
    private static bool steadyCategories;
    private static Vector2 steadyPosition;
    private static Vector2 steadySize;

    /// <summary>
    /// Keeps the search row and category row in step with the settings and the list geometry.
    /// </summary>
    private static void TickRows(InventoryGui gui, bool showSearch) {
      RectTransform list = search.List;
      bool showCategories = config.Get(KindleSettings.RecipeList.Categories) && !CustomTabSelected(gui);
      if (showCategories) BuildCategories();
      // True when the row's active state already matches what is wanted; with no row it is true
      // only when categories are not wanted.
      bool rows = categoryRow ? categoryRow.gameObject.activeSelf == showCategories : !showCategories;

      // Fast path: nothing that affects geometry changed since the last pass, so only the button
      // layout and highlight states are refreshed.
      if (steady && list && list.anchoredPosition == steadyPosition && list.sizeDelta == steadySize && showSearch == steadySearch && showCategories == steadyCategories && search.Shown == showSearch && rows) {
        if (showCategories && categoryRow) {
          LayoutCategories();
          RefreshCategories();
        }
        return;
      }
      // Undoes any category shrink first, so the search row's own adjustment and the new shrink
      // both start from the list's unshrunk geometry.
      ShrinkForCategories(gui, list, false);
      search.Tick(showSearch);
      if (categoryRow) {
        if (categoryRow.gameObject.activeSelf != showCategories) categoryRow.gameObject.SetActive(showCategories);
        ShrinkForCategories(gui, list, showCategories);
        if (showCategories) {
          LayoutCategories();
          RefreshCategories();
        }
      }

      // Records geometry after every write above, so the next frame compares against the final
      // list position and size.
      steady = list != null;
      if (!steady) return;
      steadyPosition = list.anchoredPosition;
      steadySize = list.sizeDelta;
      steadySearch = showSearch;
      steadyCategories = showCategories;
    }

    /// <summary>
    /// Moves the list down and shortens it to make room for the category row, or restores it when
    /// on is false. It returns early when there is no list, or when asked to restore but nothing
    /// was shrunk. The gap passed is 30 + 4, and 30 is the row height that LayoutCategories centres
    /// its buttons in.
    /// </summary>
    private static void ShrinkForCategories(InventoryGui gui, RectTransform list, bool on) {
      if (!list || !on && !categoryShrink.Shrunk) return;
      KitShrinkResult result = categoryShrink.Apply(KitUnity.Vector(list.anchoredPosition), KitUnity.Vector(list.sizeDelta), on, 30f + 4f, 30f);
      if (categoryRow) {
        categoryRow.anchoredPosition = KitUnity.Vector(result.RowPosition);
        categoryRow.sizeDelta = KitUnity.Vector(result.RowSize);
      }
      if (!result.Write) return;
      list.anchoredPosition = KitUnity.Vector(result.ListPosition);
      list.sizeDelta = KitUnity.Vector(result.ListSize);
      // Keeps the game's recorded base list height equal to the shortened height.
      if (gui) gui.m_recipeListBaseSize = list.sizeDelta.y;
    }

    /// <summary>
    /// Fits all buttons on one row across the row width.
    /// </summary>
    private static void LayoutCategories() {
      int count = categoryButtons.Count;
      if (count == 0) return;

      float width = categoryRow.sizeDelta.x;
      // Button side is at most 26 and small enough to leave at least 2 units between buttons,
      // floored. Example: width 200 with 8 buttons gives (200 - 14) / 8 = 23.25, so 23.
      float size = Mathf.Floor(Mathf.Min(26f, (width - 2f * (count - 1)) / count));
      // Spreads the leftover width evenly, so the first button starts at 0 and the last one ends
      // at the right edge. With the numbers above the step is (200 - 184) / 7 ≈ 2.29, and button 7
      // lands at round(7 × 25.29) = 177, ending at 200.
      float step = count > 1 ? (width - size * count) / (count - 1) : 0f;

      for (int i = 0; i < count; i++) {
        RectTransform button = (RectTransform)categoryButtons[i].Button.transform;
        button.sizeDelta = new Vector2(size, size);
        // A negative y centres the button vertically in the 30-unit row; for size 23 it is -3.5.
        button.anchoredPosition = new Vector2(Mathf.Round(i * (size + step)), -(30f - size) / 2f);
      }
    }

    /// <summary>
    /// Syncs each button's on state with picked, calling SetOn only on change. Every glyph stays
    /// white when nothing is picked; otherwise unpicked ones are dimmed.
    /// </summary>
    private static void RefreshCategories() {
      for (int i = 0; i < categoryButtons.Count && i < RecipeCategories.All.Count; i++) {
        KitIconButton button = categoryButtons[i];
        bool on = RecipeCategories.IsPicked(picked, RecipeCategories.All[i]);
        if (button.On != on) button.SetOn(on);
        if (button.Glyph) button.Glyph.color = picked == RecipeCategory.None || on ? Color.white : categoryDim;
      }
    }

    /// <summary>
    /// Hides both rows without destroying them. It also clears steady so the next active Tick does
    /// a full layout pass.
    /// </summary>
    private static void HideRows() {
      if (search == null) return;
      steady = false;
      ShrinkForCategories(owner, search.List, false);
      if (categoryRow && categoryRow.gameObject.activeSelf) categoryRow.gameObject.SetActive(false);
      search.Tick(false);
    }

    /// <summary>
    /// Restores the list size before Reset discards the shrink's stored state, then destroys the
    /// row. BuildCategories will create a fresh one when needed.
    /// </summary>
    private static void DetachCategories() {
      steady = false;
      if (search != null) ShrinkForCategories(owner, search.List, false);
      categoryShrink.Reset();
      categoryButtons.Clear();
      if (categoryRow) KitUnity.Retire(categoryRow.gameObject);
      categoryRow = null;
    }

    /// <summary>
    /// Null until BuildCategories runs; checked with Unity's destroyed-object test throughout.
    /// </summary>
    private static UnityEngine.RectTransform categoryRow;

    private static GameObject hoveredRow;
    private static Recipe hoveredRecipe;
    private static KitIconButton favouriteButton;
    private static Button trackButton;
    private static RectTransform style;
    private static Sprite starSprite;
    /// <summary>
    /// Fallback star tint, used until Star finds the build UI's own star.
    /// </summary>
    private static Color starColour = new Color(1f, 0.713f, 0.361f, 1f);
    /// <summary>
    /// Earliest unscaled time at which Star may search again.
    /// </summary>
    private static float nextStar;

    /// <summary>
    /// Gives the hovered recipe only while its row is still active and the pointer is really inside
    /// it, so a stale hoveredRow left by a missed pointer-exit is ignored.
    /// </summary>
    private static Recipe Hovered => hoveredRow && hoveredRow.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)hoveredRow.transform, ZInput.pointerPosition) ? hoveredRecipe : null;

    /// <summary>
    /// Borrows the favourite star sprite and colour from the build UI's piece button prefab. It
    /// retries at most every 2 seconds of unscaled time until a sprite is found, then stops,
    /// because starSprite is set.
    /// </summary>
    private static void Star() {
      if (starSprite || Time.unscaledTime < nextStar) return;
      nextStar = Time.unscaledTime + 2f;
      BuildUi build = Hud.instance ? Hud.instance.m_buildUi : null;
      BuildUiPieceButton piece = build && build.m_pieceButtonPrefab ? build.m_pieceButtonPrefab.GetComponent<BuildUiPieceButton>() : null;
      Image star = piece ? piece.m_favoriteStar : null;
      if (star && star.sprite) {
        starSprite = star.sprite;
        starColour = star.color;
      }
    }

    /// <summary>
    /// Runs after the rows are arranged. hoveredRow is cleared because rows may have been
    /// recreated.
    /// </summary>
    private static void Decorate(InventoryGui gui) {
      hoveredRow = null;
      Star();
      foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes) {
        GameObject row = pair.InterfaceElement;
        Recipe recipe = pair.Recipe;
        if (!row || !recipe) continue;

        // Reuses an existing handler on the row, or adds one.
        UIInputHandler input = row.GetComponent<UIInputHandler>() ?? row.AddComponent<UIInputHandler>();
        // Quality is captured now, so a right-click tracks the quality the row showed when it was
        // decorated.
        int quality = Quality(pair.ItemData);
        input.m_onMiddleClick = _ => Guard(() => ToggleFavourite(recipe));
        input.m_onRightClick = _ => Guard(() => Track(gui, recipe, quality));
        // Enter and exit are combined with any existing callbacks rather than replacing them; exit
        // clears hover only if this row is still the hovered one.
        input.m_onPointerEnter = (Action<UIInputHandler>)Delegate.Combine(input.m_onPointerEnter, (Action<UIInputHandler>)(_ => {
          hoveredRow = row;
          hoveredRecipe = recipe;
        }));
        input.m_onPointerExit = (Action<UIInputHandler>)Delegate.Combine(input.m_onPointerExit, (Action<UIInputHandler>)(_ => {
          if (hoveredRow == row) hoveredRow = null;
        }));

        RectTransform rect = (RectTransform)row.transform;
        tiles.Mark(rect, Favourite(recipe), starSprite, starColour);
        tiles.Greyed(rect, !pair.CanCraft);
        // Only grid views get the name tooltip; the list view already shows names.
        if (!RecipeViews.IsGrid(config.Get(KindleSettings.RecipeList.RecipeView))) continue;
        // Name fallback chain: item shared name token, then prefab name, then the recipe asset
        // name.
        string name = recipe.m_item?.m_itemData?.m_shared?.m_name ?? recipe.m_item?.gameObject?.name ?? recipe.name;
        // Adds an amount line such as "x3" when the recipe yields more than one item.
        tiles.Tooltip(rect, Localize(name), recipe.m_amount > 1 ? "x" + recipe.m_amount : "");
      }
    }

    /// <summary>
    /// Loads the cached set for the current player, flips this recipe's key and writes back
    /// (WriteFavourites also rebuilds the list), then posts an on or off notice.
    /// </summary>
    private static void ToggleFavourite(Recipe recipe) {
      if (!Active || !recipe || !config.Get(KindleSettings.RecipeList.Favourites)) return;
      ReadFavourites();
      bool favourite = favourites.Toggle(Key(recipe));
      WriteFavourites();
      string name = recipe.m_item?.m_itemData?.m_shared?.m_name ?? recipe.m_item?.gameObject?.name ?? recipe.name;
      KindleText.Notice(KindleText.Format(favourite ? "recipe_favorite_on" : "recipe_favorite_off", Localize(name)));
    }

    /// <summary>
    /// Second-click kind asks to clear all favourites. Any other kind toggles the favourites-only
    /// filter.
    /// </summary>
    private static void Only(KitClickKind kind) {
      if (!Active || !config.Get(KindleSettings.RecipeList.Favourites)) return;
      ReadFavourites();

      if (kind == KitClickKind.Second) {
        if (favourites.Count == 0) {
          Message("recipe_none");
          return;
        }
        if (!UnifiedPopup.IsAvailable()) return;

        // The clear action runs later from a dialog, so it does nothing if the local player
        // changed meanwhile or the feature went inactive.
        Player captured = Player.m_localPlayer;
        Action clear = () => Guard(() => {
          if (!Active || Player.m_localPlayer != captured) return;
          ReadFavourites();
          favourites.Clear();
          WriteFavourites();
          Message("recipe_cleared");
        });
        string topic = KindleText.Text("recipe_only_topic");
        string message = KindleText.Format("recipe_clear_ask", favourites.Count);
        // Prefers KitDialogs when a plugin source exists and it returns a dialog; otherwise falls
        // back to the game's yes/no popup, which pops itself before clearing.
        if (Plugin.Source != null && KitDialogs.Confirm(Plugin.Source, topic, message, clear) != null) return;
        UnifiedPopup.Push(new YesNoPopup(topic, message, () => { UnifiedPopup.Pop(); clear(); }, UnifiedPopup.Pop));
        return;
      }

      OnlyToggle toggle = favourites.ToggleOnly();
      // Empty means there are no favourites to filter by, so nothing is stored and "recipe_none"
      // is shown.
      if (toggle != OnlyToggle.Empty) WriteFavourites();
      Message(toggle == OnlyToggle.Enabled ? "recipe_only_on" : toggle == OnlyToggle.Disabled ? "recipe_only_off" : "recipe_none");
    }

    private static void Message(string key) {
      KindleText.Notice(KindleText.Text(key));
    }

    /// <summary>
    /// Track amount is the next batch count only when this recipe is the one selected in the craft
    /// tab; otherwise it is 1. Nothing happens if no ToggleTracking handler is set.
    /// </summary>
    private static void Track(InventoryGui gui, Recipe recipe, int quality) {
      if (!Active || !recipe || !config.Get(KindleSettings.Tracker.Enabled)) return;
      int amount = gui.InCraftTab() && Selected(gui) == recipe ? KindleBatch.NextCraft(gui, Player.m_localPlayer) : 1;
      ToggleTracking?.Invoke(recipe, quality, amount, Upgrader);
    }

    /// <summary>
    /// Places a Track button and a favourite star to the right of the variant button, copying its
    /// anchors and height. The buttons are created once and recreated if destroyed.
    /// </summary>
    private static void RefreshActions(InventoryGui gui) {
      if (!gui.m_variantButton) {
        HideActions();
        return;
      }

      style = (RectTransform)gui.m_variantButton.transform;
      if (favouriteButton == null || !favouriteButton.Button) {
        favouriteButton = KitIconButton.Create((RectTransform)style.parent, "Kindle_favourite", KitGlyph.Favourite, Vector2.zero, style.rect.height, _ => Guard(() => ToggleFavourite(Selected(gui))));
        trackButton = KitButton.Create((RectTransform)style.parent, "Kindle_track", KindleText.Text("tracker_track"), () => Guard(() => Track(gui, Selected(gui), Quality(gui.m_selectedRecipe.ItemData))), Vector2.zero, new Vector2(80f, style.rect.height));
        favouriteButton?.Tooltip(KindleText.Text("recipe_favorite_topic"), KindleText.Text("recipe_favorite_tip"));
      }

      Recipe recipe = Selected(gui);
      // Both actions need a selected recipe and no custom tab. Track also needs the tracker
      // setting and a handler, and the star needs the favourites setting.
      bool custom = recipe && !CustomTabSelected(gui);
      bool track = custom && config.Get(KindleSettings.Tracker.Enabled) && ToggleTracking != null;
      bool favourite = custom && config.Get(KindleSettings.RecipeList.Favourites);
      if (trackButton) trackButton.gameObject.SetActive(track);
      if (favouriteButton != null && favouriteButton.Button) favouriteButton.Button.gameObject.SetActive(favourite);
      if (!custom) return;

      // Left edge of the variant button. When it is visible, the actions start 6 units past its
      // right edge. Example: x 100, width 40, pivot 0.5 gives a left edge of 80, then 126.
      float x = style.anchoredPosition.x - style.rect.width * style.pivot.x;
      if (style.gameObject.activeSelf) x += style.rect.width + 6f;
      if (track && trackButton) {
        // Compared with true because a missing IsTracked handler yields null.
        bool tracked = IsTracked?.Invoke(recipe, Quality(gui.m_selectedRecipe.ItemData), Upgrader) == true;
        TrackLabelState trackShown = new TrackLabelState(trackButton, tracked, KindleText.Revision);
        // Label and tooltip are rewritten only when the button, its tracked state or the text
        // revision changes.
        if (!trackShown.Equals(shownTrack)) {
          shownTrack = trackShown;
          string text = KindleText.Text(tracked ? "tracker_untrack" : "tracker_track");
          TMP_Text label = trackButton.GetComponentInChildren<TMP_Text>(true);
          if (label != null) label.text = text;
          KitTooltip.Set(trackButton.gameObject, text, text);
        }
        x = PlaceAction((RectTransform)trackButton.transform, x);
      }
      if (favourite && favouriteButton != null) {
        Star();
        favouriteButton.SetSprite(starSprite);
        favouriteButton.SetOn(Favourite(recipe));
        PlaceAction((RectTransform)favouriteButton.Button.transform, x);
      }
    }

    /// <summary>
    /// Converts a left-edge x into anchoredPosition for the rect's pivot, and returns the next free
    /// left edge after a 6-unit gap. Example: x 126, width 80, pivot 0.5 gives anchored x 166 and
    /// returns 212.
    /// </summary>
    private static float PlaceAction(RectTransform rect, float x) {
      rect.anchorMin = style.anchorMin;
      rect.anchorMax = style.anchorMax;
      rect.anchoredPosition = new Vector2(x + rect.rect.width * rect.pivot.x, style.anchoredPosition.y);
      return x + rect.rect.width + 6f;
    }

    private static void HideActions() {
      if (trackButton) trackButton.gameObject.SetActive(false);
      if (favouriteButton != null && favouriteButton.Button) favouriteButton.Button.gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys both action buttons and drops the star cache, so Star searches again and latched
    /// gamepad presses are forgotten.
    /// </summary>
    private static void ClearActions() {
      if (trackButton) UnityEngine.Object.Destroy(trackButton.gameObject);
      if (favouriteButton != null && favouriteButton.Button) UnityEngine.Object.Destroy(favouriteButton.Button.gameObject);
      trackButton = null;
      favouriteButton = null;
      style = null;
      starSprite = null;
      nextStar = 0f;
      latched.Clear();
    }

    /// <summary>
    /// Gamepad buttons already consumed during their current press.
    /// </summary>
    private static readonly HashSet<string> latched = new HashSet<string>();

    /// <summary>
    /// Keyboard shortcuts are ignored on custom tabs and while typing in a text field, so typed
    /// keys don't trigger them.
    /// </summary>
    private static void InputTick() {
      if (CustomTabSelected(InventoryGui.instance) || KitTextField.Typing) return;
      if (config.Shortcut(KindleSettings.RecipeList.SearchKey).IsDown()) search?.Focus();
      if (Hovered && config.Shortcut(KindleSettings.RecipeList.FavouriteRecipeKey).IsDown()) ToggleFavourite(Hovered);
    }

    /// <summary>
    /// True only on the frame a button goes down, and only for the first call during that press;
    /// releasing the button clears its latch.
    /// </summary>
    private static bool Once(string button) {
      if (!ZInput.GetButton(button)) {
        latched.Remove(button);
        return false;
      }
      return ZInput.GetButtonDown(button) && latched.Add(button);
    }

    /// <summary>
    /// The return value tells the caller whether the game's own gamepad handling should still run.
    /// It is true when inactive or on a custom tab, and false while typing. If Guard catches an
    /// exception after grid handling began, false is still returned.
    /// </summary>
    internal static bool Gamepad(InventoryGui gui) {
      if (!Active || CustomTabSelected(gui)) return true;
      if (KitTextField.Typing) return false;
      bool runGame = true;

      Guard(() => {
        if (config.Get(KindleSettings.RecipeList.GamepadControls)) {
          // Right-stick directions open search, track, favourite the selected recipe and toggle
          // the favourites-only filter.
          if (Once("JoyRStickUp")) search?.Focus();
          if (Once("JoyRStickDown")) Track(gui, Selected(gui), Quality(gui.m_selectedRecipe.ItemData));
          if (Once("JoyRStickLeft")) ToggleFavourite(Selected(gui));
          if (Once("JoyRStickRight")) Only(KitClickKind.First);
          PadButton? sort = config.GamepadSortButton;
          if (sort.HasValue && Once(GamepadMap.ZInputName(sort.Value))) CycleSort();
        }

        // Grid navigation only applies with more than one column; from here on the game's own list
        // movement is suppressed.
        if (tiles == null || tiles.Columns <= 1) return;
        runGame = false;

        int x = 0, y = 0;
        // Only one direction per frame, with vertical taking priority. D-pad left and right are
        // ignored while KindleBatch is shown.
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) y = 1;
        else if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) y = -1;
        else if (ZInput.GetButtonDown("JoyLStickRight") || (!KindleBatch.Shown && ZInput.GetButtonDown("JoyDPadRight"))) x = 1;
        else if (ZInput.GetButtonDown("JoyLStickLeft") || (!KindleBatch.Shown && ZInput.GetButtonDown("JoyDPadLeft"))) x = -1;

        int index = gui.GetSelectedRecipeIndex();
        if (index < 0 || gui.m_availableRecipes.Count == 0 || x == 0 && y == 0) return;

        KitTileNavigator navigator = tiles.Navigator();
        // Converts the list index to a cell: column = index % Columns, row = index / Columns.
        // Index 7 with 3 columns is (1, 2). The target cell is turned back with Y × Columns + X.
        GridCell target = navigator.Move(new GridCell(index % tiles.Columns, index / tiles.Columns), new GridCell(x, y));
        gui.SetRecipe(target.Y * tiles.Columns + target.X, true);
      });
      return runGame;
    }

    /// <summary>
    /// Empty until ReadFavourites parses the current player's stored data.
    /// </summary>
    private static FavouriteRecipes favourites = FavouriteRecipes.Parse(null, null);

    /// <summary>
    /// Set by other code. The arguments are recipe, quality, amount and the Upgrader flag.
    /// </summary>
    public static Action<Recipe, int, int, bool> ToggleTracking { get; set; }
    public static Func<Recipe, int, bool, bool> IsTracked { get; set; }

    public static bool Active => config != null && Plugin.GameplayAvailable && Plugin.AllowsUi && Player.m_localPlayer && ZNet.instance;
    /// <summary>
    /// The search query filters only while the search row is shown; otherwise every recipe passes.
    /// </summary>
    public static RecipeQuery Query => search != null && search.Shown ? query : RecipeQuery.All;

    public static Recipe Selected(InventoryGui gui) => gui ? gui.m_selectedRecipe.Recipe : null;

    private static bool CustomTabSelected(InventoryGui gui) => gui && gui.m_tabCraft && KitTabs.HasSelected(gui.m_tabCraft.transform.parent as RectTransform);

    /// <summary>
    /// Returns item quality plus one, or 1 for a null item; m_quality 1 gives 2.
    /// </summary>
    public static int Quality(ItemDrop.ItemData item) => item != null ? item.m_quality + 1 : 1;

    public static bool Upgrader => Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation() && Player.m_localPlayer.GetCurrentCraftingStation().m_upgrader;

    /// <summary>
    /// Single-entry cache compared by reference, so repeated calls for the same recipe during one
    /// pass reuse the text. A null recipe or item gives "".
    /// </summary>
    public static string Key(Recipe recipe) {
      if (!recipe || !recipe.m_item) return "";
      if (ReferenceEquals(recipe, keyRecipe)) return keyText;
      keyText = RecipeKeys.Of(recipe.name, recipe.m_item.gameObject.name);
      keyRecipe = recipe;
      return keyText;
    }
    private static Recipe keyRecipe;
    private static string keyText = "";

    /// <summary>
    /// Looks recipes up by the same key Key produces, considering only recipes that have an item.
    /// </summary>
    private static readonly RecipeKeyIndex<Recipe> index = new RecipeKeyIndex<Recipe>(Key, recipe => recipe && recipe.m_item);

    public static Recipe Find(string key) => ObjectDB.instance ? index.Find(ObjectDB.instance, ObjectDB.instance.m_recipes, key) : null;

    /// <summary>
    /// Passed to KitSearchRow.Attach. Once it reports failure, Prepare stops trying to attach until
    /// Bind replaces it.
    /// </summary>
    private static KitLatch latch = new KitLatch();
    private static RecipeQuery query = RecipeQuery.All;
    private static string queryText = "";
    private static readonly Dictionary<string, KitIconButton> searchButtons = new Dictionary<string, KitIconButton>();

    /// <summary>
    /// Indexed by the RecipeView value cast to int.
    /// </summary>
    private static readonly string[] viewKeys = new string[] {"recipe_view_list", "recipe_view_compact", "recipe_view_small", "recipe_view_medium", "recipe_view_large"};
    /// <summary>
    /// Both sort arrays are indexed by (int)Sort, so their order follows the RecipeSort values.
    /// </summary>
    private static readonly KitGlyph[] sortGlyphs = new KitGlyph[] {KitGlyph.SortSource, KitGlyph.SortAlphabetical, KitGlyph.SortAlphabeticalReverse, KitGlyph.SortType, KitGlyph.SortWeight};
    private static readonly string[] sortKeys = new string[] {"sort_default", "sort_az", "sort_za", "sort_type", "sort_weight"};

    private static KindleConfig config;
    private static ZalraRia.Cyribex.Crucible.CyribexLog log;
    private static Harmony patches;
    private static InventoryGui owner;
    private static Player cachedFor;
    private static KitSearchRow search;
    private static KitTileList tiles;
    private static bool rebuilding;
    /// <summary>
    /// Last-drawn button and label states. Setting them to default forces the next redraw.
    /// </summary>
    private static SearchButtonsState shownSearch;
    private static TrackLabelState shownTrack;

    public static void Initialize(KindleConfig settings, ZalraRia.Cyribex.Crucible.CyribexLog logger) {
      // Shutdown first, so calling Initialize again does not subscribe or patch twice.
      Shutdown();
      config = settings;
      log = logger;
      config.Changed += Changed;
      patches = new Harmony("com.cyribex.kindle.recipes");
      patches.CreateClassProcessor(typeof(KindleRecipePatches)).Patch();
      patches.CreateClassProcessor(typeof(TypingStill)).Patch();
    }

    /// <summary>
    /// Any setting change drops the search row, category row and button map, so Prepare rebuilds
    /// them with the current button set. queryText is kept, and the query is reparsed because the
    /// accent setting may have changed.
    /// </summary>
    private static void Changed(object sender, EventArgs args) {
      Guard(() => {
        shownSearch = default(SearchButtonsState);
        DetachCategories();
        search?.Detach();
        search = null;
        searchButtons.Clear();
        query = RecipeQuery.Parse(queryText, config.Get(KindleSettings.RecipeList.IgnoreAccents));
        Rebuild();
      });
    }

    /// <summary>
    /// Swallows any exception and logs its type and message as a warning; with no logger it is
    /// silent.
    /// </summary>
    internal static void Guard(Action action) {
      try {
        action.Invoke();
      } catch (Exception error) {
        log?.Warning("Recipe list: " + error.GetType().Name + ": " + error.Message);
      }
    }

    private static void Bind(InventoryGui gui) {
      // Switching to another InventoryGui discards all built UI and resets the query, attach latch
      // and category picks.
      if (owner == gui) return;
      ClearUi();
      owner = gui;
      queryText = "";
      query = RecipeQuery.All;
      latch = new KitLatch();
      picked = RecipeCategory.None;
    }

    /// <summary>
    /// Parses favourites only when the local player reference changes, so edits in between live in
    /// memory and are written by WriteFavourites. Missing keys parse from null.
    /// </summary>
    private static void ReadFavourites() {
      Player player = Player.m_localPlayer;
      if (cachedFor == player) return;
      cachedFor = player;
      player.m_customData.TryGetValue("Kindle.favoriteRecipes", out string set);
      player.m_customData.TryGetValue("Kindle.favoriteRecipesOnly", out string only);
      favourites = FavouriteRecipes.Parse(set, only);
    }

    private static void WriteFavourites() {
      Dictionary<string, string> data = Player.m_localPlayer.m_customData;
      Write(data, "Kindle.favoriteRecipes", favourites.SerializeSet());
      Write(data, "Kindle.favoriteRecipesOnly", favourites.SerializeOnly());
      Rebuild();
    }

    private static void Write(Dictionary<string, string> data, string key, string value) {
      // A null serialized value removes the key instead of storing it.
      if (value == null) data.Remove(key);
      else data[key] = value;
    }

    private static bool Favourite(Recipe recipe) => config.Get(KindleSettings.RecipeList.Favourites) && favourites.Contains(Key(recipe));
    /// <summary>
    /// The sort key is stored under "sortcraft", and the mere presence of "kindle_sort_desc" marks
    /// descending order.
    /// </summary>
    private static RecipeSort Sort {
      get {
        Player source = Player.m_localPlayer;
        source.TryGetUniqueKeyValue("sortcraft", out string key);
        return RecipeSorts.FromStored(key, source.TryGetUniqueKeyValue("kindle_sort_desc", out string _));
      }
    }

    private static void CycleSort() => CycleSort(KitClickKind.First);

    private static void CycleSort(KitClickKind kind) {
      if (!Active) return;

      (string key, bool desc) = RecipeSorts.ToStored(kind == KitClickKind.Second ? RecipeSorts.Previous(Sort) : RecipeSorts.Next(Sort));
      Player player = Player.m_localPlayer;
      // Both keys are cleared first; a null key or ascending order is then stored by absence.
      player.RemoveUniqueKeyValue("sortcraft");
      player.RemoveUniqueKeyValue("kindle_sort_desc");
      if (key != null) player.AddUniqueKeyValue("sortcraft", key);
      if (desc) player.AddUniqueKeyValue("kindle_sort_desc", "1");
      Rebuild();
    }

    /// <summary>
    /// The rebuilding flag stops reentry if updating the panel leads back here, and finally resets
    /// it even when an exception occurs, which Guard then logs.
    /// </summary>
    public static void Rebuild() {
      if (!Active || rebuilding || !InventoryGui.instance || !InventoryGui.IsVisible()) return;
      Guard(() => {
        rebuilding = true;
        try {
          InventoryGui.instance.UpdateCraftingPanel(false);
        } finally {
          rebuilding = false;
        }
      });
    }

    /// <summary>
    /// Builds the plain facts the pipeline sorts and filters on. A recipe without an item gives
    /// null, resources without an item are skipped, and amounts are taken at the row's quality.
    /// </summary>
    private static RecipeFacts Facts(InventoryGui.RecipeDataPair pair) {
      Recipe recipe = pair.Recipe;
      if (!recipe || !recipe.m_item) return null;

      RecipeMaterial[] required = recipe.m_resources
        .Where(resource => resource.m_resItem)
        .Select(resource => new RecipeMaterial(
          Localize(resource.m_resItem.m_itemData?.m_shared?.m_name ?? resource.m_resItem.gameObject.name),
          resource.m_resItem.gameObject.name,
          resource.GetAmount(Quality(pair.ItemData)),
          resource.m_upgraderResource))
        .ToArray();

      string name = Localize(recipe.m_item.m_itemData?.m_shared?.m_name ?? recipe.m_item.gameObject.name);
      return new RecipeFacts(Key(recipe), name, recipe.m_item.gameObject.name, required, pair.CanCraft, recipe.m_listSortWeight, pair.ItemData?.m_quality ?? 0, CategoryOf(recipe.m_item.m_itemData));
    }

    private static string Localize(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

    /// <summary>
    /// Post-processes the game's recipe list in place: filter and sort, destroy the UI of dropped
    /// rows, lay the rest out as tiles, then decorate them.
    /// </summary>
    internal static void Apply(InventoryGui gui) {
      if (!Active || CustomTabSelected(gui)) return;

      // Prepare first, so the query, search row and category picks used below are current.
      Prepare(gui);
      ReadFavourites();
      RecipePipeline.Apply(
        gui.m_availableRecipes,
        Facts,
        new RecipeListState(Query, favourites, Sort, config.Get(KindleSettings.RecipeList.Favourites), config.Get(KindleSettings.RecipeList.FavouritesFirst), Upgrader, picked: PickedCategories),
        pair => { if (pair.InterfaceElement) UnityEngine.Object.Destroy(pair.InterfaceElement); });

      // The tile list is recreated on every pass and the old one is released.
      tiles?.Forget();
      tiles = KitTileList.For(gui.m_recipeListRoot, gui.m_recipeListSpace, gui.m_recipeListBaseSize, null);
      if (tiles == null) return;
      tiles.View = (KitTileView)config.Get(KindleSettings.RecipeList.RecipeView);
      // Only rows that still have a UI element are arranged.
      tiles.Arrange(gui.m_availableRecipes.Where(p => p.InterfaceElement).Select(p => (RectTransform)p.InterfaceElement.transform).ToList());

      Decorate(gui);
    }

    /// <summary>
    /// Binds to the gui, loads favourites and restores the empty-recipe caption. On its first call
    /// per gui it attaches the search row, then updates the rows and button states on every call.
    /// </summary>
    internal static void Prepare(InventoryGui gui) {
      if (!Active) return;
      Bind(gui);
      ReadFavourites();
      KitTabs.RestoreEmptyRecipeCaption(gui, gui.m_selectedRecipe.Recipe != null);

      if (search == null && !latch.Failed) {
        Transform scroll = gui.m_recipeListRoot ? gui.m_recipeListRoot.parent : null;
        RectTransform column = scroll ? scroll.parent as RectTransform : null;
        List<KitSearchButton> buttons = new List<KitSearchButton>();
        buttons.Add(new KitSearchButton {
          Id = "view",
          Glyph = KitGlyph.View,
          Click = kind => Guard(() => CycleView(kind))
        });
        if (config.Get(KindleSettings.RecipeList.Favourites)) {
          buttons.Add(new KitSearchButton {
            Id = "only",
            Glyph = KitGlyph.Favourite,
            Click = kind => Guard(() => Only(kind))
          });
        }
        if (config.Get(KindleSettings.RecipeList.SortButton)) {
          buttons.Add(new KitSearchButton {
            Id = "sort",
            Glyph = KitGlyph.SortSource,
            Click = kind => Guard(() => CycleSort(kind))
          });
        }

        search = KitSearchRow.Attach(column, "Kindle_recipe_search", buttons, latch, KindleText.Text("recipe_search"));
        if (search != null) {
          // Keeps the game's base list height in step with the search row's list resizing.
          search.ListWritten += size => gui.m_recipeListBaseSize = size.y;
          search.Field.ReportChat = true;
          search.Field.Text = queryText;
          // Each edit reparses the query, scrolls to the top and rebuilds the list.
          search.Field.Changed += text => {
            queryText = text;
            query = RecipeQuery.Parse(text, config.Get(KindleSettings.RecipeList.IgnoreAccents));
            ScrollRect scrollRect = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>();
            if (scrollRect) scrollRect.verticalNormalizedPosition = 1f;
            Rebuild();
          };
          for (int i = 0; i < search.Buttons.Count; i++) searchButtons[buttons[i].Id] = search.Buttons[i];
          KitTooltip.Set(search.Field.Rect.gameObject, KindleText.Text("recipe_search_topic"), KindleText.Text("recipe_search_tip"));
        }
      }

      if (search != null) {
        search.ClearOnClose = config.Get(KindleSettings.RecipeList.ClearSearchOnClose);
        // Search visibility needs the setting and no custom tab.
        TickRows(gui, config.Get(KindleSettings.RecipeList.Search) && !CustomTabSelected(gui));
        RefreshSearch();
      }
    }

    /// <summary>
    /// Steps the view setting forward, or back on a second click, unless TryChange refuses the
    /// change.
    /// </summary>
    private static void CycleView(KitClickKind kind) {
      if (!Active || !config.TryChange(KindleSettings.RecipeList.RecipeView)) return;
      RecipeView current = config.Get(KindleSettings.RecipeList.RecipeView);
      config.Entry(KindleSettings.RecipeList.RecipeView).BoxedValue = kind == KitClickKind.Second ? RecipeViews.Previous(current) : RecipeViews.Next(current);
    }

    /// <summary>
    /// Redraws the search-row buttons only when something they show has changed.
    /// </summary>
    private static void RefreshSearch() {
      SearchButtonsState shown = new SearchButtonsState(
        search,
        favourites.OnlyFavourites(),
        (int)config.Get(KindleSettings.RecipeList.RecipeView),
        config.IsLocked(KindleSettings.RecipeList.RecipeView),
        (int)Sort,
        KindleText.Revision);
      if (shown.Equals(shownSearch)) return;
      shownSearch = shown;

      if (searchButtons.TryGetValue("only", out KitIconButton only)) {
        only.SetOn(shown.Only);
        only.Tooltip(KindleText.Text("recipe_only_topic"), KindleText.Text("recipe_only_tip"));
      }
      if (searchButtons.TryGetValue("view", out KitIconButton view)) {
        // The view value is cast directly to a glyph.
        view.SetGlyph((KitGlyph)shown.View);
        view.Tooltip(KindleText.Text(viewKeys[shown.View]), KindleText.Text("recipe_view_tip"));
        view.SetUsable(!shown.ViewLocked);
      }
      if (searchButtons.TryGetValue("sort", out KitIconButton sort)) {
        sort.SetGlyph(sortGlyphs[shown.Sort]);
        sort.Tooltip(KindleText.Format("sort_topic", KindleText.Text(sortKeys[shown.Sort])), KindleText.Text("sort_tip"));
      }
    }

    /// <summary>
    /// Also callable after Shutdown, which is why config is checked. It clears the query only when
    /// the setting asks for it.
    /// </summary>
    internal static void Closed() {
      search?.Closed();
      if (config == null || !config.Get(KindleSettings.RecipeList.ClearSearchOnClose)) return;
      queryText = "";
      query = RecipeQuery.All;
    }

    public static void Tick() {
      // When inactive, rows and action buttons are hidden but not destroyed, so they can return
      // without being rebuilt.
      if (!Active) {
        HideRows();
        HideActions();
        return;
      }
      if (!InventoryGui.instance || !InventoryGui.IsVisible()) return;

      Guard(() => {
        Prepare(InventoryGui.instance);
        RefreshActions(InventoryGui.instance);
        InputTick();
      });
    }

    /// <summary>
    /// Discards all built UI, then redraws the panel, actions and recipe details, so everything is
    /// created again with current text.
    /// </summary>
    internal static void Relabel() {
      if (!Active) return;
      ClearUi();
      InventoryGui gui = InventoryGui.instance;
      if (!gui || !InventoryGui.IsVisible() || CustomTabSelected(gui)) return;
      Guard(() => {
        gui.UpdateCraftingPanel(false);
        RefreshActions(gui);
        gui.UpdateRecipe(Player.m_localPlayer, 0f);
      });
    }

    private static void ClearUi() {
      // Resetting the shown states forces the next RefreshSearch and track label update to redraw.
      shownSearch = default(SearchButtonsState);
      shownTrack = default(TrackLabelState);
      DetachCategories();
      search?.Detach();
      search = null;
      tiles?.Forget();
      tiles = null;
      searchButtons.Clear();
      ClearActions();
      hoveredRow = null;
    }

    /// <summary>
    /// Unsubscribes, removes the patches and discards the UI. If the panel is still open on a
    /// normal tab, it is updated once more while owner is still set.
    /// </summary>
    public static void Shutdown() {
      if (config != null) config.Changed -= Changed;
      patches?.UnpatchSelf();
      patches = null;
      ClearUi();
      if (owner && Player.m_localPlayer && InventoryGui.IsVisible() && !CustomTabSelected(owner)) Guard(() => owner.UpdateCraftingPanel(false));
      owner = null;
      cachedFor = null;
      config = null;
      log = null;
      query = RecipeQuery.All;
      queryText = "";
    }
  }
}
