/*
 * Records which remote session this client is connected to, then reports that session's generation
 * only while the same connection, session id and world persist. Observe captures ZNet, the server
 * RPC and the session's id and world. CurrentGeneration rechecks that the captured network and RPC
 * are still the live ones and that authority is ready, and returns -1 when any check fails. If
 * Observe left the id blank, the first read that passes adopts the current session. A later change
 * of session id or world keeps returning -1 until Observe runs again.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using CrucibleRegistryPlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Kindle.Runtime
{
    internal sealed class KindleSyncReceipt
    {
        private ZNet network;
        private ZRpc server;
        private string epoch = "";
        private long world;

        internal void Observe()
        {
            network = ZNet.instance;
            // On a host, or when ZNet does not exist yet, server stays null, so CurrentGeneration
            // returns -1 until Observe runs again.
            server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
            epoch = "";
            world = 0L;
            // Fields stay cleared on a host, a dropped connection, an unready registry or a world id
            // not yet assigned, and the first read of CurrentGeneration then adopts the session.
            if (server == null || server.IsConnected() == false || CrucibleRegistryPlugin.IsReady == false) return;
            SessionSnapshot session = CrucibleRegistryPlugin.Session;
            if (session.Role != SessionRole.Remote || string.IsNullOrEmpty(session.SessionId) || session.WorldId == 0L) return;
            epoch = session.SessionId;
            world = session.WorldId;
        }

        internal long CurrentGeneration
        {
            get
            {
                // Reference comparisons catch a replaced ZNet or a reconnect that produced a new
                // server RPC since Observe.
                if (CrucibleRegistryPlugin.IsReady == false
                    || network == null
                    || server == null
                    || server.IsConnected() == false
                    || network != ZNet.instance
                    || network.IsServer()
                    || server != network.GetServerRPC()) return -1L;
                SessionSnapshot session = CrucibleRegistryPlugin.Session;
                if (session.Role != SessionRole.Remote
                    || session.AuthorityReady == false
                    || session.WorldId == 0L
                    || string.IsNullOrEmpty(session.SessionId)) return -1L;
                if (epoch.Length == 0)
                {
                    epoch = session.SessionId;
                    world = session.WorldId;
                }
                // Example: captured "A" with world 7; the session is now "B" with world 7, so the
                // result is -1 even though Generation is valid.
                return epoch == session.SessionId && world == session.WorldId ? session.Generation : -1L;
            }
        }
    }
}
