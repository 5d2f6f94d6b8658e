// Stand-in for FishNet's ClientManager: this machine's own client connection. Not the real FishNet.
#if IL2CPP
namespace Il2CppFishNet.Managing.Client;
#else
namespace FishNet.Managing.Client;
#endif

/// <summary>The local client: its connection while the host's server runs.</summary>
public sealed class ClientManager
{
    /// <summary>The local client's connection to its own server; null when not started.</summary>
    public NetworkConnection Connection { get; internal set; }
}
