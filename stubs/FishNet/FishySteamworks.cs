// Stand-in for FishySteamworks' transport (FishNet over Steam networking) and its two-way map. Not
// the real FishySteamworks.
using System.Collections.Generic;

#if IL2CPP
namespace Il2CppFishySteamworks;
#else
namespace FishySteamworks;
#endif

/// <summary>The Steam transport: a client limit and, while the server runs, its server socket.</summary>
public sealed class FishySteamworks : Transport
{
    /// <summary>The client limit the server socket starts with.</summary>
    public ushort _maximumClients = 4;

    /// <summary>The server socket; null while the server is not started.</summary>
    public ServerSocket _server;

    internal override void StartServer()
    {
        if (_server == null) _server = new ServerSocket(this, _maximumClients);
    }

    internal override void StopServer()
    {
        _server?.CloseAll();
        _server = null;
    }

    internal override bool StopConnection(int connectionId) => _server?.Close(connectionId) ?? false;

    internal void Report(RemoteConnectionState state, int connectionId) =>
        RemoteConnectionStateChanged?.Invoke(new RemoteConnectionStateArgs(state, connectionId, 0));
}

/// <summary>A map kept both ways: First key -> value, Second value -> key.</summary>
public sealed class BidirectionalDictionary<TKey, TValue>
{
    public Dictionary<TKey, TValue> First { get; } = new Dictionary<TKey, TValue>();
    public Dictionary<TValue, TKey> Second { get; } = new Dictionary<TValue, TKey>();

    internal void Add(TKey key, TValue value)
    {
        First[key] = value;
        Second[value] = key;
    }

    internal void RemoveSecond(TValue value)
    {
        if (Second.TryGetValue(value, out var key)) First.Remove(key);
        Second.Remove(value);
    }
}
