// Stand-in for Steamworks.NET's user, friends, utils and networking-stats APIs: one local user,
// friends with names, states, games and generated avatars, and a ping per connection, all held by
// StandIn.Steam. Not the real library.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#if IL2CPP
namespace Il2CppSteamworks;
#else
namespace Steamworks;
#endif

/// <summary>The local Steam user.</summary>
public static class SteamUser
{
    public static bool BLoggedOn() => StandIn.Steam.LoggedOn;

    public static CSteamID GetSteamID() => new CSteamID(StandIn.Steam.LocalId);
}

/// <summary>Friends, personas, avatars and the overlay.</summary>
public static class SteamFriends
{
    /// <summary>Opens the overlay's invite dialog for a lobby (recorded in StandIn.Steam.InviteOverlays).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
    {
        StandIn.Steam.InviteOverlayList.Add(steamIDLobby.m_SteamID);
    }

    public static int GetFriendCount(EFriendFlags iFriendFlags) =>
        (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) != 0 ? StandIn.Steam.Friends.Count : 0;

    /// <summary>The friend at an index of GetFriendCount's list, in the order they were added; id 0 past the end.</summary>
    public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
    {
        var friends = StandIn.Steam.Friends;
        return iFriend >= 0 && iFriend < GetFriendCount(iFriendFlags) ? new CSteamID(friends[iFriend]) : default;
    }

    /// <summary>Whether a user is the local user's friend (for the game stand-in's PlatformFriends).</summary>
    public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags) =>
        (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) != 0 && StandIn.Steam.Friends.Contains(steamIDFriend.m_SteamID);

    /// <summary>The local user's name (for the game stand-in).</summary>
    public static string GetPersonaName() => StandIn.Steam.LocalName;

    /// <summary>A user's name; "" for a user Steam knows nothing about.</summary>
    public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
        StandIn.Steam.FindUser(steamIDFriend.m_SteamID)?.Name ?? "";

    public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend) =>
        StandIn.Steam.FindUser(steamIDFriend.m_SteamID)?.State ?? EPersonaState.k_EPersonaStateOffline;

    /// <summary>True, with the game, while the user plays one; the local user plays this app.</summary>
#if IL2CPP
    // The IL2CPP copy of the mod passes the struct by ref.
    public static bool GetFriendGamePlayed(CSteamID steamIDFriend, ref FriendGameInfo_t pFriendGameInfo)
#else
    public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
#endif
    {
        pFriendGameInfo = default;
        var user = StandIn.Steam.FindUser(steamIDFriend.m_SteamID);
        if (user == null || user.GameAppId == 0 || user.State == EPersonaState.k_EPersonaStateOffline) return false;
        pFriendGameInfo.m_gameID = new CGameID(new AppId_t(user.GameAppId));
        return true;
    }

    /// <summary>Image handle of the user's 64x64 avatar; 0 while it is not loaded (see RequestUserInformation).</summary>
    public static int GetMediumFriendAvatar(CSteamID steamIDFriend) =>
        StandIn.Steam.FindUser(steamIDFriend.m_SteamID)?.Avatar ?? 0;

    /// <summary>
    /// Asks Steam for a known user's details. True when something has to be fetched (the avatar is not
    /// loaded): it then arrives after StandIn.Steam.AvatarLoadFrames runs of RunCallbacks.
    /// </summary>
    public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
    {
        var user = StandIn.Steam.FindUser(steamIDUser.m_SteamID);
        // Names of known users are always at hand; only an avatar can be missing.
        if (user == null || bRequireNameOnly || user.Avatar != 0) return false;
        if (user.AvatarDue < 0) user.AvatarDue = StandIn.Steam.CallbackRuns + StandIn.Steam.AvatarLoadFrames;
        return true;
    }
}

/// <summary>App id, images and the state of asynchronous calls.</summary>
public static class SteamUtils
{
    public static AppId_t GetAppID() => new AppId_t(StandIn.Steam.AppId);

    public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
    {
        var image = StandIn.Steam.FindImage(iImage);
        pnWidth = (uint)(image?.Width ?? 0);
        pnHeight = (uint)(image?.Height ?? 0);
        return image != null;
    }

    /// <summary>Copies the image's RGBA bytes (rows top to bottom); false if the buffer is too small.</summary>
    public static bool GetImageRGBA(int iImage, NativeBytes pubDest, int nDestBufferSize)
    {
        var image = StandIn.Steam.FindImage(iImage);
        if (image == null || pubDest == null || nDestBufferSize < image.Rgba.Length || pubDest.Length < image.Rgba.Length) return false;
        for (int i = 0; i < image.Rgba.Length; i++) pubDest[i] = image.Rgba[i];
        return true;
    }

    /// <summary>True once the call has completed (during a RunCallbacks after it was made). Calls here never fail in transit.</summary>
    public static bool IsAPICallCompleted(SteamAPICall_t hSteamAPICall, out bool pbFailed)
    {
        pbFailed = false;
        return StandIn.Steam.FindCall(hSteamAPICall.m_SteamAPICall)?.Completed ?? false;
    }

    /// <summary>InvalidHandle for a call Steam never made, otherwise None.</summary>
    public static ESteamAPICallFailure GetAPICallFailureReason(SteamAPICall_t hSteamAPICall) =>
        StandIn.Steam.FindCall(hSteamAPICall.m_SteamAPICall) == null
            ? ESteamAPICallFailure.k_ESteamAPICallFailureInvalidHandle
            : ESteamAPICallFailure.k_ESteamAPICallFailureNone;

    /// <summary>
    /// Writes a completed call's result struct at <paramref name="pCallback"/>, laid out as Steam does
    /// (LobbyCreated_t: int32 result at 0, uint64 lobby id at 8, 16 bytes). False while the call is
    /// pending; false with <paramref name="pbFailed"/> when the expected callback id or the size does
    /// not match the result.
    /// </summary>
    public static bool GetAPICallResult(SteamAPICall_t hSteamAPICall, IntPtr pCallback, int cubCallback, int iCallbackExpected, out bool pbFailed)
    {
        pbFailed = false;
        var call = StandIn.Steam.FindCall(hSteamAPICall.m_SteamAPICall);
        if (call == null || !call.Completed) return false;
        if (call.CallbackId != iCallbackExpected || Marshal.SizeOf(call.Result.GetType()) != cubCallback || pCallback == IntPtr.Zero)
        {
            pbFailed = true;
            return false;
        }
        Marshal.StructureToPtr(call.Result, pCallback, false);
        return true;
    }
}

/// <summary>Stats of the Steam networking connections the game's transport holds.</summary>
public static class SteamNetworkingSockets
{
    /// <summary>Fills the connection's ping (the peer's StandIn.Steam ping); k_EResultNoConnection for an unknown handle.</summary>
    public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
    {
        if (!StandIn.Steam.Connections.TryGetValue(hConn.m_HSteamNetConnection, out ulong peer)) return EResult.k_EResultNoConnection;
        pStatus.m_nPing = StandIn.Steam.FindUser(peer)?.Ping ?? StandIn.Steam.DefaultPing;
        return EResult.k_EResultOK;
    }
}
