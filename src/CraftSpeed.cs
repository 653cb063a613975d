using UnityEngine;
using ZalraRia.Kindle.Config;
using ZalraRia.Kindle.Core;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime
{
    // ============================================================
    //  CraftSpeed.cs - crafting timers scaled by the speed setting
    //
    //  The four durations of InventoryGui are remembered once and
    //  every change is computed from those values, so switching the
    //  feature off puts the game's own values back.
    // ============================================================

    public static class CraftSpeed
    {
        // THE GAME'S OWN VALUES, remembered - not zero, not whatever a
        // run left behind.
        private static float craft = 2f;
        private static float multi = 6f;
        private static float upgrader = 8f;
        private static float perLevel = 1f;

        /// <summary>Baseline taken from the crafting window.</summary>
        public static void Remember(InventoryGui gui)
        {
            // Must run before Apply touches this window. Otherwise the scaled durations become the
            // baseline and each later Apply scales them again.
            craft = gui.m_craftDuration;
            multi = gui.m_multiCraftDuration;
            upgrader = gui.m_upgraderDuration;
            perLevel = gui.m_upgraderDurationPerLevel;
        }

        public static void Apply(InventoryGui gui)
        {
            // Both settings are read on every call, so a change takes effect on the next
            // UpdateRecipe with no reset needed.
            float speed = KindleBatch.Config.CraftSpeed;
            bool instant = KindleBatch.Config.InstantCrafting;

            // From the baseline, never the current field: lowering the
            // setting SPEEDS UP.
            gui.m_craftDuration = KindleCheats.CraftDuration(craft, speed, instant);
            gui.m_multiCraftDuration = KindleCheats.CraftDuration(multi, speed, instant);
            gui.m_upgraderDuration = KindleCheats.CraftDuration(upgrader, speed, instant);
            gui.m_upgraderDurationPerLevel = KindleCheats.CraftDuration(perLevel, speed, instant);
        }

        /// <summary>Off: the game's values.</summary>
        internal static void ApplySafe(InventoryGui gui)
        {
            // Writes the remembered values even if Apply never ran, which leaves an untouched
            // window as it was.
            gui.m_craftDuration = craft;
            gui.m_multiCraftDuration = multi;
            gui.m_upgraderDuration = upgrader;
            gui.m_upgraderDurationPerLevel = perLevel;
        }
    }
}
