// Stand-in for FishNet's NetworkManager: holds the server, client and transport managers and wires
// the transport's connection events to the server manager. Not the real FishNet.
#if IL2CPP
namespace Il2CppFishNet.Managing;
#else
namespace FishNet.Managing;
#endif

/// <summary>The one network manager; StandIn.Net builds a fresh one on Reset.</summary>
public sealed class NetworkManager
{
    internal static NetworkManager Current;

    public ServerManager ServerManager { get; }
    public ClientManager ClientManager { get; }
    public TransportManager TransportManager { get; }

    internal NetworkManager(Transport transport)
    {
        ServerManager = new ServerManager(this);
        ClientManager = new ClientManager();
        TransportManager = new TransportManager { Transport = transport };
        // FishNet's server manager hears of every remote connection through this method.
        transport.RemoteConnectionStateChanged = ServerManager.Transport_OnRemoteConnectionState;
    }
}
