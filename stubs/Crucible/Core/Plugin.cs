// Stand-in for Crucible's framework plug-in (com.cyribex.crucible): product registry, capabilities by id and version, and the session.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.32")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static SessionSnapshot session = new SessionSnapshot(SessionRole.Solo, 0L, "", false, 0L);

        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; } = new CrucibleServices();
        public static SessionSnapshot Session => session;

        /// <summary>
        /// Host: the game's part. Sets the session this process is in; the generation moves when the
        /// role, the world or the session id changes, and with it the server's values are dropped.
        /// </summary>
        public static void SetSession(SessionRole role, long worldId, string sessionId, bool cheatsAllowed)
        {
            SessionSnapshot old = session;
            bool moved = old.Role != role || old.WorldId != worldId || old.SessionId != sessionId;
            session = new SessionSnapshot(role, worldId, sessionId, cheatsAllowed,
                moved ? old.Generation + 1 : old.Generation);
            if (moved) CyribexConfig.ClearServerValues();
            CyribexBlockedOptions.Refresh();
        }

        private void Awake() { IsReady = true; }
        private void OnDestroy() { IsReady = false; }
    }

    public enum SessionRole { Solo, Host, Remote }

    /// <summary>One immutable view of the session; read it again for a later state.</summary>
    public sealed class SessionSnapshot
    {
        internal SessionSnapshot(SessionRole role, long worldId, string sessionId, bool cheatsAllowed, long generation)
        {
            Role = role; WorldId = worldId; SessionId = sessionId; CheatsAllowed = cheatsAllowed; Generation = generation;
        }

        public SessionRole Role { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        /// <summary>The authority's values are known: the stand-in's server answers at once.</summary>
        public bool AuthorityReady => true;
        public bool CheatsAllowed { get; }
        public long Generation { get; }
    }

    public enum MultiplayerPolicy { SelectedClientMayUse }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version clientMinimum, Version serverMinimum,
            MultiplayerPolicy policy, string family) { Id = id; }

        public string Id { get; }
    }

    /// <summary>What <see cref="Plugin.Services"/> offers: registration, capabilities and step-aside declarations.</summary>
    public sealed class CrucibleServices
    {
        private readonly List<ProductRegistration> products = new List<ProductRegistration>();

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        /// <summary>One active registration per product id; it holds until disposed.</summary>
        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
            lock (products)
            {
                if (products.Any(p => p.Metadata.Id == metadata.Id))
                    throw new InvalidOperationException("Product already registered: " + metadata.Id);
                var registration = new ProductRegistration(this, metadata);
                products.Add(registration);
                return registration;
            }
        }

        internal bool IsRegistered(string productId)
        {
            lock (products) return products.Any(p => p.Metadata.Id == productId);
        }

        internal void Release(ProductRegistration registration)
        {
            lock (products) products.Remove(registration);
            Capabilities.RemoveOwner(registration);
        }
    }

    public sealed class ProductRegistration : IDisposable
    {
        private readonly CrucibleServices services;
        private bool disposed;

        internal ProductRegistration(CrucibleServices services, ProductMetadata metadata)
        {
            this.services = services;
            Metadata = metadata;
        }

        public ProductMetadata Metadata { get; }
        public bool IsActive => !disposed && Plugin.IsReady;

        /// <summary>Offers a provider to every mod under an id and contract version, until this registration is disposed.</summary>
        public void AddCapability(string id, Version version, object provider)
        {
            services.Capabilities.Add(this, id, version, provider);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            services.Release(this);
        }
    }

    public sealed class CapabilityRegistry
    {
        private sealed class Entry
        {
            internal ProductRegistration Owner;
            internal string Id;
            internal Version Version;
            internal object Provider;
        }

        private readonly List<Entry> entries = new List<Entry>();

        internal void Add(ProductRegistration owner, string id, Version version, object provider)
        {
            lock (entries)
            {
                if (entries.Any(e => e.Id == id && e.Version == version))
                    throw new InvalidOperationException("Capability already offered: " + id + " " + version);
                entries.Add(new Entry { Owner = owner, Id = id, Version = version, Provider = provider });
            }
        }

        internal void RemoveOwner(ProductRegistration owner)
        {
            lock (entries) entries.RemoveAll(e => e.Owner == owner);
        }

        internal bool Has(string id)
        {
            lock (entries) return entries.Any(e => e.Id == id);
        }

        /// <summary>
        /// The newest provider under the id whose contract is compatible with the one asked for
        /// (same major, minor at least as high) and whose provider has the asked type.
        /// </summary>
        public bool TryResolve<T>(string id, Version version, out T provider)
        {
            provider = default(T);
            Entry best = null;
            lock (entries)
                foreach (Entry e in entries)
                    if (e.Id == id && e.Version.Major == version.Major && e.Version.Minor >= version.Minor
                        && e.Provider is T && (best == null || e.Version > best.Version))
                        best = e;
            if (best == null) return false;
            provider = (T)best.Provider;
            return true;
        }
    }

    /// <summary>A capability a caller reads by id and contract version; absent while no registry or no provider.</summary>
    public sealed class CapabilityLink<T>
    {
        private readonly string id;
        private readonly Version version;

        public CapabilityLink(string id, Version version)
        {
            this.id = id;
            this.version = version;
        }

        public bool TryGet(CapabilityRegistry registry, out T provider)
        {
            provider = default(T);
            return registry != null && registry.TryResolve(id, version, out provider);
        }
    }

    /// <summary>Whether some mod has claimed a feature: a capability is registered under the feature's id.</summary>
    public sealed class FeatureLink
    {
        private readonly string featureId;

        public FeatureLink(string featureId) { this.featureId = featureId; }

        public bool On(CapabilityRegistry registry) => registry != null && registry.Has(featureId);
    }
}
