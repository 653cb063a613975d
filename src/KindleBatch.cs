using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Kindle.Core;
using ZalraRia.Kindle.Config;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Kindle.Runtime
{
    // ============================================================
    //  KindleBatch.cs - multi-craft with the number typed
    //
    //  InventoryGui.UpdateRecipe is the lifecycle owner. A stepper
    //  shares the Craft row: the button is inset to make room for it
    //  and its offsets are put back when the feature is off.
    // ============================================================

    public static class KindleBatch
    {
        internal static KindleConfig Config;
        internal static int InventoryChanges;

        private static CyribexLog log;
        private static Harmony patches;
        private static InventoryGui owner;
        private static KitStepper stepper;
        // Just the Craft row.
        private static RectTransform craft;
        private static Vector2 originalMin, originalMax;
        private static float trim;
        private static bool laidOut;

        // Caption height plus padding so the caption fits at any size.
        private const float CaptionPadding = 12f;
        private const float MinRowHeight = 30f;

        public static bool Active
        {
            get
            {
                // The Unity objects use their bool conversion, so a destroyed player or network
                // instance counts as absent.
                return Config != null && Plugin.GameplayAvailable && Plugin.AllowsUi
                    && Player.m_localPlayer
                    && ZNet.instance;
            }
        }

        public static int Amount { get { return BatchAmount.Value; } }
        public static bool Shown { get { return stepper != null && stepper.Shown; } }

        public static int NextCraft(InventoryGui gui, Player player)
        {
            // Without a window or player the answer is a single item.
            if (!gui || !player)
            {
                return 1;
            }
            return BatchAmount.NextCraft(gui, player);
        }

        public static void Initialize(KindleConfig config, CyribexLog logger)
        {
            // Shutdown first, so a second Initialize neither patches twice nor keeps a stepper or
            // window from the earlier run.
            Shutdown();
            Config = config;
            log = logger;
            patches = new Harmony("com.cyribex.kindle.batch");
            patches.CreateClassProcessor(typeof(KindleBatchPatches)).Patch();
            // The window may already exist when this loads; its Awake postfix then never fires, so
            // it is remembered here.
            if (InventoryGui.instance)
            {
                Remember(InventoryGui.instance);
            }
        }

        internal static void Guard(Action action)
        {
            try
            {
                // No exception leaves Guard, so a failure here never propagates into the game
                // method that called the patch. It is only logged when a logger is set.
                action();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Warning("Batch crafting: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        internal static void Remember(InventoryGui gui)
        {
            // The old stepper hangs under the previous window's button, so it is destroyed before
            // a new owner is taken.
            ClearUi();
            owner = gui;
            BatchDrive.Remember(gui);
            // The baseline BEFORE anything changes it - and again on a
            // new window, where the fields are fresh.
            CraftSpeed.Remember(gui);
            BatchAmount.Reset();
        }

        internal static void BeforeRecipe(InventoryGui gui, Player player)
        {
            if (owner != gui)
            {
                Remember(gui);
            }

            if (!Active)
            {
                BatchDrive.Release(gui);
                // OFF must RESTORE the game's values, or the timer stays
                // where the last run left it.
                CraftSpeed.ApplySafe(gui);
                return;
            }

            // The timer before DoCrafting reads it. Recomputed from the
            // BASELINE: lowering the setting SPEEDS UP.
            CraftSpeed.Apply(gui);

            // The timer setting applies even when the batch amount does not.
            if (!BatchAmount.Applies(gui, player))
            {
                BatchDrive.Release(gui);
                return;
            }

            // Follow runs before Drive so the amount driven is the one fitted to the current
            // recipe.
            BatchAmount.Follow(player, gui.m_selectedRecipe.Recipe);
            BatchDrive.Drive(gui, BatchAmount.Value);
        }

        internal static void Refresh(InventoryGui gui, Player player)
        {
            if (!Active)
            {
                // OFF: the Craft row gets its own layout back.
                RestoreCraft();
                return;
            }
            if (owner != gui)
            {
                Remember(gui);
            }

            // Built once per window; ClearUi nulls it for the next one. The offsets are captured
            // before any inset so RestoreCraft can put them back exactly.
            if (stepper == null && gui.m_craftButton)
            {
                craft = gui.m_craftButton.transform as RectTransform;
                originalMin = craft.offsetMin;
                originalMax = craft.offsetMax;
                float native = craft.rect.height;
                float height = RowHeight(craft, native);
                // Trim splits the height difference between top and bottom. Native 40 and height
                // 30 give 5 on each side, keeping the row centred.
                trim = (native - height) * 0.5f;

                stepper = KitStepper.Create(
                    craft.parent as RectTransform, "Kindle_batch", Vector2.zero,
                    height: height, min: 1, max: 9999);
                if (stepper == null)
                {
                    // Craft is kept but the stepper stays null, so the next Refresh tries to build
                    // it again.
                    return;
                }
                stepper.Changed += BatchAmount.Set;
            }

            // Hidden while a craft is running, which is when the timer is 0 or more.
            bool shown = BatchAmount.Applies(gui, player) && gui.m_craftTimer < 0f;
            Show(shown);
            if (!shown || stepper == null)
            {
                return;
            }

            bool valid = gui.m_selectedRecipe.Recipe;
            // With no recipe selected the limit is 1.
            int limit = valid ? BatchAmount.Limit(player, gui.m_selectedRecipe.Recipe) : 1;
            stepper.Follow(limit);
            stepper.Set(BatchAmount.Value);
            // Matches the stepper's minimum of 1.
            stepper.Less.interactable = valid && BatchAmount.Value > 1;
            stepper.More.interactable = valid && BatchAmount.CanStepUp(player);
            stepper.Field.SetUsable(valid);
            // Pad steps only on the craft group.
            stepper.PadSteps = ZInput.IsGamepadActive() && gui.m_activeGroup == 3;

            // The caption is put back HERE.
            if (valid)
            {
                TMP_Text caption = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
                if (caption != null)
                {
                    caption.text = Localization.instance.Localize("$inventory_craftbutton");
                }
            }
        }

        /// <summary>Native row, or the text's own height when smaller, so
        /// the amounts stay readable.</summary>
        private static float RowHeight(RectTransform button, float native)
        {
            TMP_Text caption = button.GetComponentInChildren<TMP_Text>(true);
            float textSize = caption == null ? 0f : caption.fontSize;
            // Font 24 wants 36; a font below 18 still gets the 30 minimum.
            float wanted = Mathf.Max(MinRowHeight, textSize + CaptionPadding);
            // A height of 0 or less means the row has no size yet, so the wanted height is used
            // alone.
            return native > 0f ? Mathf.Min(wanted, native) : wanted;
        }

        private static void Show(bool show)
        {
            if (stepper == null || !craft)
            {
                return;
            }

            // The Craft button is inset by the stepper's width while it shows.
            float inset = show ? stepper.Root.sizeDelta.x + 6f : 0f;
            Vector2 min = new Vector2(originalMin.x + inset, originalMin.y + (show ? trim : 0f));
            Vector2 max = new Vector2(originalMax.x, originalMax.y - (show ? trim : 0f));
            // These are written only when they differ, since this runs on every UpdateRecipe.
            if (craft.offsetMin != min) { craft.offsetMin = min; }
            if (craft.offsetMax != max) { craft.offsetMax = max; }
            // Tells RestoreCraft there is an inset to undo.
            laidOut = true;

            RectTransform row = stepper.Root;
            // The stepper takes the button's anchors with a bottom-left pivot at the button's
            // original left edge. It fills the space the inset frees and matches the trimmed
            // height.
            row.anchorMin = row.anchorMax = craft.anchorMin;
            row.pivot = new Vector2(0f, 0f);
            row.anchoredPosition = new Vector2(originalMin.x, originalMin.y + trim);
            row.sizeDelta = new Vector2(row.sizeDelta.x, craft.rect.height);
            stepper.Show(show);
        }

        /// <summary>The game's offsets back, so the button is not left
        /// narrower for the rest of the session.</summary>
        private static void RestoreCraft()
        {
            // Without laidOut the saved offsets may never have been captured, so nothing is
            // written.
            if (laidOut && craft)
            {
                craft.offsetMin = originalMin;
                craft.offsetMax = originalMax;
            }
            laidOut = false;
            if (stepper != null)
            {
                stepper.Show(false);
            }
        }

        public static void Tick()
        {
            if (!Active)
            {
                RestoreCraft();
                return;
            }
            // A window not yet handed over is picked up here.
            if (owner != InventoryGui.instance && InventoryGui.instance)
            {
                Guard(delegate { Remember(InventoryGui.instance); });
            }
        }

        private static void ClearUi()
        {
            RestoreCraft();
            if (stepper != null)
            {
                stepper.Destroy();
            }
            stepper = null;
            craft = null;
            trim = 0f;
        }

        public static void Shutdown()
        {
            // A destroyed window is skipped, but the rest of the teardown still runs.
            if (owner)
            {
                BatchDrive.Release(owner);
                // OFF must RESTORE the game's values, or the timer stays
                // where the last run left it.
                CraftSpeed.ApplySafe(owner);
            }
            ClearUi();
            owner = null;
            BatchDrive.Forget();
            BatchAmount.Reset();
            if (patches != null)
            {
                // Removes only the patches made under this Harmony id.
                patches.UnpatchSelf();
            }
            patches = null;
            Config = null;
            log = null;
        }
    }
}
