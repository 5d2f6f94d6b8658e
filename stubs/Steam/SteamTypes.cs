// Stand-in for Steamworks.NET's value types, enums and callback structs: the ones the mod and the
// game stand-in use, with the numbers the mod relies on. Not the real library.
using System;

#if IL2CPP
namespace Il2CppSteamworks;
#else
namespace Steamworks;
#endif

/// <summary>A Steam account or lobby id; a value with value equality (used as a dictionary key).</summary>
public struct CSteamID : IEquatable<CSteamID>
{
    public ulong m_SteamID;

    public CSteamID(ulong id) { m_SteamID = id; }

    public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
    public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
    public override int GetHashCode() => m_SteamID.GetHashCode();
    public override string ToString() => m_SteamID.ToString();
}

/// <summary>Handle of an asynchronous Steam call; Invalid when the call was not made.</summary>
public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
{
    public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(ulong.MaxValue);

    public ulong m_SteamAPICall;

    public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

    public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
    public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
    public override bool Equals(object obj) => obj is SteamAPICall_t other && Equals(other);
    public override int GetHashCode() => m_SteamAPICall.GetHashCode();
    public override string ToString() => m_SteamAPICall.ToString();
}

/// <summary>A Steam app id.</summary>
public struct AppId_t
{
    public uint m_AppId;

    public AppId_t(uint value) { m_AppId = value; }
}

/// <summary>A game id; for a plain Steam app its low 24 bits are the app id.</summary>
public struct CGameID
{
    public ulong m_GameID;

    public CGameID(AppId_t appId) { m_GameID = appId.m_AppId & 0xFFFFFFu; }

    public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFFu));
}

/// <summary>Handle of a Steam networking connection (one per connected peer).</summary>
public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
{
    public uint m_HSteamNetConnection;

    public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }

    public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
    public override bool Equals(object obj) => obj is HSteamNetConnection other && Equals(other);
    public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
    public override string ToString() => m_HSteamNetConnection.ToString();
}

/// <summary>The game a friend is playing.</summary>
public struct FriendGameInfo_t
{
    public CGameID m_gameID;
}

/// <summary>Live stats of a connection; only the ping is filled.</summary>
public struct SteamNetConnectionRealTimeStatus_t
{
    public int m_nPing;
    public NativeUInts reserved;
}

/// <summary>Live stats of one lane of a connection (none are filled).</summary>
public struct SteamNetConnectionRealTimeLaneStatus_t
{
    public NativeUInts reserved;
}

/// <summary>Result codes; k_EResultOK must be 1 (the mod compares a raw int read from memory).</summary>
public enum EResult
{
    k_EResultOK = 1,
    k_EResultFail = 2,
    k_EResultNoConnection = 3,
}

/// <summary>Why an asynchronous call failed.</summary>
public enum ESteamAPICallFailure
{
    k_ESteamAPICallFailureNone = -1,
    k_ESteamAPICallFailureSteamGone = 0,
    k_ESteamAPICallFailureNetworkFailure = 1,
    k_ESteamAPICallFailureInvalidHandle = 2,
}

/// <summary>Who may find and join a lobby. The stand-in records it and lets anyone join.</summary>
public enum ELobbyType
{
    k_ELobbyTypePrivate = 0,
    k_ELobbyTypeFriendsOnly = 1,
    k_ELobbyTypePublic = 2,
    k_ELobbyTypeInvisible = 3,
}

/// <summary>Member state change bits of LobbyChatUpdate_t (the mod also tests the raw masks 1, 6, 30).</summary>
[Flags]
public enum EChatMemberStateChange
{
    k_EChatMemberStateChangeEntered = 1,
    k_EChatMemberStateChangeLeft = 2,
    k_EChatMemberStateChangeDisconnected = 4,
    k_EChatMemberStateChangeKicked = 8,
    k_EChatMemberStateChangeBanned = 16,
}

/// <summary>Outcome of entering a lobby (LobbyEnter_t.m_EChatRoomEnterResponse).</summary>
public enum EChatRoomEnterResponse
{
    k_EChatRoomEnterResponseSuccess = 1,
    k_EChatRoomEnterResponseDoesntExist = 2,
    k_EChatRoomEnterResponseFull = 4,
    k_EChatRoomEnterResponseError = 5,
}

/// <summary>Kind of a lobby chat entry; lobby chat is always a plain message here.</summary>
public enum EChatEntryType
{
    k_EChatEntryTypeInvalid = 0,
    k_EChatEntryTypeChatMsg = 1,
}

/// <summary>Which relationships a friends query covers.</summary>
[Flags]
public enum EFriendFlags
{
    k_EFriendFlagImmediate = 4,
}

/// <summary>A user's online status.</summary>
public enum EPersonaState
{
    k_EPersonaStateOffline = 0,
    k_EPersonaStateOnline = 1,
    k_EPersonaStateBusy = 2,
    k_EPersonaStateAway = 3,
}

/// <summary>Callback 513: a lobby was created (or not). Laid out as Steam hands it over: int result at 0, lobby id at 8, 16 bytes.</summary>
public struct LobbyCreated_t
{
    internal const int k_iCallback = 513;

    public EResult m_eResult;
    public ulong m_ulSteamIDLobby;
}

/// <summary>Callback 504: the local user entered a lobby (or was refused).</summary>
public struct LobbyEnter_t
{
    internal const int k_iCallback = 504;

    public ulong m_ulSteamIDLobby;
    public uint m_EChatRoomEnterResponse;
}

/// <summary>Callback: someone entered or left a lobby the local user is in.</summary>
public struct LobbyChatUpdate_t
{
    public ulong m_ulSteamIDLobby;
    public ulong m_ulSteamIDUserChanged;
    public uint m_rgfChatMemberStateChange;
}

/// <summary>Callback: a chat message arrived in a lobby the local user is in (their own included).</summary>
public struct LobbyChatMsg_t
{
    public ulong m_ulSteamIDLobby;
    public ulong m_ulSteamIDUser;
    public uint m_iChatID;
}
