using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using BiggerLobbies.Utils;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Guards against the game creating several lobbies at once: a Steam
    /// create is dropped while another one is pending (the pending window
    /// expires) or while the service is already in a lobby. A lobby being
    /// created or entered ends the window. An invite pressed before any
    /// lobby exists hosts one and opens the invite overlay once it is entered.
    /// </summary>
    [HarmonyPatch]
    public static class LobbyDedupePatches
    {
        /// <summary>
        /// In seconds of unscaled real time, so the window is unaffected by game time scale.
        /// </summary>
        private const float PendingTimeout = 15f;
        /// <summary>
        /// -1 means no create is pending.
        /// </summary>
        private static float _pendingSince = -1f;

        private static void Log(Func<string> s)
        {
            if (Utils.Log.Verbose) Utils.Log.Info("[diag] " + s());
        }

        /// <summary>
        /// The window expires, so a create whose callback never arrives cannot block later creates
        /// for good.
        /// </summary>
        private static bool CreatePending =>
            _pendingSince >= 0f && Time.realtimeSinceStartup - _pendingSince < PendingTimeout;

        internal static float GameCreateSince =>
            CreatePending ? _pendingSince : -1f;

        /// <summary>
        /// Any exception counts as not being in a lobby.
        /// </summary>
        private static bool ServiceInLobby()
        {
            try { return _service != null && _service.IsInLobby; }
            catch { return false; }
        }
        
        private static SteamLobbyService _service;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.Initialize))]
        static void Svc_Initialize_Postfix(SteamLobbyService __instance) => _service = __instance;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.CreateLobby))]
        static bool Steam_CreateLobby_Prefix(ELobbyType eLobbyType, int cMaxMembers, ref SteamAPICall_t __result)
        {
            // This create skips the duplicate check and does not open a pending window.
            if (CrossBranchLobby.Creating)
                return true; // our own create, from the other branch
            // Every create path ends up here: drop a create while another
            // one is pending or while the service is already in a lobby.
            if (CreatePending || ServiceInLobby())
            {
                Log(() => $"Steam.CreateLobby BLOCKED duplicate (pending={CreatePending} inLobby={ServiceInLobby()})");
                // The caller gets an invalid call handle instead of a real one.
                __result = SteamAPICall_t.Invalid;
                return false;
            }
            // The window opens only for a create that is let through.
            _pendingSince = Time.realtimeSinceStartup;
            Log(() => $"Steam.CreateLobby type={eLobbyType} max={cMaxMembers}");
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
        static void Svc_OnLobbyCreated_Postfix(LobbyCreated_t result)
        {
            if (CrossBranchLobby.Handling) return; // loading screen; settles on join, not here
            // Any result closes the pending window.
            _pendingSince = -1f;
            // A create that failed can never be joined, so a deferred
            // invite for it must not fire once a later lobby enters.
            if (result.m_eResult != EResult.k_EResultOK) _openInviteWhenReady = false;
        }

        private static bool _openInviteWhenReady;
        private static float _inviteArmedAt;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OpenInviteUI))]
        static bool Svc_OpenInviteUI_Prefix(SteamLobbyService __instance)
        {
            _service = __instance;
            // Read once, so the log and the branch see the same value.
            var inLobby = __instance.IsInLobby;
            Log(() => $"Svc.OpenInviteUI inLobby={inLobby} pending={CreatePending}");
            if (inLobby)
                return !CrossBranchLobby.RedirectInvite();
            // No lobby yet: arm the invite for the lobby we're about to
            // host, and host one unless a create is already pending.
            _openInviteWhenReady = true;
            _inviteArmedAt = Time.realtimeSinceStartup;
            // A pending create will enter a lobby and fire the armed invite, so a second create
            // would only be blocked.
            if (!CreatePending)
            {
                AlwaysHostLobby.CancelAbandon();
                try { __instance.CreateLobby(LobbySize.MaxPlayers); }
                catch (Exception e) { MelonLogger.Error($"CreateLobby from OpenInviteUI failed: {e}"); }
            }
            // With no lobby, the original is always skipped.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
        static void Svc_OnLobbyEntered_Postfix(SteamLobbyService __instance)
        {
            if (CrossBranchLobby.Handling) return; // arrival on the mixed branch is expected
            _pendingSince = -1f; // a lobby is live: window over
            if (!_openInviteWhenReady) return;
            _openInviteWhenReady = false;
            // The flag is cleared before this check, so a stale invite never fires on a later
            // entry. Only the host gets it, and only within 15 seconds of arming.
            if (!__instance.IsHost || Time.realtimeSinceStartup - _inviteArmedAt > PendingTimeout)
                return;
            try
            {
                Log(() => $"Opening deferred invite overlay for lobby {__instance._lobbySteamID.m_SteamID}");
                // IsInLobby is now true, so this call takes the in-lobby branch of the prefix
                // above and is not re-armed.
                __instance.OpenInviteUI();
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Deferred OpenInviteUI failed: {e}");
            }
        }

        // --- diagnostics (verbose only) ---------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.JoinLobby))]
        static void Steam_JoinLobby(CSteamID steamIDLobby) =>
            Log(() => $"Steam.JoinLobby {steamIDLobby.m_SteamID}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.LeaveLobby))]
        static void Steam_LeaveLobby(CSteamID steamIDLobby)
        {
            _openInviteWhenReady = false; // a promised invite must not re-open into a lobby you just left
            Log(() => $"Steam.LeaveLobby {steamIDLobby.m_SteamID}");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamFriends), nameof(SteamFriends.ActivateGameOverlayInviteDialog))]
        static void Steam_InviteDialog(CSteamID steamIDLobby) =>
            Log(() => $"Steam.ActivateGameOverlayInviteDialog {steamIDLobby.m_SteamID}");
    }
}
