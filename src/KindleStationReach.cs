/*
 * Gives the local player extra reach at crafting stations. A postfix on InUseDistance rechecks any
 * failed test against the station's use distance multiplied by a setting. Initialize and Shutdown
 * add and remove that single patch.
 */
using HarmonyLib;
using UnityEngine;
using ZalraRia.Kindle.Config;

namespace ZalraRia.Kindle.Runtime
{
    /// <summary>Widens the use distance of crafting stations.</summary>
    public static class KindleStationReach
    {
        private static KindleConfig settings;
        private static Harmony patches;

        public static void Initialize(KindleConfig config)
        {
            // Shutting down first prevents a second Harmony patch on repeated Initialize calls.
            Shutdown();
            settings = config;
            patches = new Harmony("com.cyribex.kindle.stationreach");
            patches.CreateClassProcessor(typeof(DistancePatch)).Patch();
        }

        public static void Shutdown()
        {
            if (patches != null) { patches.UnpatchSelf(); }
            patches = null;
            settings = null;
        }

        private static float Multiplier
        {
            get
            {
                // 1 means no widening, which is used when the settings are missing or gameplay is
                // not available.
                if (settings == null || !Plugin.GameplayAvailable) { return 1f; }
                return settings.Get<float>(KindleSettings.Stations.UseDistance);
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "InUseDistance")]
        private static class DistancePatch
        {
            [HarmonyPostfix]
            private static void Postfix(CraftingStation __instance, Humanoid human, ref bool __result)
            {
                // Only the local player, and only when the stock check failed.
                if (__result || __instance == null || human == null || human != Player.m_localPlayer) { return; }
                try
                {
                    // Only false results are revisited, so a multiplier of 1 or below can never
                    // shrink the reach.
                    float extra = KindleStationReach.Multiplier;
                    if (extra > 1f)
                    {
                        // Uses a strict straight-line test. Example: a use distance of 4 with a
                        // multiplier of 2.5 reaches up to 10 m, not including 10 m itself.
                        __result = Vector3.Distance(human.transform.position, __instance.transform.position)
                            < __instance.m_useDistance * extra;
                    }
                }
                catch (System.Exception ex) { KindleSalvage.Warn("Station use distance: " + ex.GetType().Name + ": " + ex.Message); }
            }
        }
    }
}
