using HarmonyLib;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    // Each hook is wrapped in Guard, so a failure here does not break the game's panel.
    [HarmonyPatch]
    internal static class SalvageGuiPatches
    {
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        private static void Awake(InventoryGui __instance)
        {
            KindleSalvage.Guard(() => KindleSalvage.Ensure(__instance));
        }

        /// <summary>
        /// Harmony skips the game's method when a bool prefix returns false. The guarded call's
        /// answer decides that here.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPrefix]
        private static bool Panel(InventoryGui __instance, bool focusView)
        {
            return KindleSalvage.Guard(() => KindleSalvage.BeforeCraftingPanel(__instance, focusView));
        }

        /// <summary>
        /// Transfers tick only while the game updates the crafting panel.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPostfix]
        private static void AfterPanel()
        {
            KindleSalvage.Guard(KindleSalvage.Tick);
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        private static bool BeforeRecipe(InventoryGui __instance)
        {
            return KindleSalvage.Guard(() => KindleSalvage.BeforeRecipe(__instance));
        }

        // After Epic Loot's own postfix, and last of all.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        [HarmonyPriority(Priority.Last)]
        private static void Recipe(InventoryGui __instance, Player player)
        {
            // Runs after the other postfixes, so the fill sees whatever they left in the recipe
            // view.
            KindleSalvage.Guard(() => KindleSalvage.Fill(__instance, player));
        }

        // Catches the bench's press while a salvage row is selected.
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        private static bool Craft(InventoryGui __instance)
        {
            return KindleSalvage.Guard(() => KindleSalvage.Craft(__instance));
        }

        // The row disappears while the view is elsewhere, so so does the choice.
        [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
        [HarmonyPrefix]
        private static void CraftTab()
        {
            KindleSalvage.Deselect();
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
        [HarmonyPrefix]
        private static void UpgradeTab()
        {
            KindleSalvage.Deselect();
        }

        // The gamepad confirms with its own buttons, kept on the same rule as the mouse.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        [HarmonyPrefix]
        private static bool Gamepad(InventoryGui __instance)
        {
            return KindleSalvage.Guard(() => KindleSalvage.Gamepad(__instance));
        }

        /// <summary>
        /// The hotkey is checked every frame the inventory GUI updates.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void Update(InventoryGui __instance)
        {
            KindleSalvage.Guard(() => KindleSalvage.Hotkey(__instance));
        }
    }
}
