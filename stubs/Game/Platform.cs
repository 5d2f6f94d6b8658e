// Stand-in for the game's ScheduleOne.Platform layer over Steam: auth sessions for players who log in
// to the host, and the friends check. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.Platform;
#else
namespace ScheduleOne.Platform;
#endif

/// <summary>Steam's answer to starting an auth session (declared here only; Steamworks has no type of this name).</summary>
public enum EBeginAuthSessionResult
{
    OK = 0,
    InvalidTicket = 1,
    DuplicateRequest = 2,
}

/// <summary>What a client sends to log in: the Steam ID it claims and Steam's ticket for its account.</summary>
public class SteamSessionAuthTicket
{
    /// <summary>The Steam ID the client says it is.</summary>
    public ulong SteamId;

    /// <summary>The ticket bytes; Steam issued them to one account (the stand-in writes its SteamID64 in them).</summary>
    public byte[] Ticket;

    public SteamSessionAuthTicket(ulong steamId, byte[] ticket)
    {
        SteamId = steamId;
        Ticket = ticket;
    }

    /// <summary>A ticket Steam issued to <paramref name="account"/>, claiming to be <paramref name="claimedId"/>.</summary>
    internal static SteamSessionAuthTicket Issue(ulong account, ulong claimedId) =>
        new SteamSessionAuthTicket(claimedId, BitConverter.GetBytes(account));
}

/// <summary>Steam auth sessions the host holds for players who logged in.</summary>
public static class PlatformAuth
{
    // Open sessions by SteamID64. The game itself never ends one: a session stays open after its
    // player leaves, and Steam refuses to open a second one for that account.
    static readonly HashSet<ulong> _sessions = new HashSet<ulong>();

    /// <summary>
    /// Checks the ticket with Steam and opens a session for its account: InvalidTicket when there is
    /// no ticket or it was issued to another account than the one claimed, DuplicateRequest while a
    /// session for that account is open.
    /// </summary>
    public static EBeginAuthSessionResult BeginAuthSession(SteamSessionAuthTicket ticket)
    {
        if (ticket?.Ticket == null || ticket.Ticket.Length < 8) return EBeginAuthSessionResult.InvalidTicket;
        if (BitConverter.ToUInt64(ticket.Ticket, 0) != ticket.SteamId || ticket.SteamId == 0) return EBeginAuthSessionResult.InvalidTicket;
        if (!_sessions.Add(ticket.SteamId)) return EBeginAuthSessionResult.DuplicateRequest;
        return EBeginAuthSessionResult.OK;
    }

    public static void EndAuthSession(CSteamID id) => _sessions.Remove(id.m_SteamID);

    internal static bool HasSession(ulong id) => _sessions.Contains(id);

    internal static void Reset() => _sessions.Clear();
}

/// <summary>The local player's friendships as the game asks about them.</summary>
public static class PlatformFriends
{
    /// <summary>True when the user is on the local Steam user's friends list (the host's friends-only login check).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsLocalPlayerFriendsWith(CSteamID steamId)
    {
        return SteamFriends.HasFriend(steamId, EFriendFlags.k_EFriendFlagImmediate);
    }
}
