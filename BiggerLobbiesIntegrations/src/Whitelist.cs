using System;
using System.Collections.Generic;
using System.Linq;
#if IL2CPP
using Il2CppFishNet.Connection;
#else
using FishNet.Connection;
#endif
using MelonLoader;
using BiggerLobbies.Utils;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// An optional guest list. With WhitelistEnabled on, a player with a Steam ID can only
    /// come in if they're on the list; everyone else gets refused the same way a ban
    /// refuses them (the reason packet, then the kick).
    ///
    /// The list isn't stored anywhere, it's rebuilt each session. The host's own ID always
    /// gets through, and a banned player can't be added (a ban wins). It starts empty every
    /// time, which is the point: leaving the whitelist off lets anyone with a Steam ID in,
    /// and a ban row in Host settings is what keeps a particular person out for good.
    ///
    /// A player without a Steam ID is still allowed through on a whitelist.
    /// </summary>
    public static class Whitelist
    {
        /// <summary>
        /// Before Init there's no setting, and the whitelist counts as off.
        /// </summary>
        public static bool Enabled => _enabled?.Value == true;
        public static IReadOnlyList<BanList.Entry> Players
            => _allowed.OrderByDescending(e => Friends.StateOf(e.SteamId))
                       .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

        private static readonly List<BanList.Entry> _allowed = new List<BanList.Entry>();
        private static MelonPreferences_Entry<bool> _enabled;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("WhitelistEnabled", false,
                "Whitelist",
                "When true, only players you add to the whitelist in Host settings can join. The list starts empty every time you start the game.");
            if (Enabled) Log.Info("Whitelist is on: only players you add in Host settings can join, and the list starts empty");
        }

        public static void SetEnabled(bool on, bool evict = true)
        {
            // No-op when the value is unchanged or before Init: no save, no log and no eviction.
            if (_enabled == null || _enabled.Value == on) return;
            _enabled.Value = on;
            MelonPreferences.Save();
            Log.Info(on ? "Whitelist turned on" : "Whitelist turned off");
            // Crews.Load passes evict false and evicts on its own.
            if (on && evict) EvictUnlisted();
        }

        // Throws out everyone connected who isn't on the list. Does nothing while the list
        // is still empty, so turning the whitelist on doesn't empty the game before anyone
        // has been added.
        public static void EvictUnlisted()
        {
            if (!Enabled || _allowed.Count == 0) return;
            HostPlayers.DisconnectWhere(id => !Contains(id),
                KickNotice.Kind.Whitelist, "not on the whitelist");
        }

        // Warns when the whitelist is on but nobody has been added to it yet.
        public static void WarnIfEmpty()
        {
            if (Enabled && _allowed.Count == 0)
                MelonLogger.Warning("Whitelist is on and empty: nobody else can join until you add players in Host settings (pause menu or " + HostSettingsMenu._key + ")");
        }

        public static bool Contains(ulong id) => _allowed.Any(e => e.SteamId == id);

        public static bool Add(ulong id, string name)
        {
            // A ban wins: banned IDs and 0 are refused.
            if (id == 0 || BanList.IsBanned(id)) return false;
            // Adding an ID that is already listed succeeds without a second entry or log line.
            if (Contains(id)) return true;
            _allowed.Add(new BanList.Entry(id, name ?? ""));
            Log.Info($"Whitelisted {name} ({id}) for this session");
            return true;
        }

        public static int Replace(IEnumerable<BanList.Entry> members)
        {
            // Clears first, so the new members replace the list instead of joining it.
            _allowed.Clear();
            int added = 0;
            foreach (BanList.Entry e in members)
            {
                // Skips 0, banned IDs and repeats. The return value counts only the entries added.
                if (e.SteamId == 0 || BanList.IsBanned(e.SteamId) || Contains(e.SteamId)) continue;
                _allowed.Add(new BanList.Entry(e.SteamId, e.Name ?? ""));
                added++;
            }
            return added;
        }

        public static void Remove(ulong id)
        {
            if (_allowed.RemoveAll(e => e.SteamId == id) > 0)
                Log.Info($"Removed {id} from the whitelist");
        }
        #region Refusing joins

        private static readonly Dictionary<ulong, float> _lastRefusedLog = new Dictionary<ulong, float>();

        // Refuses a player (the notice, then the kick) while the whitelist is on, unless they
        // have no Steam ID, are the host, or are on the list. Refusals are logged at most once
        // a minute per player.
        public static bool RejectIfNotListed(NetworkConnection conn, ulong steamId, bool confirmed = true)
        {
            // The host's own ID always gets through, even when it isn't on the list.
            if (!Enabled || steamId == 0 || steamId == BanList.HostSteamId() || Contains(steamId))
                return false;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!_lastRefusedLog.TryGetValue(steamId, out float logged) || now - logged > 60f)
            {
                _lastRefusedLog[steamId] = now;
                Log.Info($"Refused {Friends.NameOf(steamId)} ({steamId}): not on the whitelist");
            }
            // An unconfirmed login sends 0, so the notice carries no ID.
            KickNotice.Remove(conn, confirmed ? steamId : 0UL, KickNotice.Kind.Whitelist,
                delay: conn.Authenticated ? KickNotice.DisconnectDelay : KickNotice.QuickDelay);
            return true;
        }
        #endregion
    }
}
