/*
 * Routes game events into the batch crafting code through Harmony hooks on the crafting window and
 * the inventory. Opening the window remembers it. Each recipe update runs KindleBatch.BeforeRecipe
 * before the game's method and KindleBatch.Refresh after it. A Craft press hands the chosen amount
 * from its prefix to its postfix through Harmony's __state, and BatchDrive.Started is called only
 * when the press actually started the timer. Around DoCrafting, BatchDrive.Restore runs first and
 * BatchDrive.Forget runs last.
 */
using HarmonyLib;
using ZalraRia.Kindle.Core;

namespace ZalraRia.Kindle.Runtime
{
    // ============================================================
    //  KindleBatchPatches.cs - the places batch crafting touches
    //
    //  InventoryGui.Awake, UpdateRecipe, OnCraftPressed, DoCrafting
    //  and Inventory.Changed.
    // ============================================================

    [HarmonyPatch]
    internal static class KindleBatchPatches
    {
        /// <summary>
        /// A freshly woken window becomes the owner, and its durations become the baseline before
        /// anything changes them.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        private static void Awake(InventoryGui __instance)
        {
            KindleBatch.Guard(delegate { KindleBatch.Remember(__instance); });
        }

        /// <summary>
        /// A prefix, so the durations and the drive are set before the game's own UpdateRecipe body
        /// runs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        private static void BeforeRecipe(InventoryGui __instance, Player player)
        {
            KindleBatch.Guard(delegate { KindleBatch.BeforeRecipe(__instance, player); });
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void AfterRecipe(InventoryGui __instance, Player player)
        {
            KindleBatch.Guard(delegate { KindleBatch.Refresh(__instance, player); });
        }

        /// <summary>
        /// Harmony passes the out __state value from this prefix to the postfix's __state
        /// parameter; 0 means nothing was driven.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        private static void BeforePressed(InventoryGui __instance, out int __state)
        {
            __state = 0;
            BatchDrive.Forget();
            // A timer at or above 0 means a craft is already running, so the press is left to the
            // game with __state still 0.
            if (!KindleBatch.Active || __instance.m_craftTimer >= 0f)
            {
                return;
            }
            if (!BatchAmount.Applies(__instance, Player.m_localPlayer))
            {
                return;
            }
            BatchAmount.Follow(Player.m_localPlayer, __instance.m_selectedRecipe.Recipe);
            BatchDrive.Drive(__instance, BatchAmount.Value);
            __state = BatchAmount.Value;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPostfix]
        private static void AfterPressed(InventoryGui __instance, int __state)
        {
            // A press the game refused leaves the timer negative, so Started is skipped even
            // though an amount was driven.
            if (__state > 0 && __instance.m_craftTimer >= 0f)
            {
                BatchDrive.Started(__instance, __state);
            }
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on DoCrafting.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void BeforeCraft(InventoryGui __instance)
        {
            BatchDrive.Restore(__instance);
        }

        /// <summary>
        /// As a finalizer, this runs whether DoCrafting returns normally or throws.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyFinalizer]
        private static void AfterCraft()
        {
            BatchDrive.Forget();
        }

        [HarmonyPatch(typeof(Inventory), "Changed")]
        [HarmonyPrefix]
        private static void Changed()
        {
            // This counter has no Active check, so it counts every inventory change even while
            // batch crafting is off.
            KindleBatch.InventoryChanges++;
        }
    }
}
