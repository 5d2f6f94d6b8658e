using System;
using System.Collections.Generic;

using UnityEngine;

using FishNet;
using FishNet.Connection;

using FishySteamworks.Server;

using ScheduleOne.PlayerScripts;

using Steamworks;

using MelonLoader;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// The host's view of who is in the game: name, Steam ID, ping. The Steam ID is the one the host
    /// verified for the connection; ping comes from Steam's connection stats.
    /// </summary>
    public static class HostPlayers
    {
        public struct Row
        {
            public string Name;
            public ulong SteamId;
            public int Ping;     // -1 unknown
            public int ClientId;
            public bool Fake;    // test player rows; never kicked
        }
        /// <summary>Everyone connected besides the host. Host only.</summary>
        public static List<Row> List()
        {
            var rows = new List<Row>();
            try
            {
                // Clients get an empty list. The debug rows below also check for the server.
                if (!FishNet.InstanceFinder.IsServer) return rows;
                var players = ScheduleOne.PlayerScripts.Player.PlayerList;
                if (players == null) return rows;
                var server = SteamServer();
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (p == null || p.IsLocalPlayer) continue;
                    var conn = p.Connection;
                    // The host's own seat and closed connections are left out.
                    if (conn == null || conn.IsLocalClient || !conn.IsActive) continue;
                    ulong sid = IdOf(conn);   // server-verified, never the client's own claim
                    rows.Add(new Row
                    {
                        Name = string.IsNullOrEmpty(p.PlayerName) ? "Unnamed player" : p.PlayerName,
                        SteamId = sid,
                        Ping = PingOf(server, sid),
                        ClientId = conn.ClientId,
                    });
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't read the player list: " + ex.Message); }
            // Debug rows: the showcase replaces the real peers, otherwise test players are appended.
            try
            {
                if (FishNet.InstanceFinder.IsServer)
                {
                    // Showcase rows replace the real ones, so no real peer can be kicked from that
                    // view.
                    if (Showcase.On) { rows.Clear(); Showcase.AddPlayers(rows); }
                    else AddFakes(rows);
                }
            }
            catch { }
            return rows;
        }

        static List<Row> _fakes;   // stable for a given size: the tab's refresh mustn't see them change
        static int _fakeCount = -1;
        static bool _pingWarned;

        // Stand-in members (LobbySize.FakePlayers) so the players tab can be tried with no second
        // instance. Named after your own friends, with a slowly drifting ping. Kicking or banning
        // them does nothing.
        static void AddFakes(List<Row> rows)
        {
            int n = LobbySize.FakePlayers;
            if (n <= 0) return;
            // Rebuilt only when the count changes, so names, IDs and client IDs stay put between
            // refreshes.
            if (_fakes == null || _fakeCount != n)
            {
                _fakeCount = n;
                _fakes = new List<Row>();
                var friends = Friends.List();
                for (int i = 0; i < n; i++)
                {
                    bool any = friends.Count > 0;
                    // Friends are reused in turn, and repeats get a number. With 3 friends and 5
                    // fakes, rows 3 and 4 are friend 0 and friend 1 with " 2" appended. These rows
                    // carry a real friend's Steam ID, which is why Kick checks Fake before doing
                    // anything.
                    var f = any ? friends[i % friends.Count] : new Friends.Friend();
                    _fakes.Add(new Row
                    {
                        Name = any ? (i < friends.Count ? f.Name : f.Name + " " + (i / friends.Count + 1))
                                   : "Test player " + (i + 1),
                        SteamId = any ? f.SteamId : 0,
                        ClientId = -1000 - i,
                        Fake = true,
                    });
                }
            }
            float t = Time.unscaledTime;   // gentle drift, like real pings over a few seconds
            for (int i = 0; i < _fakes.Count; i++)
            {
                var f = _fakes[i];
                // Row is a struct, so the ping is set on a copy and the cached row keeps none.
                // Base 30 plus (i*37)%140 spreads the rows, for example 30 and 67 for the first
                // two, and Perlin noise adds up to about 25 over time.
                f.Ping = 30 + (i * 37) % 140 + (int)(Mathf.PerlinNoise(i * 0.7f, t * 0.3f) * 25f);
                rows.Add(f);
            }
        }



        static FishySteamworks.Server.ServerSocket SteamServer() => SteamIdentity.Server();

        // ---------------- kicking and banning ----------------

        /// <summary>
        /// Removes a player from the lobby: a kicked player can rejoin, a ban is remembered.
        /// Host only. Returns a one-line outcome for the status area.
        /// </summary>
        public static string Kick(Row r, bool ban, TimeSpan? length = null, string reason = "")
        {
            // Showcase samples are checked first, then test players, and neither reaches the
            // network.
            if (Showcase.IsFake(r.SteamId)) return Showcase.Inert(r.Name);  // non-interactive showcase sample
            if (r.Fake) return r.Name + " is a test player (DebugFakePlayers). Nothing to " + (ban ? "ban" : "kick");
            try
            {
                var conn = FindConnection(r.ClientId);
                // A ban needs an ID to remember; the host vouches for one it verified when the peer connected.
                if (ban)
                {
                    // The ban is recorded by ID even if the player has already left. Success
                    // returns here without touching the connection.
                    if (BanList.Ban(r.SteamId, r.Name, length, reason))
                        return "Banned " + r.Name + " (" + BanLength.Label(length).ToLowerInvariant() + ")";
                    // No ID to ban and no live seat to drop: nothing changes.
                    if (conn == null || conn.IsLocalClient)
                        return "Couldn't ban " + r.Name + ": no verified Steam ID";
                    // No ID verified, but the seat can still be removed: a kick is never blocked.
                    KickNotice.Remove(conn, r.SteamId, KickNotice.Kind.Kick, null, "", KickNotice.DisconnectDelay, true);
                    Utils.Log.Info("Couldn't ban " + r.Name + "; kicked instead");
                    return "Couldn't ban " + r.Name + ": no verified Steam ID. Kicked them instead";
                }
                if (conn == null) return r.Name + " has already left";
                // The row is the host's own connection, so there is nothing to do and no message.
                if (conn.IsLocalClient) return "";
                // Tell the peer first, so the kick doesn't read as a crash.
                KickNotice.Remove(conn, r.SteamId, KickNotice.Kind.Kick, null, "", KickNotice.DisconnectDelay, true);
                Utils.Log.Info("Kicked " + r.Name + (r.SteamId != 0 ? " (" + r.SteamId + ")" : ""));
                return "Kicked " + r.Name + ". They can rejoin unless you ban them";
            }
            catch (Exception ex) { return "Couldn't remove " + r.Name + ": " + ex.Message; }
        }


        /// <summary>Drops a connection whose Steam ID turned out to be banned.</summary>
        public static void DisconnectSteamId(ulong id, TimeSpan? length = null, string reason = "")
        {
            try
            {
                // An unknown ID (0) never disconnects anyone.
                if (id == 0 || !FishNet.InstanceFinder.IsServer) return;
                // No player matched: fall back to the connection recorded for this ID.
                int n = DisconnectWhere(peer => peer == id, KickNotice.Kind.Ban, "banned", length, reason);
                int clientId = 0;
                NetworkConnection conn = null;
                // The fallback only runs when DisconnectWhere dropped no one, and only for an
                // active remote connection still in the server's clients.
                if (n == 0 && SteamIdentity.TryGetClientId(id, out clientId)
                    && (Clients()?.TryGetValue(clientId, out conn) ?? false)
                    && conn != null && !conn.IsLocalClient && conn.IsActive)
                {
                    KickNotice.Remove(conn, id, KickNotice.Kind.Ban, length, reason, KickNotice.DisconnectDelay, true);
                    Utils.Log.Info("Disconnected connection " + clientId + " (" + id + "): banned");
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't disconnect banned player: " + ex.Message); }
        }

        // The server's live connections, whoever they are. Player.PlayerList only holds players the game
        // has instantiated, which lags behind every peer at connect time.
        static Dictionary<int, NetworkConnection> Clients()
        {
            try { return FishNet.InstanceFinder.ServerManager?.Clients; }
            catch { return null; }
        }

        // The Steam ID the host recorded when this peer connected: from the game's own handshake once
        // the player object exists, else the check at login.
        static ulong IdOf(NetworkConnection c) =>
            SteamIdentity.TryGetVerified(c, out ulong id) ? id : BanList.VerifiedSteamId(c.ClientId);

        /// <summary>
        /// Disconnects every connection whose verified ID matches <paramref name="match"/>.
        /// Returns how many were dropped. Host only.
        /// </summary>
        public static int DisconnectWhere(Func<ulong, bool> match, KickNotice.Kind kind, string why,
                                          TimeSpan? length = null, string reason = "")
        {
            int hit = 0;
            try
            {
                if (!FishNet.InstanceFinder.IsServer) return 0;
                // The host's ID is excluded below, so a match can never drop the host.
                ulong self = BanList.HostSteamId();
                // Every peer that logged in, even one still mid-handshake with no player object: the
                // roster alone misses those.
                var seen = new HashSet<int>();
                var targets = new List<NetworkConnection>();
                var players = ScheduleOne.PlayerScripts.Player.PlayerList;
                if (players != null)
                    foreach (var p in players)
                    {
                        var c = p?.Connection;
                        if (c != null && seen.Add(c.ClientId)) targets.Add(c);
                    }
                var clients = Clients();
                if (clients != null)
                    foreach (var kv in BanList.Logins())
                        if (seen.Add(kv.Key) && clients.TryGetValue(kv.Key, out var c) && c != null) targets.Add(c);
                foreach (var conn in targets)
                {
                    if (conn.IsLocalClient || !conn.IsActive) continue;
                    // The host's own ID and an unknown one never match.
                    ulong id = IdOf(conn);
                    if ((id == 0 || id == self) ? false : match(id))
                    {
                        KickNotice.Remove(conn, id, kind, length, reason, KickNotice.DisconnectDelay, true);
                        Utils.Log.Info("Disconnected " + Friends.NameOf(id) + " (" + id + "): " + why);
                        hit++;
                    }
                }
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't disconnect players (" + why + "): " + ex.Message); }
            return hit;
        }


        static NetworkConnection FindConnection(int clientId)
        {
            var players = ScheduleOne.PlayerScripts.Player.PlayerList;
            if (players == null) return null;
            for (int i = 0; i < players.Count; i++)
            {
                var c = players[i]?.Connection;
                // Only the player roster is searched. A peer without a player object yet is
                // reported as already left.
                if (c != null && c.ClientId == clientId && c.IsActive) return c;
            }
            return null;
        }

        /// <summary>Round-trip ping of a connected Steam ID, or -1 if unknown.</summary>
        static int PingOf(ServerSocket server, ulong sid)
        {
            // Without the Steam socket or a known ID, the ping is unknown.
            if (server == null || sid == 0) return -1;
            try
            {
                // Steam ID to socket connection ID, then to the Steam connection handle. A miss at
                // either step means the peer isn't a Steam connection here.
                if (!server._steamIds.First.TryGetValue(new CSteamID(sid), out int connectionId)) return -1;
                if (!server._steamConnections.Second.TryGetValue(connectionId, out var steamConn)) return -1;
                var status = new SteamNetConnectionRealTimeStatus_t { reserved = Utils.Shim.UInts(16) };
                var lanes = new SteamNetConnectionRealTimeLaneStatus_t { reserved = Utils.Shim.UInts(10) };
                // Zero lanes are requested, so only the connection-wide status, which holds the
                // ping, is filled.
                var rc = SteamNetworkingSockets.GetConnectionRealTimeStatus(steamConn, ref status, 0, ref lanes);
                return rc == EResult.k_EResultOK ? status.m_nPing : -1;
            }
            catch (Exception ex)
            {
                // Warned once per session, so a failure that repeats on every refresh doesn't
                // flood the log.
                if (!_pingWarned) { _pingWarned = true; MelonLogger.Warning("Couldn't read ping: " + ex.Message); }
                return -1;
            }
        }
    }
}
