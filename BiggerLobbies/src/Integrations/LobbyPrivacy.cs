using System;
using System.Reflection;
using BiggerLobbies.Utils;
using FishNet;
using FishySteamworks;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Networking;
using Steamworks;
using UnityEngine;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Who can join your lobby (Private / FriendsOnly / Open). Sets the Steam
/// lobby type when a lobby is created, can change the type of a live lobby
/// from the host panel, and under Open has the host treat every player as a
/// friend.
/// </summary>
[HarmonyPatch]
public static class LobbyPrivacy
{
    /// <summary>FriendsOnly: the vanilla default, Steam friends' Join Game only.</summary>
    public static Mode Current { get; private set; } = Mode.FriendsOnly;
    static MelonPreferences_Entry<String> _entry;

    public static void Init(MelonPreferences_Category cat)
    {
        _entry = cat.CreateEntry("LobbyPrivacy", Mode.FriendsOnly.ToString(),
            "Lobby privacy",
            "Who can join your lobby: Private (only people you invite), FriendsOnly (Steam friends can use Join Game; the game's default) or Open (anyone who finds it in Steam's lobby search). Can also be changed in Host settings.");
        // A missing value becomes empty, fails to parse, and falls back to FriendsOnly with a
        // warning.
        var raw = (_entry.Value ?? "").Trim();
        // The names InviteOnly and Public are still accepted.
        if (raw.Equals("InviteOnly", StringComparison.OrdinalIgnoreCase)) raw = Mode.Private.ToString();
        if (raw.Equals("Public", StringComparison.OrdinalIgnoreCase)) raw = Mode.Open.ToString();
        // IsDefined rejects numeric strings such as "7", which TryParse would otherwise accept.
        if (Enum.TryParse<Mode>(raw, true, out var m) && Enum.IsDefined(typeof(Mode), m))
            Current = m;
        else
            MelonLogger.Warning("LobbyPrivacy '" + _entry.Value + "' isn't Private, FriendsOnly or Open; using FriendsOnly");
        // Only a non-default mode is logged.
        if (Current != Mode.FriendsOnly) Log.Info("Lobby privacy: " + Label(Current));
    }

    public static String Label(Mode m) => m switch
    {
        Mode.Private => "Private",
        Mode.Open => "Open",
        _ => "Friends only",
    };

    static ELobbyType SteamType(Mode m) => m switch
    {
        Mode.Private => ELobbyType.k_ELobbyTypePrivate,
        Mode.Open => ELobbyType.k_ELobbyTypePublic,
        _ => ELobbyType.k_ELobbyTypeFriendsOnly,
    };

    /// <summary>
    /// Clamp the member count to what Steam accepts and set the lobby type
    /// from the privacy setting. Runs early among prefixes.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.CreateLobby))]
    static void CreateLobby_Prefix(ref ELobbyType eLobbyType, ref Int32 cMaxMembers)
    {
        // The clamp also applies to cross-branch lobbies, before the early return below. Running
        // first means later prefixes already see the clamped count.
        cMaxMembers = LobbySize.SteamLimit(cMaxMembers);
        // Cross-branch lobbies pick their own type.
        if (CrossBranchLobby.Creating) return;
        var want = SteamType(Current);
        // The type is logged only when the game asked for a different one.
        if (eLobbyType != want)
        {
            Log.Info($"Lobby privacy: {Label(Current)} (the game asked for {eLobbyType})");
            eLobbyType = want;
        }
    }

    /// <summary>
    /// Under Open, the host answers "is this player your friend?" with yes,
    /// so the game's friends-only checks let anyone in. Server only.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ScheduleOne.Platform.PlatformFriends), nameof(ScheduleOne.Platform.PlatformFriends.IsLocalPlayerFriendsWith))]
    static Boolean IsLocalPlayerFriendsWith_Prefix(ref Boolean __result)
    {
        if (Current != Mode.Open) return true;
        // If the server check throws, the game's own answer is used.
        try { if (!InstanceFinder.IsServer) return true; }
        catch { return true; }
        __result = true;
        // Returning false skips the original, so __result stands.
        return false;
    }

    /// <summary>
    /// Set privacy, saving it and, if this Steam account holds a live lobby,
    /// retagging it; the panel says when it takes effect.
    /// </summary>
    public static String Set(Mode m)
    {
        // The mode is stored and saved even if Steam refuses, so it still applies the next time
        // you host.
        Current = m;
        if (_entry != null) { _entry.Value = m.ToString(); MelonPreferences.Save(); }
        if (!HostLobby.TryGet(out var lobby)) return "Privacy set to " + Label(m) + ". It applies when you next host.";
        bool ok;
        try { ok = SteamMatchmaking.SetLobbyType(lobby, SteamType(m)); }
        catch (Exception e) { MelonLogger.Warning("SetLobbyType failed: " + e.Message); ok = false; }
        Log.Info("Lobby privacy changed to " + Label(m) + " on the open lobby: Steam " + (ok ? "accepted" : "refused") + " it");
        return ok ? "Privacy is now " + Label(m) : "Steam refused the change. It applies when you next host.";
    }

    /// <summary>3-way lobby privacy.</summary>
    public enum Mode
    {
        /// <summary>Only invited Steam accounts can join the lobby.</summary>
        Private,
        /// <summary>Steam friends can join the lobby.</summary>
        FriendsOnly,
        /// <summary>The lobby is listed in Steam's lobby search.</summary>
        Open,
    }
}
