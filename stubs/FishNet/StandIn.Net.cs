// Host-facing controls of the FishNet/FishySteamworks stand-in (not part of FishNet): start and
// stop the host's server, let a Steam user connect, and tell the game stand-in when connections
// start or stop.
using System;
#if IL2CPP
using SteamTransport = Il2CppFishySteamworks.FishySteamworks;
#else
using SteamTransport = FishySteamworks.FishySteamworks;
#endif

namespace StandIn;

/// <summary>The game's network: a Multipass holding the FishySteamworks transport, as the game sets it up.</summary>
public static class Net
{
    static ulong _localSteamId;

    static Net() => Reset();

    /// <summary>
    /// A connection started (true) or stopped (false): remote ones from
    /// ServerManager.Transport_OnRemoteConnectionState, the host's own client from StartServer/StopServer.
    /// The game stand-in listens here (spawn or remove the player, authenticate).
    /// </summary>
    public static event Action<NetworkConnection, bool> ConnectionChanged;

    internal static void Raise(NetworkConnection conn, bool started) => ConnectionChanged?.Invoke(conn, started);

    /// <summary>
    /// The host starts the server: IsServer turns true, the transport's server socket opens (limit =
    /// FishySteamworks._maximumClients) and the host's own client connects (client id 0, local,
    /// authenticated). Returns that connection. 0 means StandIn.Steam.LocalId.
    /// </summary>
    public static NetworkConnection StartServer(ulong localSteamId = 0)
    {
        var nm = NetworkManager.Current;
        if (nm.ServerManager.Started) return nm.ClientManager.Connection;

        _localSteamId = localSteamId != 0 ? localSteamId : Steam.LocalId;
        nm.TransportManager.Transport.StartServer();
        nm.ServerManager.Started = true;
        var local = new NetworkConnection(nm.ServerManager, 0, true) { Authenticated = true };
        nm.ServerManager.Clients[0] = local;
        nm.ClientManager.Connection = local;
        Raise(local, true);
        return local;
    }

    /// <summary>Every remote client is dropped (each reported Stopped), then the host's own client, then the server stops.</summary>
    public static void StopServer()
    {
        var nm = NetworkManager.Current;
        if (!nm.ServerManager.Started) return;
        nm.TransportManager.Transport.StopServer();
        nm.ClientManager.Connection?.Disconnect(true);
        nm.ServerManager.Clients.Clear();
        nm.ServerManager.Started = false;
    }

    /// <summary>
    /// A Steam user connects to the host's server: the socket maps their SteamID to a connection id,
    /// the Multipass maps that to a client id, and the server manager adds the client (reported
    /// Started). Null when the server is not started, the socket is full or they are already connected.
    /// Authentication is the game's part.
    /// </summary>
    public static NetworkConnection Connect(ulong steamId)
    {
        var nm = NetworkManager.Current;
        var socket = SteamTransportOf(nm)?._server;
        if (!nm.ServerManager.Started || socket == null) return null;
        int transportId = socket.Accept(new CSteamID(steamId));
        if (transportId < 0) return null;
        int clientId = transportId;
        if (nm.TransportManager.Transport is Multipass mp)
        {
            int index = mp._transports.IndexOf(SteamTransportOf(nm));
            if (!mp.GetMultipassId(index, transportId, out clientId)) return null;
        }
        return nm.ServerManager.Clients.TryGetValue(clientId, out var conn) ? conn : null;
    }

    public static NetworkConnection Connect(CSteamID steamId) => Connect(steamId.m_SteamID);

    /// <summary>The SteamID behind a connection as the transport knows it (the host's for its own client); 0 if unknown.</summary>
    public static ulong SteamIdOf(NetworkConnection conn)
    {
        if (conn == null || !conn.IsActive) return 0;
        if (conn.IsLocalClient) return _localSteamId;
        var nm = NetworkManager.Current;
        var socket = SteamTransportOf(nm)?._server;
        if (socket == null) return 0;
        int transportId = conn.ClientId;
        if (nm.TransportManager.Transport is Multipass mp)
        {
            if (!mp._multipassToTransport.TryGetValue(conn.ClientId, out var data)) return 0;
            transportId = data.TransportId;
        }
        return socket._steamIds.Second.TryGetValue(transportId, out var id) ? id.m_SteamID : 0;
    }

    /// <summary>Network reset: a new network manager (server stopped, no clients) with a fresh Multipass and Steam transport; no listeners.</summary>
    public static void Reset()
    {
        ConnectionChanged = null;
        _localSteamId = 0;
        NetworkManager.Current = new NetworkManager(new Multipass(new SteamTransport()));
    }

    static SteamTransport SteamTransportOf(NetworkManager nm)
    {
        var t = nm.TransportManager.Transport;
        if (t is Multipass mp)
        {
            foreach (var entry in mp._transports)
                if (entry is SteamTransport s) return s;
            return null;
        }
        return t as SteamTransport;
    }
}
