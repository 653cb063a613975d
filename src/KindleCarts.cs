/*
 * Puts a CraftingStation component on carts, copied from the workbench prefab's station, and
 * tracks every station it adds in a set. Only stations in that set are ever updated or removed.
 * Stations are applied when a cart wakes, when the settings raise Changed, and from Tick. Tick
 * rescans on a toggle or range change, or at most every half second otherwise. Harmony patches
 * open the station on an Alt-Use press, add a hint to the hover text and raise the reported level.
 * Shutdown unpatches, unsubscribes and destroys every tracked station that still exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Core;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime
{
    // ============================================================
    //  KindleCarts.cs - a workbench on every cart
    //
    //  Each cart gets a CraftingStation copied from the game's
    //  piece_workbench prefab. Alt + Use on the cart opens it; the
    //  station's level and range come from the settings.
    // ============================================================

    /// <summary>Workbench on carts.</summary>
    public static class KindleCarts
    {
        private static KindleConfig settings;
        private static CyribexLog log;
        private static Harmony patches;
        /// <summary>
        /// Stations created here. IsCart relies on this set, so a station that some other code put
        /// on a cart is never treated as a cart workbench.
        /// </summary>
        private static readonly HashSet<CraftingStation> added = new HashSet<CraftingStation>();
        /// <summary>
        /// Uses unscaled time, so the time scale does not change the half-second spacing.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Holds the values seen at the last scan. A change in either one forces an immediate
        /// rescan.
        /// </summary>
        private static bool previousEnabled;
        private static float previousRange;
        internal static bool Enabled
        {
            // Requires Plugin.Ready, loaded settings and the CartWorkbench setting all at once.
            get { return Plugin.Ready && settings != null && settings.Get<bool>(KindleSettings.Cart.CartWorkbench); }
        }

        public static void Initialize(KindleConfig config, CyribexLog logger)
        {
            // Shutting down first means a second Initialize neither subscribes twice nor patches
            // twice.
            Shutdown();
            settings = config;
            log = logger;
            nextScan = 0f;
            settings.Changed += OnSettingsChanged;
            patches = new Harmony("com.cyribex.kindle.carts");
            // Each nested patch class is processed on its own, and all of them are undone by the
            // single UnpatchSelf in Shutdown.
            Type[] patchTypes = new Type[] { typeof(AwakePatch), typeof(InteractPatch), typeof(HoverPatch), typeof(LevelPatch) };
            foreach (Type patchType in patchTypes)
            {
                patches.CreateClassProcessor(patchType).Patch();
            }
        }

        private static void OnSettingsChanged(object sender, EventArgs args)
        {
            try
            {
                // Loops over a copy, so a change to Vagon.m_instances during the loop cannot break
                // the enumeration.
                foreach (Vagon cart in new List<Vagon>(Vagon.m_instances))
                {
                    Apply(cart);
                }
            }
            catch (Exception ex)
            {
                if (log != null) { log.Warning("Cart station refresh refused: " + ex.GetType().Name); }
            }
        }

        public static void Tick()
        {
            if (settings == null)
            {
                return;
            }
            bool enabled = Enabled;
            float range = settings.Get<float>(KindleSettings.Cart.CartStationRange);
            // Example: if the range setting goes from 20 to 25 at t=3.1 while nextScan is 3.4, the
            // rescan happens at once instead of waiting.
            if (enabled == previousEnabled && range == previousRange && Time.unscaledTime < nextScan) { return; }
            previousEnabled = enabled;
            previousRange = range;
            nextScan = Time.unscaledTime + 0.5f;
            foreach (Vagon cart in new List<Vagon>(Vagon.m_instances))
            {
                Apply(cart);
            }
            // Destroyed stations compare equal to null under Unity's rules, so this drops dead
            // entries from the set.
            added.RemoveWhere(delegate (CraftingStation station) { return station == null; });
        }

        public static void Shutdown()
        {
            if (patches != null) { patches.UnpatchSelf(); }
            patches = null;
            if (settings != null) { settings.Changed -= OnSettingsChanged; }
            foreach (CraftingStation station in added)
            {
                if (station) { UnityEngine.Object.Destroy(station); }
            }
            added.Clear();
            settings = null;
            log = null;
            // With these reset, the next Tick always scans: nextScan 0 makes the time test false.
            previousEnabled = false;
            previousRange = 0f;
            nextScan = 0f;
        }

        internal static bool IsCart(CraftingStation station)
        {
            // Unity's bool test also rejects a station that has been destroyed but is still in the
            // set.
            return station && added.Contains(station);
        }

        internal static void Apply(Vagon cart)
        {
            // A cart without a network view or a ZDO is skipped and will be tried again on a later
            // scan.
            if (settings == null || !cart || !cart.m_nview || cart.m_nview.GetZDO() == null) { return; }
            CraftingStation station = cart.GetComponent<CraftingStation>();
            if (!Enabled)
            {
                // Only stations added here are removed.
                if (IsCart(station)) { added.Remove(station); UnityEngine.Object.Destroy(station); }
                return;
            }
            // An existing station that is not tracked here is left alone, and no second station is
            // added beside it.
            if (station != null)
            {
                // A station added earlier gets the CURRENT radius.
                if (IsCart(station))
                {
                    station.m_rangeBuild = settings.Get<float>(KindleSettings.Cart.CartStationRange);
                }
                return;
            }
            // A missing scene, prefab or station logs a warning on every Apply that hits it, and
            // the cart is left unchanged.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation model = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
            if (model == null && log != null) { log.Warning("The workbench prefab has no crafting station; carts stay plain carts."); }
            if (model == null) { return; }
            station = cart.gameObject.AddComponent<CraftingStation>();
            Copy(model, station, cart.transform);
            added.Add(station);
        }

        private static void Copy(CraftingStation from, CraftingStation to, Transform cart)
        {
            to.m_name = from.m_name;
            to.m_icon = from.m_icon;
            to.m_discoverRange = from.m_discoverRange;
            // The build range comes from the settings, not from the prefab.
            to.m_rangeBuild = settings.Get<float>(KindleSettings.Cart.CartStationRange);
            to.m_extraRangePerLevel = from.m_extraRangePerLevel;
            // A cart needs neither roof nor fire.
            to.m_craftRequireRoof = false;
            to.m_craftRequireFire = false;
            // The cart's own transform serves as the roof check point. The connection point is
            // cleared.
            to.m_roofCheckPoint = cart;
            to.m_connectionPoint = null;
            to.m_showBasicRecipies = from.m_showBasicRecipies;
            // At least 4 m, so the cart can be used from beside it.
            to.m_useDistance = Mathf.Max(from.m_useDistance, 4f);
            to.m_craftingSkill = from.m_craftingSkill;
            to.m_hoverOffset = from.m_hoverOffset;
            to.m_hasCraftTab = from.m_hasCraftTab;
            to.m_canRepair = from.m_canRepair;
            // Never an upgrader.
            to.m_upgrader = false;
            to.m_craftItemEffects = from.m_craftItemEffects;
            to.m_craftItemDoneEffects = from.m_craftItemDoneEffects;
            to.m_repairItemDoneEffects = from.m_repairItemDoneEffects;
            to.m_craftItemDoneFailEffects = from.m_craftItemDoneFailEffects;
        }

        [HarmonyPatch(typeof(Vagon), "Awake")]
        private static class AwakePatch
        {
            /// <summary>
            /// Apply returns at once for a cart whose ZDO does not exist yet; Tick picks that cart
            /// up later.
            /// </summary>
            [HarmonyPostfix] private static void Postfix(Vagon __instance) { KindleCarts.Apply(__instance); }
        }

        [HarmonyPatch(typeof(Vagon), "Interact")]
        private static class InteractPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Holds, plain Use and a disabled feature all fall through to the cart's own
                // Interact.
                if (hold || !alt || !KindleCarts.Enabled) { return true; }
                // Applying here makes the station at once if no scan has reached this cart yet.
                KindleCarts.Apply(__instance);
                CraftingStation station = __instance.GetComponent<CraftingStation>();
                if (!KindleCarts.IsCart(station)) { return true; }
                // When TryUseCheat returns false, the press falls back to the cart's normal
                // behavior.
                if (!KindleCarts.settings.TryUseCheat(KindleSettings.Cart.CartWorkbench, null)) { return true; }
                // Crafting distance belongs to the cloned station.
                __result = station.Interact(character, false, false);
                // Returning false skips Vagon.Interact, and __result carries the station's answer
                // instead.
                return false;
            }
        }

        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        private static class HoverPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Vagon __instance, ref string __result)
            {
                // Only a cart that carries our station advertises the workbench.
                if (KindleCarts.Enabled && KindleCarts.IsCart(__instance.GetComponent<CraftingStation>()))
                {
                    // Localize replaces the $ tokens with the bound key names.
                    __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                        + KindleText.Text("cartcraft");
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
        private static class LevelPatch
        {
            [HarmonyPostfix]
            private static void Postfix(CraftingStation __instance, ref int __result)
            {
                if (KindleCarts.Enabled && KindleCarts.IsCart(__instance))
                {
                    // The setting minus one is added to the level; values below 1 count as 1 and
                    // add nothing. Example: if the game reports 1 and the setting is 3, the result
                    // is 1 + 2 = 3.
                    __result += Math.Max(1, KindleCarts.settings.Get<int>(KindleSettings.Cart.CartStationLevel)) - 1;
                }
            }
        }
    }
}
