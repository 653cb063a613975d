using ZalraRia.Cyribex.Crucible;
using System;
using ZalraRia.Kindle.Runtime.Salvage;

namespace ZalraRia.Kindle.Runtime
{
    /// <summary>
    /// Publishes whether the salvage tab is active as a capability that other
    /// mods can query through a delegate.
    /// </summary>
    public static class SalvageTabCapability
    {
        public const string Id = "cyribex.crafting.salvage_tab";

        public static readonly Version ContractVersion = new Version(1, 0);
        public static bool Active { get; internal set; }

        /// <summary>
        /// Reads Active on every call, so callers see later changes without re-querying the
        /// capability.
        /// </summary>
        public static readonly Func<bool> Provider = () => Active;

        /// <summary>
        /// Ids and contract version form the public contract; renaming an id or changing the
        /// version breaks mods that look it up.
        /// </summary>
        public static void Register(ProductRegistration registration)
        {
            if (registration == null)
                throw new ArgumentNullException("registration");
            registration.AddCapability(Id, ContractVersion, Provider);
        }
    }

    /// <summary>
    /// Publishes the salvage check and the salvage action for an item as
    /// capabilities that other mods can invoke through delegates.
    /// </summary>
    public static class SalvageStackCapability
    {
        public const string CanId = "cyribex.crafting.salvage_can";
        public const string ItemId = "cyribex.crafting.salvage_item";

        public static readonly Version ContractVersion = new Version(1, 0);

        /// <summary>
        /// Takes object so callers need no reference to game types; anything but item data answers
        /// false.
        /// </summary>
        public static readonly Func<object, bool> Can = (item) =>
        {
            ItemDrop.ItemData data = item as ItemDrop.ItemData;
            return data != null && SalvageActions.CanSalvage(data);
        };

        /// <summary>
        /// Either argument having the wrong type returns false instead of throwing.
        /// </summary>
        public static readonly Func<object, object, bool> Salvage = (player, item) =>
        {
            Player salvager = player as Player;
            if (salvager == null) return false;
            ItemDrop.ItemData data = item as ItemDrop.ItemData;
            return data != null && SalvageActions.Salvage(salvager, data);
        };

        public static void Register(ProductRegistration registration)
        {
            if (registration == null)
                throw new ArgumentNullException("registration");
            registration.AddCapability(CanId, ContractVersion, Can);
            registration.AddCapability(ItemId, ContractVersion, Salvage);
        }
    }
}
