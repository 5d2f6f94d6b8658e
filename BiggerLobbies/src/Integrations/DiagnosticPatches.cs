/*
 * Harmony prefixes and postfixes that log calls into the game's Lobby and its SteamLobbyService,
 * tagging each line with Shim.Id of the instance involved, so a log shows which lobby or service
 * object each step ran on. Every patch only logs: prefixes return void, so the original always
 * runs, and nothing changes arguments or results.
 */
using System;
using FishNet;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Transporting;
using HarmonyLib;
using ScheduleOne.Networking;
using Steamworks;
using UnityEngine;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Diagnostics for tracing lobby problems.
    /// Logs the lifecycle of the game's own lobby plus its Steam lobby service callbacks.
    /// </summary>
    [HarmonyPatch]
    public static class DiagnosticPatches
    {
        /// <summary>
        /// Instance tags let lines from two lobby or service objects be told apart.
        /// </summary>
        private static string Id(object o) => Shim.Id(o);
        /// <summary>
        /// The message is built only when verbose logging is on, so interpolation and field reads
        /// cost nothing otherwise.
        /// </summary>
        private static void Log(Func<string> s) { if (BiggerLobbies.Utils.Log.Verbose) BiggerLobbies.Utils.Log.Info("[diag] " + s()); }

        // ---------- the game's own ScheduleOne.Networking.Lobby ----------

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "Awake")]
        private static void Lobby_Awake(Lobby __instance) => Log(() => $"Lobby.Awake lobby={Id(__instance)}");

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "Start")]
        private static void Lobby_Start(Lobby __instance) => Log(() => $"Lobby.Start lobby={Id(__instance)}");

        /// <summary>
        /// A postfix, so _lobbyService has already been assigned by the method it follows.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Lobby), "CreateLobbyService")]
        private static void Lobby_CreateLobbyService(Lobby __instance)
            => Log(() => $"Lobby.CreateLobbyService lobby={Id(__instance)} service={Id(__instance._lobbyService)}");

        /// <summary>
        /// Logging IsInLobby before creation shows a creation requested while a lobby already
        /// exists.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "CreateLobby")]
        private static void Lobby_CreateLobby(Lobby __instance)
            => Log(() => $"Lobby.CreateLobby lobby={Id(__instance)} inLobby={__instance.IsInLobby}");

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "TryOpenInviteInterface")]
        private static void Lobby_TryOpenInvite(Lobby __instance)
            => Log(() => $"Lobby.TryOpenInviteInterface lobby={Id(__instance)} inLobby={__instance.IsInLobby} count={__instance.PlayerCount}");

        /// <summary>
        /// Harmony injects arguments by matching parameter names, so these must keep the original
        /// method's names.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "SendLobbyMessage")]
        private static void Lobby_SendLobbyMessage(string message) => Log(() => $"Lobby.SendLobbyMessage '{message}'");

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), "SetLobbyData")]
        private static void Lobby_SetLobbyData(string key, string value) => Log(() => $"Lobby.SetLobbyData {key}={value}");

        // ---------- the game's SteamLobbyService ----------

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "Initialize")]
        private static void Svc_Initialize(SteamLobbyService __instance) => Log(() => $"Svc.Initialize service={Id(__instance)}");

        /// <summary>
        /// Shows the player cap the service actually requests from Steam.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "CreateLobby")]
        private static void Svc_CreateLobby(SteamLobbyService __instance, int maxPlayers)
            => Log(() => $"Svc.CreateLobby service={Id(__instance)} maxPlayers={maxPlayers} inLobby={__instance.IsInLobby}");

        /// <summary>
        /// Logs Steam's lobby id and result code before the game handles the callback.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void Svc_OnLobbyCreated(SteamLobbyService __instance, LobbyCreated_t result)
            => Log(() => $"Svc.OnLobbyCreated service={Id(__instance)} lobby={result.m_ulSteamIDLobby} result={result.m_eResult}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        private static void Svc_OnLobbyEntered(SteamLobbyService __instance, LobbyEnter_t result)
            => Log(() => $"Svc.OnLobbyEntered service={Id(__instance)} lobby={result.m_ulSteamIDLobby} response={result.m_EChatRoomEnterResponse}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "JoinLobby")]
        private static void Svc_JoinLobby(SteamLobbyService __instance) => Log(() => $"Svc.JoinLobby service={Id(__instance)}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "LeaveLobby")]
        private static void Svc_LeaveLobby(SteamLobbyService __instance) => Log(() => $"Svc.LeaveLobby service={Id(__instance)}");

        /// <summary>
        /// The service's stored lobby id is read at send time, showing which lobby the message
        /// targets.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "SendMessage")]
        private static void Svc_SendMessage(SteamLobbyService __instance, string message)
            => Log(() => $"Svc.SendMessage service={Id(__instance)} '{message}' lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "SetLobbyData")]
        private static void Svc_SetLobbyData(SteamLobbyService __instance, string key, string value)
            => Log(() => $"Svc.SetLobbyData service={Id(__instance)} {key}={value} lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "UpdateLobbyMembers")]
        private static void Svc_UpdateMembers(SteamLobbyService __instance)
            => Log(() => $"Svc.UpdateLobbyMembers service={Id(__instance)} lobby={__instance._lobbySteamID.m_SteamID}");

        /// <summary>
        /// Marks each member join or leave notice, with no member details.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        private static void Svc_PlayerEnterOrLeave(SteamLobbyService __instance)
            => Log(() => $"Svc.PlayerEnterOrLeave service={Id(__instance)}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), "OnLobbyChatMessage")]
        private static void Svc_OnChat(SteamLobbyService __instance)
            => Log(() => $"Svc.OnLobbyChatMessage service={Id(__instance)}");
    }
}
