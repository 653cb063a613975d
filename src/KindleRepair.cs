/*
 * Adds a one-press repair of every qualifying worn item, and keeps the repair button visible and
 * explained while crafting at a station that cannot repair. Initialize applies KindleRepairPatches
 * on its own Harmony instance after removing any earlier one. Those patches send the repair press,
 * the repair-panel refresh and station Interact calls to Pressed, BeforeRepair, AfterRepair and
 * StationOpened, with failures logged as warnings. Repairable is the shared filter: it builds
 * RepairFacts for each worn item and lets RepairRule decide. AfterRepair caches the repairable
 * count briefly and rewrites the tooltip only when its inputs change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Repair;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Kindle.Runtime {
    public static class KindleRepair {
        /// <summary>
        /// Null until Initialize runs and after Shutdown, so UnpatchSelf is only called when
        /// patches exist.
        /// </summary>
        static Harmony patches;
        /// <summary>
        /// Unscaled time after which AfterRepair recounts. Zero forces a recount on the next
        /// refresh.
        /// </summary>
        static float nextCount;
        /// <summary>
        /// Count from the last Repairable scan, reused between recounts.
        /// </summary>
        static int repairable;
        /// <summary>
        /// With tipShown, tipLanguage and tipRevision, records the inputs of the last tooltip
        /// written, so KitTooltip.Set runs only when the button, count, language or text revision
        /// changes.
        /// </summary>
        static GameObject tipOwner;
        static int tipShown;
        static string tipLanguage;
        static long tipRevision = -1;

        public static void Initialize() {
            // Calling Shutdown first lets Initialize run again without stacking a second set of
            // patches.
            Shutdown();
            patches = new Harmony("com.cyribex.kindle.repair");
            patches.CreateClassProcessor(typeof(KindleRepairPatches)).Patch();
        }

        public static void Shutdown() {
            patches?.UnpatchSelf();
            patches = null;
            nextCount = 0;
            // Clearing tipOwner forces the tooltip to be rewritten on the first refresh after
            // re-initialization.
            tipOwner = null;
        }

        /// <summary>
        /// Catches any exception from the action and logs its type and message, so a failure here
        /// does not escape into the patched game method.
        /// </summary>
        internal static void Guard(Action action) {
            try { action(); }
            catch (Exception err) { KindleSalvage.Warn("Repair all: " + err.GetType().Name + ": " + err.Message); }
        }

        /// <summary>
        /// Shared gate for every handler. The player check uses Unity's implicit bool conversion.
        /// </summary>
        static bool Active => Plugin.GameplayAvailable && Plugin.AllowsUi && Player.m_localPlayer;

        // `worn` is a reused scan buffer.
        static readonly List<ItemDrop.ItemData> worn = new();

        /// <summary>
        /// Returns a new list on each call. The list is empty with no station and no no-cost cheat,
        /// or with a station the player cannot use. Otherwise each worn item is judged by
        /// RepairRule.Qualifies. The station may be null when the cheat is on.
        /// </summary>
        public static List<ItemDrop.ItemData> Repairable(Player player) {
            var list = new List<ItemDrop.ItemData>();
            if (!player) return list;
            var station = player.GetCurrentCraftingStation();
            bool free = player.NoCostCheat();
            if (!station && !free) return list;
            if (station && !station.CheckUsable(player, false)) return list;
            // The static buffer is cleared so that items from the previous scan are not judged
            // again.
            worn.Clear();
            player.GetInventory().GetWornItems(worn);
            foreach (var item in worn) {
                var facts = Facts(item, station, free);
                if (RepairRule.Qualifies(ref facts)) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Gathers what the repair rule checks. A missing station or recipe yields null names and
        /// zero levels: an item with no recipe at a level-2 station gives HasRecipe false,
        /// MinStationLevel 0 and StationLevel 2.
        /// </summary>
        public static RepairFacts Facts(ItemDrop.ItemData item, CraftingStation station, bool noCost) {
            var recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            return new RepairFacts {
                CanBeRepaired = item.m_shared.m_canBeReparied,
                NoCost = noCost,
                Station = station ? station.m_name : null,
                StationLevel = station ? station.GetLevel(true) : 0,
                HasRecipe = recipe,
                CraftingStation = recipe && recipe.m_craftingStation ? recipe.m_craftingStation.m_name : null,
                RepairStation = recipe && recipe.m_repairStation ? recipe.m_repairStation.m_name : null,
                MinStationLevel = recipe ? recipe.m_minStationLevel : 0,
                ItemWorldLevel = item.m_worldLevel,
                GameWorldLevel = Game.m_worldLevel
            };
        }

        /// <summary>
        /// Prefix for the game's repair press. Returns true, letting the original run, only when
        /// Active is false. Otherwise it repairs every qualifying item to full and returns false.
        /// </summary>
        internal static bool Pressed(InventoryGui gui) {
            if (!Active) return true;
            var player = Player.m_localPlayer;
            var station = player.GetCurrentCraftingStation();
            var items = Repairable(player);
            foreach (var item in items) {
                // Skill gain equals the missing fraction of durability; for example, 30 of 120
                // durability raises Crafting by 0.75. It is computed before durability is reset.
                player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                item.m_durability = item.GetMaxDurability();
            }
            if (items.Count > 0 && station) {
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            }
            player.Message(MessageHud.MessageType.Center,
                items.Count == 0 ? KindleText.Text("repair_all_none") : items.Count == 1 ? KindleText.Text("repair_all_done_one") : KindleText.Format("repair_all_done", items.Count));
            // Group index 3 is activated only when the array has at least four entries.
            if (gui.m_uiGroups != null && gui.m_uiGroups.Length > 3) gui.SetActiveGroup(gui.m_uiGroups[3], true);
            // Zeroing nextCount makes the following UpdateRepair recount, so the button and
            // tooltip show the repaired state at once.
            nextCount = 0;
            gui.UpdateRepair();
            gui.UpdateCraftingPanel(false);
            return false;
        }

        /// <summary>
        /// Auto-repairs only on a fresh open flagged by the prefix, when the original Interact ran,
        /// the setting is on, and the local player owns its network view, is free to act, is in use
        /// range, and has the inventory showing. When nothing qualifies it returns before Pressed,
        /// so no "none" message appears.
        /// </summary>
        internal static void StationOpened(CraftingStation station, Humanoid user, bool repeat, bool opened, bool ranOriginal) {
            // Comparing with `!= true` treats missing settings the same as the option being off.
            if (!opened || !ranOriginal || repeat || !Active || !station || !station.m_canRepair || Plugin.Settings?.Get<bool>(KindleSettings.Repair.OnStationOpen) != true) return;
            if (user != Player.m_localPlayer || user is not Player player || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
            var view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            if (player.GetCurrentCraftingStation() != station || !station.InUseDistance(player) || !station.CheckUsable(player, false) || !InventoryGui.instance || !InventoryGui.IsVisible()) return;
            if (Repairable(player).Count == 0) return;
            Pressed(InventoryGui.instance);
        }

        /// <summary>
        /// Lets the original UpdateRepair run when the station can repair (or, with no station, the
        /// cheat is on) or when the crafting view is hidden. Otherwise it hides both repair panels
        /// and skips the original.
        /// </summary>
        internal static bool BeforeRepair(InventoryGui gui) {
            if (!Active || !gui.m_repairButton) return true;
            var player = Player.m_localPlayer;
            var station = player.GetCurrentCraftingStation();
            if ((station ? station.m_canRepair : player.NoCostCheat()) || !gui.m_crafting || !gui.m_crafting.gameObject.activeInHierarchy) return true;
            if (gui.m_repairPanel) gui.m_repairPanel.gameObject.SetActive(false);
            if (gui.m_repairPanelSelection) gui.m_repairPanelSelection.gameObject.SetActive(false);
            return false;
        }

        internal static void AfterRepair(InventoryGui gui) {
            if (!Active || !gui.m_repairButton) return;
            var player = Player.m_localPlayer;
            // Recounts at most every 0.25 s: refreshes at 1.00 and 1.10 share one count, and the
            // next recount comes at 1.25 or later.
            if (Time.unscaledTime >= nextCount) { nextCount = Time.unscaledTime + 0.25f; repairable = Repairable(player).Count; }
            var button = gui.m_repairButton;
            var station = player.GetCurrentCraftingStation();
            bool free = player.NoCostCheat();
            bool usable = station ? station.m_canRepair : free;
            bool crafting = gui.m_crafting && gui.m_crafting.gameObject.activeInHierarchy;
            // When the station cannot repair but crafting is open, the button is forced visible so
            // its tooltip can explain why it is disabled.
            if (!usable && crafting && !button.gameObject.activeSelf) button.gameObject.SetActive(true);
            if (button.gameObject.activeSelf) {
                bool enabled = usable && repairable > 0;
                button.interactable = enabled;
                if (gui.m_repairButtonGlow) gui.m_repairButtonGlow.gameObject.SetActive(enabled);
                // -1 marks the unusable state, so switching between an unusable station and one
                // with zero items still rebuilds the tooltip.
                int shown = usable ? repairable : -1;
                string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
                long revision = KindleText.Revision;
                if (tipOwner != button.gameObject || shown != tipShown || language != tipLanguage || revision != tipRevision) {
                    string why = !usable ? KindleText.Text("station_needed") : repairable == 0 ? KindleText.Text("repair_all_tip_none") : repairable == 1 ? KindleText.Text("repair_all_tip_one") : KindleText.Format("repair_all_tip", repairable);
                    KitTooltip.Set(button.gameObject, KindleText.Text("repair_all"), why);
                    tipOwner = button.gameObject;
                    tipShown = shown;
                    tipLanguage = language;
                    tipRevision = revision;
                }
            }
            Back(gui);
        }

        // Sizes the repair panel as a backing for the button and centers it behind it.
        static void Back(InventoryGui gui) {
            var eq = gui.m_repairPanel as RectTransform;
            var button = (RectTransform)gui.m_repairButton.transform;
            if (!eq || !eq.gameObject.activeInHierarchy || !button.gameObject.activeInHierarchy || eq.parent is not RectTransform parent) return;
            // Skips layout until the button has a real size, so the backing is not computed from
            // near-zero dimensions.
            if (button.rect.width < 1f || button.rect.height < 1f) return;
            var size = StationStack.Backing(button.rect.width, button.rect.height);
            // The 0.01 size tolerance, like the 0.0001 squared-offset check below, avoids resizing
            // or moving the panel on float noise during every refresh.
            if (Mathf.Abs(eq.rect.width - size.Item1) > 0.01f) eq.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.Item1);
            if (Mathf.Abs(eq.rect.height - size.Item2) > 0.01f) eq.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.Item2);
            // Both centers are expressed in the parent's space so their difference can be added
            // straight to anchoredPosition.
            var currentCenter = parent.InverseTransformPoint(button.TransformPoint(button.rect.center));
            var backingCenter = parent.InverseTransformPoint(eq.TransformPoint(eq.rect.center));
            Vector2 delta = currentCenter - backingCenter;
            if (delta.sqrMagnitude > 0.0001f) eq.anchoredPosition += delta;
        }
    }

    [HarmonyPatch]
    internal static class KindleRepairPatches {
        [HarmonyPatch(typeof(CraftingStation), "Interact"), HarmonyPrefix]
        static void Opening(CraftingStation __instance, Humanoid user, bool repeat, out bool __state) {
            // Marks a fresh open by the local player: not a repeat, and either a different station
            // than the current one or a hidden inventory. It is computed before Interact, which
            // can change both.
            __state = !repeat && user && user == Player.m_localPlayer && (Player.m_localPlayer.GetCurrentCraftingStation() != __instance || !InventoryGui.IsVisible());
        }

        [HarmonyPatch(typeof(CraftingStation), "Interact"), HarmonyPostfix]
        static void Opened(CraftingStation __instance, Humanoid user, bool repeat, bool __state, bool __runOriginal) {
            KindleRepair.Guard(() => KindleRepair.StationOpened(__instance, user, repeat, __state, __runOriginal));
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRepairPressed"), HarmonyPrefix]
        static bool Pressed(InventoryGui __instance) {
            // Stays true if Pressed throws, so the game's own repair handler still runs.
            bool run = true;
            KindleRepair.Guard(() => run = KindleRepair.Pressed(__instance));
            return run;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair"), HarmonyPrefix]
        static bool Repairing(InventoryGui __instance) {
            // Not routed through Guard because the prefix must return true on failure so the
            // original still runs.
            try { return KindleRepair.BeforeRepair(__instance); }
            catch (Exception err) { KindleSalvage.Warn("Repair all: " + err.GetType().Name + ": " + err.Message); return true; }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair"), HarmonyPostfix]
        static void Updated(InventoryGui __instance) {
            try { KindleRepair.AfterRepair(__instance); }
            catch (Exception err) { KindleSalvage.Warn("Repair all: " + err.GetType().Name + ": " + err.Message); }
        }
    }
}
