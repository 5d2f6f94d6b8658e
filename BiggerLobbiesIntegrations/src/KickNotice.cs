using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
#if IL2CPP
using Il2CppFishNet.Connection;
#else
using FishNet.Connection;
#endif
using HarmonyLib;
using MelonLoader;
#if IL2CPP
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppSteamworks;
#else
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using ScheduleOne.UI.MainMenu;
using Steamworks;
#endif
using UnityEngine;

namespace BiggerLobbies.Integrations;

// Tells a player they were kicked, banned or not whitelisted and sends them back to the main menu, all with the game's own popup.
//
// How it works
//  1. The host sends a notice into the lobby's chat, naming the removed player by Steam ID.
//  2. The removed player's client reads the notice and swaps the error popup the game is about to show
//     for one titled "kicked"/"banned"/"not on the whitelist".
//  3. The host leaves the removed player out of its own player list.
//
// A reason goes over the wire as printable ASCII with no '|', capped to 60 characters.
[HarmonyPatch]
public static class KickNotice
{
    /// <summary>
    /// The lowercase member name is the wire token. The receiver matches "ban" and "whitelist", and
    /// any other token, "kick" included, shows the kicked popup, so renaming a member changes what
    /// clients see.
    /// </summary>
    public enum Kind { Kick, Ban, Whitelist }

    /// <summary>
    /// Both sides match this with an ordinal StartsWith. ModHandshake uses "bl1|hello|", so the two
    /// share the lobby chat without reading each other's messages.
    /// </summary>
    private const string Prefix = "bl1|kick|";

    // How long we wait after sending a notice before disconnecting the kicked player,
    // so the notice chat message reaches all clients before the kick
    public const float DisconnectDelay = 1.5f;

    // A shorter disconnect delay
    public const float QuickDelay = 0.5f;

    // The most notices we send per RateWindow seconds, so the lobby chat can't be flooded
    private const int RateMax = 6;
    /// <summary>
    /// Measured in real time, so a paused or slowed game doesn't stretch the window. A seventh
    /// notice inside it is dropped, not queued.
    /// </summary>
    private const float RateWindow = 10f;

    // People left out of the player list (Kicked, Banned, Whitelisted, ect.)
    private static readonly HashSet<ulong> _hidden = [];

    // The game's own popup, shown once we're sent back to the menu
    private static MainMenuPopup.Data? _notice;

    /// <summary>
    /// _title and _text keep the last notice shown, so the Open prefixes can recognise our own
    /// popup by its title and leave it alone.
    /// </summary>
    private static string _title = "";
    private static string _text = "";
    /// <summary>
    /// Starts far in the past so Recent is false until the first notice arrives.
    /// </summary>
    private static float _noticeAt = -999f;

    // When we last sent a notice to each player, so a repeat for the same one within 3 seconds
    // never puts two notices in the lobby chat.
    private static readonly Dictionary<ulong, float> _lastSent = new();

    // When we sent each recent notice; entries older than RateWindow are trimmed
    private static readonly Queue<float> _sentTimes = new();

    // Left out of the host's player list
    public static bool IsHidden(ulong id) => id != 0 && (_hidden.Contains(id) || BanList.IsBanned(id)); // block all banned users, not just the slice we notified

    /// <summary>
    /// Hide runs even when Send returned early on a repeat or the rate limit, so the host's list
    /// still drops the player. With a null conn they are only notified and hidden.
    /// </summary>
    public static void Remove(
        NetworkConnection? conn,
        ulong steamId,
        Kind kind,
        TimeSpan? length = null,
        string reason = "",
        float delay = DisconnectDelay,
        bool bypassCap = false)
    {
        Send(steamId, kind, length, reason, bypassCap);
        Hide(steamId);
        if (conn != null) MelonCoroutines.Start(DisconnectLater(conn, delay));
    }

