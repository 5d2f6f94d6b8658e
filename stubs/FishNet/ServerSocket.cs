// Stand-in for FishySteamworks' server socket: accepts Steam peers up to a limit and maps each one's
// SteamID and Steam connection handle to a connection id. Not the real FishySteamworks.
using System.Linq;

#if IL2CPP
namespace Il2CppFishySteamworks.Server;
#else
namespace FishySteamworks.Server;
#endif

/// <summary>The listening side of the Steam transport; connection ids start at 0.</summary>
public sealed class ServerSocket
{
    readonly FishySteamworks _transport;
    int _maximumClients;
    int _nextId;

    public BidirectionalDictionary<CSteamID, int> _steamIds = new BidirectionalDictionary<CSteamID, int>();
    public BidirectionalDictionary<HSteamNetConnection, int> _steamConnections = new BidirectionalDictionary<HSteamNetConnection, int>();

    internal ServerSocket(FishySteamworks transport, int maximumClients)
    {
        _transport = transport;
        _maximumClients = maximumClients;
    }

    public int GetMaximumClients() => _maximumClients;

    /// <summary>Peers already connected stay; new ones are refused while the count is at the limit.</summary>
    public void SetMaximumClients(int value) => _maximumClients = value < 0 ? 0 : value;

    /// <summary>A Steam peer connects: its connection id, or -1 when the socket is full or the peer is already connected.</summary>
    internal int Accept(CSteamID peer)
    {
        if (_steamIds.First.Count >= _maximumClients || _steamIds.First.ContainsKey(peer)) return -1;
        int id = _nextId++;
        _steamIds.Add(peer, id);
        _steamConnections.Add(StandIn.Steam.OpenConnection(peer.m_SteamID), id);
        _transport.Report(RemoteConnectionState.Started, id);
        return id;
    }

    /// <summary>Closes a connection: it is unmapped, then reported Stopped.</summary>
    internal bool Close(int connectionId)
    {
        if (!_steamIds.Second.ContainsKey(connectionId)) return false;
        _steamIds.RemoveSecond(connectionId);
        if (_steamConnections.Second.TryGetValue(connectionId, out var handle)) StandIn.Steam.CloseConnection(handle);
        _steamConnections.RemoveSecond(connectionId);
        _transport.Report(RemoteConnectionState.Stopped, connectionId);
        return true;
    }

    internal void CloseAll()
    {
        foreach (var id in _steamIds.Second.Keys.ToArray()) Close(id);
    }
}
