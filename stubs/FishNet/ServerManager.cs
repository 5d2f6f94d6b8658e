// Stand-in for FishNet's ServerManager: the server's started state and its client connections,
// added and removed as the transport reports remote connections. Not the real FishNet.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppFishNet.Managing.Server;
#else
namespace FishNet.Managing.Server;
#endif

/// <summary>The server side: which clients are connected, by client id.</summary>
public sealed class ServerManager
{
    readonly NetworkManager _manager;

    internal ServerManager(NetworkManager manager) { _manager = manager; }

    /// <summary>Connected clients by client id, the host's own local client included.</summary>
#if IL2CPP
    public Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> Clients { get; } = new Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection>();
#else
    public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
#endif

    public bool Started { get; internal set; }

    /// <summary>
    /// The transport reports that a remote connection started (a client joins Clients) or stopped
    /// (it leaves Clients and is no longer active). StandIn.Net.ConnectionChanged then tells the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Transport_OnRemoteConnectionState(RemoteConnectionStateArgs args)
    {
        if (args.ConnectionState == RemoteConnectionState.Started)
        {
            if (!Started || Clients.ContainsKey(args.ConnectionId)) return;
            var conn = new NetworkConnection(this, args.ConnectionId, false);
            Clients[args.ConnectionId] = conn;
            StandIn.Net.Raise(conn, true);
        }
        else
        {
            if (!Clients.TryGetValue(args.ConnectionId, out var conn)) return;
            Clients.Remove(args.ConnectionId);
            conn.IsActive = false;
            conn.Authenticated = false;
            StandIn.Net.Raise(conn, false);
        }
    }

    /// <summary>Drops a client: the local one directly, a remote one by closing it at the transport (which reports Stopped).</summary>
    internal void Kick(NetworkConnection conn)
    {
        if (conn.IsLocalClient)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.IsActive = false;
            conn.Authenticated = false;
            if (_manager.ClientManager.Connection == conn) _manager.ClientManager.Connection = null;
            StandIn.Net.Raise(conn, false);
            return;
        }
        _manager.TransportManager.Transport?.StopConnection(conn.ClientId);
    }
}
