/*
 * Gathers Steam friend data, avatars and the host's view of connected players for a modded game,
 * and removes players by kick or ban. The Friends methods wrap SteamFriends calls and fall back to
 * a plain value when Steam throws. Avatars keeps textures per SteamID plus a list of images still
 * waiting; Show queues an image when Steam has no avatar ready, and Update must be called
 * repeatedly to retry them. HostPlayers builds rows from the roster, adds showcase or
 * DebugFakePlayers rows, and sends every removal through KickNotice.Remove. Kicks and bans look up
 * a row's connection again at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BiggerLobbies.Utils;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishySteamworks.Server;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations
{
    /// Reads the host's Steam friends and whether they're playing this game.
    public static class Friends
    {
        /// <summary>
        /// A snapshot taken when List runs; a later change in Steam state is not reflected in an
        /// existing value.
        /// </summary>
        public struct Friend
        {
            public ulong SteamId;
            public string Name;
            public bool Online;
            public bool InThisGame;
        }

        /// The host's friends from Steam's local cache. A null persona name falls back
        /// to the SteamID. Friends in this game come first, then online ones, then by name.
        public static List<Friend> List()
        {
            var list = new List<Friend>();
            try
            {
                // Read once so every friend's current game is compared against this same app.
                var appId = SteamUtils.GetAppID().m_AppId;
                // The same immediate-friends flag is passed to GetFriendByIndex below, so the
                // indexes 0..count-1 refer to this count.
                var count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (var i = 0; i < count; i++)
                {
                    CSteamID id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                    var state = SteamFriends.GetFriendPersonaState(id);

                    // A throw in this inner block only costs the in-game flag; the friend is still
                    // listed.
                    var inGame = false;
                    try
                    {
                        FriendGameInfo_t info = default;
                        inGame = SteamFriends.GetFriendGamePlayed(id, ref info) &&
                                 info.m_gameID.AppID().m_AppId == appId;
                    }
                    catch
                    {
                        // Game info not readable: treat them as not in this game.
                    }

                    // The ?? only replaces a null name; an empty or placeholder name is kept as
                    // Steam returns it, unlike NameOf.
                    list.Add(new Friend
                    {
                        SteamId = id.m_SteamID,
                        Name = SteamFriends.GetFriendPersonaName(id) ?? id.m_SteamID.ToString(),
                        Online = state != EPersonaState.k_EPersonaStateOffline,
                        InThisGame = inGame
                    });
                }
            }
            catch (Exception ex)
            {
                // Friends added before the failure stay in the list and are still sorted below.
                MelonLogger.Warning("Couldn't read your Steam friends: " + ex.Message);
            }

            // True sorts before false in descending order. For example, A online, B offline and C
            // in this game come out as C, A, B, and ties are ordered by name ignoring case.
            return list.OrderByDescending(f => f.InThisGame)
                .ThenByDescending(f => f.Online)
                .ThenBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public enum Presence { Offline, Online, Playing }

        /// A single friend's current presence.
        public static Presence StateOf(ulong steamId)
        {
            // Showcase IDs are answered before Steam is queried.
            if (Showcase.TryPresence(steamId, out var fake)) return fake;
            try
            {
                var id = new CSteamID(steamId);
                // Offline is checked first, so an offline friend never reports Playing.
                if (SteamFriends.GetFriendPersonaState(id) == EPersonaState.k_EPersonaStateOffline)
                    return Presence.Offline;
                FriendGameInfo_t info = default;
                if (SteamFriends.GetFriendGamePlayed(id, ref info) &&
                    info.m_gameID.AppID().m_AppId == SteamUtils.GetAppID().m_AppId) return Presence.Playing;
                return Presence.Online;
            }
            catch
            {
                // Any Steam failure reads as Offline.
                return Presence.Offline;
            }
        }

        /// A friend's name, falling back to the SteamID when Steam hasn't cached it.
        public static string NameOf(ulong steamId)
        {
            try
            {
                var n = SteamFriends.GetFriendPersonaName(new CSteamID(steamId));
                // Both an empty name and the literal "[unknown]" fall through to the decimal
                // SteamID string.
                if (!string.IsNullOrEmpty(n) && n != "[unknown]") return n;
            }
            catch
            {
            }

            return steamId.ToString();
        }
    }

    /// Steam avatars for the player list. An avatar Steam hasn't downloaded yet is
    /// polled until it arrives.
    public static class Avatars
    {
        /// <summary>
        /// Filled only by Get and never cleared here; an entry whose texture was collected is
        /// rebuilt on the next Get.
        /// </summary>
        private static readonly Dictionary<ulong, Texture2D> _cache = new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// SteamIDs already sent RequestUserInformation; never cleared, so each ID is requested at
        /// most once per run.
        /// </summary>
        private static readonly HashSet<ulong> _requested = new HashSet<ulong>();
        /// <summary>
        /// Each image appears at most once, because Show removes an image's entry before adding a
        /// new one.
        /// </summary>
        private static readonly List<(RawImage img, ulong id, int tries)> _pending
            = new List<(RawImage, ulong, int)>();
        private static float _nextTry;
        /// <summary>
        /// tries starts at 0 and an entry is dropped when tries + 1 reaches this, i.e. after 60
        /// failed polls.
        /// </summary>
        private const int MaxTries = 60; // ~30s of 0.5s polls

        /// Draws a live avatar, or a showcase face.
        public static void Show(RawImage img, ulong id)
        {
            img.color = new Color(0.25f, 0.25f, 0.25f, 1f); // placeholder until it arrives
            img.texture = null;
            // Drop any pending request for this image, so a late Steam avatar for the row's old
            // player can't overwrite what it shows now.
            _pending.RemoveAll(p => p.img == img);
            // An id of 0 leaves the grey placeholder and queues nothing.
            if (id == 0) return;

            // A showcase face takes priority over any Steam avatar.
            if (Showcase.TryFace(id, out var fake))
            {
                ShowSprite(img, fake);
            }
            else
            {
            var cached = Get(id);
            // Get can build the texture immediately when Steam already has the image; only a null
            // result queues the image with zero tries.
            if (cached != null) Apply(img, cached);
            else
            {
                _pending.Add((img, id, 0));
            }
            }
        }

        /// Shows a sprite's region of its texture.
        public static void ShowSprite(RawImage img, Sprite face)
        {
            var tex = face.texture;
            var r = face.textureRect;
            img.texture = tex;
            img.color = Color.white;
            // Converts the sprite's pixel rect to 0..1 UVs. For example, a 64x64 rect at (64, 0)
            // in a 256x128 texture gives (0.25, 0, 0.25, 0.5).
            img.uvRect = new Rect(r.x / tex.width, r.y / tex.height,
                r.width / tex.width, r.height / tex.height);
        }

        private static void Apply(RawImage img, Texture2D tex)
        {
            img.texture = tex;
            img.color = Color.white;
            // Height -1 starting at y = 1 reads the texture bottom to top, because Steam's RGBA
            // rows begin at the top while Unity's texture rows begin at the bottom.
            img.uvRect = new Rect(0, 1, 1, -1); // vertical flip
        }

        /// Retries pending avatars every half second, giving up after MaxTries.
        public static void Update()
        {
            // Uses unscaled time, so polling continues when the game's time scale is zero.
            if (_pending.Count == 0 || Time.unscaledTime < _nextTry) return;
            _nextTry = Time.unscaledTime + 0.5f;
            // Walks backwards so RemoveAt doesn't shift entries not yet visited.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var (img, id, tries) = _pending[i];
                // Rows whose image was destroyed are dropped without spending a try.
                if (img == null || img.WasCollected)
                {
                    _pending.RemoveAt(i);
                    continue;
                }

                var tex = Get(id);
                if (tex == null)
                {
                    // The tuple is a copy, so the incremented count must be written back into the
                    // list.
                    if (tries + 1 >= MaxTries) _pending.RemoveAt(i);
                    else _pending[i] = (img, id, tries + 1);
                }
                else
                {
                    Apply(img, tex);
                    _pending.RemoveAt(i);
                }
            }
        }

        private static Texture2D Get(ulong id)
        {
            // A cached texture counts only while its native object still exists.
            if (_cache.TryGetValue(id, out var cached) && cached != null && !cached.WasCollected)
                return cached;
            try
            {
                var steamId = new CSteamID(id);
                var handle = SteamFriends.GetMediumFriendAvatar(steamId);
                // Steam returns 0 when there is no avatar and -1 while it is still loading; both
                // return null so Update keeps polling.
                if (handle <= 0)
                {
                    // HashSet.Add is true only the first time, so the information request goes out
                    // once per ID.
                    if (_requested.Add(id)) SteamFriends.RequestUserInformation(steamId, false);
                    return null;
                }

                // A failed size read returns null without caching, so the next poll tries again.
                if (!SteamUtils.GetImageSize(handle, out var w, out var h) || w == 0 || h == 0)
                    return null;
                // Four bytes per RGBA pixel; a 64x64 medium avatar needs 16384 bytes.
                var len = (int)(w * h) * 4;
                var data = BiggerLobbies.Utils.Shim.Bytes(len);
                if (!SteamUtils.GetImageRGBA(handle, data, len)) return null;
                var tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(data);
                tex.Apply();
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset; // survives unloading unused assets
                // Overwrites any entry whose old texture was collected.
                _cache[id] = tex;
                return tex;
            }
            catch
            {
                return null;
            }
        }
    }

    /// Ban length choices and labels.
    public static class BanLength
    {
        /// <summary>
        /// Array order is the order the choices are offered in; a null length means permanent.
        /// </summary>
        public static readonly (string label, TimeSpan? length)[] Options =
        {
            ("1 hour", TimeSpan.FromHours(1)),
            ("1 day", TimeSpan.FromDays(1)),
            ("1 week", TimeSpan.FromDays(7)),
            ("Permanent", null)
        };

        public static string Label(TimeSpan? length)
        {
            foreach (var (label, opt) in Options)
                if (opt == length) return label;
            // A length matching an option returns its label, null included. Any other length is
            // shown in whole hours, so 36 hours gives "36 h".
            return length == null ? "Permanent" : $"{length.Value.TotalHours:0} h";
        }
    }

    /// Connected players for the host screen, and removing one with a reason.
    public static class HostPlayers
    {
        public struct Row
        {
            public string Name;
            public ulong SteamId;
            public int Ping; // -1 unknown
            public int ClientId;
            public bool Fake; // DebugFakePlayers test filler, not a real connection
        }

        /// <summary>
        /// Cached filler rows, rebuilt when the requested count changes; -1 forces a build on first
        /// use.
        /// </summary>
        private static List<Row> _fakes;
        /// <summary>
        /// Limits the ping warning to one per run.
        /// </summary>
        private static bool _pingWarned;
        private static int _fakeCount = -1;

        /// DebugFakePlayers filler rows, named after the host's Steam friends when
        /// there are any (numbered once they run out), with jittering pings.
        private static void AddFakes(List<Row> rows)
        {
            var want = LobbySize.FakePlayers;
            if (want <= 0) return;

            // The friends list is read only on a rebuild, not on every call.
            if (_fakes == null || _fakeCount != want)
            {
                _fakeCount = want;
                _fakes = new List<Row>();
                var friends = Integrations.Friends.List();
                for (var i = 0; i < want; i++)
                {
                    var any = friends.Count > 0;
                    // Names wrap around the friends list. With friends Ann and Bob and five
                    // wanted: Ann, Bob, Ann 2, Bob 2, Ann 3. With no friends: Test player 1 to 5.
                    // Client ids run -1000, -1001 and so on.
                    var f = any ? friends[i % friends.Count] : default;
                    _fakes.Add(new Row
                    {
                        Name = any ? (i < friends.Count ? f.Name : $"{f.Name} {i / friends.Count + 1}")
                            : $"Test player {i + 1}",
                        SteamId = any ? f.SteamId : 0,
                        ClientId = -1000 - i,
                        Fake = true
                    });
                }
            }

            var now = Time.unscaledTime;
            for (var i = 0; i < _fakes.Count; i++)
            {
                var r = _fakes[i];
                // Computed as 30 + ((i * 37) % 140) plus up to about 25 of Perlin noise that
                // drifts over time; row 2 gives 30 + 74 = 104 plus noise. r is a copy, so the
                // cached rows keep no ping.
                r.Ping = 30 + i * 37 % 140 + (int)(Mathf.PerlinNoise(i * 0.7f, now * 0.3f) * 25);
                rows.Add(r);
            }
        }

        public static List<Row> List()
        {
            var rows = new List<Row>();
            try
            {
                // Off the server the list stays empty, and the filler block below also adds
                // nothing.
                if (!InstanceFinder.IsServer) return rows;
                var players = Player.PlayerList;
                if (players == null) return rows;
                var server = SteamServer();
                for (var i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    // Skips the host's own player and local-client connections, so the host never
                    // appears as a kickable row.
                    if (p == null || p.IsLocalPlayer) continue;
                    var conn = p.Connection;
                    if (conn == null || conn.IsLocalClient || !conn.IsActive) continue;
                    // May be 0 when no SteamID is known, which makes PingOf return -1.
                    var sid = IdOf(conn);
                    rows.Add(new Row
                    {
                        Name = string.IsNullOrEmpty(p.PlayerName) ? "Unnamed player" : p.PlayerName,
                        SteamId = sid,
                        Ping = PingOf(server, sid),
                        ClientId = conn.ClientId
                    });
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Couldn't read the player list: " + ex.Message);
            }

            try
            {
                if (InstanceFinder.IsServer)
                {
                    // Showcase mode replaces the real rows entirely; otherwise filler rows are
                    // appended after the real ones.
                    if (Showcase.On)
                    {
                        rows.Clear();
                        Showcase.AddPlayers(rows);
                    }
                    else
                    {
                        AddFakes(rows);
                    }
                }
            }
            catch
            {
            }

            return rows;
        }

        /// Kicks or bans a player and returns a message for the host. A ban without a
        /// verified SteamID falls back to a kick. An empty string means there's nothing
        /// to report.
        public static string Kick(global::BiggerLobbies.Integrations.HostPlayers.Row r, bool ban,
            TimeSpan? length = null, string reason = "")
        {
            // Showcase and filler rows are answered without touching any connection.
            if (Showcase.IsFake(r.SteamId)) return Showcase.Inert(r.Name);
            if (r.Fake) return r.Name + " is a test player (DebugFakePlayers). Nothing to " +
                               (ban ? "ban" : "kick");
            try
            {
                var conn = FindConnection(r.ClientId);
                if (ban)
                {
                    // The ban is stored before the connection is checked, so a player who already
                    // left can still be banned.
                    if (BanList.Ban(r.SteamId, r.Name, length, reason))
                        return $"Banned {r.Name} ({BanLength.Label(length).ToLowerInvariant()})";
                    // Nothing could be stored: kick instead.
                    if (conn == null || conn.IsLocalClient) return "Couldn't ban " + r.Name + ": no verified Steam ID";

                    // The fallback kick passes no length and an empty reason; the given reason is
                    // not forwarded.
                    KickNotice.Remove(conn, r.SteamId, KickNotice.Kind.Kick, null, "", KickNotice.DisconnectDelay, true);
                    Log.Info("Couldn't ban " + r.Name + "; kicked instead");
                    return "Couldn't ban " + r.Name + ": no verified Steam ID. Kicked them instead";
                }

                if (conn == null) return r.Name + " has already left";
                // The host's own connection yields an empty string, which means there is nothing
                // to report.
                if (conn.IsLocalClient) return "";
                KickNotice.Remove(conn, r.SteamId, KickNotice.Kind.Kick, null, "", KickNotice.DisconnectDelay, true);
                Log.Info("Kicked " + r.Name + (r.SteamId != 0 ? $" ({r.SteamId})" : ""));
                return "Kicked " + r.Name + ". They can rejoin unless you ban them";
            }
            catch (Exception ex)
            {
                return "Couldn't remove " + r.Name + ": " + ex.Message;
            }
        }

        /// Drops every live connection logged in as this account. Used when a SteamID
        /// is banned.
        public static void DisconnectSteamId(ulong id, TimeSpan? length = null, string reason = "")
        {
            try
            {
                if (id == 0) return;
                if (!InstanceFinder.IsServer) return;
                // Matches only this exact SteamID; the fallback below runs only when no connection
                // was removed.
                var n = DisconnectWhere(x => x == id, KickNotice.Kind.Ban, "banned", length, reason);
                // Fallback: a login not on the roster, found by its client id.
                if (n == 0 && SteamIdentity.TryGetClientId(id, out var clientId) &&
                    Clients() is { } clients && clients.TryGetValue(clientId, out var conn) &&
                    conn != null && !conn.IsLocalClient && conn.IsActive)
                {
                    KickNotice.Remove(conn, id, KickNotice.Kind.Ban, length, reason, KickNotice.DisconnectDelay, true);
                    Log.Info($"Disconnected connection {clientId} ({id}): banned");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Couldn't disconnect banned player: " + ex.Message);
            }
        }

        /// <summary>
        /// Null when there is no server manager or reading it throws.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> Clients()
        {
            try
            {
                return InstanceFinder.ServerManager?.Clients;
            }
            catch
            {
                return null;
            }
        }

        private static ulong IdOf(NetworkConnection c)
        {
            // Prefers a live verified identity, then BanList's record for the client id; the
            // result can be 0.
            return SteamIdentity.TryGetVerified(c, out var id) ? id : BanList.VerifiedSteamId(c.ClientId);
        }

        /// Removes every current non-host player whose SteamID the predicate accepts,
        /// and returns how many were removed.
        public static int DisconnectWhere(Func<ulong, bool> match, KickNotice.Kind kind,
            string why, TimeSpan? length = null, string reason = "")
        {
            var n = 0;
            try
            {
                if (!InstanceFinder.IsServer) return 0;
                // The host's SteamID is exempt from every removal.
                var host = BanList.HostSteamId();
                // Client ids already collected, so a connection present both on the roster and
                // among the logins is handled once.
                var done = new HashSet<int>();
                var conns = new List<NetworkConnection>();
                // Roster connections first, then logins that aren't on the roster yet.
                var players = Player.PlayerList;
                if (players != null)
                    for (var i = 0; i < players.Count; i++)
                    {
                        var conn = players[i]?.Connection;
                        if (conn != null && done.Add(conn.ClientId)) conns.Add(conn);
                    }

                var clients = Clients();
                if (clients != null)
                    foreach (var pair in BanList.Logins())
                        if (done.Add(pair.Key) && clients.TryGetValue(pair.Key, out var conn) && conn != null)
                            conns.Add(conn);

                foreach (var c in conns)
                {
                    if (c.IsLocalClient || !c.IsActive) continue;
                    var id = IdOf(c);
                    // IDs 0 and the host are skipped before the predicate is called, so it never
                    // sees them.
                    if ((id == 0 || id == host) || !match(id)) continue;
                    KickNotice.Remove(c, id, kind, length, reason, KickNotice.DisconnectDelay, true);
                    Log.Info($"Disconnected {Friends.NameOf(id)} ({id}): {why}");
                    n++;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Couldn't disconnect players (" + why + "): " + ex.Message);
            }

            return n;
        }

        /// <summary>
        /// Searches only the roster and only active connections; a row whose player has left gives
        /// null.
        /// </summary>
        private static NetworkConnection FindConnection(int clientId)
        {
            var players = Player.PlayerList;
            if (players == null) return null;
            for (var i = 0; i < players.Count; i++)
            {
                var conn = players[i]?.Connection;
                if (conn != null && conn.ClientId == clientId && conn.IsActive) return conn;
            }

            return null;
        }

        private static ServerSocket SteamServer() => SteamIdentity.Server();

        /// Steam ping of a connection, -1 when unknown, read through the server
        /// socket's own Steam connections.
        private static int PingOf(ServerSocket server, ulong sid)
        {
            // No server socket or unknown SteamID means no ping.
            if (server == null || sid == 0) return -1;
            try
            {
                int connectionId;
                // Two lookups: SteamID to the socket's connection id, then connection id to the
                // Steam networking handle.
                if (!server._steamIds.First.TryGetValue(new CSteamID(sid), out connectionId)) return -1;
                HSteamNetConnection steamConn;
                if (!server._steamConnections.Second.TryGetValue(connectionId, out steamConn)) return -1;
                var status = new SteamNetConnectionRealTimeStatus_t { reserved = BiggerLobbies.Utils.Shim.UInts(16) };
                var lanes = new SteamNetConnectionRealTimeLaneStatus_t { reserved = BiggerLobbies.Utils.Shim.UInts(10) };
                // A lane count of 0 asks only for the connection-wide status, whose m_nPing is
                // returned on success.
                var r = SteamNetworkingSockets.GetConnectionRealTimeStatus(steamConn, ref status, 0, ref lanes);
                return r == EResult.k_EResultOK ? status.m_nPing : -1;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later ones return -1 silently.
                if (!_pingWarned)
                {
                    _pingWarned = true;
                    MelonLogger.Warning("Couldn't read ping: " + ex.Message);
                }

                return -1;
            }
        }
    }
}
