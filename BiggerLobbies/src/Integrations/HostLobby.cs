using System;
using BiggerLobbies.Utils;
using FishNet;
using MelonLoader;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using Steamworks;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Reads the game's current lobby state for the host's settings panel.
/// </summary>
public static class HostLobby
{
    /// <summary>The lobby service the game is using, if any.</summary>
    public static SteamLobbyService Service()
    {
        try
        {
            var gameLobby = ScheduleOne.DevUtilities.Singleton<ScheduleOne.Networking.Lobby>.Instance;
            // This returns null when there is no game lobby singleton, or when anything throws.
            return gameLobby is null ? null : Shim.As<SteamLobbyService>(gameLobby._lobbyService);
        }
        catch { return null; }
    }

    /// <summary>
    /// True if we're hosting an open Steam lobby.
    /// </summary>
    /// <param name="lobby">The Steam lobby being hosted, if there is one.</param>
    public static bool TryGet(out CSteamID lobby)
    {
        lobby = default;
        try
        {
            var svc = Service();
            if (svc == null || !svc.IsInLobby) return false;
            lobby = svc._lobbySteamID;
            // A Steam ID of 0 means there is no lobby.
            if (lobby.m_SteamID == 0) return false;
            // Only the host owns the lobby, so this is how we know it's us and not someone else's lobby.
            return SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == SteamUser.GetSteamID().m_SteamID;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't read the Steam lobby: " + e.Message);
            return false;
        }
    }

    /// <summary>How many players are in the open lobby (you included), or 0 if we're not hosting one.</summary>
    public static Int32 MemberCount()
    {
        // Cross-branch extras are added to the Steam member count. When not hosting this returns
        // 0, so LiveMin falls back to Min.
        try { return TryGet(out var lobby) ? SteamMatchmaking.GetNumLobbyMembers(lobby) + CrossBranchLobby.ExtraMembers() : 0; }
        catch { return 0; }
    }
}
