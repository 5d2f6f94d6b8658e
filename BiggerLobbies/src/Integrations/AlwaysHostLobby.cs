using System;
using System.Collections;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Steamworks;
using FishNet;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using ScheduleOne.DevUtilities;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // When loading a save outside a lobby, create a Steam lobby first, so friends can be invited or
    // use Steam's "Join Game" at any time. A lobby is created only while Steam is signed in; otherwise
    // the load goes on solo. If Steam doesn't answer within TimeoutSeconds, or creating the lobby
    // fails, the load proceeds without one (solo).
    [HarmonyPatch]
    public static class AlwaysHostLobby
    {
        private const float TimeoutSeconds = 10f;

        private static MelonPreferences_Entry<bool> _enabled;
        /// <summary>
        /// True from the CreateLobby request until WaitThenLoad stops waiting. While it is set,
        /// lobby results belong to the pending load.
        /// </summary>
        private static bool _waiting;
        /// <summary>
        /// True only during the resumed StartGame call, so the prefix lets that call through.
        /// </summary>
        private static bool _resuming;
        private static bool _created;     // our CreateLobby produced a lobby
        private static bool _failed;      // CreateLobby returned an error
        // After a timeout, a lobby that Steam still creates for our request is left again while
        // this window is open.
        private static float _abandonedUntil;
        private static ulong _abandonedId;      // lobby this mod created; 0 until Steam answers
        private static bool _expectLate;
        /// <summary>
        /// The window closes 30 s after a timeout, as set in WaitThenLoad.
        /// </summary>
        private static bool Abandoned => Time.realtimeSinceStartup < _abandonedUntil;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("AlwaysHostLobby", true,
                "Always host a lobby",
                "Create a Steam lobby automatically when loading a save, so friends can be invited or use Steam's Join Game at any time.");
        }

        // Why this session can't put players on Steam, or null if it could.
        private static string WhyNotOnline()
        {
            try
            {
                if (!SteamManager.Initialized) return "Steam isn't initialised";
                if (!SteamAPI.IsSteamRunning()) return "Steam isn't running";
                if (!SteamUser.BLoggedOn()) return "not signed in to Steam (offline)";
            }
            catch (Exception e) { return "Steam check failed (" + e.Message + ")"; }
            return null;
        }

        // --- Steam lobby result capture. Postfixes observe; they never suppress, replace, or rethrow.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void OnLobbyCreated_Postfix(SteamLobbyService __instance, LobbyCreated_t result)
        {
            if (CrossBranchLobby.Handling) return;
            if (!_waiting)
            {
                // A late answer is acted on only when no lobby had been created before the
                // timeout, the window is still open, and creation succeeded. A failed late answer
                // leaves nothing behind.
                if (Abandoned && _expectLate && result.m_eResult == EResult.k_EResultOK)
                {
                    // Steam answered our request after the timeout fired; that lobby is ours, so leave it.
                    _expectLate = false;
                    // Recorded so OnLobbyEntered can match and leave the same lobby if the enter
                    // callback arrives afterwards.
                    _abandonedId = result.m_ulSteamIDLobby;
                    LeaveAbandonedLobby(__instance);
                }
                return;
            }
            // The id is kept on success, so a timeout that comes after creation can still leave
            // this lobby.
            if (result.m_eResult == EResult.k_EResultOK) { _created = true; _abandonedId = result.m_ulSteamIDLobby; }
            else { _failed = true; MelonLogger.Warning($"Always host lobby: Steam couldn't create the lobby ({result.m_eResult})"); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        private static void OnLobbyEntered_Postfix(SteamLobbyService __instance, LobbyEnter_t result)
        {
            if (CrossBranchLobby.Handling) return;
            // Requires a known id, so no lobby matches before Steam has answered.
            if (!_waiting && Abandoned && _abandonedId != 0 && result.m_ulSteamIDLobby == _abandonedId)
                LeaveAbandonedLobby(__instance);
        }

        // Forget the abandoned lobby, so it is no longer left automatically.
        internal static void CancelAbandon()
        {
            _expectLate = false;
            _abandonedUntil = 0f;
            _abandonedId = 0;
        }

        // Leave the lobby this mod created after the timeout, and the service's lobby too if it is that one.
        private static void LeaveAbandonedLobby(SteamLobbyService svc)
        {
            try
            {
                if (_abandonedId == 0) return;
                SteamMatchmaking.LeaveLobby(new CSteamID(_abandonedId));
                // Only the service's own lobby, if it is that one. A different lobby joined in the
                // meantime is kept.
                if (svc._lobbySteamID.m_SteamID == _abandonedId) svc.LeaveLobby();
                Log.Info("Always host lobby: left a lobby that was created after the timeout");
            }
            catch (Exception e) { MelonLogger.Warning("Always host lobby: couldn't leave the late lobby: " + e.Message); }
        }

        /// <summary>
        /// Polls each frame until a lobby is in place, creation fails, or TimeoutSeconds pass, then
        /// resumes the held StartGame once.
        /// </summary>
        private static System.Collections.IEnumerator WaitThenLoad(LoadManager load, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
        {
            float deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            bool timedOut = false;
            while (true)
            {
                bool inLobby = false;
                try
                {
                    Lobby lobby = Singleton<Lobby>.Instance;
                    if (lobby != null)
                    {
                        SteamLobbyService svc = Shim.As<SteamLobbyService>(lobby._lobbyService);
                        // Either the lobby or its Steam service reporting a lobby counts.
                        inLobby = lobby.IsInLobby || (svc != null && svc.IsInLobby);
                    }
                }
                catch { /* treat as not in a lobby */ }

                if (inLobby)
                {
                    Log.Info("Always host lobby: lobby ready; loading as host");
                    break;
                }
                // Checked after inLobby, so a lobby that is already entered still loads as host.
                if (_failed)
                {
                    Log.Info("Always host lobby: loading solo");
                    break;
                }
                if (Time.realtimeSinceStartup > deadline)
                {
                    MelonLogger.Warning($"Always host lobby: no answer from Steam after {TimeoutSeconds:0} s; loading solo");
                    timedOut = true;
                    break;
                }
                yield return null;
            }
            // From here on, lobby results no longer count for this load. A late one goes through
            // the abandoned-lobby path.
            _waiting = false;
            if (timedOut)
            {
                _abandonedUntil = Time.realtimeSinceStartup + 30f;
                // If the lobby already exists, leave it now. Otherwise wait for Steam's late
                // answer and leave that one.
                if (_created)
                {
                    SteamLobbyService svc = HostLobby.Service();
                    if (svc != null) LeaveAbandonedLobby(svc);
                }
                else _expectLate = true;
            }
            // The finally block resets the flag even when StartGame throws, so later loads are
            // intercepted again.
            _resuming = true;
            try { load.StartGame(info, allowLoadStacking, allowSaveBackup); }
            catch (Exception e) { MelonLogger.Error($"Always host lobby: StartGame failed: {e}"); }
            finally { _resuming = false; }
            yield break;
        }

        // Prefix on LoadManager.StartGame: returning false holds the load until the lobby is ready;
        // the resumed call is let through.
        [HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
        private static class StartGamePatch
        {
            private static bool Prefix(LoadManager __instance, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
            {
                if (_resuming) return true;
                if (_waiting) return false; // already mid-host; swallow the duplicate load start
                try
                {
                    if (_enabled == null || !_enabled.Value) return true;
                    Lobby lobby = Singleton<Lobby>.Instance;
                    if (lobby == null || lobby.IsInLobby) return true; // only when not already in a lobby

                    string reason = WhyNotOnline();
                    if (reason != null)
                    {
                        Log.Info("Always host lobby: " + reason + "; loading solo");
                        return true;
                    }

                    Log.Info("Always host lobby: creating a Steam lobby before loading");
                    // Reset every flag for this request, so an open window from an earlier timeout
                    // can't make this new lobby get left.
                    _waiting = true;
                    _created = false;
                    _failed = false;
                    _abandonedUntil = 0f;
                    _abandonedId = 0;
                    _expectLate = false;
                    lobby.CreateLobby();
                    MelonCoroutines.Start(WaitThenLoad(__instance, info, allowLoadStacking, allowSaveBackup));
                    return false;
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Always host lobby failed, loading solo: {e}");
                    // Cleared so the next StartGame isn't swallowed as a duplicate.
                    _waiting = false;
                    return true;
                }
            }
        }
    }
}
