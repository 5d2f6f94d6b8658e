// Stand-in for FishNet's Multipass transport: several transports behind one, each connection given
// a Multipass-wide client id mapped to (transport index, that transport's id). Not the real FishNet.
using System.Collections.Generic;

#if IL2CPP
namespace Il2CppFishNet.Transporting.Multipass;
#else
namespace FishNet.Transporting.Multipass;
#endif

/// <summary>A transport made of transports; client ids start at 1 (0 is the host's own client).</summary>
public sealed class Multipass : Transport
{
    /// <summary>Where a Multipass client id lives.</summary>
    public struct TransportIdData
    {
        public int TransportIndex;
        public int TransportId;

        public TransportIdData(int transportIndex, int transportId)
        {
            TransportIndex = transportIndex;
            TransportId = transportId;
        }
    }

    public List<Transport> _transports = new List<Transport>();
    public Dictionary<int, TransportIdData> _multipassToTransport = new Dictionary<int, TransportIdData>();
    // Per transport index: that transport's id -> Multipass client id.
    readonly List<Dictionary<int, int>> _transportToMultipass = new List<Dictionary<int, int>>();
    int _nextId = 1;

    internal Multipass(params Transport[] transports)
    {
        foreach (var t in transports)
        {
            int index = _transports.Count;
            _transports.Add(t);
            _transportToMultipass.Add(new Dictionary<int, int>());
            t.RemoteConnectionStateChanged = args => OnRemoteConnectionState(index, args);
        }
    }

    /// <summary>The Multipass client id of a transport's connection id.</summary>
    public bool GetMultipassId(int transportIndex, int transportId, out int multipassId)
    {
        multipassId = -1;
        return transportIndex >= 0 && transportIndex < _transportToMultipass.Count &&
               _transportToMultipass[transportIndex].TryGetValue(transportId, out multipassId);
    }

    void OnRemoteConnectionState(int index, RemoteConnectionStateArgs args)
    {
        int id;
        if (args.ConnectionState == RemoteConnectionState.Started)
        {
            id = _nextId++;
            _transportToMultipass[index][args.ConnectionId] = id;
            _multipassToTransport[id] = new TransportIdData(index, args.ConnectionId);
        }
        else
        {
            // Unmapped before it is reported, so whoever hears Stopped finds the id already gone.
            if (!GetMultipassId(index, args.ConnectionId, out id)) return;
            _transportToMultipass[index].Remove(args.ConnectionId);
            _multipassToTransport.Remove(id);
        }
        RemoteConnectionStateChanged?.Invoke(new RemoteConnectionStateArgs(args.ConnectionState, id, index));
    }

    internal override void StartServer()
    {
        _nextId = 1;
        foreach (var t in _transports) t.StartServer();
    }

    internal override void StopServer()
    {
        foreach (var t in _transports) t.StopServer();
    }

    internal override bool StopConnection(int connectionId) =>
        _multipassToTransport.TryGetValue(connectionId, out var data) &&
        _transports[data.TransportIndex].StopConnection(data.TransportId);
}
