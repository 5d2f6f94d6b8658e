using System;
using HarmonyLib;
using MelonLoader;
using Il2CppSteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Platform;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Lobby types: Private, FriendsOnly, Open.
///
///   Private      only people you invite.
///   FriendsOnly  Steam friends can use Join Game; the default.
///   Open         anyone who finds it in Steam's lobby search.
///
/// Applied when the Steam lobby is created, and to a lobby that's already open through <see cref="Set"/>.
/// </summary>
[HarmonyPatch]
public static class LobbyPrivacy
{
    /// <summary>What our lobby shows in Steam Join Game. Default FriendsOnly.</summary>
    public enum Mode { Private, FriendsOnly, Open }

    /// <summary>
    /// Used until Init reads the config.
    /// </summary>
    public static Mode Current { get; private set; } = Mode.FriendsOnly;

    static MelonPreferences_Entry<string> _entry;
    public static void Init(MelonPreferences_Category cat)
    {
        _entry = cat.CreateEntry("LobbyPrivacy", nameof(Mode.FriendsOnly),
            "Lobby privacy",
            "Who can join your lobby: Private (only people you invite), FriendsOnly (Steam friends can use " +
            "Join Game; the game's default) or Open (anyone who finds it in Steam's lobby search). " +
            "Can also be changed in Host settings.");
        // A null entry value becomes empty. It fails the parse and falls back to FriendsOnly.
        var raw = (_entry.Value ?? "").Trim();
        // Accepted aliases: InviteOnly means Private and Public means Open, in any case.
        if (raw.Equals("InviteOnly", StringComparison.OrdinalIgnoreCase)) raw = nameof(Mode.Private);
        if (raw.Equals("Public", StringComparison.OrdinalIgnoreCase)) raw = nameof(Mode.Open);
        // IsDefined rejects numeric strings such as "7" that TryParse accepts. "1" still parses as
        // FriendsOnly.
        if (Enum.TryParse<Mode>(raw, true, out var m) && Enum.IsDefined(typeof(Mode), m)) Current = m;
        else MelonLogger.Warning($"LobbyPrivacy '{_entry.Value}' isn't Private, FriendsOnly or Open; using FriendsOnly");
        if (Current != Mode.FriendsOnly) Log.Info("Lobby privacy: " + Label(Current));
    }

    public static string Label(Mode m) => m switch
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
    /// Priority.First, so later prefixes on CreateLobby already see the clamped size and our lobby
    /// type.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First),
        HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.CreateLobby))]
    static void CreateLobby_Prefix(ref ELobbyType eLobbyType, ref int cMaxMembers)
    {
        // Comes before the Creating check, so secondary lobbies are clamped too. For example, 748
        // becomes 250.
        cMaxMembers = LobbySize.SteamLimit(cMaxMembers);
        if (CrossBranchLobby.Creating) return; // our own secondary-lobby creation keeps what it asked for
        var want = SteamType(Current);
        if (eLobbyType == want) return;
        Log.Info($"Lobby privacy: {Label(Current)} (the game asked for {eLobbyType})");
        eLobbyType = want;
    }

    // With Open, the host treats every player as a friend, so the game's friends check doesn't turn
    // strangers away.
    [HarmonyPrefix, HarmonyPatch(typeof(PlatformFriends), nameof(PlatformFriends.IsLocalPlayerFriendsWith))]
    static bool IsLocalPlayerFriendsWith_Prefix(ref bool __result)
    {
        if (Current != Mode.Open) return true;
        // Only the host treats everyone as a friend. On clients, or when the check throws, the
        // game's own check runs.
        try { if (!Il2CppFishNet.InstanceFinder.IsServer) return true; }
        catch { return true; }
        __result = true;
        // Returning false skips the game's method and keeps __result = true.
        return false;
    }

    /// <summary>
    /// Change it, also on a lobby that's already open, and say so when Steam refuses. The setting is
    /// remembered regardless, so the next hosted lobby gets it.
    /// </summary>
    public static string Set(Mode m)
    {
        Current = m;
        // Saved before Steam is asked, so a refusal still leaves the setting for the next hosted
        // lobby.
        if (_entry != null) { _entry.Value = m.ToString(); MelonPreferences.Save(); }

        if (!HostLobby.TryGet(out var id))
            return "Privacy set to " + Label(m) + ". It applies when you next host.";
        bool done;
        try { done = SteamMatchmaking.SetLobbyType(id, SteamType(m)); }
        catch (Exception e) { MelonLogger.Warning("SetLobbyType failed: " + e.Message); done = false; }
        Log.Info($"Lobby privacy changed to {Label(m)} on the open lobby: Steam {(done ? "accepted" : "refused")} it");
        return done ? "Privacy is now " + Label(m)
            : "Steam refused the change. It applies when you next host.";
    }
}
