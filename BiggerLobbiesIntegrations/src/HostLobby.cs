using System;
using Il2CppSteamworks;
using MelonLoader;
using Il2CppScheduleOne.Networking;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>
/// The game's Steam lobby, seen from our side. Hosting already creates it; nothing here creates one.
/// Everything degrades to "nothing", so a config armed outside a lobby can't throw.
/// </summary>
public static class HostLobby
{
    public static SteamLobbyService Service()
    {
        try
        {
            // Any failure reading the lobby singleton counts as no service.
            return Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance?._lobbyService.As<SteamLobbyService>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The Steam id of the lobby the game is in, if it's ours. False when there's no lobby or it isn't ours.</summary>
    public static bool TryGet(out CSteamID lobby)
    {
        lobby = default;
        try
        {
            var svc = Service();
            if (svc == null || !svc.IsInLobby) return false;
            lobby = svc._lobbySteamID;
            if (lobby.m_SteamID == 0) return false;
            // True only when the local user owns the lobby. As a client in someone else's lobby,
            // callers change nothing on Steam.
            return SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == SteamUser.GetSteamID().m_SteamID;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't read the Steam lobby: " + e.Message);
            return false;
        }
    }

    /// <summary>People in the lobby right now, per Steam, plus those in the extra lobbies. 0 if out.</summary>
    public static int MemberCount()
    {
        try
        {
            // Overflow members are added only for a lobby we own; otherwise the count is 0.
            return TryGet(out var id) ? SteamMatchmaking.GetNumLobbyMembers(id) + CrossBranchLobby.ExtraMembers() : 0;
        }
        catch
        {
            return 0;
        }
    }
}
