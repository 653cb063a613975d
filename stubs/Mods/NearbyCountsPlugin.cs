// Stand-in for a resource-count mod: counts an item in the player's inventory plus nearby chests, as Crucible's async resource capability.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Meadworks.Contracts;

namespace StandIn.Mods
{
    [BepInPlugin(Guid, "Stand-in Nearby Counts", "1.0.0")]
    [BepInDependency("com.cyribex.crucible", "0.3.32")]
    public sealed class NearbyCountsPlugin : BaseUnityPlugin, IAsyncResourceProvider
    {
        public const string Guid = "standin.nearbycounts";

        private ProductRegistration registration;

        private void Awake()
        {
            if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady) { Logger.LogError("Crucible is not ready; resource counts are not offered."); return; }
            registration = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(Guid, "Stand-in Nearby Counts", new Version(1, 0, 0),
                new Version(1, 0), new Version(1, 0), MultiplayerPolicy.SelectedClientMayUse, "Storage"));
            registration.AddCapability("meadworks.resources.async", new Version(2, 0), this);
        }

        private void OnDestroy() { registration?.Dispose(); registration = null; }

        /// <summary>
        /// Answers at once (a completed task) with the game's count by the item's name; -1 when the
        /// asker is not the local player or the prefab is no known item.
        /// </summary>
        public Task<int> GetAvailableAsync(AsyncResourceContext context, string prefab, CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested) return Task.FromCanceled<int>(cancellation);
            Player player = Player.m_localPlayer;
            if (!player || context == null || context.PlayerId != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)) return Task.FromResult(-1);
            GameObject found = ObjectDB.instance && prefab != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = found ? found.GetComponent<ItemDrop>() : null;
            if (!drop) return Task.FromResult(-1);
            string name = drop.m_itemData.m_shared.m_name;
            int count = player.GetInventory().CountItems(name);
            foreach (Container chest in NearbyChests.Around(player)) count += chest.GetInventory().CountItems(name);
            return Task.FromResult(count);
        }
    }
}
