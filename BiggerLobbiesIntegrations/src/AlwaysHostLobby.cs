using System;
using BiggerLobbies.Utils;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using MelonLoader;
using HarmonyLib;
using UnityEngine;

namespace BiggerLobbies.Integrations;

// When a save loads, create a Steam lobby first and then carry on with the load, so the
// world is hosted. No lobby, or Steam unavailable: load solo. A re-entry guard holds further
// loads while waiting, and a thrown exception means the game's normal path.
[HarmonyPatch]
public static class AlwaysHostLobby
{
    static MelonPreferences_Entry<bool> _enabled;
    const float TimeoutSeconds = 10f;
    static bool _waiting;
    static bool _resuming;      // we're inside our own StartGame call; let it through

    // Steam's answer can arrive after we gave up and loaded solo. Track the lobby that
    // wins after the abandon and leave it, so an unwanted solo load never becomes a
    // joinable empty lobby.
    static bool _created;
    static bool _failed;
    // Until this time, a Steam answer is taken to be from our timed-out attempt and its
    // lobby is left. There are no automatic retries.
    static float _abandonedUntil;
    static ulong _abandonedId;
    // The create was still unanswered at the timeout: leave its lobby when the answer lands.
    static bool _expectLate;
    /// <summary>
    /// True for 30 s after a timeout. A create answer in that window is treated as from the
    /// abandoned attempt.
    /// </summary>
    static bool Abandoned => Time.realtimeSinceStartup < _abandonedUntil;

    public static void Init(MelonPreferences_Category cat)
    {
        _enabled = cat.CreateEntry("AlwaysHostLobby", true,
            "Always host a lobby", "Create a Steam lobby automatically when loading a save, so friends can be invited or use Steam's Join Game at any time.");
    }

