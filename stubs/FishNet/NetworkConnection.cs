// Stand-in for FishNet's NetworkConnection: one client as the server sees it. Not the real FishNet.
#if IL2CPP
namespace Il2CppFishNet.Connection;
#else
namespace FishNet.Connection;
#endif

/// <summary>A client connection: its id, whether it is live, local and authenticated.</summary>
public sealed class NetworkConnection
{
    // The server this connection belongs to (a Reset builds a new one; old connections stay dead).
    readonly ServerManager _server;

    internal NetworkConnection(ServerManager server, int clientId, bool isLocalClient)
    {
        _server = server;
        ClientId = clientId;
        IsLocalClient = isLocalClient;
        IsActive = true;
    }

    public int ClientId { get; }

    /// <summary>True until the connection is dropped.</summary>
    public bool IsActive { get; internal set; }

    /// <summary>The host's own client.</summary>
    public bool IsLocalClient { get; }

    /// <summary>Set by the game's authenticator (the game stand-in) once the client passed; the host's own client starts authenticated.</summary>
    public bool Authenticated { get; internal set; }

    /// <summary>
    /// Drops the client: it leaves ServerManager.Clients, the transport forgets it and
    /// Transport_OnRemoteConnectionState(Stopped) runs. Nothing is queued for sending, so
    /// <paramref name="immediately"/> makes no difference.
    /// </summary>
    public void Disconnect(bool immediately)
    {
        if (!IsActive) return;
        _server.Kick(this);
    }
}
