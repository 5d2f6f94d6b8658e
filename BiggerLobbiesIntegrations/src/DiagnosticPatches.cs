/*
 * Hooks lobby-related methods of the game's Lobby component and its SteamLobbyService with
 * Harmony, and each hook writes a one-line "[diag]" trace of the call along with a few values from
 * the instance or the arguments. Every hook is a void prefix or postfix. None of them changes
 * arguments or results, and none stops the patched method from running. Messages go as lambdas to
 * one shared Log helper, which evaluates them only when verbose logging is on. With it off, no
 * strings are built and no instance fields are read. Objects are shown by the text Shim.Id gives
 * for them.
 */
using System;
using HarmonyLib;
using BiggerLobbies.Utils;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Shim = BiggerLobbies.Utils.Shim;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Verbose logging of lobby activity.
    /// Every path that can create or join a lobby reports in, with the
    /// instance it came from and whether it was already in a lobby.
    /// </summary>
    [HarmonyPatch]
    public static class DiagnosticPatches
    {
        /// <summary>
        /// Every message here formats instances through this one helper and prints whatever Shim.Id
        /// returns as is.
        /// </summary>
        static string Id(object o) => Shim.Id(o);

        /// <summary>
        /// Taking a Func instead of a string defers the interpolation, and any property read inside
        /// it such as IsInLobby or _lobbySteamID, until after the Verbose check passes, so those
        /// reads only run when verbose logging is on.
        /// </summary>
        static void Log(Func<string> s)
        {
            if (Utils.Log.Verbose) Utils.Log.Info("[diag] " + s());
        }

        // -------- Lobby (the component side) ----------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.Awake))]
        static void Lobby_Awake(Lobby __instance) => Log(() => $"Lobby.Awake lobby={Id(__instance)}");

        /// <summary>
        /// Start is logged alongside Awake so the log shows both lifecycle steps for each Lobby
        /// instance.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.Start))]
        static void Lobby_Start(Lobby __instance) => Log(() => $"Lobby.Start lobby={Id(__instance)}");

        /// <summary>
        /// A postfix, so _lobbyService is read as it stands after CreateLobbyService has run.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.CreateLobbyService))]
        static void Lobby_CreateLobbyService(Lobby __instance) =>
            Log(() => $"Lobby.CreateLobbyService lobby={Id(__instance)} service={Id(__instance._lobbyService)}");

        /// <summary>
        /// inLobby is read before the original runs, so true here means CreateLobby was called on a
        /// Lobby that already reports being in one.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.CreateLobby))]
        static void Lobby_CreateLobby(Lobby __instance) =>
            Log(() => $"Lobby.CreateLobby lobby={Id(__instance)} inLobby={__instance.IsInLobby}");

        /// <summary>
        /// count is PlayerCount at the moment the invite was requested, before the game's method,
        /// or the prefix in LobbyHarmonyPatches, acts on it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.TryOpenInviteInterface))]
        static void Lobby_TryOpenInvite(Lobby __instance) =>
            Log(() => $"Lobby.TryOpenInviteInterface lobby={Id(__instance)} inLobby={__instance.IsInLobby} count={__instance.PlayerCount}");

        /// <summary>
        /// Only the arguments are taken, not __instance, so these lines carry no Lobby id. The
        /// quotes make an empty or blank message visible.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.SendLobbyMessage))]
        static void Lobby_SendLobbyMessage(string message) =>
            Log(() => $"Lobby.SendLobbyMessage '{message}'");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.SetLobbyData))]
        static void Lobby_SetLobbyData(string key, string value) =>
            Log(() => $"Lobby.SetLobbyData {key}={value}");

        // -------- SteamLobbyService (the networking side) ---------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.Initialize))]
        static void Svc_Initialize(SteamLobbyService __instance) =>
            Log(() => $"Svc.Initialize service={Id(__instance)}");

        /// <summary>
        /// maxPlayers is the value this prefix receives. LobbyHarmonyPatches also has a prefix here
        /// that raises it by ref, so the order Harmony gives the two prefixes decides whether the
        /// logged value is before or after that change.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        static void Svc_CreateLobby(SteamLobbyService __instance, int maxPlayers) =>
            Log(() => $"Svc.CreateLobby service={Id(__instance)} maxPlayers={maxPlayers} inLobby={__instance.IsInLobby}");

        /// <summary>
        /// Logs the raw lobby id and result code from the Steam callback before the original and
        /// any postfixes handle it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
        static void Svc_OnLobbyCreated(SteamLobbyService __instance, LobbyCreated_t result) =>
            Log(() => $"Svc.OnLobbyCreated service={Id(__instance)} lobby={result.m_ulSteamIDLobby} result={result.m_eResult}");

        /// <summary>
        /// response is the raw enter-response value from the callback, printed unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
        static void Svc_OnLobbyEntered(SteamLobbyService __instance, LobbyEnter_t result) =>
            Log(() => $"Svc.OnLobbyEntered service={Id(__instance)} lobby={result.m_ulSteamIDLobby} response={result.m_EChatRoomEnterResponse}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.JoinLobby))]
        static void Svc_JoinLobby(SteamLobbyService __instance) =>
            Log(() => $"Svc.JoinLobby service={Id(__instance)}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.LeaveLobby))]
        static void Svc_LeaveLobby(SteamLobbyService __instance) =>
            Log(() => $"Svc.LeaveLobby service={Id(__instance)}");

        /// <summary>
        /// lobby comes from the service's own _lobbySteamID, the lobby it currently holds, not from
        /// an argument.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SendMessage))]
        static void Svc_SendMessage(SteamLobbyService __instance, string message) =>
            Log(() => $"Svc.SendMessage service={Id(__instance)} '{message}' lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SetLobbyData))]
        static void Svc_SetLobbyData(SteamLobbyService __instance, string key, string value) =>
            Log(() => $"Svc.SetLobbyData service={Id(__instance)} {key}={value} lobby={__instance._lobbySteamID.m_SteamID}");

        /// <summary>
        /// LobbyHarmonyPatches also prefixes this method to grow _players; this hook only records
        /// the call.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
        static void Svc_UpdateMembers(SteamLobbyService __instance) =>
            Log(() => $"Svc.UpdateLobbyMembers service={Id(__instance)} lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
        static void Svc_PlayerEnterOrLeave(SteamLobbyService __instance) =>
            Log(() => $"Svc.PlayerEnterOrLeave service={Id(__instance)}");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
        static void Svc_OnChat(SteamLobbyService __instance) =>
            Log(() => $"Svc.OnLobbyChatMessage service={Id(__instance)}");
    }
}
