// Stand-in for Crucible's config authority: who decides a setting's value in the current session, by scope and role.
namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, ServerAuthoritative, Cheat, Shared, Client }

    public enum ConfigValueSource
    {
        /// <summary>This machine's own file decides (solo, host, or a local setting).</summary>
        Local,
        /// <summary>A remote client reads the server's value.</summary>
        Server,
        /// <summary>A dedicated server's file decides; never produced here (the stand-in has no dedicated server).</summary>
        FileServer,
        /// <summary>A remote client reads the value the server synchronized through a shared binding.</summary>
        Synchronized,
        /// <summary>A cheat in a session without cheats: its safe value holds.</summary>
        CheatLocked,
        /// <summary>Crucible is not ready or the product is not registered.</summary>
        Refused
    }

    public enum ConfigBlockReason { None, NotReady, NotRegistered }

    public readonly struct AuthorityDecision
    {
        public AuthorityDecision(bool allowed, bool requiresServerAmendment, ConfigValueSource source)
        {
            Allowed = allowed; RequiresServerAmendment = requiresServerAmendment; Source = source;
        }

        /// <summary>This machine may use (and change) the value.</summary>
        public bool Allowed { get; }
        /// <summary>A change would have to be made by the server.</summary>
        public bool RequiresServerAmendment { get; }
        public ConfigValueSource Source { get; }
    }

    public static class CyribexAuthority
    {
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.NotReady
                : !Plugin.Services.IsRegistered(productId) ? ConfigBlockReason.NotRegistered
                : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }

        /// <summary>
        /// Local: always this machine. ServerAuthoritative and Shared: solo and host decide from
        /// their file; a remote client reads the server's (synchronized) value and may not change it.
        /// Cheat: this machine's value only where the session allows cheats. Client: the client's own
        /// value, except that a change that requires the host is refused on a remote client.
        /// </summary>
        public static AuthorityDecision Decide(string productId, ConfigScope scope, bool requiresHost = false, bool synchronizedBinding = false)
        {
            if (!ProductActive(productId, out _)) return new AuthorityDecision(false, false, ConfigValueSource.Refused);
            SessionSnapshot session = Plugin.Session;
            bool remote = session.Role == SessionRole.Remote;
            switch (scope)
            {
                case ConfigScope.Local:
                    return new AuthorityDecision(true, false, ConfigValueSource.Local);
                case ConfigScope.ServerAuthoritative:
                case ConfigScope.Shared:
                    if (!remote) return new AuthorityDecision(true, false, ConfigValueSource.Local);
                    return new AuthorityDecision(false, true, scope == ConfigScope.Shared || synchronizedBinding
                        ? ConfigValueSource.Synchronized : ConfigValueSource.Server);
                case ConfigScope.Cheat:
                    return session.CheatsAllowed
                        ? new AuthorityDecision(true, false, ConfigValueSource.Local)
                        : new AuthorityDecision(false, false, ConfigValueSource.CheatLocked);
                default:
                    return remote && requiresHost
                        ? new AuthorityDecision(false, true, ConfigValueSource.Server)
                        : new AuthorityDecision(true, false, ConfigValueSource.Local);
            }
        }
    }
}
