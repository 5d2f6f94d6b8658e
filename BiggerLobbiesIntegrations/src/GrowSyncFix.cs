using System;
using System.Collections.Generic;
using BiggerLobbies.Utils;
using Il2CppFishNet;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using MelonLoader;
using HarmonyLib;
using UnityEngine;

namespace BiggerLobbies.Integrations;

// Plant state should be host-authoritative, but two SERVER-ONLY code paths change a plant
// without ever batching it to clients: a botanist watering a pot, and sleeping through the
// night (Pot.OnMinPass, which drains moisture and grows the plant while players sleep).
// Client MoistureSlider reads the synced value, so it flickers between the host's value
// and a frozen local one.
//
// Fix: replay those two writes through their stock *_Client collectors so the diff batches
// and they reach every client. The value is already computed on the server, so the clients
// apply exactly what the host has. No-op on a host-only world.
public static class GrowSyncFix
{
    static MelonPreferences_Entry<bool> _enabled;
    static MelonPreferences_Entry<int> _minutes;

    public static void Init(MelonPreferences_Category cat)
    {
        _enabled = cat.CreateEntry("PlantSyncEnabled", true,
            "Plant sync enabled", "As host, send pot water level and growth progress to clients so everyone sees the same values.");
        _minutes = cat.CreateEntry("PlantSyncMinutes", 30,
            "Plant resync interval (in-game minutes)");
    }

    static bool Server
    {
        get
        {
            // False before Init, when the preference is off, on clients, or if the check throws.
            try { return _enabled != null && _enabled.Value && InstanceFinder.IsServer; }
            catch { return false; }
        }
    }

    // Send the host's current moisture to every client.
    static void PushMoisture(GrowContainer c)
    {
        if (c == null) return;
        // Sends the host's stored value as is; nothing is recomputed for the clients.
        c.SetMoistureData_Client(null, c._currentMoistureAmount);
    }

    // Botanist waters a pot: replay the write after the action resolves.
    [HarmonyPatch(typeof(WaterPotBehaviour), nameof(WaterPotBehaviour.OnActionSuccess))]
    static class WaterPotPatch
    {
        static void Postfix(WaterPotBehaviour __instance)
        {
            if (!Server) return;
            try { PushMoisture(__instance._growContainer); }
            catch (Exception ex) { MelonLogger.Error($"Plant sync (botanist water) failed: {ex}"); }
        }
    }

    // Time skip (sleeping): resend the moisture the host computed, so every client holds
    // exactly what the host has.
    [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.OnTimeSkipped))]
    static class TimeSkipPatch
    {
        static void Postfix(GrowContainer __instance)
        {
            if (!Server) return;
            try { PushMoisture(__instance); }
            catch (Exception ex) { MelonLogger.Error($"Plant sync (time skip) failed: {ex}"); }
        }
    }

    // Sleeping keeps plants growing. Resend moisture and growth progress per pot every
    // N in-game minutes.
    [HarmonyPatch(typeof(Pot), nameof(Pot.OnMinPass))]
    static class MinPassPatch
    {
        // Prune stale per-pot entries periodically (removed pots stop ticking).
        static float _nextPrune;
        const float PruneEvery = 300f;
        // OnMinPass fires every in-game minute, but the sync only runs every N minutes:
        // count per pot and run the work once per N.
        readonly static Dictionary<int, (int Count, float LastTick)> Ticks = new();
        static void Postfix(Pot __instance)
        {
            if (!Server) return;
            // Default 30 in-game minutes. Zero or a negative value turns the periodic resync off.
            int every = _minutes?.Value ?? 30;
            if (every <= 0) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                if (now >= _nextPrune)
                {
                    _nextPrune = now + PruneEvery;
                    var dead = new List<int>();
                    // Drops counters not touched for more than 300 s, for example pots that were
                    // removed. This pass runs at most every 300 s.
                    foreach (var k in Ticks) if (now - k.Value.LastTick > PruneEvery) dead.Add(k.Key);
                    foreach (var k in dead) Ticks.Remove(k);
                }
                var id = __instance.GetInstanceID();
                // An unknown pot gets the default (0, 0), so its first tick counts as 1.
                Ticks.TryGetValue(id, out var t);
                int next = t.Count + 1;
                // With every = 30, ticks 1 to 29 only count and the 30th sends.
                if (next < every) { Ticks[id] = (next, now); return; } // no-op ticks: no work
                // Stagger: not every pot hits the threshold on the same tick.
                Ticks[id] = ((id & int.MaxValue) % 7, now);
                PushMoisture(__instance);
                var plant = __instance.Plant; // resync from the live plant
                // An empty pot has no plant, so only moisture is sent.
                if (plant != null) __instance.SetGrowthProgress_Client(plant.NormalizedGrowthProgress);
            }
            catch (Exception ex) { MelonLogger.Error($"Plant sync (resync) failed: {ex}"); }
        }
    }
}
