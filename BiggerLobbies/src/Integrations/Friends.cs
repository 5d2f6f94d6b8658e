/*
 * Lists the local player's Steam friends and answers presence and name lookups for any Steam ID
 * through SteamFriends, catching Steam errors. List builds one Friend per immediate friend, marks
 * those whose game matches the running app ID, and returns them sorted. StateOf and NameOf are
 * separate single-ID lookups that fall back to Offline or the ID's digits when Steam throws.
 * Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using Steamworks;

using MelonLoader;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Reads the local player's Steam friends through Steamworks.NET. Outside Steam the list is empty.
    /// </summary>
    public static class Friends
    {
        public enum Presence { Offline, Online, Playing }

        public struct Friend
        {
            public ulong SteamId;
            public string Name;
            public bool Online;       // any state except offline
            public bool InThisGame;   // running this game right now
        }

        /// <summary>The friends list (needs Steam: empty otherwise).</summary>
        public static List<Friend> List()
        {
            var list = new List<Friend>();
            try
            {
                uint appId = SteamUtils.GetAppID().m_AppId;
                // The same flag goes to GetFriendByIndex below, so index i walks the same set that
                // count measured.
                int count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (int i = 0; i < count; i++)
                {
                    var steamId = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                    var state = SteamFriends.GetFriendPersonaState(steamId);
                    bool playing = false;
                    // A failed game lookup doesn't drop the friend: they are still listed, with
                    // InThisGame left false.
                    try
                    {
                        FriendGameInfo_t info;
                        playing = SteamFriends.GetFriendGamePlayed(steamId, out info) && info.m_gameID.AppID().m_AppId == appId;
                    }
                    catch { }
                    list.Add(new Friend
                    {
                        SteamId = steamId.m_SteamID,
                        Name = SteamFriends.GetFriendPersonaName(steamId) ?? steamId.m_SteamID.ToString(),
                        Online = state != EPersonaState.k_EPersonaStateOffline,
                        InThisGame = playing,
                    });
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't read your Steam friends: " + ex.Message); }
            // If the outer try failed partway, the friends read so far are still returned. Order:
            // in this game first, then online, then by name ignoring case, so an online "zed"
            // sorts before an offline "Alice".
            return list.OrderByDescending(f => f.InThisGame).ThenByDescending(f => f.Online)
                       .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }


        /// <summary>How reachable a Steam ID is: online, online in this game, or offline.</summary>
        public static Presence StateOf(ulong steamId)
        {
            // A canned showcase presence wins over what Steam reports.
            if (Showcase.TryPresence(steamId, out var canned)) return canned;
            try
            {
                var id = new CSteamID(steamId);
                // Offline is decided before the game check, so an offline ID never reads as
                // Playing; any exception also yields Offline.
                if (SteamFriends.GetFriendPersonaState(id) == EPersonaState.k_EPersonaStateOffline)
                    return Presence.Offline;
                FriendGameInfo_t info;
                if (SteamFriends.GetFriendGamePlayed(id, out info) && info.m_gameID.AppID().m_AppId == SteamUtils.GetAppID().m_AppId)
                    return Presence.Playing;
                return Presence.Online;
            }
            catch { return Presence.Offline; }
        }


        /// <summary>The name Steam shows for an ID (falls back to the ID itself).</summary>
        public static string NameOf(ulong steamId)
        {
            try
            {
                string n = SteamFriends.GetFriendPersonaName(new CSteamID(steamId));
                // An empty name or "[unknown]" is treated as no name, so the caller gets the
                // numeric ID instead, as it does when the call throws.
                if (!string.IsNullOrEmpty(n) && n != "[unknown]") return n;
            }
            catch { }
            return steamId.ToString();
        }
    }
}
