// Stand-in for the game's ScheduleOne.ObjectScripts.Pot: a placed pot, a grow container that may
// hold a plant, ticking once per game minute. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.ObjectScripts;
#else
namespace ScheduleOne.ObjectScripts;
#endif

/// <summary>A pot: its water drains each game minute and its plant, if any, grows while it is wet.</summary>
public class Pot : GrowContainer
{
    /// <summary>The plant growing in the pot (on the child "Plant"), or null.</summary>
    public Plant Plant { get; internal set; }

    /// <summary>Growth progress each client was last sent, by client id.</summary>
    [NonSerialized] internal readonly Dictionary<int, float> SentGrowth = new Dictionary<int, float>();

    /// <summary>One game minute passed (the host's clock calls it). Nothing is sent to clients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        PassTime(1);
    }

    /// <summary>Sends the plant's growth progress to every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGrowthProgress_Client(float progress)
    {
        foreach (var c in Clients(null)) SentGrowth[c.ClientId] = progress;
    }

    internal override void PassTime(int minutes)
    {
        // The plant grows for the minutes the soil stayed wet.
        if (Plant != null)
        {
            float wet = Math.Min(minutes, _currentMoistureAmount / DrainPerMinute);
            Plant.NormalizedGrowthProgress = Math.Min(1f, Plant.NormalizedGrowthProgress + Plant.GrowthPerMinute * wet);
        }
        base.PassTime(minutes);
    }

    /// <summary>What a client that just joined is sent: the pot as it is now.</summary>
    internal void SyncTo(NetworkConnection conn)
    {
        SetMoistureData_Client(conn, _currentMoistureAmount);
        if (Plant != null && conn.IsActive && !conn.IsLocalClient) SentGrowth[conn.ClientId] = Plant.NormalizedGrowthProgress;
    }

    /// <summary>Places a pot in the active scene.</summary>
    internal static Pot Place(float moisture, bool planted, float growth)
    {
        var go = new GameObject("Pot");
        var pot = go.AddComponent<Pot>();
        pot._currentMoistureAmount = Math.Max(0f, Math.Min(1f, moisture));
        if (planted)
        {
            var plant = new GameObject("Plant");
            plant.transform.SetParent(go.transform, false);
            pot.Plant = plant.AddComponent<Plant>();
            pot.Plant.NormalizedGrowthProgress = Math.Max(0f, Math.Min(1f, growth));
        }
        return pot;
    }
}
