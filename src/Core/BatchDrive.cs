// Drives the game's own multi-craft fields with the batch amount and puts the game's values back.
namespace ZalraRia.Kindle.Core
{
    public static class BatchDrive
    {
        private static InventoryGui owner;
        private static bool gameMulti;
        private static int gameAmount;
        private static bool driving;
        // The amount the last Craft press started with; 0 when none.
        private static int started;
        private static bool putBackAfterCraft;

        /// <summary>Takes a (new) crafting window; the one driven before gets its values back.</summary>
        public static void Remember(InventoryGui gui)
        {
            if (!ReferenceEquals(gui, owner)) Release(owner);
            owner = gui;
            started = 0;
            putBackAfterCraft = false;
        }

        /// <summary>Sets the game's multi-craft fields to the amount, first keeping the game's values.</summary>
        public static void Drive(InventoryGui gui, int amount)
        {
            if (!gui) return;
            if (!ReferenceEquals(gui, owner)) Remember(gui);
            if (!driving)
            {
                gameMulti = gui.m_multiCrafting;
                gameAmount = gui.m_multiCraftAmount;
                driving = true;
            }
            gui.m_multiCrafting = amount > 1;
            gui.m_multiCraftAmount = amount;
        }

        /// <summary>A press started a craft of this amount.</summary>
        public static void Started(InventoryGui gui, int amount)
        {
            if (ReferenceEquals(gui, owner)) started = amount;
        }

        /// <summary>
        /// Just before the game crafts: the craft makes the amount its press started with (else the
        /// amount driven), and the game's values come back once it is done.
        /// </summary>
        public static void Restore(InventoryGui gui)
        {
            if (!gui || !ReferenceEquals(gui, owner)) return;
            if (started > 0) Drive(gui, started);
            putBackAfterCraft = driving;
        }

        /// <summary>Puts the game's own values back.</summary>
        public static void Release(InventoryGui gui)
        {
            if (!driving || !ReferenceEquals(gui, owner)) return;
            driving = false;
            if (!gui) return;
            gui.m_multiCrafting = gameMulti;
            gui.m_multiCraftAmount = gameAmount;
        }

        /// <summary>Ends one press: after a craft the game's values go back; the pressed amount is dropped.</summary>
        public static void Forget()
        {
            if (putBackAfterCraft) Release(owner);
            putBackAfterCraft = false;
            started = 0;
        }
    }
}
