// Stand-in for the game's ScheduleOne.Growing: a container's water level that drains with game time,
// and the plant growing in it while it is wet. The host runs the simulation; what clients were sent
// is recorded per client (the stand-in has no client machines). Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.Growing;
#else
namespace ScheduleOne.Growing;
#endif

/// <summary>Something that holds soil and water; its water level drains by one 720th each game minute.</summary>
public class GrowContainer : MonoBehaviour
{
    internal const float DrainPerMinute = 1f / 720f;

    /// <summary>Water level, 0 (dry) to 1 (full), as the host has it.</summary>
    public float _currentMoistureAmount;

    /// <summary>The level each client was last sent, by client id.</summary>
    [NonSerialized] internal readonly Dictionary<int, float> SentMoisture = new Dictionary<int, float>();

    /// <summary>The game skipped <paramref name="minutes"/> (sleep): the level drains for all of them at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTimeSkipped(int minutes)
    {
        if (minutes > 0) PassTime(minutes);
    }

    /// <summary>Sends the water level to one client, or to every client when <paramref name="conn"/> is null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoistureData_Client(NetworkConnection conn, float moisture)
    {
        foreach (var c in Clients(conn)) SentMoisture[c.ClientId] = moisture;
    }

    internal virtual void PassTime(int minutes) =>
        _currentMoistureAmount = Math.Max(0f, _currentMoistureAmount - DrainPerMinute * minutes);

    /// <summary>The remote clients a send reaches: the one given, or all logged-in ones.</summary>
    internal static IEnumerable<NetworkConnection> Clients(NetworkConnection conn)
    {
        if (conn != null) return conn.IsActive && !conn.IsLocalClient ? new[] { conn } : new NetworkConnection[0];
        var clients = InstanceFinder.ServerManager?.Clients;
        if (clients == null) return new NetworkConnection[0];
        return clients.Values.Where(c => c.IsActive && !c.IsLocalClient && c.Authenticated).ToList();
    }
}

/// <summary>A plant in a pot: it grows one 1440th per game minute in wet soil (a day from seed to harvest).</summary>
public class Plant : MonoBehaviour
{
    internal const float GrowthPerMinute = 1f / 1440f;

    public float NormalizedGrowthProgress { get; internal set; }
}
