// Stand-in for a chest-storage mod: offers the nearby chests' items and taking one of them, as Crucible capabilities.
using System;
using System.Collections.Generic;
using BepInEx;
using ZalraRia.Cyribex.Crucible;

namespace StandIn.Mods
{
    [BepInPlugin(Guid, "Stand-in Chest Storage", "1.0.0")]
    [BepInDependency("com.cyribex.crucible", "0.3.32")]
    public sealed class ChestStoragePlugin : BaseUnityPlugin
    {
        public const string Guid = "standin.chests";
        /// <summary>Answers of the take: taken (and delivered), pending, not there, given up.</summary>
        private const int Taken = 0, NotThere = 2, GivenUp = 3;

        private ProductRegistration registration;

        private void Awake()
        {
            if (!Plugin.IsReady) { Logger.LogError("Crucible is not ready; chest capabilities are not offered."); return; }
            registration = Plugin.Services.Register(new ProductMetadata(Guid, "Stand-in Chest Storage", new Version(1, 0, 0),
                new Version(1, 0), new Version(1, 0), MultiplayerPolicy.SelectedClientMayUse, "Storage"));
            registration.AddCapability("meadworks.storage.chest_items", new Version(1, 0), (Func<IReadOnlyList<Tuple<object, object>>>)Items);
            registration.AddCapability("meadworks.storage.chest_take", new Version(1, 0), (Func<object, object, Action, int>)Take);
        }

        private void OnDestroy() { registration?.Dispose(); registration = null; }

        /// <summary>(chest, item) for every item in every chest near the local player.</summary>
        private static IReadOnlyList<Tuple<object, object>> Items()
        {
            var result = new List<Tuple<object, object>>();
            foreach (Container chest in NearbyChests.Around(Player.m_localPlayer))
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    result.Add(Tuple.Create<object, object>(chest, item));
            return result;
        }

        /// <summary>Removes the whole stack from the chest, then hands it over through deliver.</summary>
        private static int Take(object chest, object item, Action deliver)
        {
            if (!(chest is Container container) || !container || !(item is ItemDrop.ItemData data) || deliver == null
                || !NearbyChests.Around(Player.m_localPlayer).Contains(container)) return GivenUp;
            if (!container.GetInventory().RemoveItem(data)) return NotThere;
            deliver();
            return Taken;
        }
    }
}
