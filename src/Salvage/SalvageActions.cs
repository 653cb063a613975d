using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Salvaging an item from the player's own inventory: the checks, the question, the take and
    /// the delivery.
    /// </summary>
    public static class SalvageActions
    {
        /// <summary>
        /// As the Salvage button: no blocker, something comes back, and an item of the player's
        /// own has room for its returns.
        /// </summary>
        public static bool CanSalvage(ItemDrop.ItemData item)
        {
            if (WhyNot(item) != null) return false;
            List<SalvageReturn> returns = Returns(item);
            Inventory own = Player.m_localPlayer.GetInventory();
            return returns.Count > 0 && (!own.ContainsItem(item) || SalvageInventory.Fits(own, item, returns));
        }

        public static string WhyNot(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            return SalvageRules.Blocker(player, item, player != null ? player.GetInventory() : null);
        }

        /// <summary>
        /// The recipe's share for this item, then its socketed gems (each with its chance).
        /// </summary>
        public static List<SalvageReturn> Returns(ItemDrop.ItemData item)
        {
            Recipe recipe = item != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            List<SalvageReturn> returns = SalvageReturns.Compute(recipe, item);
            SalvageGemLink.AddGems(item, returns);
            return returns;
        }

        /// <summary>
        /// Asks before salvaging; a blocked item gets its reason instead of the question. Crucible's
        /// dialog when it answers, the game's yes/no popup otherwise.
        /// </summary>
        public static void Ask(Player player, ItemDrop.ItemData item, Inventory source, Action yes)
        {
            string blocker = SalvageRules.Blocker(player, item, source);
            if (blocker != null)
            {
                Messages.Center(blocker);
                return;
            }
            string topic = SalvageWords.Salvage;
            string question = Fill(SalvageWords.Ask, Named(item));
            if (Plugin.Source != null && KitDialogs.Confirm(Plugin.Source, topic, question, yes) != null) return;
            if (!UnifiedPopup.IsAvailable()) return;
            UnifiedPopup.Push(new YesNoPopup(topic, question, () => { UnifiedPopup.Pop(); yes(); }, UnifiedPopup.Pop));
        }

        public static void Confirm(Player player, ItemDrop.ItemData item, Action afterwards)
        {
            if (player == null) return;
            Ask(player, item, player.GetInventory(), () =>
            {
                if (Salvage(player, item) && afterwards != null) afterwards();
            });
        }

        /// <summary>
        /// Every check again (this also runs as the question's answer), then the item leaves the
        /// inventory and the rolled returns arrive; what does not fit lands at the player's feet.
        /// </summary>
        public static bool Salvage(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;
            Inventory inventory = player.GetInventory();
            string blocker = SalvageRules.Blocker(player, item, inventory);
            if (blocker == null && !inventory.ContainsItem(item)) blocker = SalvageWords.Cannot;
            List<SalvageReturn> returns = blocker == null ? Returns(item) : null;
            if (blocker == null && returns.Count == 0) blocker = SalvageWords.Nothing;
            if (blocker == null && !SalvageInventory.Fits(inventory, item, returns)) blocker = SalvageWords.NoFit;
            if (blocker != null)
            {
                Messages.Center(blocker);
                return false;
            }
            List<SalvageReturn> rolled = SalvageRuneLink.Roll(returns);
            int lostGems = SalvageGemLink.Lost(item, rolled);
            // Summarised while the item is still whole.
            string summary = Summary(item, rolled);
            if (!inventory.RemoveItem(item)) return false;
            SalvageChests.Deliver(player, rolled);
            SalvageGemLink.ReportLost(lostGems);
            Messages.TopLeft(summary);
            return true;
        }

        /// <summary>
        /// "Salvaged Bronze sword: 4 Bronze, 1 Wood" in the player's language.
        /// </summary>
        public static string Summary(ItemDrop.ItemData item, List<SalvageReturn> returns)
        {
            string list = returns == null || returns.Count == 0
                ? SalvageWords.Nothing
                : string.Join(", ", returns.Select(r => r.Amount + " " + KitLocalize.Text(r.Name)));
            return Fill(SalvageWords.Done, Named(item), list);
        }

        public static string Percent(float chance)
        {
            return Math.Round(chance * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        }

        private static string Named(ItemDrop.ItemData item)
        {
            return ItemNames.DisplayName(item) + (item != null && item.m_stack > 1 ? " ×" + item.m_stack : "");
        }

        /// <summary>
        /// A translation with broken placeholders shows as written rather than failing the salvage.
        /// </summary>
        private static string Fill(string text, params object[] arguments)
        {
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments); }
            catch (FormatException) { return text; }
        }
    }
}