    // Record Steam's answer to our create; a late answer after the timeout gets its lobby left.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
    static void OnLobbyCreated_Postfix(SteamLobbyService __instance, LobbyCreated_t result)
    {
        if (CrossBranchLobby.Handling) return;
        if (!_waiting)
        {
            // Only a late answer to our timed-out create matters here: leave that lobby so
            // it doesn't linger as an empty joinable one.
            if (Abandoned && _expectLate && result.m_eResult == EResult.k_EResultOK)
            {
                _expectLate = false;
                _abandonedId = result.m_ulSteamIDLobby;
                LeaveAbandonedLobby(__instance);
            }
            return;
        }
        // The id is recorded even on success, so a timeout after creation but before entry knows
        // which lobby to leave.
        if (result.m_eResult == EResult.k_EResultOK) { _created = true; _abandonedId = result.m_ulSteamIDLobby; }
        else { _failed = true; MelonLogger.Warning($"Always host lobby: Steam couldn't create the lobby ({result.m_eResult})"); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
    static void OnLobbyEntered_Postfix(SteamLobbyService __instance, LobbyEnter_t result)
    {
        if (CrossBranchLobby.Handling) return;
        // An entry that lands after the timeout, for the recorded lobby, is left as well.
        if (!_waiting && Abandoned && _abandonedId != 0 && result.m_ulSteamIDLobby == _abandonedId)
            LeaveAbandonedLobby(__instance);
    }

    // A re-entered world reuses the statics; a stale answer from the previous session's
    // attempt must not aim its late-lobby leave at the current world.
    internal static void CancelAbandon()
    {
        _expectLate = false;
        _abandonedUntil = 0f;
        _abandonedId = 0;
    }

    static void LeaveAbandonedLobby(SteamLobbyService svc)
    {
        try
        {
            // Zero means no lobby was recorded.
            if (_abandonedId == 0) return;
            SteamMatchmaking.LeaveLobby(new CSteamID(_abandonedId));
            // Mirror the game's state when it holds this lobby (possible if Steam confirms
            // the join between our LoadManager fallback and this answer).
            if (svc._lobbySteamID.m_SteamID == _abandonedId) svc.LeaveLobby();
            Log.Info("Always host lobby: left a lobby that was created after the timeout");
        }
        catch (Exception ex) { MelonLogger.Warning("Always host lobby: couldn't leave the late lobby: " + ex.Message); }
    }

    static System.Collections.IEnumerator WaitThenLoad(LoadManager load, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
    {
        // Deadline in real time, TimeoutSeconds (10 s) from now.
        float deadline = Time.realtimeSinceStartup + TimeoutSeconds;
        bool timedOut = false;
        while (true)
        {
            bool inLobby = false;
            try
            {
                var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
                var svc = lobby != null ? Shim.As<SteamLobbyService>(lobby._lobbyService) : null;
                // Either the Lobby singleton or the Steam service reporting a lobby counts. An
                // exception counts as not yet.
                inLobby = lobby != null && (lobby.IsInLobby || (svc != null && svc.IsInLobby));
            }
            catch { }
            if (inLobby) { Log.Info("Always host lobby: lobby ready; loading as host"); break; }
            if (_failed) { Log.Info("Always host lobby: loading solo"); break; }
            if (Time.realtimeSinceStartup > deadline)
            {
                MelonLogger.Warning($"Always host lobby: no answer from Steam after {TimeoutSeconds:0} s; loading solo");
                timedOut = true; break;
            }
            yield return null;
        }
        // Cleared before StartGame is called, so later loads are no longer dropped by the prefix.
        _waiting = false;
        if (timedOut)
        {
            // Opens the 30 s window in which a late create answer or entry gets its lobby left.
            _abandonedUntil = Time.realtimeSinceStartup + 30f;
            if (_created)
            {
                // Created but not entered in time: leave it now.
                var svc = HostLobby.Service();
                if (svc != null) LeaveAbandonedLobby(svc);
            }
            else _expectLate = true; // the answer is still in flight: leave it when it lands
        }
        // Set only around this call, so the prefix lets exactly this load through. The finally
        // clears it even if StartGame throws.
        _resuming = true;
        try { load.StartGame(info, allowLoadStacking, allowSaveBackup); }
        catch (Exception ex) { MelonLogger.Error($"Always host lobby: StartGame failed: {ex}"); }
        finally { _resuming = false; }
    }

    // Always host a lobby on world load when not already in one. Loads go through StartGame
    // before the save is read; if anything throws, the game loads normally.
    [HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
    static class StartGamePatch
    {
        static bool Prefix(LoadManager __instance, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
        {
            // Checked first, so the resumed load always passes.
            if (_resuming) return true;       // our own resumed load
            // A load requested while waiting is dropped, not queued.
            if (_waiting) return false;       // re-entry guard while waiting for the lobby
            try
            {
                if (_enabled == null || !_enabled.Value) return true;
                var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
                if (lobby == null || lobby.IsInLobby) return true;
                var reason = WhyNotOnline();
                if (reason != null) { Log.Info("Always host lobby: " + reason + "; loading solo"); return true; }
                Log.Info("Always host lobby: creating a Steam lobby before loading");
                // Fresh result flags for this attempt; a previous attempt's answer must not decide
                // this one.
                _waiting = true; _created = false; _failed = false;
                // A fresh attempt: forget any earlier abandon.
                _abandonedUntil = 0f; _abandonedId = 0; _expectLate = false;
                lobby.CreateLobby();
                MelonCoroutines.Start(WaitThenLoad(__instance, info, allowLoadStacking, allowSaveBackup));
                // Skips the stock StartGame. The coroutine calls it later with the same arguments.
                return false;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Always host lobby failed, loading solo: {ex}");
                // Cleared so an exception here doesn't leave every later load blocked.
                _waiting = false;
                return true;
            }
        }
    }

    // Why a lobby can't be hosted right now (Steam not ready, not running, or offline),
    // or null when it can.
    static string WhyNotOnline()
    {
        try
        {
            // Any exception from these checks also counts as offline, with its message as the
            // reason.
            if (!Il2Cpp.SteamManager.Initialized) return "Steam isn't initialised";
            if (!SteamAPI.IsSteamRunning()) return "Steam isn't running";
            if (!SteamUser.BLoggedOn()) return "not signed in to Steam (offline)";
        }
        catch (Exception ex) { return "Steam check failed (" + ex.Message + ")"; }
        return null;
    }
}
