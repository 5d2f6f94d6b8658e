using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
#if IL2CPP
using Il2CppSteamworks;
#else
using Steamworks;
// The Mono build reads the Il2Cpp-prefixed names written below as the Mono ones.
using Il2CppFishNet = FishNet;
using Il2CppSteamworks = Steamworks;
using Il2CppSystem = System;
#endif
using MelonLoader;
using BiggerLobbies.Utils;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    // Lets a host list players to keep out of the save. Entries are stored in the same
    // mod settings file as everything else:
    //   BiggerLobbies:BannedPlayers = 76561198000000001 (Name) [reason] until 2026-08-15T12:34:56Z, 76561198000000002
    // Each one is a SteamID64 (the permanent, unfakeable ID Steam gives everyone). The
    // name, the reason and the end time are optional. A ban without a time goes on for
    // good; one with a time stops doing anything once that moment has passed, and the
    // next time something checks the list it gets tidied away.
    public static class BanList
    {
        // Parsed from the setting.
        private static readonly List<Entry> _bans = new List<Entry>();

        // Who each player on the server logged in as. FishNet removes a disconnected
        // player's client entry after the disconnect handler returns, so the ban check
        // (run from that handler) can't find it by id on a kick: remove the entry and it
        // warns that the client doesn't exist, send the reason packet and likewise the
        // kick packet finds nothing. So the claimed ID gets remembered here when the
        // player's login is accepted, and the check for who's actually gone works off this
        // list, which isn't something the game cleans up.
        private static readonly Dictionary<int, ulong> _verified = new Dictionary<int, ulong>();

        [SuppressMessage("Style", "IDE1006", Justification = "Simple struct used across the mod")]
        public readonly struct Entry
        {
            /// <summary>
            /// The SteamID64 is the key: the parser and Ban both keep at most one entry per ID.
            /// </summary>
            public readonly ulong    SteamId;
            public readonly string   Name;
            /// <summary>
            /// Only the UTC time is stored, so the ban ends at the same moment whatever the host's
            /// time zone.
            /// </summary>
            public readonly DateTime? Until;   // UTC; null = permanent
            public readonly string   Reason;   // why, shown the next time they try to join (may be "")
            public Entry(ulong steamId, string name, DateTime? until = null, string reason = "")
            { SteamId = steamId; Name = name; Until = until; Reason = reason ?? ""; }
            public bool Permanent => Until == null;
        }

        /// <summary>
        /// Reading this prunes first, so callers never see a ban whose time has passed, and the
        /// pruning may save the settings.
        /// </summary>
        public static IReadOnlyList<Entry> Bans { get { Prune(); return _bans; } }

        private static MelonPreferences_Entry<string> _entry;

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("BannedPlayers", "",
                "Banned players",
                "Steam IDs that can't join your games, separated by commas. " +
                "A name in round brackets and a reason in square brackets are just reminders; " +
                "'until' and a UTC time make the ban end then. " +
                "Easiest to manage in Host settings.");
            // Reads the current setting before the legacy one is merged in, so an ID in both keeps
            // its BannedPlayers entry.
            Parse(_entry.Value);

            // The list used to live in its own setting. Move whatever's in there over so an
            // update doesn't silently drop the bans, then empty it.
            MelonPreferences_Entry<string> legacy = cat.CreateEntry("Blacklist", "", "Blacklist (old)",
                "Moved to BannedPlayers.", true);
            if (!string.IsNullOrWhiteSpace(legacy.Value))
            {
                int before = _bans.Count;
                foreach (Entry e in ParseList(legacy.Value))
                    if (_bans.All(b => b.SteamId != e.SteamId)) _bans.Add(e);
                legacy.Value = "";
                // Saves the merged list before the legacy value is dropped, and the legacy setting
                // is only cleared when it had something in it.
                Store();
                Log.Info($"Moved {_bans.Count - before} ban(s) from the old Blacklist setting to BannedPlayers");
            }
            Prune();
            if (_bans.Count > 0) Log.Info($"Banned players: {_bans.Count}");
        }
        private static void Parse(string raw)
        {
            _bans.Clear();
            _bans.AddRange(ParseList(raw));
        }

        // "76561198123456789 (Name) [reason] until 2026-08-15T12:34:56Z, 76561198111111111"
        private static List<Entry> ParseList(string raw)
        {
            List<Entry> parsed = new List<Entry>();
            if (string.IsNullOrWhiteSpace(raw)) return parsed;
            foreach (string piece in raw.Split(','))
            {
                string e = piece.Trim();
                // Only the leading run of digits is the ID; whatever follows is the name, reason
                // and end time.
                int n = 0;
                while (n < e.Length && e[n] is >= '0' and <= '9') n++;
                // A run too long for a ulong fails TryParse, and an ID of 0 is refused. Empty
                // pieces from ",," or a trailing comma are skipped without a warning.
                if (n == 0 || !ulong.TryParse(e.Substring(0, n), out ulong steamId) || steamId == 0)
                {
                    if (e.Length > 0) MelonLogger.Warning($"Banned players: '{e}' doesn't start with a Steam ID; skipped");
                    continue;
                }
                string rest = e.Substring(n).Trim();
                DateTime? until = null;
                string untilText = null;
                // The last "until " is taken, and only at the start or after a space or ')', so a
                // word that merely ends in "until" doesn't split the entry. Clean and CleanReason
                // keep the marker out of saved names and reasons.
                int u = rest.LastIndexOf("until ", StringComparison.OrdinalIgnoreCase);
                if (u >= 0 && (u == 0 || rest[u - 1] == ' ' || rest[u - 1] == ')'))
                {
                    // 6 is the length of "until ".
                    untilText = rest.Substring(u + 6);
                    rest = rest.Substring(0, u);
                }
                if (untilText != null)
                {
                    // A time without a zone is read as UTC. One with an offset is converted, so
                    // 12:00 at +02:00 becomes 10:00 UTC.
                    if (DateTime.TryParse(untilText.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime untilUtc))
                        until = DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc);
                    else
                        MelonLogger.Warning($"Banned players: couldn't read the end time '{untilText.Trim()}' for {steamId}; treating the ban as permanent");
                }
                string reason = "";
                rest = rest.Trim();
                // A name counts only when the text starts with '('. The '[' search starts after
                // its ')', and from 0 when there's no name or no ')'.
                int nameEnd = rest.StartsWith("(") ? rest.IndexOf(')') : -1;
                int open = rest.IndexOf('[', nameEnd + 1);
                // A reason is taken only when the text ends in ']'.
                if (open >= 0 && rest.EndsWith("]"))
                {
                    // Drops both brackets: in "(Bob) [grief]" '[' is at 6 and the length is 13, so
                    // 13 - 6 - 2 = 5 characters give "grief".
                    reason = rest.Substring(open + 1, rest.Length - open - 2).Trim();
                    rest = rest.Substring(0, open);
                }
                string name = rest.Trim().Trim('(', ')').Trim();
                // The first entry for an ID wins, and later duplicates are dropped.
                if (parsed.All(b => b.SteamId != steamId)) parsed.Add(new Entry(steamId, name, until, reason));
            }
            return parsed;
        }
        private static void Store()
        {
            // Before Init there is no setting to write, so nothing is saved.
            if (_entry == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Entry b in _bans)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(b.SteamId);
                // Names lose ',' and parentheses, and reasons lose ',' and brackets, so they can't
                // cut an entry short or end it early when it's parsed back.
                string name = Clean(b.Name);
                if (name.Length > 0) sb.Append(" (").Append(name).Append(')');
                string reason = CleanReason(b.Reason);
                if (reason.Length > 0) sb.Append(" [").Append(reason).Append(']');
                // Written to the second, so a reloaded end time loses any fraction of a second.
                if (b.Until is DateTime until) sb.Append(" until ").Append(until.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            }
            _entry.Value = sb.ToString();
            MelonPreferences.Save();
        }

        // Bans that have run out go away the moment anything looks at the list.
        private static void Prune()
        {
            DateTime now = DateTime.UtcNow;
            // A ban whose end time equals now counts as ended.
            List<Entry> ended = _bans.Where(b => b.Until.HasValue && b.Until.Value <= now).ToList();
            if (ended.Count == 0) return;
            _bans.RemoveAll(b => b.Until.HasValue && b.Until.Value <= now);
            foreach (Entry e in ended) Log.Info($"Ban ended for {(e.Name.Length > 0 ? e.Name + " " : "")}({e.SteamId})");
            // Saves once for all the bans that ended, and only when at least one did.
            Store();
        }
        private static string Clean(string n)
        {
            // Only " until " with a space on both sides, in any case, is changed in names, so they
            // don't break the ID, name and reason apart on reload.
            return new string((n ?? "").Where(c => c is not (',' or '(' or ')') && !char.IsControl(c)).ToArray()).Replace(" until ", " ", StringComparison.OrdinalIgnoreCase).Trim();
        }
        public static string CleanReason(string r)
        {
            string clean = new string((r ?? "").Where(c => c is not (',' or '[' or ']') && !char.IsControl(c)).ToArray());
            // Reasons get "till " instead, so the "until " marker only ever appears before the end
            // time.
            clean = System.Text.RegularExpressions.Regex.Replace(clean, "until ", "till ", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            // Capped at 40 characters: a 50-character reason keeps its first 40, trimmed.
            return clean.Length > 40 ? clean.Substring(0, 40).Trim() : clean;
        }

        public static bool IsBanned(ulong id)
        {
            // A player without a Steam ID reports 0 and is never banned.
            if (id == 0) return false;
            // Pruning first means a ban that has run out never refuses anyone.
            Prune();
            return _bans.Any(b => b.SteamId == id);
        }

        // Plain words for how long is left on a ban.
        public static string Remaining(Entry e)
        {
            // Rounds up: 30 min left gives "30 min left", 90 min gives "2 h left", 47.5 h gives
            // "48 h left", and 50 h (2.08 days) gives "3 days left".
            if (e.Until is not DateTime until) return "Permanent";
            TimeSpan left = until - DateTime.UtcNow;
            if (left.TotalMinutes < 1) return "Ending";
            if (left.TotalMinutes < 60) return $"{Math.Ceiling(left.TotalMinutes)} min left";
            if (left.TotalHours < 48) return $"{Math.Ceiling(left.TotalHours)} h left";
            return $"{Math.Ceiling(left.TotalDays)} days left";
        }

        // Called by ServerManagerPatch.ClientAuthenticated, which is handed the pair straight
        // from the server's own event. OnLocalConnectionState listens to the same event in an
        // undocumented order, so reading the ID there wasn't reliable.
        public static void RecordLogin(int clientId, ulong steamId) => _verified[clientId] = steamId;

        /// The players the server knows who they are, one line each.
        public static List<KeyValuePair<int, ulong>> Logins() => _verified.ToList();

        // The ID the server recorded for this client, 0 if none.
        public static ulong VerifiedSteamId(int clientId)
            => _verified.TryGetValue(clientId, out ulong id) ? id : 0UL;

        // Once the disconnect has been handled there's nothing left to keep for this client id.
        public static void ForgetLogin(int clientId) => _verified.Remove(clientId);

        // Whether a player with this Steam ID is still on the server. The Steam identity
        // lookup is asked first; failing that, the logins recorded here are checked against
        // FishNet's client table. A login whose client can't be looked up counts as connected.
        public static bool IsConnected(ulong steamId)
        {
            if (steamId == 0) return false;
            if (SteamIdentity.TryGetClientId(steamId, out _)) return true;

            Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppFishNet.Connection.NetworkConnection> clients = null;
            try { clients = Il2CppFishNet.InstanceFinder.ServerManager?.Clients; } catch { }

            foreach (KeyValuePair<int, ulong> e in _verified)
            {
                if (e.Value != steamId) continue;
                // Without the client table there's no way to tell, so a matching login counts as
                // connected.
                if (clients == null) return true;
                try
                {
                    if (clients.TryGetValue(e.Key, out Il2CppFishNet.Connection.NetworkConnection c)
                        && c != null && c.IsActive)
                        return true;
                }
                catch { return true; }
            }
            return false;
        }

        public static ulong HostSteamId()
        {
            // Returns 0 when Steam can't be asked. Callers rule out an ID of 0 before comparing
            // with it.
            try { return Il2CppSteamworks.SteamUser.GetSteamID().m_SteamID; }
            catch { return 0; }
        }

        // Refuses a banned player: they get the ban notice with the time left and the reason,
        // then the connection is removed. The local client and the host's own ID always get
        // through. The Steam ID goes along with the notice only when the login was confirmed.
        public static bool RejectIfBanned(Il2CppFishNet.Connection.NetworkConnection conn, ulong steamId, bool confirmed = true)
        {
            // The steamId != 0 test stops an unknown player from matching a host ID of 0.
            if (conn.IsLocalClient || (steamId != 0 && steamId == HostSteamId())) return false;
            if (!IsBanned(steamId)) return false;

            // IsBanned has just pruned and found a match, so First has an entry to return.
            Entry entry = _bans.First(b => b.SteamId == steamId);

            // Checked again on every knock but only logged once a minute per player.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Keyed by Steam ID and holding realtimeSinceStartup seconds.
            if (!_lastRefusedLog.TryGetValue(steamId, out float logged) || now - logged > 60f)
            {
                _lastRefusedLog[steamId] = now;
                Log.Info($"Refused {(entry.Name.Length > 0 ? entry.Name + " " : "")}({steamId}): banned, {Remaining(entry).ToLowerInvariant()}");
            }
            // Null for a permanent ban.
            TimeSpan? left = entry.Until is DateTime end ? end - DateTime.UtcNow : null;
            KickNotice.Remove(conn,
                confirmed ? steamId : 0UL,
                KickNotice.Kind.Ban, left, entry.Reason,
                delay: conn.Authenticated ? KickNotice.DisconnectDelay : KickNotice.QuickDelay);
            return true;
        }

        // Bans a Steam ID, replacing any earlier ban for it, takes it off the whitelist and
        // throws the player out if they're connected. A length gives the ban an end time;
        // without one it's permanent. An ID of 0 is refused.
        public static bool Ban(ulong id, string name, TimeSpan? length = null, string reason = "")
        {
            if (id == 0)
            {
                return false;
            }
            if (id == HostSteamId())
            {
                // Banning the host's own ID would make them unable to rejoin their own game,
                // so it's always refused.
                MelonLogger.Warning("Refused to ban your own Steam ID");
                return false;
            }
            // Counts from now, so a 2 h ban made at 10:00 UTC ends at 12:00 UTC. A zero or
            // negative length gives an end time already passed, which the next Prune removes.
            DateTime? until = length is TimeSpan t ? DateTime.UtcNow + t : null;
            // Banning again replaces the name, reason and end time.
            _bans.RemoveAll(b => b.SteamId == id);
            // A ban wins over the whitelist, matching Whitelist.Add refusing banned IDs.
            Whitelist.Remove(id);
            reason = CleanReason(reason);
            _bans.Add(new Entry(id, Clean(name), until, reason));
            // The ban is saved before the player is disconnected.
            Store();
            Log.Info($"Banned {Clean(name)} ({id}) {(until.HasValue ? "until " + until.Value.ToString("u", System.Globalization.CultureInfo.InvariantCulture) : "permanently")}{(reason.Length > 0 ? ": " + reason : "")}");
            HostPlayers.DisconnectSteamId(id, length, reason);
            return true;
        }

        #region Bans (timed)

        private static readonly Dictionary<ulong, float> _lastRefusedLog = new Dictionary<ulong, float>();
        public static void Unban(ulong id)
        {
            int removed = _bans.RemoveAll(b => b.SteamId == id);
            // Nothing is saved or logged when the ID wasn't banned.
            if (removed == 0) return;
            Store();
            Log.Info($"Unbanned {id}");
        }
        #endregion
    }
}
