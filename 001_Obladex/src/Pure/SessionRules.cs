/*
 * Maps the network flags to one SessionKind, then answers two questions about that kind: whether
 * this process owns the world and whether it has a player of its own.
 */
namespace Obladex.Pure
{
    #region session state

    // Which online mode the session is in.
    public enum SessionKind
    {
        None,
        SinglePlayer,
        Host,
        Client,
        DedicatedServer
    }

    public static class SessionRules
    {
        // No network is None, a process that is not the server is a Client, a headless server
        // is a DedicatedServer, and any other server is a Host when open, else SinglePlayer.
        public static SessionKind Decide(bool hasNetwork, bool isServer, bool openServer, bool headless)
        {
            // Checks run in order, so hasNetwork false gives None even when isServer is true.
            // headless outranks openServer, so a headless open server is a DedicatedServer.
            if (!hasNetwork)
            {
                return SessionKind.None;
            }
            if (!isServer)
            {
                return SessionKind.Client;
            }
            if (headless)
            {
                return SessionKind.DedicatedServer;
            }
            return openServer ? SessionKind.Host : SessionKind.SinglePlayer;
        }

        // True when this process owns the world: single player, host and dedicated server.
        public static bool IsServer(SessionKind kind)
        {
            // None and Client both give false.
            return kind == SessionKind.SinglePlayer || kind == SessionKind.Host || kind == SessionKind.DedicatedServer;
        }

        // True when this process has a player of its own: single player, host and client.
        // False on a dedicated server.
        public static bool HasLocalPlayer(SessionKind kind)
        {
            return kind == SessionKind.SinglePlayer || kind == SessionKind.Host || kind == SessionKind.Client;
        }
    }
    #endregion
}
