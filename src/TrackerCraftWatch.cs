/*
 * Patches InventoryGui.DoCrafting to notice when the local player completes a tracked recipe. The
 * prefix records the recipe, quality, upgrader flag, craft count and the inventory's current count
 * of the output at that quality, passing them as Harmony state. The postfix recounts and reports
 * to KindleTracker.Crafted only if the count rose.
 */
using HarmonyLib;

namespace ZalraRia.Kindle.Runtime;

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class TrackerCraftWatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(InventoryGui __instance, Player player, out Watch __state)
    {
        __state = null;
        Recipe recipe = __instance.m_craftRecipe;

        if (!KindleTracker.Active ||
            player != Player.m_localPlayer ||
            !recipe ||
            !recipe.m_item)
        {
            return;
        }

        // With no item being upgraded the craft is quality 1; upgrading a quality 2 item targets
        // quality 3.
        int quality = __instance.m_craftUpgradeItem == null
            ? 1
            : __instance.m_craftUpgradeItem.m_quality + 1;
        CraftingStation station = player.GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;

        if (!KindleTracker.Settings.Get(Config.KindleSettings.Tracker.Enabled) ||
            !KindleTracker.IsTracked(recipe, quality, upgrader))
        {
            return;
        }

        // Multi-crafting counts only for new items; an upgrade always counts as one craft.
        __state = new Watch
        {
            Actor = player,
            Recipe = recipe,
            Quality = quality,
            Upgrader = upgrader,
            Crafts = __instance.m_craftUpgradeItem == null && __instance.m_multiCrafting
                ? __instance.m_multiCraftAmount
                : 1,
            Before = player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name, quality, false)
        };
    }

    [HarmonyPostfix]
    private static void Postfix(Player player, Watch __state)
    {
        if (__state == null ||
            player != __state.Actor ||
            player != Player.m_localPlayer)
        {
            return;
        }

        int after = player.GetInventory().CountItems(
            __state.Recipe.m_item.m_itemData.m_shared.m_name,
            __state.Quality,
            false
        );

        // A count that did not rise, such as after a failed or cancelled craft, reports nothing.
        if (after > __state.Before)
            KindleTracker.Crafted(__state.Recipe, __state.Quality, __state.Crafts, __state.Upgrader);
    }

    internal sealed class Watch
    {
        internal Player Actor;
        internal Recipe Recipe;
        internal int Quality;
        internal int Crafts;
        internal int Before;
        internal bool Upgrader;
    }
}
