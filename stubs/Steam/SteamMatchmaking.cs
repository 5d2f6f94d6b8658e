// Stand-in for Steamworks.NET's matchmaking API: lobbies kept in memory by StandIn.Steam, answers
// delivered through SteamAPI.RunCallbacks. Not the real library.
using System;
using System.Linq;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppSteamworks;
#else
namespace Steamworks;
#endif

/// <summary>Lobbies: create, join, leave, data, limits, members and chat, as the local user sees them.</summary>
public static class SteamMatchmaking
{
    /// <summary>
    /// Creates a lobby owned by the local user. Its LobbyCreated_t and LobbyEnter_t arrive on the next
    /// RunCallbacks; the call's result (LobbyCreated_t) can also be watched or read through SteamUtils.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
    {
        return StandIn.Steam.CreateLobby(eLobbyType, cMaxMembers);
    }

    /// <summary>The local user joins a lobby; LobbyEnter_t (success, full or gone) arrives on the next RunCallbacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
    {
        return StandIn.Steam.JoinLobby(steamIDLobby.m_SteamID);
    }

    /// <summary>The local user leaves; an owner hands the lobby to the next member, an empty lobby is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LeaveLobby(CSteamID steamIDLobby)
    {
        StandIn.Steam.RemoveMember(steamIDLobby.m_SteamID, StandIn.Steam.LocalId, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
    }

    /// <summary>
    /// Sends the first <paramref name="cubMsgBody"/> bytes to the lobby's chat (members only, 1 to 4096
    /// bytes). Steam echoes it: the local user gets its LobbyChatMsg_t too.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SendLobbyChatMsg(CSteamID steamIDLobby, NativeBytes pvMsgBody, int cubMsgBody)
    {
        if (pvMsgBody == null || cubMsgBody <= 0 || cubMsgBody > pvMsgBody.Length) return false;
        var body = pvMsgBody.Take(cubMsgBody).ToArray();
        return StandIn.Steam.PostChat(StandIn.Steam.LocalId, steamIDLobby.m_SteamID, body);
    }

    /// <summary>Copies chat entry <paramref name="iChatID"/> into the buffer; returns the number of bytes copied (0 if there is none).</summary>
    public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, NativeBytes pvData, int cubData, out EChatEntryType peChatEntryType)
    {
        pSteamIDUser = default;
        peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
        var lobby = StandIn.Steam.FindLobby(steamIDLobby.m_SteamID);
        if (lobby == null || iChatID < 0 || iChatID >= lobby.Chat.Count || pvData == null) return 0;

        var (sender, body) = lobby.Chat[iChatID];
        int n = Math.Max(0, Math.Min(body.Length, Math.Min(cubData, pvData.Length)));
        for (int i = 0; i < n; i++) pvData[i] = body[i];
        pSteamIDUser = new CSteamID(sender);
        peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
        return n;
    }

    /// <summary>A lobby data value; "" when the key or the lobby is unknown.</summary>
    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
    {
        var lobby = StandIn.Steam.FindLobby(steamIDLobby.m_SteamID);
        return lobby != null && pchKey != null && lobby.Data.TryGetValue(pchKey, out var value) ? value : "";
    }

    /// <summary>Sets a lobby data value; only the lobby's owner may.</summary>
    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
    {
        var lobby = StandIn.Steam.OwnedLobby(steamIDLobby.m_SteamID);
        if (lobby == null || pchKey == null) return false;
        lobby.Data[pchKey] = pchValue ?? "";
        return true;
    }

    public static int GetLobbyMemberLimit(CSteamID steamIDLobby) =>
        StandIn.Steam.FindLobby(steamIDLobby.m_SteamID)?.Limit ?? 0;

    /// <summary>Sets the member limit (1 to 250; owner only). Members already in stay; a full lobby refuses joins.</summary>
    public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
    {
        var lobby = StandIn.Steam.OwnedLobby(steamIDLobby.m_SteamID);
        if (lobby == null || cMaxMembers < 1 || cMaxMembers > StandIn.Steam.MaxLobbySize) return false;
        lobby.Limit = cMaxMembers;
        return true;
    }

    public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
    {
        var lobby = StandIn.Steam.OwnedLobby(steamIDLobby.m_SteamID);
        if (lobby == null) return false;
        lobby.Type = eLobbyType;
        return true;
    }

    /// <summary>The lobby's owner; id 0 for an unknown lobby.</summary>
    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
        new CSteamID(StandIn.Steam.FindLobby(steamIDLobby.m_SteamID)?.Owner ?? 0);

    public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
        StandIn.Steam.FindLobby(steamIDLobby.m_SteamID)?.Members.Count ?? 0;

    /// <summary>Members in the order they entered; id 0 past the end.</summary>
    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
    {
        var lobby = StandIn.Steam.FindLobby(steamIDLobby.m_SteamID);
        return lobby != null && iMember >= 0 && iMember < lobby.Members.Count ? new CSteamID(lobby.Members[iMember]) : default;
    }
}
