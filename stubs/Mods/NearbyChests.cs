// Stand-in for a storage mod's chest finder: every chest (Container with an inventory) within reach of the player.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn.Mods
{
    internal static class NearbyChests
    {
        /// <summary>Metres from the player to a chest's position.</summary>
        internal const float Range = 20f;

        internal static List<Container> Around(Player player)
        {
            var result = new List<Container>();
            if (!player) return result;
            foreach (Container chest in Object.FindObjectsOfType<Container>())
                if (chest.GetInventory() != null && Vector3.Distance(chest.transform.position, player.transform.position) <= Range)
                    result.Add(chest);
            return result;
        }
    }
}
