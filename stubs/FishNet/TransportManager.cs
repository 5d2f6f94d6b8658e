// Stand-in for FishNet's TransportManager: which transport the network uses. Not the real FishNet.
#if IL2CPP
namespace Il2CppFishNet.Managing.Transporting;
#else
namespace FishNet.Managing.Transporting;
#endif

/// <summary>Holds the network's transport (a Multipass by default, as in the game).</summary>
public sealed class TransportManager
{
    public Transport Transport;
}
