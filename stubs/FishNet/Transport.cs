// Stand-in for FishNet's transport layer types: the abstract Transport and the remote connection
// state it reports. Not the real FishNet.
using System;

#if IL2CPP
namespace Il2CppFishNet.Transporting;
#else
namespace FishNet.Transporting;
#endif

/// <summary>A way of moving the network's data; reports remote connections to whoever holds it.</summary>
#if IL2CPP
public abstract class Transport : Il2CppSystem.Object
#else
public abstract class Transport
#endif
{
    /// <summary>Set by the holder (the network manager, or a Multipass for its entries).</summary>
    internal Action<RemoteConnectionStateArgs> RemoteConnectionStateChanged;

    internal abstract void StartServer();

    /// <summary>Closes every connection (each reported Stopped), then stops listening.</summary>
    internal abstract void StopServer();

    /// <summary>Closes one of this transport's connections; it is then reported Stopped. False if unknown.</summary>
    internal abstract bool StopConnection(int connectionId);
}

/// <summary>Whether a remote connection started or stopped.</summary>
public enum RemoteConnectionState
{
    Stopped = 0,
    Started = 1,
}

/// <summary>A remote connection's change, with its id at the reporting transport.</summary>
public struct RemoteConnectionStateArgs
{
    public RemoteConnectionState ConnectionState;
    public int ConnectionId;
    public int TransportIndex;

    public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
    {
        ConnectionState = connectionState;
        ConnectionId = connectionId;
        TransportIndex = transportIndex;
    }
}
