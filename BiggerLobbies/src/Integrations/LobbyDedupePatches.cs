using System;
using FishNet;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Networking;
using Steamworks;
using UnityEngine;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Keeps the game from creating a second Steam lobby while one is being created or
    /// already entered, and opens the invite overlay once a requested lobby exists.
    /// </summary>
    [HarmonyPatch]
    public static class LobbyDedupePatches
    {
        /// <summary>
        /// A creation that died before Steam called OnLobbyCreated must not leave a stale
        /// "pending" that silently blocks creations forever.
        /// </summary>
        private const float PendingTimeout = 15f;

        // Arm the deferred invite overlay whenever the invite is requested while no lobby
        // is up. It only fires if the lobby is entered within PendingTimeout.
        private static float _inviteArmedAt;
        private static bool _openInviteWhenReady;
        private static ScheduleOne.Networking.SteamLobbyService _service;

        /// <summary>
        /// Takes a Func so the message string is only built when verbose logging is on.
        /// </summary>
        private static void Log(Func<string> s)
        {
            if (Utils.Log.Verbose) Utils.Log.Info("[diag] " + s());
        }

        // ---- create / join dedupe ----

        // Pending is never treated as a plain boolean: it expires after PendingTimeout,
        // so a creation whose callback never arrives can't block creations for good.
        private static float _pendingSince = -1f;
        /// <summary>
        /// Pending only while under 15 s old: stamped at 100 s, it blocks at 114.9 s and lets
        /// creations through again from 115 s. A negative stamp means none.
        /// </summary>
        private static bool CreatePending => _pendingSince >= 0f
            && Time.realtimeSinceStartup - _pendingSince < PendingTimeout;
        /// <summary>
        /// Start time of the game's own creation still pending, or -1 when there is none or it has
        /// expired.
        /// </summary>
        internal static float GameCreateSince => CreatePending ? _pendingSince : -1f;

        private static bool ServiceInLobby()
        {
            // A null service, or one whose IsInLobby throws, counts as not in a lobby.
            try { return _service != null && _service.IsInLobby; } catch { return false; }
        }

        /// <summary>
        /// Note which service object is live.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), "Initialize")]
        private static void Svc_Initialize_Postfix(SteamLobbyService __instance) => _service = __instance;
        /// <summary>
        /// Returning false skips the native call and hands back an Invalid call handle, so the
        /// caller gets a failed request instead of a second lobby.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamMatchmaking), "CreateLobby")]
        private static bool Steam_CreateLobby_Prefix(ELobbyType eLobbyType, int cMaxMembers, ref SteamAPICall_t __result)
        {
            if (CrossBranchLobby.Creating) return true; // our own creations, via a native call
            if (CreatePending || ServiceInLobby())
            {
                Log(() => $"Steam.CreateLobby BLOCKED duplicate (pending={CreatePending} inLobby={ServiceInLobby()})");
                __result = SteamAPICall_t.Invalid;
                return false;
            }
            // Stamped only when the call goes through, so blocked duplicates never extend the
            // timeout.
            _pendingSince = Time.realtimeSinceStartup;
            Log(() => $"Steam.CreateLobby type={eLobbyType} max={cMaxMembers}");
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void Svc_OnLobbyCreated_Postfix(Steamworks.LobbyCreated_t result)
        {
            // Callbacks raised while CrossBranchLobby.Handling is set leave the pending and invite
            // state alone.
            if (CrossBranchLobby.Handling) return;
            _pendingSince = -1f;
            // A failed creation will never be entered, so the deferred invite is dropped with it.
            if (result.m_eResult != EResult.k_EResultOK) _openInviteWhenReady = false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "OpenInviteUI")]
        private static bool Svc_OpenInviteUI_Prefix(SteamLobbyService __instance)
        {
            _service = __instance;
            bool inLobby = __instance.IsInLobby;
            Log(() => $"Svc.OpenInviteUI inLobby={inLobby} pending={CreatePending}");
            if (!inLobby)
            {
                // Remember the request for the moment this lobby exists, and make sure
                // one is being created.
                _openInviteWhenReady = true;
                _inviteArmedAt = Time.realtimeSinceStartup;
                if (!CreatePending)
                {
                    AlwaysHostLobby.CancelAbandon();
                    // This goes back through Steam_CreateLobby_Prefix, which stamps pending.
                    try { __instance.CreateLobby(LobbySize.MaxPlayers); }
                    catch (System.Exception e) { MelonLogger.Error($"CreateLobby from OpenInviteUI failed: {e}"); }
                }
                // Skips the game's own OpenInviteUI; the overlay opens later from the
                // lobby-entered postfix.
                return false;
            }
            // In a lobby, the game's method runs unless CrossBranchLobby.RedirectInvite returns
            // true.
            return !CrossBranchLobby.RedirectInvite();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        private static void Svc_OnLobbyEntered_Postfix(SteamLobbyService __instance)
        {
            if (CrossBranchLobby.Handling) return;
            _pendingSince = -1f;
            if (!_openInviteWhenReady) return;
            // Cleared first so the request fires at most once.
            _openInviteWhenReady = false;
            // A joined lobby or a stale request opens nothing: armed at 200 s and entered at 216
            // s, the overlay is skipped.
            if (!__instance.IsHost || Time.realtimeSinceStartup - _inviteArmedAt > PendingTimeout) return;
            try
            {
                Log(() => $"Opening deferred invite overlay for lobby {__instance._lobbySteamID.m_SteamID}");
                __instance.OpenInviteUI();
            }
            catch (System.Exception e) { MelonLogger.Error($"Deferred OpenInviteUI failed: {e}"); }
        }
        [HarmonyPrefix, HarmonyPatch(typeof(SteamMatchmaking), "JoinLobby")]
        private static void Steam_JoinLobby(CSteamID steamIDLobby) => Log(() => $"Steam.JoinLobby {steamIDLobby.m_SteamID}");
        [HarmonyPrefix, HarmonyPatch(typeof(SteamMatchmaking), "LeaveLobby")]
        private static void Steam_LeaveLobby(CSteamID steamIDLobby) { _openInviteWhenReady = false; Log(() => $"Steam.LeaveLobby {steamIDLobby.m_SteamID}"); }
        [HarmonyPrefix, HarmonyPatch(typeof(Steamworks.SteamFriends), "ActivateGameOverlayInviteDialog")]
        private static void Steam_InviteDialog(CSteamID steamIDLobby) => Log(() => $"Steam.ActivateGameOverlayInviteDialog {steamIDLobby.m_SteamID}");
    }
}
