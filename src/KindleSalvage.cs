/*
 * Adds a salvage tab beside the inventory's crafting tabs, lists salvageable items from the
 * player's grid and from chests as recipe-style rows, and drives the detail panel and craft button
 * for the chosen row. Initialize applies the UI patches, and Tick runs each frame: it creates the
 * tab through Ensure and rebuilds the rows when the tab first shows or when settings, favourites
 * or chests change. The hook methods return true when salvage is not active and false once they
 * have handled the call. All state is static and shared, and drawGeneration invalidates the
 * DrawKey that Fill caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Runtime.Salvage;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Kindle.Runtime
{
    public static class KindleSalvage
    {
        /// <summary>
        /// Set by Initialize and cleared first thing in Shutdown; Ready, Tick and Ensure do nothing
        /// while it is false.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Whether the tab was on screen at the previous Tick. A change from false to true forces a
        /// rebuild, and while it is false the favourite and chest polls skip their throttle and
        /// report no change.
        /// </summary>
        private static bool wasActive;
        /// <summary>
        /// The InventoryGui the tab was built for. Ensure rebuilds everything when a different
        /// instance arrives, and Select refuses calls from any other instance.
        /// </summary>
        private static InventoryGui gui;
        private static KitGameTab tab;
        private static KitTileList layout;
        /// <summary>
        /// The chosen item, from the player's inventory or from a chest. Rebuild finds its row
        /// again by reference, so the choice survives a rebuild.
        /// </summary>
        private static ItemDrop.ItemData selected;
        /// <summary>
        /// Row index of the last choice. Rebuild falls back to it, clamped to the new row count,
        /// when the selected item is no longer listed.
        /// </summary>
        private static int selectedIndex;
        private static Action<string> warning;
        private static Harmony patches;
        /// <summary>
        /// Set by the settings Changed handler and cleared by the next active Tick, which rebuilds
        /// the list.
        /// </summary>
        private static bool configurationDirty;
        /// <summary>
        /// Key of the last detail panel Fill drew. The default key has generation 0, and
        /// drawGeneration starts at 1, so the first Fill always draws.
        /// </summary>
        private static DrawKey drawn;
        private static int drawGeneration = 1;
        /// <summary>
        /// Texts already reported, so each distinct warning is logged once until Shutdown clears
        /// the set.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// The current list in display order, each item paired with its row object. A row's index
        /// here is the number its click handler passes to Choose.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop.ItemData, GameObject>> rows = new List<KeyValuePair<ItemDrop.ItemData, GameObject>>();
        /// <summary>
        /// Items listed from a chest, mapped to that chest. An item missing from this map came from
        /// the player's inventory, and Craft and Fill use this to choose chest or inventory
        /// handling.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Container> chestOf = new Dictionary<ItemDrop.ItemData, Container>();
        private static readonly Color BlockedName = new Color(0.6f, 0.6f, 0.6f, 1f);

        /// <summary>
        /// True only when the plugin is initialised, gameplay, UI, YAML data and the Crucible
        /// session with a non-zero world id are all up, and a local player exists who is neither
        /// dead nor teleporting.
        /// </summary>
        public static bool Ready => initialized && Plugin.GameplayAvailable && Plugin.AllowsUi && SalvageYaml.Ready &&
                                   Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.WorldId != 0 && ZNet.instance != null &&
                                   Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting();
        /// <summary>
        /// Ready and enabled is not enough: the salvage tab must also exist and be the selected
        /// tab.
        /// </summary>
        public static bool Active => Ready && SalvageSettings.Enabled.Value && tab != null && tab.Selected;
        public static ItemDrop.ItemData Selected => selected;
        public static IReadOnlyDictionary<string, string> Files => SalvageYaml.Files;

        /// <summary>
        /// Calls Shutdown first, so a repeated Initialize starts from reset state. The YAML data is
        /// always initialised, but the GUI patches are applied only when the plugin allows UI and
        /// has not stepped aside.
        /// </summary>
        public static void Initialize(ConfigFile config, ProductRegistration registration, Action<string> warn = null)
        {
            Shutdown();
            warning = warn;
            initialized = true;
            SalvageYaml.Initialize(config, registration);
            if (Plugin.Settings != null) Plugin.Settings.Changed += Changed;
            if (Plugin.AllowsUi && !Plugin.SteppedAside)
            {
                patches = new Harmony("com.cyribex.kindle.salvage");
                patches.CreateClassProcessor(typeof(SalvageGuiPatches)).Patch();
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a text seen before, so repeats are dropped. Without a warn
        /// callback the text goes to Unity's log with a prefix.
        /// </summary>
        internal static void Warn(string text)
        {
            if (!warned.Add(text)) return;
            if (warning != null) warning(text);
            else Debug.LogWarning("Kindle: " + text);
        }

        /// <summary>
        /// Runs a UI action and turns any exception into a once-only warning that names only the
        /// exception type.
        /// </summary>
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Warn("Salvage UI: " + e.GetType().Name); }
        }

        /// <summary>
        /// Returns the action's own result. On an exception it also drops the salvage tab and
        /// returns true, the same value the hooks give when salvage is not active.
        /// </summary>
        internal static bool Guard(Func<bool> action)
        {
            try { return action(); }
            catch (Exception e) { Warn("Salvage UI: " + e.GetType().Name); Deselect(); return true; }
        }

        /// <summary>
        /// Marks the list for a rebuild on the next active Tick and bumps drawGeneration so that
        /// Fill redraws.
        /// </summary>
        private static void Changed(object sender, EventArgs args)
        {
            configurationDirty = true;
            drawGeneration++;
        }

        public static void Reload() => SalvageYaml.Reload();

        // Favourites and chests are polled by stamp, and only while the tab is on screen.
        private const string ChestColour = "#6fc3ff";
        /// <summary>
        /// Each poll keeps the last stamp it saw and the earliest unscaled time of its next check.
        /// The stamps are only compared for change.
        /// </summary>
        private static int favouriteStamp;
        private static float nextFavouriteCheck;
        private static int chestStamp;
        private static float nextChestCheck;

        /// <summary>
        /// Polls at most every 0.25 s while active. Called at time 10.0, it stores the stamp and
        /// sets the next check to 10.25, and calls before then return false. While inactive it
        /// checks every call but always reports no change, because activation rebuilds anyway.
        /// </summary>
        private static bool FavouritesChanged()
        {
            float now = Time.unscaledTime;
            if (wasActive && now < nextFavouriteCheck) return false;
            nextFavouriteCheck = now + 0.25f;
            int stamp = SalvageInterop.FavouritesStamp();
            bool changed = wasActive && stamp != favouriteStamp;
            favouriteStamp = stamp;
            return changed;
        }

        /// <summary>
        /// Same pattern as FavouritesChanged for the chest stamp, throttled to every 0.5 s.
        /// </summary>
        private static bool ChestsChanged()
        {
            float now = Time.unscaledTime;
            if (wasActive && now < nextChestCheck) return false;
            nextChestCheck = now + 0.5f;
            int stamp = SalvageChests.Stamp();
            bool changed = wasActive && stamp != chestStamp;
            chestStamp = stamp;
            return changed;
        }

        /// <summary>
        /// Chest and YAML ticking run whenever the plugin is initialised, even without UI.
        /// Everything after the UI check needs a tab with a live button.
        /// </summary>
        public static void Tick()
        {
            if (!initialized) return;
            SalvageChests.Tick();
            SalvageYaml.Tick();
            if (!Plugin.AllowsUi || Plugin.SteppedAside) return;
            Ensure(InventoryGui.instance);
            if (tab == null || tab.Button == null)
            {
                // No tab means nothing salvage-related is on screen, so the shared capability flag
                // is cleared.
                SalvageTabCapability.Active = false;
                return;
            }

            tab.Refresh();
            // The button is hidden when salvage is not ready or is disabled. If the tab was open
            // at that moment, Leave returns the player to the craft tab.
            bool showButton = Ready && SalvageSettings.Enabled.Value;
            tab.Button.gameObject.SetActive(showButton);
            var text = tab.Button.GetComponentInChildren<TMP_Text>(true);
            // Relabelled every tick, so the word follows any change to SalvageWords.Salvage.
            if (text != null) text.text = SalvageWords.Salvage;
            if (!showButton && tab.Selected) Leave();
            // Shared flag: true only while the tab is selected and the inventory is visible.
            SalvageTabCapability.Active = Active && InventoryGui.IsVisible();
            // The && short-circuits, so the polls run only while the tab is on screen.
            bool favouritesChanged = SalvageTabCapability.Active && FavouritesChanged();
            bool chestsChanged = SalvageTabCapability.Active && ChestsChanged();
            // Rebuilds on the first active tick and on any settings, favourite or chest change.
            // Each rebuild also bumps drawGeneration so the detail panel redraws.
            if (SalvageTabCapability.Active && (!wasActive || configurationDirty || favouritesChanged || chestsChanged))
            {
                configurationDirty = false;
                drawGeneration++;
                Rebuild();
            }
            wasActive = SalvageTabCapability.Active;
        }

        /// <summary>
        /// Returns early when the tab already exists for this instance. Otherwise it tears down the
        /// rows, layout and tab of any earlier instance and resets the selection before building
        /// new ones.
        /// </summary>
        public static void Ensure(InventoryGui instance)
        {
            if (!initialized || !Plugin.AllowsUi || Plugin.SteppedAside || instance == null || instance.m_tabUpgrade == null) return;
            if (gui == instance && tab != null && tab.Button != null) return;
            Clear();
            layout?.Forget();
            tab?.Dispose();
            gui = instance;
            selected = null;
            selectedIndex = 0;
            wasActive = false;

            // The tab is appended under the upgrade tab's parent, based on the upgrade tab.
            // Clicking it calls Select with this instance.
            tab = KitTabs.Append(instance.m_tabUpgrade.transform.parent as RectTransform, instance.m_tabUpgrade,
                "Kindle_SalvageTab", SalvageWords.Salvage, () => Select(instance));
            // The tile layout takes over the stock recipe list root, spacing and base size.
            layout = KitTileList.For(instance.m_recipeListRoot, instance.m_recipeListSpace, instance.m_recipeListBaseSize, null);
        }

        /// <summary>
        /// Refuses, and un-highlights the tab, when salvage is not ready or enabled, when the
        /// instance is not the one the tab belongs to, or when m_craftTimer is zero or more.
        /// </summary>
        private static void Select(InventoryGui instance)
        {
            if (!Ready || !SalvageSettings.Enabled.Value || instance != gui || instance.m_craftTimer >= 0f)
            {
                tab?.Select(false);
                return;
            }

            // The stock craft tab is pressed first, and the salvage tab is marked selected after
            // it.
            instance.OnTabCraftPressed();
            tab.Select(true);
            SalvageTabCapability.Active = true;
            // Switches to group 3 only when the array has at least four entries.
            if (instance.m_uiGroups != null && instance.m_uiGroups.Length > 3) instance.SetActiveGroup(instance.m_uiGroups[3]);
            instance.m_tabCraft.interactable = true;
            instance.m_tabUpgrade.interactable = true;
            // Refreshes the panel now that both tabs are interactable again.
            instance.UpdateCraftingPanel();
        }

        /// <summary>
        /// Checks only the player's own inventory, not chests. True when any listed cell holds an
        /// item that SalvageActions says can be salvaged.
        /// </summary>
        public static bool AnySalvageable(Player player)
        {
            return Ready && SalvageSettings.Enabled.Value && player != null &&
                             player.GetInventory().GetAllItems().Any(item => SalvageInterop.ListedCell(player, item) && SalvageActions.CanSalvage(item));
        }

        /// <summary>
        /// Opens the tab with item preselected. A null item keeps the current selection, and
        /// Rebuild later finds the item's row by reference.
        /// </summary>
        public static void Open(InventoryGui instance, ItemDrop.ItemData item)
        {
            Ensure(instance);
            if (tab == null || instance != gui) return;
            if (item != null) selected = item;
            Select(instance);
        }

        /// <summary>
        /// Resetting wasActive makes the next activation rebuild, and bumping drawGeneration forces
        /// Fill to redraw.
        /// </summary>
        public static void Deselect()
        {
            tab?.Select(false);
            SalvageTabCapability.Active = false;
            wasActive = false;
            Clear();
            drawGeneration++;
        }

        /// <summary>
        /// Also presses the stock craft tab, but only while a GUI and a local player still exist.
        /// </summary>
        private static void Leave()
        {
            Deselect();
            if (gui != null && Player.m_localPlayer != null) gui.OnTabCraftPressed();
        }

        /// <summary>
        /// Returns true, leaving the stock update alone, when salvage is not active. Otherwise it
        /// shows the craft tab when there is no station or the station has one, and the upgrade tab
        /// at a station or when the no-cost cheat or the no-workbench world key is on. Then it
        /// rebuilds the list, centring on the selection when focusView is set.
        /// </summary>
        public static bool BeforeCraftingPanel(InventoryGui instance, bool focusView)
        {
            Ensure(instance);
            if (!Active) { SalvageTabCapability.Active = false; return true; }
            SalvageTabCapability.Active = true;
            var player = Player.m_localPlayer;
            var station = player.GetCurrentCraftingStation();
            bool deconstruct = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            instance.m_tabCraft.gameObject.SetActive(station == null || station.m_hasCraftTab);
            instance.m_tabUpgrade.gameObject.SetActive(station != null || deconstruct);
            instance.m_tabCraft.interactable = true;
            instance.m_tabUpgrade.interactable = true;
            Rebuild(focusView);
            return false;
        }

        public static void Rebuild()
        {
            if (Active && gui != null) Rebuild(false);
        }
        /// <summary>
        /// Destroys the stock recipe elements and clears the panel's recipe selection, so no stock
        /// recipe stays listed or chosen. It then lists inventory items before chest items.
        /// </summary>
        private static void Rebuild(bool center)
        {
            foreach (var pair in gui.m_availableRecipes)
                if (pair.InterfaceElement != null) UnityEngine.Object.Destroy(pair.InterfaceElement);
            gui.m_availableRecipes.Clear();
            gui.m_selectedRecipe = default;
            Clear();

            // Each inventory slot once, in grid order.
            foreach (var item in Player.m_localPlayer.GetInventory().GetAllItemsInGridOrder())
                if (SalvageInterop.ListedCell(Player.m_localPlayer, item)) AddRow(item, SalvageActions.WhyNot(item), null);

            // And once per chest, labelled with where it lives.
            foreach (var entry in SalvageChests.Items())
            {
                // Skips an item already listed from a chest. Inventory items never enter chestOf,
                // so this removes duplicate chest entries only.
                if (chestOf.ContainsKey(entry.Value)) continue;
                // Chest rows take their blocker from SalvageRules with the chest's inventory,
                // while inventory rows use SalvageActions.WhyNot.
                AddRow(entry.Value, SalvageRules.Blocker(Player.m_localPlayer, entry.Value, entry.Key.GetInventory()), entry.Key);
            }

            if (layout != null)
            {
                layout.View = KitTileView.Fixed;
                layout.Arrange(rows.Select(r => r.Value.transform as RectTransform).ToList());
            }
            // Keeps the same item selected while it is still listed, else keeps the same position.
            // For example, selectedIndex 7 with 5 rows clamps to 4. With no rows, Mathf.Clamp(7,
            // 0, -1) gives -1, so Choose selects nothing.
            int index = rows.FindIndex(r => r.Key == selected);
            Choose(index >= 0 ? index : Mathf.Clamp(selectedIndex, 0, rows.Count - 1), center);
        }

        /// <summary>
        /// Builds one row from the stock recipe element prefab. Items whose blocker means unlisted
        /// are skipped, and other blocked items still appear in grey with the reason in red in the
        /// tooltip.
        /// </summary>
        private static void AddRow(ItemDrop.ItemData item, string blocked, Container chest)
        {
            if (item?.m_shared == null) return;
            // These blockers mean "not listed at all", not "listed and blocked".
            if (blocked != null && (blocked == SalvageWords.Off || blocked == SalvageWords.Cannot || blocked == SalvageWords.NoRecipe)) return;
            var button = UnityEngine.Object.Instantiate(gui.m_recipeElementPrefab, gui.m_recipeListRoot);
            button.name = "Kindle_SalvageRow";
            button.SetActive(true);
            var icon = button.transform.Find("icon")?.GetComponent<Image>();
            if (icon != null)
            {
                icon.sprite = item.GetIcon();
                icon.color = Color.white;
                SalvageRarity.Apply(icon.gameObject, item);
            }

            var name = button.transform.Find("name")?.GetComponent<TMP_Text>();
            if (name != null)
            {
                // Adds " ×N" for stacks over one, plus the chest label for chest items.
                name.text = ItemNames.DisplayName(item) + (item.m_stack > 1 ? " ×" + item.m_stack : "") + ChestLabel(chest);
                name.color = blocked == null ? Color.white : BlockedName;
            }

            var quality = button.transform.Find("QualityLevel")?.GetComponent<TMP_Text>();
            if (quality != null)
            {
                // The quality number is shown only for item types whose max quality is above 1.
                quality.gameObject.SetActive(item?.m_shared != null && item.m_shared.m_maxQuality > 1);
                quality.text = item.m_quality.ToString();
            }

            var durability = button.transform.Find("Durability")?.GetComponent<GuiBar>();
            if (durability != null)
            {
                // The durability bar is shown only for items that use durability and are below
                // their maximum.
                bool show = item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                durability.gameObject.SetActive(show);
                if (show) durability.SetValue(item.GetDurabilityPercentage());
            }

            var clickable = button.GetComponent<Button>();
            // Captured before the Add below, so index equals this row's position in rows. The
            // fresh ButtonClickedEvent drops any listeners the prefab came with.
            int index = rows.Count;
            if (clickable != null)
            {
                clickable.onClick = new Button.ButtonClickedEvent();
                clickable.onClick.AddListener(() => Choose(index, false));
            }

            string tooltip = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel);
            if (chest != null) tooltip = "<color=" + ChestColour + ">" + SalvageWords.FromChest + "</color>\n\n" + tooltip;
            // A blocked row shows its reason in red above the tooltip, and a chest note sits above
            // that.
            KitTooltip.Set(button, ItemNames.DisplayName(item), blocked == null ? tooltip : "<color=#FF6A5A>" + blocked + "</color>\n\n" + tooltip);
            rows.Add(new KeyValuePair<ItemDrop.ItemData, GameObject>(item, button));
            if (chest != null) chestOf[item] = chest;
        }

        private static string ChestLabel(Container chest)
        {
            return chest == null ? "" : "  <size=80%><color=" + ChestColour + ">" + SalvageWords.FromChest + "</color></size>";
        }

        /// <summary>
        /// Each row is deactivated before Destroy because Unity destroys objects only at the end of
        /// the frame, so deactivating hides it at once.
        /// </summary>
        private static void Clear()
        {
            foreach (var row in rows)
            {
                if (row.Value != null)
                {
                    row.Value.SetActive(false);
                    UnityEngine.Object.Destroy(row.Value);
                }
            }

            rows.Clear();
            chestOf.Clear();
        }

        /// <summary>
        /// Lights the "selected" marker of row index and clears every other one. An index outside
        /// the list, such as -1, leaves selected null and no marker lit. Bumping drawGeneration
        /// makes Fill redraw.
        /// </summary>
        private static void Choose(int index, bool center)
        {
            selected = null;
            drawGeneration++;
            for (int i = 0; i < rows.Count; i++)
            {
                var marker = rows[i].Value.transform.Find("selected");
                if (marker != null) marker.gameObject.SetActive(i == index);
                if (i == index)
                {
                    selected = rows[i].Key;
                    selectedIndex = i;
                }
            }

            // Centring uses rows[index], which exists whenever selected is non-null.
            if (center && selected != null && gui.m_recipeEnsureVisible != null) gui.m_recipeEnsureVisible.CenterOnItem(rows[index].Value.transform as RectTransform);
            if (gui.m_uiGroups != null && gui.m_uiGroups.Length > 3) gui.SetActiveGroup(gui.m_uiGroups[3]);
            if (GamepadRumble.instance != null) GamepadRumble.instance.PlayGlobalSelectVibration();
        }

        /// <summary>
        /// Down moves one row forward and up one back, clamped to the ends, and the new row is
        /// centred. Returns false whenever salvage is active, even with no input.
        /// </summary>
        public static bool Gamepad(InventoryGui instance)
        {
            if (!Active) return true;
            int step = ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown") ? 1 :
                       ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp") ? -1 : 0;
            if (step != 0 && rows.Count > 0) Choose(Mathf.Clamp(selectedIndex + step, 0, rows.Count - 1), true);
            return false;
        }

        /// <summary>
        /// Does nothing during a craft or with no selection. The completion callback plays the
        /// craft effect only if the instance still exists, the same player is local and salvage is
        /// still ready.
        /// </summary>
        public static bool Craft(InventoryGui instance)
        {
            if (!Active) return true;
            if (instance.m_craftTimer >= 0f || selected == null) return false;
            var actor = Player.m_localPlayer;
            Action whenDone = () =>
            {
                if (instance != null && actor == Player.m_localPlayer && Ready)
                {
                    instance.m_craftItemEffects.Create(actor.transform.position, Quaternion.identity);
                    instance.UpdateCraftingPanel();
                }
            };

            // Chest items are confirmed through SalvageChests with their chest, and all other
            // items through SalvageActions.
            if (chestOf.TryGetValue(selected, out var chest)) SalvageChests.Confirm(actor, chest, selected, whenDone);
            else SalvageActions.Confirm(actor, selected, whenDone);
            return false;
        }

        /// <summary>
        /// Salvages the player-grid item under the pointer, or the gamepad-selected item, when the
        /// salvage chord is pressed. The tab does not need to be open, but the inventory must be
        /// visible, with no popup or drag under way, and character input must be allowed.
        /// </summary>
        public static void Hotkey(InventoryGui instance)
        {
            if (!Ready || !SalvageSettings.Enabled.Value || !InventoryGui.IsVisible() || UnifiedPopup.IsVisible() || instance.m_dragItem != null ||
                !CyribexInput.Allows(InputContext.Character))
                return;
            // Pressed receives a key-down test and a held test. For keys that HotkeyRules reads
            // through the game, both ZInput and Input must report the key as held. A name that
            // does not parse as a KeyCode counts as not pressed.
            if (!HotkeyRules.Pressed(CyribexInput.Chord(Plugin.Settings.Shortcut(KindleSettings.Salvage.SalvageKey)), CyribexInput.Typing,
                    key => Enum.TryParse<KeyCode>(key, out var code) && Input.GetKeyDown(code),
                    key => Enum.TryParse<KeyCode>(key, out var code) && (HotkeyRules.ReadsThroughGame(key) ? ZInput.GetKey(code) && Input.GetKey(code) : Input.GetKey(code))))
                return;
            var grid = instance.m_playerGrid;
            var pointer = ZInput.pointerPosition;
            var item = grid != null ? grid.GetItem(new Vector2i((int)pointer.x, (int)pointer.y)) : null;
            // Falls back to the gamepad selection only when nothing is under the pointer.
            if (item == null && grid != null && ZInput.IsGamepadActive()) item = grid.GetGamepadSelectedItem();
            if (item != null)
            {
                SalvageActions.Confirm(Player.m_localPlayer, item, () => { if (instance != null && Ready) instance.UpdateCraftingPanel(); });
            }
        }

        /// <summary>
        /// While salvage is active and no craft is running, hides the progress panel and shows the
        /// craft button, then returns false. Otherwise returns true.
        /// </summary>
        public static bool BeforeRecipe(InventoryGui instance)
        {
            if (!Active || instance != gui || instance.m_craftTimer >= 0f) return true;
            if (instance.m_craftProgressPanel != null && instance.m_craftProgressPanel.gameObject.activeSelf) instance.m_craftProgressPanel.gameObject.SetActive(false);
            if (!instance.m_craftButton.gameObject.activeSelf) instance.m_craftButton.gameObject.SetActive(true);
            return false;
        }

        public static void Fill(InventoryGui instance, Player player)
        {
            if (!Active || player == null || instance == null || instance.m_craftTimer >= 0f) return;
            var item = selected;
            Container chest = null;
            bool inChest = item != null && chestOf.TryGetValue(item, out chest);
            // The item counts as present only while it is still in its chest or in the player's
            // inventory. A destroyed chest fails the Unity bool check.
            bool present = item != null && (inChest ? chest && chest.GetInventory().ContainsItem(item) : player.GetInventory().ContainsItem(item));

            // Nothing below needs redrawing while the selected item, its stack, the station in range,
            // the inventory, the current second and the draw generation are all unchanged.
            var key = new DrawKey(present ? item : null, player.GetCurrentCraftingStation(), present ? item.m_stack : 0,
                present ? item.m_quality : 0, KindleBatch.InventoryChanges, (int)Time.fixedTime, drawGeneration);
            // When the key is unchanged, only the rarity effect is reapplied. Because the key
            // holds the whole second, the panel still redraws at least once a second, which drives
            // the return cycling.
            if (key.Equals(drawn))
            {
                if (present) SalvageRarity.Apply(instance.m_recipeIcon.gameObject, item);
                return;
            }
            drawn = key;

            Header(instance, player);
            var label = instance.m_craftButton.GetComponentInChildren<TMP_Text>();
            if (label != null) label.text = SalvageWords.Salvage;
            // Empty state: no icon or name, every requirement line hidden, and the button
            // disabled.
            if (!present)
            {
                instance.m_recipeIcon.enabled = false;
                instance.m_recipeName.enabled = false;
                foreach (var obj in instance.m_recipeRequirementList) InventoryGui.HideRequirement(obj.transform);
                instance.m_recipeDecription.enabled = true;
                instance.m_recipeDecription.text = SalvageWords.Empty;
                instance.m_craftButton.interactable = false;
                KitTooltip.Set(instance.m_craftButton.gameObject, SalvageWords.Salvage, "");
                return;
            }

            instance.m_recipeIcon.enabled = true;
            instance.m_recipeIcon.sprite = item.GetIcon();
            SalvageRarity.Apply(instance.m_recipeIcon.gameObject, item);
            instance.m_recipeName.enabled = true;
            instance.m_recipeName.text = ItemNames.DisplayName(item) + (item.m_stack > 1 ? " ×" + item.m_stack : "") + ChestLabel(inChest ? chest : null);
            instance.m_recipeDecription.enabled = true;
            instance.m_recipeDecription.text = KitLocalize.Text(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel));

            // Every return the button gives back, one per row; with more returns than rows the panel
            // cycles through them a screen per second.
            var returns = SalvageActions.Returns(item);
            var rows = instance.m_recipeRequirementList;
            // Pages through the returns. For example, with 7 returns and 3 lines there are
            // ceil(7/3) = 3 pages. At second 10, 10 % 3 = 1 gives first = 3, showing returns 3 to
            // 5. At second 11, first = 6 shows return 6, and the other two lines are hidden.
            int first = rows.Length > 0 && returns.Count > rows.Length
                ? (int)Time.fixedTime % Mathf.CeilToInt((float)returns.Count / rows.Length) * rows.Length
                : 0;
            int shown = 0;
            for (int index = first; index < returns.Count && shown < rows.Length; index++, shown++)
            {
                var element = rows[shown].transform;
                var name = element.Find("res_name").GetComponent<TMP_Text>();
                var icon = element.Find("res_icon").GetComponent<Image>();
                var amount = element.Find("res_amount").GetComponent<TMP_Text>();
                element.Find("res_icon").gameObject.SetActive(true);
                element.Find("res_name").gameObject.SetActive(true);
                element.Find("res_amount").gameObject.SetActive(true);
                var result = returns[index];
                icon.sprite = result.Item.m_itemData.GetIcon();
                icon.color = Color.white;
                name.text = KitLocalize.Text(result.Name);
                // A certain return shows its amount, and an uncertain one its chance as a percent.
                amount.text = result.IsCertain ? result.Amount.ToString() : SalvageActions.Percent(result.Chance);
                amount.color = Color.white;
                KitTooltip.Set(element.gameObject, name.text, "");
            }
            // Hide whatever is left over, so nothing still shows last selection's (or last cycle's) line.
            for (; shown < rows.Length; shown++) InventoryGui.HideRequirement(rows[shown].transform);
            // Reasons are checked in order, and the first one found wins: rule blockers, then no
            // returns, then inventory space for inventory items only, then a busy chest for chest
            // items only.
            string blocked = SalvageRules.Blocker(player, item, inChest ? chest.GetInventory() : null);
            if (blocked == null && returns.Count == 0) blocked = SalvageWords.Nothing;
            if (blocked == null && !inChest && !SalvageInventory.Fits(player.GetInventory(), item, returns)) blocked = SalvageWords.NoFit;
            if (blocked == null && inChest && SalvageChests.Busy) blocked = SalvageWords.ChestWait;
            instance.m_craftButton.interactable = blocked == null;
            KitTooltip.Set(instance.m_craftButton.gameObject, SalvageWords.Salvage, blocked ?? "");
        }

        /// <summary>
        /// Shows the current station's name, icon and level, or the generic crafting title when
        /// there is no station. It also hides the quality, minimum-level, variant and craft-type
        /// elements, which salvage does not use.
        /// </summary>
        private static void Header(InventoryGui instance, Player player)
        {
            var station = player.GetCurrentCraftingStation();
            if (station != null)
            {
                instance.m_craftingStationName.text = Localization.instance.Localize(station.m_name);
                instance.m_craftingStationIcon.gameObject.SetActive(true);
                instance.m_craftingStationIcon.sprite = station.m_icon;
                instance.m_craftingStationLevel.text = station.GetLevel().ToString();
                instance.m_craftingStationLevelRoot.gameObject.SetActive(true);
            }
            else
            {
                instance.m_craftingStationName.text = Localization.instance.Localize("$hud_crafting");
                instance.m_craftingStationIcon.gameObject.SetActive(false);
                instance.m_craftingStationLevelRoot.gameObject.SetActive(false);
            }

            if (instance.m_qualityPanel != null) instance.m_qualityPanel.gameObject.SetActive(false);
            instance.m_minStationLevelIcon.gameObject.SetActive(false);
            instance.m_variantButton.gameObject.SetActive(false);
            instance.m_itemCraftType.gameObject.SetActive(false);
        }

        public static void Shutdown()
        {
            // Read before initialized is cleared, because Active depends on it through Ready.
            bool wasSalvaging = Active;
            // Initialize passes through here, so this is the whole of the restart cleanup.
            initialized = false;
            Deselect();
            if (Plugin.Settings != null) Plugin.Settings.Changed -= Changed;
            configurationDirty = false;
            // Unpatching here also covers a repeated Initialize, which calls Shutdown first.
            patches?.UnpatchSelf();
            patches = null;
            layout?.Forget();
            layout = null;
            tab?.Dispose();
            tab = null;
            SalvageYaml.Shutdown();
            SalvageRarity.Shutdown();
            SalvageChests.Shutdown();
            selected = null;
            warning = null;
            warned.Clear();

            // Only needed if salvaging was on screen when it stopped: the crafting tab comes back.
            if (wasSalvaging && gui != null && Player.m_localPlayer != null) gui.OnTabCraftPressed();
            gui = null;
        }

        /// <summary>
        /// Snapshot that Fill compares against the last drawn key. Item and station are compared by
        /// reference, so a different object with equal contents still counts as a change.
        /// </summary>
        private readonly struct DrawKey : IEquatable<DrawKey>
        {
            private readonly ItemDrop.ItemData item;
            private readonly CraftingStation station;
            private readonly int stack;
            private readonly int quality;
            private readonly int changes;
            private readonly int second;
            private readonly int generation;

            public DrawKey(ItemDrop.ItemData item, CraftingStation station, int stack, int quality, int changes, int second, int generation)
            {
                this.item = item;
                this.station = station;
                this.stack = stack;
                this.quality = quality;
                this.changes = changes;
                this.second = second;
                this.generation = generation;
            }

            public bool Equals(DrawKey other) => ReferenceEquals(item, other.item) && ReferenceEquals(station, other.station) && stack == other.stack && quality == other.quality &&
                                                 changes == other.changes && second == other.second && generation == other.generation;
            public override bool Equals(object obj) => obj is DrawKey key && Equals(key);
            /// <summary>
            /// The hash leaves out the two references. It still agrees with Equals, since equal
            /// keys share every hashed field.
            /// </summary>
            public override int GetHashCode() => System.HashCode.Combine(stack, quality, changes, second, generation);
        }
    }
}
