using System;
using System.Collections.Generic;
using BiggerLobbies.Utils;
using FishNet;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.NPCs.Behaviour;
using ScheduleOne.ObjectScripts;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Host-only postfixes that push pot moisture, and growth when a plant is present, to clients
    /// after a Botanist waters, after a time skip, and every PlantSyncMinutes in-game minutes.
    /// </summary>
    public static class GrowSyncFix
    {
        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<int> _minutes;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("PlantSyncEnabled", true,
                "Plant sync enabled",
                "As host, send pot water level and growth progress to clients so everyone sees the same values.");
            _minutes = cat.CreateEntry("PlantSyncMinutes", 30,
                "Plant resync interval (in-game minutes)", null);
        }

        private static bool Server
        {
            get
            {
                // This is false before Init, while disabled, and if reading the setting or FishNet
                // throws, so no patch sends anything then.
                try { return _enabled != null && _enabled.Value && InstanceFinder.IsServer; }
                catch { return false; }
            }
        }

        private static void PushMoisture(ScheduleOne.Growing.GrowContainer c)
        {
            if (c == null) return;
            c.SetMoistureData_Client(null, c._currentMoistureAmount);
        }

        // After a Botanist waters a pot, push the result.
        [HarmonyPatch(typeof(WaterPotBehaviour), nameof(WaterPotBehaviour.OnActionSuccess))]
        private static class WaterPotPatch
        {
            private static void Postfix(WaterPotBehaviour __instance)
            {
                if (!Server) return;
                try { PushMoisture(__instance._growContainer); }
                catch (Exception e) { MelonLogger.Error($"Plant sync (botanist water) failed: {e}"); }
            }
        }

        // After a time skip (sleeping), push the recomputed moisture.
        [HarmonyPatch(typeof(ScheduleOne.Growing.GrowContainer), nameof(ScheduleOne.Growing.GrowContainer.OnTimeSkipped))]
        private static class TimeSkipPatch
        {
            private static void Postfix(ScheduleOne.Growing.GrowContainer __instance)
            {
                if (!Server) return;
                try { PushMoisture(__instance); }
                catch (Exception e) { MelonLogger.Error($"Plant sync (time skip) failed: {e}"); }
            }
        }

        // Resync every N in-game minutes.
        [HarmonyPatch(typeof(Pot), nameof(Pot.OnMinPass))]
        private static class MinPassPatch
        {
            /// <summary>
            /// Keyed by Unity instance id. Count is the minutes since the pot's last push, and
            /// LastTick is the real time of its last tick, used only for pruning.
            /// </summary>
            private static readonly Dictionary<int, (int Count, float LastTick)> Ticks = new();
            private static float _nextPrune;
            // Entries of pots that stopped ticking (destroyed or unloaded) are dropped once they
            // haven't been touched for this long.
            private const float PruneEvery = 5f * 60f;   // seconds

            private static void Postfix(Pot __instance)
            {
                if (!Server) return;
                int every = _minutes?.Value ?? 30;
                // Zero or less turns off only this periodic resync. Watering and time-skip pushes
                // still happen.
                if (every <= 0) return; // disabled
                try
                {
                    float now = Time.realtimeSinceStartup;
                    // Runs at most once per PruneEvery, on the first tick after the deadline.
                    // Every tick refreshes LastTick, so a pot that still ticks is never pruned.
                    if (now >= _nextPrune)
                    {
                        _nextPrune = now + PruneEvery;
                        var stale = new List<int>();
                        foreach (KeyValuePair<int, (int Count, float LastTick)> kv in Ticks)
                            if (now - kv.Value.LastTick > PruneEvery) stale.Add(kv.Key);
                        foreach (int k in stale) Ticks.Remove(k);
                    }

                    int key = __instance.GetInstanceID();
                    // A missing key gives the default (0, 0), so a new pot's first tick counts as
                    // 1.
                    Ticks.TryGetValue(key, out var t);
                    int next = t.Count + 1;
                    // Below the interval only the count moves. With every = 30 and id 10, the
                    // count restarts at 10 % 7 = 3, so the next push comes 27 minutes later.
                    // Clearing the sign bit keeps remainders for negative ids between 0 and 6.
                    if (next < every) { Ticks[key] = (next, now); return; }
                    // Restart the count at a small offset taken from the id, so pots don't all
                    // resync on the same minute.
                    Ticks[key] = ((key & int.MaxValue) % 7, now);

                    PushMoisture(__instance);
                    var plant = __instance.Plant;
                    if (plant != null) __instance.SetGrowthProgress_Client(plant.NormalizedGrowthProgress);
                }
                catch (Exception e) { MelonLogger.Error($"Plant sync (resync) failed: {e}"); }
            }
        }
    }
}
