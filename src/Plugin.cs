/*
 * Registers Kindle with Crucible, binds config and text in Awake, then in Start decides whether to
 * step aside. Salvage always starts; the crafting modules start only when Kindle has not stepped
 * aside and a UI exists. Update ticks config and text once Ready is set. After Start it also ticks
 * the reference import, the one-time step-aside notice and salvage, and it ticks the crafting
 * modules only while gameplay is available. Shutdown runs when Awake or Start fails and on
 * destroy, and it clears the static state that other classes read.
 */
using System;
using UnityEngine;
using BepInEx;
using Jotunn.Utils;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Kindle.Runtime.Salvage;
using CrucibleRegistryPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Kindle.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.32")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.kindle";
        public const string Name = "Kindle";
        public const string Version = "0.1.25";
        public const string Family = "Forge";

        /// <summary>
        /// Set at the end of a successful Awake; cleared by Shutdown, which also stops Start and
        /// Update.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool SteppedAside { get; private set; }
        /// <summary>Gameplay modules may exist only while this is true; config binding and refusal notices may not.</summary>
        public static bool GameplayAvailable { get { ConfigBlockReason reason; return Ready && !SteppedAside && CyribexAuthority.ProductActive(Guid, out reason); } }
        public static bool AllowsUi { get; private set; }
        public static KindleConfig Settings { get; private set; }

        private ProductRegistration registration;
        /// <summary>
        /// Read by KindleText.Notice to route notices; cleared before the registration is disposed.
        /// </summary>
        internal static ProductRegistration Source { get; private set; }
        private CyribexLog log;
        private KindleReferenceImport referenceImport;
        private bool started;

        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            try
            {
                // Throwing here lands in the catch below, so no registration is attempted.
                if (!CrucibleRegistryPlugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                registration = CrucibleRegistryPlugin.Services.Register(new ProductMetadata(
                    Guid, Name, new Version(Version),
                    new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.SelectedClientMayUse, Family));
                Source = registration;
                AllowsUi = CyribexHeadless.AllowsUi;
                Settings = KindleConfig.Bind(Config, log);
                KindleText.Initialize(Info.Metadata, Logger);
                referenceImport = new KindleReferenceImport(Config, Settings, log);
                SalvageTabCapability.Register(registration);
                SalvageStackCapability.Register(registration);
                Ready = true;
                log.Info(AllowsUi
                    ? "Kindle registered; crafting modules start after plugin discovery."
                    : "Kindle registered on a headless process; no UI is created.");
            }
            catch (Exception error)
            {
                // Shutdown runs before logging and tolerates fields Awake never set, because each
                // step checks for null or catches its own exception.
                Shutdown();
                log.Error("Kindle initialization rejected: " + error);
            }
        }

        private void Start()
        {
            // Start does nothing after a failed Awake, since Shutdown has cleared Ready and
            // Settings.
            if (!Ready || Settings == null || registration == null || log == null) return;
            try
            {
                // Salvage is initialized whether or not Kindle steps aside; only the UI crafting
                // modules depend on this result.
                SteppedAside = KindleReferenceImport.DeclareAndYield();
                KindleSalvage.Initialize(Config, registration, message => log.Warning(message));
                if (!SteppedAside && AllowsUi)
                {
                    KindleRecipes.Initialize(Settings, log);
                    KindleBatch.Initialize(Settings, log);
                    KindleTracker.Initialize(Settings, log);
                    KindleCarts.Initialize(Settings, log);
                    KindleVirtualStation.Initialize(Settings);
                    KindleStationReach.Initialize(Settings);
                    KindleRepair.Initialize();
                    // Links the recipe list to the tracker so recipes can toggle and query tracked
                    // state.
                    KindleRecipes.ToggleTracking = KindleTracker.Toggle;
                    KindleRecipes.IsTracked = KindleTracker.IsTracked;
                    // Paired with the removal at the top of Shutdown; removing a handler that was
                    // never added has no effect.
                    Localization.OnLanguageChange += Relabel;
                }
                started = true;
            }
            catch (Exception error)
            {
                log.Error("Kindle modules rejected: " + error.GetType().Name + ": " + error.Message);
                Shutdown();
            }
        }

        /// <summary>
        /// -1 means no step-aside notice has been shown; Shutdown resets it.
        /// </summary>
        private long noticedSession = -1L;

        private void Update()
        {
            if (!Ready) return;
            // Config and text tick before the started check, so they run between Awake and Start.
            if (Settings != null) Settings.Tick(Time.unscaledTime);
            KindleText.Tick();
            if (!started) return;

            // The reference import learns each frame whether gameplay is currently available.
            if (referenceImport != null) referenceImport.Tick(GameplayAvailable);

            // Once per session generation, while the inventory is open.
            if (SteppedAside && AllowsUi && InventoryGui.IsVisible() && MessageHud.instance != null
                && noticedSession != CrucibleRegistryPlugin.Session.Generation)
            {
                // Stored before the message is shown. Example: after showing it for generation 3,
                // nothing more appears until Generation changes.
                noticedSession = CrucibleRegistryPlugin.Session.Generation;
                var yielded = CyribexStepAside.Decide(Guid).Present;
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    KindleText.Format("step_aside", string.Join(", ",
                        System.Linq.Enumerable.Select(yielded, s => s.Name))));
            }

            // Salvage ticks even when Kindle has stepped aside.
            KindleSalvage.Tick();

            // The same guard as GameplayAvailable plus a UI, so crafting modules never tick on a
            // headless process or after stepping aside.
            if (!GameplayAvailable || !AllowsUi) return;
            KindleRecipes.Tick();
            KindleBatch.Tick();
            KindleTracker.Tick();
            KindleCarts.Tick();
            KindleVirtualStation.Tick();
        }

        private void Relabel()
        {
            if (!GameplayAvailable || !AllowsUi) return;
            try
            {
                // Salvage is ticked before the relabel so it is current when the labels change.
                KindleSalvage.Tick();
                KindleRecipes.Relabel();
                KindleTracker.Relabel();
            }
            catch (Exception error)
            {
                // A language flip must not become an exception frame.
                if (log != null) log.Warning("Kindle language refresh: " + error.GetType().Name + ": " + error.Message);
            }
        }

        private void OnDestroy() { Shutdown(); }

        private void Shutdown()
        {
            // Unsubscribed first so a language change during teardown cannot call Relabel on
            // modules being shut down.
            Localization.OnLanguageChange -= Relabel;
            Ready = false;
            started = false;
            noticedSession = -1L;
            // Each teardown has its own try, so one failing module does not skip the rest; text
            // shuts down last.
            foreach (Action teardown in new Action[]
            {
                KindleRepair.Shutdown, KindleRecipes.Shutdown, KindleBatch.Shutdown, KindleTracker.Shutdown, KindleCarts.Shutdown,
                KindleVirtualStation.Shutdown, KindleStationReach.Shutdown, KindleSalvage.Shutdown,
                KindleText.Shutdown
            })
                try { teardown(); } catch (Exception error) { if (log != null) log.Warning("Kindle teardown: " + error.GetType().Name); }
            if (referenceImport != null) referenceImport.Dispose();
            referenceImport = null;
            if (Settings != null) Settings.Shutdown();
            Settings = null;
            Source = null;
            // Disposed last, after Source is cleared and every module has shut down.
            if (registration != null) registration.Dispose();
            registration = null;
            // Reset so GameplayAvailable and the next Start begin from the default.
            SteppedAside = false;
        }
    }
}
