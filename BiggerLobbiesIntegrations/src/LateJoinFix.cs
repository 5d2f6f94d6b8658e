using System;
using BiggerLobbies.Utils;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using MelonLoader;
using HarmonyLib;
using UnityEngine;

namespace BiggerLobbies.Integrations;

// Late join (a world already loaded: NetworkInitialize_Late re-fires per join, and this is a
// host-authoritative online world, so it is the host's). Vanilla sets lobby data "ready" once
// when the world finishes loading; the message relay carries no history, so a later joiner
// never hears it and stays in the Steam lobby forever. On an established player join, wait
// two seconds and send the unchanged registration again: first the lobby data (a new
// joiner's entry watcher only reads it at its own entry, so it also picks up a joiner whose
// entry the vanilla gate dropped), then the relay copy for joiners already past that point.
// Idempotent for the game, which treats the same value as "unchanged".
public static class LateJoinFix
{
    static MelonPreferences_Entry<bool> _enabled;
    /// <summary>
    /// Reads true before Init. The patch below does nothing until Init has run.
    /// </summary>
    public static bool Enabled => _enabled?.Value ?? true;

    /// <summary>
    /// Far in the past, so the first re-send is held only by FirstDelay.
    /// </summary>
    static float _lastSend = -999f;
    static bool _pending;
    const float FirstDelay = 2f, MinSpacing = 5f;

    public static void Init(MelonPreferences_Category cat)
    {
        _enabled = cat.CreateEntry("LateJoinEnabled", true,
            "Late join enabled", "As host, let players join a game that has already started (re-sends the lobby 'ready' message when someone joins).");
    }

    // Patch the host-side handler directly: it only runs for players already in the lobby
    // (a new joiner's entry feeds OnLobbyEntered instead), and the host-authoritative save
    // means only the host's game is ever loaded, so this is the right gate.
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
    static class PlayerEnterOrLeavePatch
    {
        static void Postfix(SteamLobbyService __instance, LobbyChatUpdate_t result)
        {
            try
            {
                if (CrossBranchLobby.Handling) return; // a mirrored cross-branch lobby isn't this host's world
                if (_enabled == null || !_enabled.Value || !__instance.IsHost) return;
                // Only entries trigger a re-send; leaves and other member changes are ignored.
                if ((result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0) return;
                var load = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
                if (load == null || !load.IsGameLoaded) return; // the lobby isn't live yet; vanilla flow handles it
                // Stays set until the coroutine wakes, so joins during the wait add no extra send.
                if (_pending) return; // collapse a burst of joins into one re-send
                _pending = true;
                MelonCoroutines.Start(SendReadySoon(__instance));
            }
            catch (Exception ex) { MelonLogger.Error($"Late join check failed: {ex}"); }
        }
    }

    static System.Collections.IEnumerator SendReadySoon(SteamLobbyService svc)
    {
        float now = Time.realtimeSinceStartup;
        // Last send at 100 s and a join at 101 s gives sendAt = max(103, 105) = 105.
        float sendAt = Math.Max(now + FirstDelay, _lastSend + MinSpacing);
        while (Time.realtimeSinceStartup < sendAt) yield return null;
        // Cleared before the checks, so a join after this point schedules a new send even if this
        // one bails out.
        _pending = false;
        try
        {
            if (!svc.IsHost || !svc.IsInLobby) yield break; // world closed or unloaded in the meantime
            int members = svc.PlayerCount;
            // Four or fewer members: nothing is sent and _lastSend is unchanged.
            if (members <= 4) // up to 4 players, the game connects the joiner itself
            {
                Log.Info($"Player joined mid-game ({members} in lobby); the game connects them itself");
                yield break;
            }
            _lastSend = Time.realtimeSinceStartup;
            svc.SetLobbyData("ready", "true");
            using (CrossBranchLobby.NoMirror()) { svc.SendMessage("ready"); }
            Log.Info("Player joined mid-game; re-sent lobby 'ready' so they can connect");
        }
        catch (Exception ex) { MelonLogger.Error($"Late join 'ready' re-send failed: {ex}"); }
    }
}
