// Stand-in for FishNet's InstanceFinder: the way to the running network manager's parts. The object
// graph is built and driven by StandIn.Net. Not the real FishNet.
#if IL2CPP
namespace Il2CppFishNet;
#else
namespace FishNet;
#endif

/// <summary>Finds the network manager's server, client and transport managers.</summary>
public static class InstanceFinder
{
    public static NetworkManager NetworkManager => NetworkManager.Current;
    public static ServerManager ServerManager => NetworkManager?.ServerManager;
    public static ClientManager ClientManager => NetworkManager?.ClientManager;
    public static TransportManager TransportManager => NetworkManager?.TransportManager;

    /// <summary>True while the server is started (this machine hosts).</summary>
    public static bool IsServer => ServerManager?.Started ?? false;
}
