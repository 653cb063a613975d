/*
 * Remembers the last crafting station the local player used, by its network id, and on a
 * configured key press opens the crafting inventory against that station from wherever the player
 * is. Initialize installs two Harmony patches: a postfix on SetCraftingStation records the station
 * id, and a prefix on InUseDistance reports the opened station as in range for the local player.
 * Tick must run each frame to watch the key and to drop the active station when the player moves
 * on or the feature is switched off. Shutdown removes the patches and clears all shared state.
 */
using BepInEx.Configuration;
using ZalraRia.Kindle.Config;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime
{
    /// <summary>Keeps one crafting station usable from farther away while the inventory is open.</summary>
    public static class KindleVirtualStation
    {
        private static KindleConfig settings;
        private static Harmony patches;
        /// <summary>
        /// Station opened by this class, the only one DistancePatch overrides.
        /// </summary>
        private static CraftingStation active;
        internal static bool Enabled => Plugin.GameplayAvailable && settings != null &&
                                               settings.Get(KindleSettings.VirtualWorkbench.Enabled);

        public static void Initialize(KindleConfig config)
        {
            // Shutting down first keeps a repeated Initialize from stacking a second patch set or
            // keeping a stale station.
            Shutdown();
            settings = config;
            patches = new Harmony("com.cyribex.kindle.virtualstation");
            patches.CreateClassProcessor(typeof(RememberPatch)).Patch();
            patches.CreateClassProcessor(typeof(DistancePatch)).Patch();
        }

        public static void Shutdown()
        {
            Release(true);
            patches?.UnpatchSelf();
            patches = null;
            settings = null;
            remembered = ZDOID.None;
        }

        public static void Tick()
        {
            if (settings == null) return;
            var player = Player.m_localPlayer;
            if (active)
            {
                // If the player left the station some other way it is only forgotten, but if the
                // setting goes off mid-use the station is closed and the inventory hidden.
                if (!player || player.GetCurrentCraftingStation() != active) active = null;
                else if (!Enabled) Release(true);
            }
            // Pressing the key while the inventory is already visible does nothing.
            if (!player || InventoryGui.IsVisible() || !CyribexInput.Allows(InputContext.Gameplay) ||
                !settings.Shortcut(KindleSettings.VirtualWorkbench.Key).IsDown()) return;
            if (!Enabled) player.Message(MessageHud.MessageType.Center, KindleText.Text("virtualoff"));
            else Open(player);
        }

        private static void Open(Player player)
        {
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.InPlaceMode()) return;
            var station = Find(remembered);
            if (!station)
            {
                player.Message(MessageHud.MessageType.Center, KindleText.Text("virtualnone"));
                return;
            }
            if (!station.CheckUsable(player, true)) return;
            // Set before SetCraftingStation so RememberPatch sees station == active and skips it,
            // and DistancePatch keeps it in range.
            active = station;
            player.SetCraftingStation(station);
            InventoryGui.instance.Show(null, 3);
        }

        private static CraftingStation Find(ZDOID id)
        {
            // A station is found only while its object is loaded in the scene.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var instance = ZNetScene.instance.FindInstance(id);
            return instance ? instance.GetComponentInChildren<CraftingStation>() : null;
        }

        private static void Release(bool close)
        {
            var player = Player.m_localPlayer;
            // Closes only if the player still uses that station, leaving a normally chosen one
            // alone.
            if (close && active && player && player.GetCurrentCraftingStation() == active)
            {
                player.SetCraftingStation(null);
                if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            }
            active = null;
        }

        private static ZDOID remembered = ZDOID.None;

        [HarmonyPatch(typeof(Player), nameof(Player.SetCraftingStation))]
        private static class RememberPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, CraftingStation station)
            {
                // Errors are logged and swallowed so they never break the game's own call.
                try
                {
                    // Ignores other players, a cleared station, the virtually opened one and
                    // carts, so the id changes only at a fixed station.
                    if (__instance != Player.m_localPlayer || !station || station == active || KindleCarts.IsCart(station)) return;
                    var view = station.GetComponentInParent<ZNetView>();
                    var zdo = view && view.IsValid() ? view.GetZDO() : null;
                    if (zdo != null) remembered = zdo.m_uid;
                }
                catch (System.Exception e) { KindleSalvage.Warn("Virtual Workbench: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.InUseDistance))]
        private static class DistancePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(CraftingStation __instance, Humanoid human, ref bool __result)
            {
                // Returning true runs the normal distance check; otherwise the result is forced in
                // range and the original is skipped.
                if (active == null || __instance != active || human != Player.m_localPlayer || !Enabled) return true;
                __result = true;
                return false;
            }
        }
    }
}