    private static IEnumerator DisconnectLater(NetworkConnection conn, float delay)
    {
        // give the notice time to reach everyone, then drop them back to the main menu
        yield return new WaitForSecondsRealtime(delay);
        // The connection may already be gone when the delay ends.
        try { if (conn.IsActive) conn.Disconnect(true); }
        catch (Exception e) { MelonLogger.Warning("Couldn't disconnect player: " + e.Message); }
    }

    public static void Send(ulong steamId, Kind kind, TimeSpan? length = null, string reason = "", bool bypassCap = false)
    {
        try
        {
            if (steamId == 0 || !HostLobby.TryGet(out var hostLobby)) return;

            float now = Time.realtimeSinceStartup;
            // This repeat check comes before the rate limit, so a duplicate never uses up a rate
            // slot.
            if (_lastSent.TryGetValue(steamId, out var last) && now - last < 3f) return; // same player still being notified
            if (!bypassCap) // callers may skip the rate limit
            {
                while (_sentTimes.Count > 0 && now - _sentTimes.Peek() > RateWindow) _sentTimes.Dequeue();
                if (_sentTimes.Count >= RateMax)
                {
                    Utils.Log.Info($"Notice rate limit reached: no {kind} notice sent for {steamId}");
                    return;
                }
                // The slot is taken before sending, so a send that throws still counts toward the
                // limit.
                _sentTimes.Enqueue(now);
            }

            // Recorded even with bypassCap, so a bypassed notice still blocks a repeat within 3
            // seconds.
            _lastSent[steamId] = now;

            // targeted at one player by SteamID (they ignore anyone else's notice), kind, time remaining in seconds (-1 = no length given)
            long secs = length.HasValue ? (long)Math.Max(1, length.Value.TotalSeconds) : -1;

            // The reason is cut to printable ASCII without '|'; the extra byte below keeps the message nul-terminated.
            string tail = Ascii(reason);
            // A one-hour ban with reason "spam" gives bl1|kick|<id>|ban|3600|spam. Half a second
            // rounds up to 1, no length sends -1, and an empty reason leaves off the last field.
            byte[] data = Encoding.ASCII.GetBytes($"{Prefix}{steamId}|{kind.ToString().ToLowerInvariant()}|{secs}" + (tail.Length > 0 ? "|" + tail : ""));
            var buffer = Utils.Shim.Bytes(data.Length + 1);
            for (int i = 0; i < data.Length; i++) buffer[i] = data[i];
            // The length includes the trailing byte.
            SteamMatchmaking.SendLobbyChatMsg(hostLobby, buffer, buffer.Length);
            Utils.Log.Info($"Sent {kind} notice to {steamId}");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't send the kick notice: " + e.Message); }
    }

    // Printable ASCII only, no '|', capped to 60 characters.
    private static string Ascii(string? s)
    {
        var sb = new StringBuilder();
        foreach (var c in s ?? "")
            if (c >= ' ' && c < 127 && c != '|') sb.Append(c);
        var t = sb.ToString().Trim();
        // Trimmed before the cap so spaces don't use up the 60 characters. Every character is
        // ASCII, so 60 characters are 60 bytes.
        return t.Length > 60 ? t[..60] : t;
    }

    // Shows a player on the lobby screen again once they're let back in.
    public static void Unhide(ulong steamId)
    {
        try
        {
            // False from Remove means they weren't hidden, so no refresh. Banned players stay out
            // through IsHidden regardless.
            if (steamId == 0 || !_hidden.Remove(steamId)) return;
            try { HostLobby.Service()?.UpdateLobbyMembers(); } catch { }
            LobbyHarmonyPatches.RefreshLobbyScreen();
            Utils.Log.Info($"{steamId} was let in again; showing them on the lobby screen");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't show a rejoined player again: " + e.Message); }
    }

    private static void Hide(ulong steamId)
    {
        if (steamId == 0) return;
        _hidden.Add(steamId);
        // A failing member update is swallowed so the ID stays hidden and the screen still
        // refreshes.
        try { HostLobby.Service()?.UpdateLobbyMembers(); } catch { }
        LobbyHarmonyPatches.RefreshLobbyScreen();
    }

    // Removing the user from the player list doesn't remove them from the Steam lobby, so the member
    // list would show them again until they disconnect. Keep the hidden ones out of the member array
    // UpdateLobbyMembers fills. The real kick is untouched.
    [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
    private static void UpdateLobbyMembers_Postfix(SteamLobbyService __instance)
    {
        try
        {
            // Bans are checked too, because IsHidden also drops banned IDs that were never added
            // to _hidden.
            if (_hidden.Count == 0 && BanList.Bans.Count == 0) return;                                              // nothing hidden or banned; leave the array untouched
            if (!HostLobby.TryGet(out var hostLobby)) return;

            var players = __instance._players;                                                   // the member slots
            if (players == null) return;

            // Kept slots, empty ones included, move forward in order: [A, H, 0, B] with H hidden
            // becomes [A, 0, B, 0].
            int count = 0;                                                                       // members kept so far, packed to the front
            for (int i = 0; i < players.Length; i++)
            {
                var id = players[i];
                if (id.m_SteamID != 0 && IsHidden(id.m_SteamID)) continue;                  // hidden player; drop them
                players[count++] = id;
            }

            // Without this the tail keeps copies of moved members and lists them twice.
            for (; count < players.Length; count++) players[count] = default;                           // clear the rest (left over stale members)
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't hide removed players: " + e.Message); }
    }

    // Forget a hidden player once their lobby membership changes.
    [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
    private static void PlayerEnterOrLeave_Prefix(LobbyChatUpdate_t result)
    {
        // Any enter or leave clears the ID, so a removed player who rejoins shows again unless
        // banned.
        try { _hidden.Remove(result.m_ulSteamIDUserChanged); } catch { }
    }

    /// <summary>
    /// A notice can replace a popup only within 30 seconds of arriving. A replacement clears
    /// _notice, which makes this false.
    /// </summary>
    private static bool Recent => _notice != null && Time.realtimeSinceStartup - _noticeAt < 30f;

    // Reads kick notices from the host's lobby chat; only one naming us is shown.
    [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
    private static void OnLobbyChatMessage_Postfix(LobbyChatMsg_t result)
    {
        try
        {
            var lobby = new CSteamID(result.m_ulSteamIDLobby);
            ulong me = SteamUser.GetSteamID().m_SteamID;
            ulong owner = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            // The host skips its own notices.
            if (result.m_ulSteamIDUser != owner || owner == me) return;               // only the host's messages count

            // A notice is at most about 120 bytes: prefix, 20-digit ID, kind, seconds and a
            // 60-character reason.
            var buffer = Utils.Shim.Bytes(256);
            int length = SteamMatchmaking.GetLobbyChatEntry(lobby, (int)result.m_iChatID, out _, buffer, buffer.Length, out _);
            if (length <= Prefix.Length) return;
            // The reported length can exceed what was copied, so it is clamped to the buffer.
            if (length > buffer.Length) length = buffer.Length;
            var data = new byte[length];
            for (int i = 0; i < length; i++) data[i] = buffer[i];
            var text = Encoding.ASCII.GetString(data).TrimEnd('\0');
            if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;
            var parts = text[Prefix.Length..].Split('|');
            // The fields are ID, kind, seconds and an optional reason.
            if (parts.Length < 3 || !ulong.TryParse(parts[0], out ulong target) || target != me) return; // made for someone else
            // Unreadable seconds stay 0, which Span shows as "for 1 min".
            _ = long.TryParse(parts[2], out long secs);
            if (secs > 315360000) secs = 315360000; // 10 years: keeps from overflowing when read as ticks
            // Filtered again because the text came over the wire.
            Show(parts[1], secs, SafeName(owner), parts.Length >= 4 ? Ascii(parts[3]) : ""); // reason is printable ASCII, capped to 60
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read a lobby message: " + e.Message); }
    }

    // The host's persona can take a moment to reach our Steam client; a clear name beats an unknown ID.
    private static string SafeName(ulong id)
    {
        try
        {
            string n = SteamFriends.GetFriendPersonaName(new CSteamID(id));
            if (!string.IsNullOrEmpty(n)) return n;
        }
        catch { }
        return "The host";
    }

    /// <summary>
    /// Rounds up: -1 gives "permanently", 90 gives "for 2 min", 3600 gives "for 1 h", 50 hours
    /// gives "for 3 days".
    /// </summary>
    private static string Span(long secs)
    {
        if (secs < 0) return "permanently";
        var t = TimeSpan.FromSeconds(secs);
        if (t.TotalMinutes < 60) return $"for {Math.Max(1, Math.Ceiling(t.TotalMinutes))} min";
        if (t.TotalHours < 48) return $"for {Math.Ceiling(t.TotalHours)} h";
        return $"for {Math.Ceiling(t.TotalDays)} days";
    }

    /// <summary>
    /// Only a ban uses secs and reason. Kick and whitelist texts ignore them.
    /// </summary>
    private static void Show(string kind, long secs, string host, string reason)
    {
        switch (kind)
        {
            case "ban":
                _title = "Banned from this lobby";
                _text = reason.Length > 0 ? $"{host} banned you {Span(secs)}: {reason}." : $"{host} banned you {Span(secs)}.";
                break;
            case "whitelist":
                _title = "Not on the whitelist";
                _text = host + " only lets in players on their whitelist. Ask them to add you, then join again.";
                break;
            default:
                _title = "Kicked by the host";
                _text = host + " removed you from the game. You can join again.";
                break;
        }
        _notice = new MainMenuPopup.Data(_title, _text, true); // isBad: the game tints it red like its other error popups
        _noticeAt = Time.realtimeSinceStartup;

        MelonLogger.Warning(_title + ": " + _text);

        // in a game: back to the main menu with the message; otherwise leave the lobby and show it on the menu
        try
        {
            var lm = Singleton<LoadManager>.Instance;
            // In a loaded game we exit to the menu. While loading we return and let the Open
            // prefixes swap the game's error popup.
            if (lm != null && lm.IsGameLoaded && !lm.IsLoading)
            {
                // ExitToMenu opens the popup on the menu, which carries our message
                lm.ExitToMenu(null, _notice, false);
                return;
            }
            // Mid scene-swap: the game's own error popup gets replaced by the patches below.
            if (lm != null && lm.IsLoading) return;
            try { Singleton<Lobby>.Instance?.LeaveLobby(); } catch { } // don't leave the player on a fake 'lobby' screen
            // This goes through Open_Data_Prefix, and its title equals _title, so it isn't swapped
            // again.
            Singleton<MainMenuPopup>.Instance?.Open(_notice);
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't return to the menu: " + e.Message); }
    }

    // replace the error popup the game is about to open with the kick message
    [HarmonyPrefix, HarmonyPatch(typeof(MainMenuPopup), nameof(MainMenuPopup.Open), typeof(MainMenuPopup.Data))]
    private static void Open_Data_Prefix(ref MainMenuPopup.Data data)
    {
        try
        {
            // Only a bad popup shortly after a notice is replaced — never a good popup or our own
            if (!Recent || data == null || data.Title == _title || !data.IsBad) return;
            // Cleared so only one popup is replaced per notice. _title is kept for the title
            // check.
            data = _notice!;
            _notice = null;
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't replace the error popup: " + e.Message); }
    }

    // Same for the overload that takes a title and text.
    [HarmonyPrefix, HarmonyPatch(typeof(MainMenuPopup), nameof(MainMenuPopup.Open), typeof(string), typeof(string), typeof(bool))]
    private static void Open_Text_Prefix(ref string title, ref string description, ref bool isBad)
    {
        // Same rules as the Data overload.
        if (!Recent || title == _title || !isBad) return;
        title = _title;
        description = _text;
        _notice = null;
    }
}
