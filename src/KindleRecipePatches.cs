/*
 * Connects the game's inventory crafting panel to KindleRecipes by forwarding the InventoryGui
 * instance from its panel, list, gamepad and hide methods. All calls except the gamepad one run
 * inside KindleRecipes.Guard. A separate patch blocks player movement input while a text field has
 * focus.
 */
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;

namespace ZalraRia.Kindle.Runtime {
    [HarmonyPatch]
    internal static class KindleRecipePatches {
        /// <summary>
        /// KindleRecipes.Prepare runs twice: before the original at first priority, and again in
        /// the postfix after the game's own panel update.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prepare(InventoryGui __instance) { KindleRecipes.Guard(() => KindleRecipes.Prepare(__instance)); }

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel"), HarmonyPostfix]
        static void Prepared(InventoryGui __instance) { KindleRecipes.Guard(() => KindleRecipes.Prepare(__instance)); }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"), HarmonyPostfix]
        static void Listed(InventoryGui __instance) { KindleRecipes.Guard(() => KindleRecipes.Apply(__instance)); }

        /// <summary>
        /// Returning false makes Harmony skip the game's gamepad handling. This call is not wrapped
        /// in Guard, so its exceptions propagate.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput"), HarmonyPrefix]
        static bool Pad(InventoryGui __instance) { return KindleRecipes.Gamepad(__instance); }

        [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPostfix]
        static void Closed() { KindleRecipes.Guard(KindleRecipes.Closed); }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class TypingStill {
        [HarmonyPostfix]
        static void Postfix(ref bool __result) {
            // No movement input while a text field has focus.
            if (__result && KitTextField.AnyFocused) __result = false;
        }
    }
}
