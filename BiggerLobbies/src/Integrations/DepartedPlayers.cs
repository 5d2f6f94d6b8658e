/*
 * Lets the host deal with the saved inventory and clothing files of players who have left the
 * game, working on the JSON files in the loaded save's Players folder. The host can take a
 * departed player's items and cash, and can later give them back. Each take blanks the player's
 * slots before the host's inventory gains them, and writes a .take.json record plus a line in a
 * TSV log. UpdateLeftWith keeps a snapshot of each player's files a few seconds after they leave,
 * and a Harmony prefix on the game's player-data request rewrites a rejoining player's files to
 * match that snapshot, less whatever is still taken. Item slots are handled as text: each slot is
 * a quoted JSON string inside the "Items" array, found by its offsets and replaced by splicing, so
 * everything else in the file keeps its exact bytes. Update and UpdateLeftWith throttle themselves
 * and are meant to be called repeatedly; static caches and flags are shared by all of these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using FishNet;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Lets the host take what a player who left was carrying out of that player's saved inventory,
    /// give it back later, and put a rejoining player's file back to what they left with.
    /// </summary>
    public static class DepartedPlayers
    {
        /// <summary>Neither take nor give back until this long after the player's file was last written.</summary>
        private const double SettleSeconds = 10;

        /// <summary>
        /// Time.unscaledTime until which List returns _cache without rescanning; Invalidate sets it
        /// to 0 to force a rescan.
        /// </summary>
        private static float _cacheUntil;

        /// <summary>
        /// Time.unscaledTime of the next allowed name scan in Update, set 5 s ahead on every call
        /// that gets past the check.
        /// </summary>
        private static float _nextNameScan;
        /// <summary>
        /// Set after the first failure to save names, so that warning is logged only once.
        /// </summary>
        private static bool _namesWarned;

        /// <summary>
        /// Parsed take log. History reloads it when it is null (AppendLog clears it) or when the
        /// log file's write time differs from _logStamp.
        /// </summary>
        private static List<Taken> _log;
        private static DateTime _logStamp;
        /// <summary>
        /// Bumped by Invalidate. It is part of every _infoCache key, so any bump makes List reread
        /// each player's file.
        /// </summary>
        private static int _takeVersion;
        /// <summary>
        /// True from the moment GiveBack starts its coroutine until FinishGiveBack ends. Take and
        /// GiveBack both refuse to run while it is set, because the host's inventory is already
        /// partly emptied for the pending give back.
        /// </summary>
        private static bool _givingBack;
        /// <summary>
        /// Preference entry behind RestoreLeftWith. It is null until InitLeftWith runs.
        /// </summary>
        private static MelonPreferences_Entry<bool> _restoreEntry;
        /// <summary>
        /// Time.unscaledTime of the next UpdateLeftWith scan: 2 s ahead normally, 30 s ahead after
        /// an error.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Whether the previous UpdateLeftWith scan found the host in the Main scene. A change from
        /// true to false clears the tracking of who is present.
        /// </summary>
        private static bool _inMain;
        /// <summary>
        /// Never reset, so PruneOld runs only on the first scan that finds the host in Main while
        /// the game is running.
        /// </summary>
        private static bool _pruned;

        private static string SaveName()
        {
            try {
                // The folder path's trailing slashes are trimmed, otherwise Path.GetFileName would
                // return an empty string for a path such as ".../SaveGame_1/". With no save
                // loaded, or on any error, the result is "".
                var folder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? "";
                return Path.GetFileName(folder.TrimEnd('/', '\\'));
            } catch { return ""; }
        }

        // The save's creation time, to the second, or 0 when it isn't known.
        private static long CreatedTicks()
        {
            try {
                // Drops the sub-second part, so values read at different times compare equal. For
                // example, 12,345,678 ticks becomes 12,345,678 − 2,345,678 = 10,000,000, which is
                // exactly one second.
                long ticks = Singleton<LoadManager>.Instance?.ActiveSaveInfo?.DateCreated.Ticks ?? 0L;
                return ticks - ticks % TimeSpan.TicksPerSecond;
            } catch { return 0L; }
        }

        private static string SaveKey()
        {
            // Yields "name_ticks", or the bare folder name when the creation time is 0. The result
            // tags every log line and record, and names the LeftWith subfolder.
            long created = CreatedTicks();
            return created > 0 ? SaveName() + "_" + created : SaveName();
        }

        // A record is this save's when it has this save's key, the same name with a creation time
        // within five seconds, or just the name and was written after the save was created.
        private static bool InThisSave(string recSave, DateTime utc)
        {
            // An exact key match is the usual case. The later checks accept records whose key was
            // formed from a slightly different creation time, or that were written with only the
            // bare name.
            if (recSave == SaveKey()) return true;
            string name = SaveName();
            long created = CreatedTicks();
            // Accepts keys with the same name whose tick suffix is within 5 s of this save's
            // creation time. For example, with a creation time of 100,000,000 ticks, a suffix of
            // 130,000,000 differs by 3 s and is accepted.
            if (created > 0 && recSave.StartsWith(name + "_", StringComparison.Ordinal)
                && long.TryParse(recSave.Substring(name.Length + 1), out long ticks)
                && Math.Abs(ticks - created) <= 5 * TimeSpan.TicksPerSecond) return true;
            // Any other key with a suffix, or any key naming a different folder, is rejected here.
            if (recSave != name) return false;
            if (created <= 0) return true;
            // DateCreated is treated as local time, converted to UTC, and then moved back 14
            // hours. A bare-name record counts only when it was written at or after that point.
            // For example, a save created at 12:00 local time at UTC+2 gives 10:00 UTC, so the
            // cutoff is 20:00 UTC on the previous day.
            return utc >= new DateTime(created, DateTimeKind.Local).ToUniversalTime() - TimeSpan.FromHours(14);
        }

        private static string TakenDir => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "Taken");

        private static string NamesFile => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "PlayerNames.tsv");

        private static Dictionary<ulong, string> _names;
        private static Dictionary<ulong, string> Names()
        {
            // Loaded from disk once. After that only Update changes the dictionary in memory, and
            // it rewrites the file whenever it does.
            if (_names != null) return _names;
            _names = new Dictionary<ulong, string>();
            try
            {
                if (File.Exists(NamesFile))
                    foreach (var line in File.ReadAllLines(NamesFile))
                    {
                        var col = line.Split('\t');
                        // Each line is "id<TAB>name". Lines with a zero or unparsable id, or a
                        // blank name, are skipped, and a later line for the same id overwrites an
                        // earlier one. If the read fails partway, the names read so far stay in
                        // the cache.
                        if (col.Length >= 2 && ulong.TryParse(col[0], out var id) && id != 0
                            && col[1].Trim().Length > 0)
                            _names[id] = col[1].Trim();
                    }
            }
            catch (Exception e) { MelonLogger.Warning("Couldn't read saved player names: " + e.Message); }
            return _names;
        }

        /// <summary>
        /// Collects names from players who are connected, at most once every 5 s, and saves them
        /// when one is new or different.
        /// </summary>
        public static void Update()
        {
            // The throttle moves forward even when this machine isn't the host, so the server
            // check below also runs at most once every 5 s.
            if (Time.unscaledTime < _nextNameScan) return;
            _nextNameScan = Time.unscaledTime + 5f;
            try {
                if (!InstanceFinder.IsServer) return;
                var players = Player.PlayerList;
                if (players == null) return;
                var names = Names();
                bool changed = false;
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    // Only the host's own player is skipped; the names are those of remote
                    // clients.
                    if (p == null || p.IsLocalPlayer) continue;
                    var con = p.Connection;
                    if (con == null || con.IsLocalClient) continue;
                    // The key is the id BanList gives for the connection, not the player's
                    // self-reported code. A player with id 0 is not recorded.
                    ulong id = BanList.VerifiedSteamId(con.ClientId);
                    // Tabs and line breaks become spaces, so a name can't split a TSV line or add
                    // a column.
                    string name = Tsv(p.PlayerName ?? "").Trim();
                    if (id == 0 || name.Length == 0) continue;
                    if (names.TryGetValue(id, out var have) && have == name) continue;
                    names[id] = name;
                    changed = true;
                }
                if (changed) {
                    Directory.CreateDirectory(Path.GetDirectoryName(NamesFile));
                    // Rewrites the whole file from the dictionary, one line per id, and creates
                    // the folder first.
                    AutoSave.WriteAtomic(NamesFile, string.Join("\n",
                        names.Select(kv => kv.Key + "\t" + kv.Value)) + "\n");
                }
            } catch (Exception e) {
                // once, or it repeats every five seconds on every host whose folder can't be written
                if (!_namesWarned) { _namesWarned = true; MelonLogger.Warning("Couldn't save player names: " + e.Message); }
            }
        }

        public static string NameOf(ulong steamId)
        {
            // A stored name wins. Otherwise, or if the name lookup throws, the name comes from
            // Friends.NameOf.
            try { if (Names().TryGetValue(steamId, out var n) && n.Length > 0) return n; } catch { }
            return Friends.NameOf(steamId);
        }

        // ---------------------------------------------------------------------------------- log

        private static string LogFile => Path.Combine(TakenDir, "TakenLog.tsv");

        /// <summary>
        /// Null becomes "", and tab, CR and LF each become a space, so a value always stays within
        /// one TSV cell.
        /// </summary>
        private static string Tsv(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        private static void AppendLog(ulong id, string name, string summary, string record = "")
        {
            // Columns in order: UTC time in round-trip ("o") format, save key, Steam id, name,
            // summary, record file name. History reads them by these positions.
            try {
                // record names the .take.json written for the take, so a later visit can give the
                // items back. It's last so lines written before records existed still read.
                string line = string.Join("\t", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Tsv(SaveKey()), id.ToString(), Tsv(name), Tsv(summary), Tsv(record));
                // Appended, never rewritten. Clearing _log afterwards makes the next History call
                // reload even if the file's write time is unchanged at the file system's time
                // resolution.
                File.AppendAllText(LogFile, line + "\n");
                _log = null;
            } catch (Exception e) { MelonLogger.Warning("Couldn't write the take log: " + e.Message); }
        }

        /// <summary>
        /// Returns up to max entries for this save, newest first. Returns an empty list when there
        /// is no log or on any error.
        /// </summary>
        public static List<Taken> History(int max = 8)
        {
            try {
                if (!File.Exists(LogFile)) return new List<Taken>();
                var stamp = File.GetLastWriteTimeUtc(LogFile);
                if (_log == null || stamp != _logStamp) {
                    _logStamp = stamp;
                    _log = new List<Taken>();
                    foreach (var line in File.ReadAllLines(LogFile)) {
                        var p = line.Split('\t');
                        // Lines with fewer than five columns or an unparsable id are skipped. A
                        // sixth column is optional, so lines written without it still load.
                        if (p.Length < 5 || !ulong.TryParse(p[2], out ulong id)) continue;
                        if (!DateTime.TryParse(p[0], CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var when)) continue;
                        var t = new Taken { Utc = when.ToUniversalTime(), Save = p[1], SteamId = id,
                            Name = p[3], Summary = p[4] };
                        // Give-back lines are told apart only by their summary, which
                        // WriteGiveBack prefixes with "Gave back".
                        t.GiveBack = t.Summary.StartsWith("Gave back", StringComparison.Ordinal);
                        // a record that can't be read doesn't stop the others showing
                        if (p.Length >= 6 && p[5].Trim().Length > 0)
                            t.Record = ReadRecord(Path.Combine(TakenDir, Path.GetFileName(p[5].Trim())));
                        _log.Add(t);
                    }
                }
                // The whole log is cached, and filtering by save happens on each call, so the same
                // cache serves every save.
                return _log.Where(e => InThisSave(e.Save, e.Utc)).OrderByDescending(e => e.Utc).Take(max).ToList();
            } catch { return new List<Taken>(); }
        }

        // ------------------------------------------------------------------- the take record

        // Slots keep the item JSON exactly as the save had it, so putting a slot back is splicing
        // that text in with its quantity.
        private static void WriteRecord(TakeRecord r)
        {
            // Builds the JSON by hand with a fixed field order. Strings go through MiniJson.Quote,
            // and each slot's item JSON is stored as one quoted string. r.Path must already be
            // set: Take sets it before the first write, and ReadRecord fills it for records loaded
            // back.
            var b = new StringBuilder();
            b.Append("{\n");
            b.Append("  \"version\": 1,\n");
            b.Append("  \"save\": ").Append(MiniJson.Quote(r.Save)).Append(",\n");
            b.Append("  \"steamId\": ").Append(MiniJson.Quote(r.SteamId.ToString())).Append(",\n");
            b.Append("  \"name\": ").Append(MiniJson.Quote(r.Name)).Append(",\n");
            b.Append("  \"utc\": ").Append(MiniJson.Quote(r.Utc.ToString("o", CultureInfo.InvariantCulture))).Append(",\n");
            b.Append("  \"backup\": ").Append(MiniJson.Quote(r.Backup)).Append(",\n");
            b.Append("  \"slots\": [");
            for (int i = 0; i < r.Slots.Count; i++) {
                var s = r.Slots[i];
                b.Append(i == 0 ? "\n" : ",\n");
                b.Append("    {\"index\": ").Append(s.Index)
                 .Append(", \"id\": ").Append(MiniJson.Quote(s.Id))
                 .Append(", \"quantity\": ").Append(s.Quantity)
                 .Append(", \"returned\": ").Append(s.Returned)
                 .Append(", \"literal\": ").Append(MiniJson.Quote(s.Literal)).Append('}');
            }
            // An empty slot list is written as "[]"; otherwise the closing bracket goes on its own
            // line.
            b.Append(r.Slots.Count > 0 ? "\n  ],\n" : "],\n");
            b.Append("  \"cash\": ").Append(MiniJson.Number(r.Cash)).Append(",\n");
            b.Append("  \"cashReturned\": ").Append(MiniJson.Number(r.CashReturned)).Append('\n');
            b.Append("}\n");
            AutoSave.WriteAtomic(r.Path, b.ToString());
        }

        // A bad record is skipped with a warning rather than breaking the Take menu.
        private static TakeRecord ReadRecord(string path)
        {
            // Returns null when the file is missing, isn't a JSON object, or has a steamId that
            // isn't a positive integer. Any exception is logged and also gives null.
            try {
                if (!File.Exists(path)) return null;
                var d = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (d == null) return null;
                if (!ulong.TryParse(MiniJson.Str(d, "steamId"), out ulong steamId) || steamId == 0) return null;
                // An unparsable time leaves utc at the default DateTime.
                DateTime.TryParse(MiniJson.Str(d, "utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var utc);
                var r = new TakeRecord { Path = path, Save = MiniJson.Str(d, "save"), SteamId = steamId,
                    Name = MiniJson.Str(d, "name"), Utc = utc.ToUniversalTime(),
                    Backup = MiniJson.Str(d, "backup"),
                    Cash = MiniJson.Num(d, "cash"), CashReturned = MiniJson.Num(d, "cashReturned") };
                if (d.TryGetValue("slots", out var arr) && arr is List<object> slots)
                    foreach (var o in slots) {
                        if (!(o is Dictionary<string, object> s)) continue;
                        // Numbers are read as doubles by MiniJson.Num and cast to int. A slot with
                        // an empty literal or id, or a quantity of 0 or less, is dropped, so give
                        // back and Compare never see it.
                        var slot = new TakenSlot { Index = (int)MiniJson.Num(s, "index"),
                            Id = MiniJson.Str(s, "id"), Quantity = (int)MiniJson.Num(s, "quantity"),
                            Returned = (int)MiniJson.Num(s, "returned"), Literal = MiniJson.Str(s, "literal") };
                        if (slot.Literal.Length == 0 || slot.Id.Length == 0 || slot.Quantity <= 0) continue;
                        r.Slots.Add(slot);
                    }
                return r;
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't read the take record " + Path.GetFileName(path) + ": " + e.Message);
                return null;
            }
        }

        // --------------------------------------------------------------------- players' files

        /// <summary>
        /// The current save's Players folder. Returns null if there's no save loaded or the folder
        /// doesn't exist.
        /// </summary>
        internal static string PlayersFolder()
        {
            // Null when no save is loaded, when the save has no Players folder, or on any error.
            // Every caller treats null as "nothing to do".
            try {
                var load = Singleton<LoadManager>.Instance;
                var saveFolder = load?.LoadedGameFolderPath;
                if (string.IsNullOrEmpty(saveFolder)) return null;
                var players = Path.Combine(saveFolder, "Players");
                return Directory.Exists(players) ? players : null;
            } catch { return null; }
        }

        private static HashSet<string> OnlineCodes()
        {
            // Codes of all players in PlayerList, the host's own player included, as strings.
            // IsHere matches Steam ids against these as decimal text.
            var online = new HashSet<string>();
            var players = Player.PlayerList;
            if (players != null)
                for (int i = 0; i < players.Count; i++)
                    if (players[i] != null && !string.IsNullOrEmpty(players[i].PlayerCode))
                        online.Add(players[i].PlayerCode);
            return online;
        }

        /// <summary>
        /// A player counts as present if their id appears as a player code, or if BanList reports
        /// the id as connected. List passes one prebuilt set so it isn't rebuilt for each folder.
        /// </summary>
        private static bool IsHere(ulong id, HashSet<string> online = null)
            => (online ?? OnlineCodes()).Contains(id.ToString()) || BanList.IsConnected(id);

        // A file's identity, read in the cache key below. The time and length are enough to find it
        // changed without rereading it every two seconds while the menu sits open.
        private static string FileSig(string path)
        {
            // "writeTicks:length", or "-" when the file doesn't exist or the path can't be used.
            // An empty path throws inside FileInfo and also gives "-".
            try {
                var fi = new FileInfo(path);
                return fi.Exists ? fi.LastWriteTimeUtc.Ticks + ":" + fi.Length : "-";
            } catch { return "-"; }
        }

        /// <summary>Players saved in this save who aren't in it now and have something worth taking.</summary>
        public static List<Info> List()
        {
            // Callers within 2 s of the last scan get the same list instance back.
            if (Time.unscaledTime < _cacheUntil) return _cache;
            _cacheUntil = Time.unscaledTime + 2f;

            var result = new List<Info>();
            try {
                // On a client, the result is an empty list that is cached like any other result.
                if (!InstanceFinder.IsServer) { _cache = result; return result; }
                var players = PlayersFolder();
                if (players == null) { _cache = result; return result; }
                var online = OnlineCodes();

                // Folder names are expected to be "Player_<SteamId>". A non-numeric or zero suffix
                // is skipped, and so are players who are present and the host.
                foreach (var dir in Directory.GetDirectories(players, "Player_*")) {
                    var code = Path.GetFileName(dir).Substring("Player_".Length);
                    if (!ulong.TryParse(code, out ulong id) || id == 0) continue;
                    if (IsHere(id, online) || id == BanList.HostSteamId()) continue;
                    var inventory = Path.Combine(dir, "Inventory.json");
                    if (!File.Exists(inventory)) continue;
                    // the take version is part of the key so a take or give back always rereads
                    var key = FileSig(inventory) + "|" + FileSig(Path.Combine(dir, "Clothing.json"))
                        + "|" + FileSig(LeftPath(id) ?? "") + "|" + _takeVersion;
                    // A cached null Info means this player was checked and has nothing to show, so
                    // they are left out. A cached Info gets its name refreshed, because Update may
                    // have learned a new one since.
                    if (_infoCache.TryGetValue(dir, out var cached) && cached.Key == key) {
                        if (cached.Info != null) { cached.Info.Name = NameOf(id); result.Add(cached.Info); }
                        continue;
                    }

                    string text = File.ReadAllText(inventory);
                    var items = ReadItems(text, out var lits, out _);
                    float cash = CashOf(lits, out _);
                    // A player with nothing to take is still listed when their save differs from
                    // what they left with.
                    var compare = Compare(id);
                    // A player is hidden only when they have no items, less than a cent of cash,
                    // and either no snapshot or a snapshot that matches their file.
                    if (items.Count == 0 && cash < 0.01f && (compare == null || compare.Matches))
                        _infoCache[dir] = (key, null);
                    else {
                        var info = new Info { SteamId = id, Name = NameOf(id), Folder = dir,
                            SavedUtc = File.GetLastWriteTimeUtc(inventory), Items = items, Cash = cash,
                            Compare = compare };
                        _infoCache[dir] = (key, info);
                        result.Add(info);
                    }
                }
            } catch (Exception e) { MelonLogger.Warning("Couldn't read saved players: " + e.Message); }

            // Most recently saved players come first.
            _cache = result.OrderByDescending(r => r.SavedUtc).ToList();
            return _cache;
        }

        /// <summary>
        /// Forces List to rescan on its next call and changes every cache key, so all files are
        /// read again.
        /// </summary>
        public static void Invalidate() { _cacheUntil = 0f; _takeVersion++; }

        private static List<Slot> ReadItems(string text, out List<Literal> literals, out string fileText)
        {
            // fileText is just the input handed back. Slot indexes refer to positions in literals,
            // which is the same numbering Splice uses.
            fileText = text;
            literals = ParseItemsArray(text);
            var slots = new List<Slot>();
            for (int i = 0; i < literals.Count; i++) {
                string json = literals[i].Value;
                // Type, id and quantity come from regexes run on the unescaped slot JSON. Cash
                // entries, empty ids, the id "cash", and quantities of 0 or less are not items to
                // take.
                string type = TypeRx.Match(json).Groups[1].Value;
                string id = IdRx.Match(json).Groups[1].Value;
                int.TryParse(QtyRx.Match(json).Groups[1].Value, out int qty);
                if (type == "CashData" || id.Length == 0 || id == "cash" || qty <= 0) continue;
                ItemInstance item = null;
                // A slot whose JSON the game can't load is still listed, with a null Item.
                try { item = ItemDeserializer.LoadItem(json); } catch { }
                slots.Add(new Slot { Index = i, Json = json, Id = id, Quantity = qty, Item = item });
            }
            return slots;
        }

        private static float CashOf(List<Literal> literals, out int index)
        {
            // Only the first CashData slot counts. index stays −1 when there is none. If that slot
            // has no readable CashBalance, the index is still set but the balance returned is 0.
            index = -1;
            for (int i = 0; i < literals.Count; i++) {
                string json = literals[i].Value;
                if (TypeRx.Match(json).Groups[1].Value != "CashData") continue;
                index = i;
                var m = CashRx.Match(json);
                return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float cash) ? cash : 0f;
            }
            return 0f;
        }

        // Each item in the file's "Items" array is a JSON string: this returns each one unescaped,
        // with where its quoted text starts and ends in the file.
        private static List<Literal> ParseItemsArray(string s)
        {
            // Uses the first "Items" key and the first '[' after it, and stops at the first ']'
            // found outside a string. Each Literal's Start is the offset of its opening quote and
            // its End is just past its closing quote, so a splice replaces the quotes too.
            var result = new List<Literal>();
            int at = s.IndexOf("\"Items\"", StringComparison.Ordinal);
            if (at < 0) return result;
            at = s.IndexOf('[', at);
            if (at < 0) return result;
            int i = at + 1;
            while (i < s.Length) {
                char ch = s[i];
                if (ch == ']') break;
                if (ch != '"') { i++; continue; }
                int start = i;
                var value = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"') {
                    // \n, \t, \r, \b and \f are decoded. Any other escaped character is kept as
                    // itself, so \" becomes " and \\ becomes \. For example, the file text
                    // "{\"ID\":\"a\"}" yields {"ID":"a"}.
                    if (s[i] == '\\' && i + 1 < s.Length) {
                        char esc = s[i + 1];
                        if (esc != 'u') {
                            value.Append(esc switch {
                                'n' => '\n', 't' => '\t', 'r' => '\r', 'b' => '\b', 'f' => '\f', _ => esc });
                            i += 2;
                            continue;
                        }
                        if (i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, null, out int code)) {
                            value.Append((char)code);
                            i += 6;
                            continue;
                        }
                    }
                    value.Append(s[i]);
                    i++;
                }
                result.Add(new Literal { Start = start, End = i + 1, Value = value.ToString() });
                i++;
            }
            return result;
        }

        private static string Splice(string text, List<Literal> literals, Dictionary<int, string> replace)
        {
            var b = new StringBuilder();
            int copied = 0;
            for (int i = 0; i < literals.Count; i++) {
                if (!replace.TryGetValue(i, out string with)) continue;
                // Copies the text between the previous replaced literal and this one unchanged,
                // then the replacement. This relies on literals being in ascending order, as
                // ParseItemsArray returns them. Example: with literals at [10,20) and [30,40) and
                // a replacement for index 1 only, the result is text[0..30) + new + text[40..].
                b.Append(text, copied, literals[i].Start - copied).Append(with);
                copied = literals[i].End;
            }
            // Whatever follows the last replaced literal is copied as is. With no replacements,
            // the text comes back unchanged.
            b.Append(text, copied, text.Length - copied);
            return b.ToString();
        }

        private static string EmptySlot(string sample)
        {
            // An unused slot is an ItemData entry with an empty ID and quantity 0. An empty ID is
            // what GiveBack and WriteGiveBack look for when they decide a slot is free. The game
            // version is copied from the sample slot, or from Application.version when the sample
            // has none.
            string version = Regex.Match(sample, "\"GameVersion\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            if (version.Length == 0) version = Application.version;
            return "{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":\"" + version + "\",\"ID\":\"\",\"Quantity\":0}";
        }

        /// <summary>
        /// Local time to the second. It is used in backup and record file names.
        /// </summary>
        private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        public static string Take(ulong steamId)
        {
            try {
                // The checks run in this order, and each one returns a message without changing
                // anything.
                if (!InstanceFinder.IsServer) return "Only the host can take items";
                if (_givingBack) return "Wait for the give back to finish";
                string code = steamId.ToString();
                if (IsHere(steamId)) return "They're in the game. Items can only be taken after they leave";
                var players = PlayersFolder();
                if (players == null) return "Couldn't find this save's player folders";
                string file = Path.Combine(players, "Player_" + code, "Inventory.json");
                if (!File.Exists(file)) return "Nothing saved for that player";
                double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
                // The file must not have been written in the last SettleSeconds. For example, a
                // file written 4.2 s ago gives "Try again in 6 s", which is Math.Ceiling(5.8).
                if (age < SettleSeconds) return string.Format("They only just left. Try again in {0} s", Math.Ceiling(SettleSeconds - age));
                var mine = PlayerSingleton<PlayerInventory>.Instance;
                if (mine == null) return "Your inventory isn't ready";

                string text = File.ReadAllText(file);
                var items = ReadItems(text, out var lits, out _);
                float cash = CashOf(lits, out int cashIndex);
                if (items.Count == 0 && cash < 0.01f) {
                    // Invalidating lets List drop this player from the menu on its next call.
                    Invalidate();
                    return "They aren't carrying anything";
                }

                Directory.CreateDirectory(TakenDir);
                string stamp = Stamp();
                string backup = code + "_" + stamp + "_Inventory.json";
                // A copy of the untouched file, made before any change. Its name goes into the
                // record as Backup, and Record later uses it as what the player left with.
                File.Copy(file, Path.Combine(TakenDir, backup), true);
                string name = NameOf(steamId);
                var record = new TakeRecord { Save = SaveKey(), SteamId = steamId, Name = name,
                    Utc = DateTime.UtcNow, Backup = backup };
                var replace = new Dictionary<int, string>();
                var took = new List<string>();
                int left = 0;
                // lits[0] exists here: either there is an item, or cash of at least a cent, which
                // needs a CashData slot.
                string empty = MiniJson.Quote(EmptySlot(lits[0].Value));
                // wanted holds the total amount added per item id, and before holds the host's
                // amount of each id before this take. VerifyTake compares the two later.
                var wanted = new Dictionary<string, int>();
                var before = new Dictionary<string, uint>();
                bool stopped = false;

                foreach (var slot in items) {
                    // Once a file write has failed, the remaining stacks are only counted as left
                    // behind.
                    if (stopped) { left++; continue; }
                    ItemInstance item = null;
                    try { item = ItemDeserializer.LoadItem(slot.Json); } catch { }
                    if (item == null) { left++; continue; }
                    int qty = Math.Max(1, slot.Quantity);
                    bool fits;
                    // A failed fit check counts as "doesn't fit", and the stack stays in their
                    // file.
                    try { fits = mine.CanItemFitInInventory(item, qty); }
                    catch (Exception e) {
                        MelonLogger.Warning("Couldn't check whether " + slot.Id + " fits: " + e.Message);
                        fits = false;
                    }
                    if (!fits) { left++; continue; }

                    // their file is updated before the item is added, so a failed write moves nothing
                    replace[slot.Index] = empty;
                    try { AutoSave.WriteAtomic(file, Splice(text, lits, replace)); }
                    catch (Exception e) {
                        // The failed slot is dropped from replace, so later splices, including the
                        // cash one, don't blank it.
                        replace.Remove(slot.Index);
                        stopped = true;
                        left++;
                        MelonLogger.Warning("Couldn't update " + name + "'s file, so the take stopped (nothing more was moved): " + e.Message);
                        continue;
                    }
                    // Recorded only the first time an id is seen in this take, so it is the host's
                    // count before any of this take's additions.
                    if (!before.ContainsKey(slot.Id)) {
                        try { before[slot.Id] = mine.GetAmountOfItem(slot.Id); } catch { before[slot.Id] = 0; }
                    }
                    wanted[slot.Id] = (wanted.TryGetValue(slot.Id, out int had) ? had : 0) + qty;
                    // A failed add is only logged. The slot stays blank in their file and is still
                    // recorded and reported as taken, and VerifyTake then warns about the
                    // shortfall.
                    try { mine.AddItemToInventory(item); }
                    catch (Exception e) {
                        MelonLogger.Warning($"Couldn't add {qty}x {slot.Id} to your inventory (the original file is in UserData/BiggerLobbies/Taken): {e.Message}");
                    }
                    took.Add($"{qty}x {SafeName(item, slot.Id)}");
                    // The record keeps the slot's original JSON and index, which is what give back
                    // and Compare splice back in.
                    record.Slots.Add(new TakenSlot { Index = slot.Index, Literal = slot.Json, Id = slot.Id, Quantity = qty });
                }

                float cashTaken = 0f;
                // Cash is taken only if no file write failed, at least a cent is there, a CashData
                // slot exists, and the host has a cash instance.
                if (!stopped && cash >= 0.01f && cashIndex >= 0 && mine.cashInstance != null) {
                    // Only the first CashBalance in that slot is set to 0.0. Because the splice
                    // uses the same replace map, the items already blanked stay blanked.
                    replace[cashIndex] = MiniJson.Quote(CashRx.Replace(lits[cashIndex].Value, "\"CashBalance\":0.0", 1));
                    try {
                        AutoSave.WriteAtomic(file, Splice(text, lits, replace));
                        took.Add(string.Format("${0:N0} cash", cash));
                        record.Cash = cash;
                        cashTaken = cash;
                    } catch (Exception e) {
                        replace.Remove(cashIndex);
                        MelonLogger.Warning("Couldn't update " + name + "'s file, so their cash was left: " + e.Message);
                    }
                }

                if (took.Count > 0) {
                    string recordFile = "";
                    try {
                        recordFile = code + "_" + stamp + ".take.json";
                        // Two takes from the same player in the same second get "-2", "-3" and so
                        // on, so an earlier record is never overwritten.
                        for (int n = 2; File.Exists(Path.Combine(TakenDir, recordFile)); n++)
                            recordFile = $"{code}_{stamp}-{n}.take.json";
                        record.Path = Path.Combine(TakenDir, recordFile);
                        WriteRecord(record);
                    } catch (Exception e) {
                        recordFile = "";
                        MelonLogger.Warning("Couldn't write the take record, so this take can't be given back: " + e.Message);
                    }
                    // The host's cash is raised only after their file shows a zero balance. Items
                    // were added one by one in the loop above.
                    if (cashTaken >= 0.01f) mine.cashInstance.ChangeBalance(cashTaken);
                    if (wanted.Count > 0) MelonCoroutines.Start(VerifyTake(name, mine, wanted, before));
                    string summary = string.Join(", ", took);
                    Log.Info($"Took from {name} ({steamId}): {summary}. Their original inventory is saved in UserData/BiggerLobbies/Taken");
                    // When the record couldn't be written, recordFile is "", so History finds no
                    // Record for this line and GiveBack refuses it.
                    AppendLog(steamId, name, summary, recordFile);
                }
                // Called on every path that reaches here, so List rereads the changed file.
                Invalidate();
                if (took.Count == 0)
                    return stopped ? "Couldn't update their file. See the log" : "Your inventory is full. Make room and try again";
                // For example, if three stacks fit and one didn't, the message ends "1 stack left:
                // make room to take the rest".
                return left > 0
                    ? $"Took {string.Join(", ", took)} from {name}. {left} stack{(left == 1 ? "" : "s")} left: make room to take the rest"
                    : "Took everything from " + name + ": " + string.Join(", ", took);
            } catch (Exception e) {
                MelonLogger.Error($"Take items failed: {e}");
                return "Couldn't take the items. See the log";
            }
        }

        // An item's JSON without its quantity and game version, to tell like items apart.
        private static string DataKey(string json)
        {
            // Removes Quantity and GameVersion and then canonicalizes, so two stacks of the same
            // item with different sizes, or saved by different game versions, get the same key.
            // Returns "" if the JSON doesn't parse to an object.
            try {
                var d = MiniJson.Parse(json) as Dictionary<string, object>;
                if (d == null) return "";
                d.Remove("Quantity");
                d.Remove("GameVersion");
                return MiniJson.Canonical(d);
            } catch { return ""; }
        }

        // The host's unlocked slots holding this exact item.
        private static void Holding(PlayerInventory inv, string id, string key, List<Held> found)
        {
            // Adds a Held for each unlocked host slot whose item has this id, a positive quantity
            // and the same DataKey. Before is that slot's quantity now, which WriteGiveBack later
            // compares against.
            var slots = inv.GetAllInventorySlots();
            if (slots == null) return;
            foreach (var slot in slots) {
                if (slot == null) continue;
                ItemInstance item = null;
                try { item = slot.ItemInstance; } catch { }
                if (item == null || item.ID != id || item.Quantity <= 0) continue;
                if (slot.IsLocked || slot.IsRemovalLocked) continue;
                string itemKey = "";
                try { itemKey = DataKey(item.GetItemData().GetJson(false)); } catch { }
                if (itemKey.Length == 0 || itemKey != key) continue;
                found.Add(new Held { Slot = slot, Before = item.Quantity });
            }
        }

        public static string GiveBack(Taken t, Action<string> done)
        {
            // Works in two phases. This method checks everything and removes the items and cash
            // from the host. FinishGiveBack then writes the player's file 0.5 s later.
            try {
                if (!InstanceFinder.IsServer) return "Only the host can give items back";
                if (_givingBack) return "Already giving back. Wait a moment";
                if (t.Record == null) return "That take was logged before Give back existed";
                // The record is read again from disk, so Returned counts from earlier give backs
                // apply even if the History entry was loaded before them.
                var rec = ReadRecord(t.Record.Path);
                if (rec == null) return "Couldn't read what was taken. See the log";
                string name = NameOf(rec.SteamId);
                // Give back only works on the save the take came from, while the player is away,
                // and after their file has settled like in Take.
                if (!InThisSave(rec.Save, rec.Utc)) return "That take is from a different save";
                if (IsHere(rec.SteamId)) return name + " is in the game. Items can only be given back while they're away";
                if (rec.AllReturned) return "Nothing left to give back";
                var players = PlayersFolder();
                if (players == null) return "Couldn't find this save's player folders";
                string file = Path.Combine(players, "Player_" + rec.SteamId, "Inventory.json");
                if (!File.Exists(file)) return name + " has no saved inventory in this save";
                double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
                if (age < SettleSeconds)
                    return string.Format("{0} only just left. Try again in {1} s", name, Math.Ceiling(SettleSeconds - age));
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return "Your inventory isn't ready";
                var lits = ParseItemsArray(File.ReadAllText(file));
                // No slots at all means the file can't be matched to the record's indexes.
                if (lits.Count == 0) return "Couldn't read " + name + "'s saved inventory";

                // busy means a target slot is no longer free; shortOf means the host lacks some of
                // what is owed. Together they choose the message.
                bool busy = false, shortOf = false;
                var used = new HashSet<int>();
                var pending = new List<Pending>();
                var stock = new Dictionary<string, Stock>();
                foreach (var slot in rec.Slots) {
                    int owed = slot.Quantity - slot.Returned;
                    if (owed <= 0) continue;
                    // The index must still exist in their file, and no other slot of this record
                    // may have claimed it already.
                    if (slot.Index < 0 || slot.Index >= lits.Count || used.Contains(slot.Index)) { busy = true; continue; }
                    string there = lits[slot.Index].Value;
                    var idMatch = IdRx.Match(there);
                    // only into a slot that's still empty
                    if (!idMatch.Success || idMatch.Groups[1].Value.Length != 0
                        || TypeRx.Match(there).Groups[1].Value == "CashData") { busy = true; continue; }
                    string key = DataKey(slot.Literal);
                    if (key.Length == 0) { shortOf = true; continue; }
                    // One Stock per DataKey. Usable is the smaller of what the matching unlocked
                    // slots hold and the game's total count. Example: matching slots of 5 and 3
                    // with a total of 8 give Usable 8. Two record slots owing 6 and 4 then ask 6
                    // and min(4, 8−6) = 2, and shortOf is set.
                    if (!stock.TryGetValue(key, out var have)) {
                        have = new Stock { Id = slot.Id };
                        Holding(inv, slot.Id, key, have.Slots);
                        uint amount = 0;
                        try { amount = inv.GetAmountOfItem(slot.Id); } catch { }
                        have.Usable = Math.Min(have.Slots.Sum(h => h.Before), (int)Math.Min(amount, (uint)int.MaxValue));
                        stock[key] = have;
                    }
                    int ask = Math.Min(owed, have.Usable - have.Asked);
                    if (ask <= 0) { shortOf = true; continue; }
                    if (ask < owed) shortOf = true;
                    have.Asked += ask;
                    // The index is claimed here, after the request succeeds, so a slot that was
                    // skipped doesn't block another record slot at the same index.
                    used.Add(slot.Index);
                    pending.Add(new Pending { Slot = slot, Key = key, Asked = ask });
                }

                // Takes each Stock's total Asked out of the host's matching slots in order. A
                // failure in one slot is logged and the next slot is tried. WriteGiveBack measures
                // what really came out.
                foreach (var have in stock.Values) {
                    int toTake = have.Asked;
                    foreach (var held in have.Slots) {
                        if (toTake <= 0) break;
                        try {
                            int n = Math.Min(toTake, held.Before);
                            if (n <= 0) continue;
                            held.Slot.ChangeQuantity(-n, false);
                            toTake -= n;
                        } catch (Exception e) {
                            MelonLogger.Warning("Couldn't take " + have.Id + " out of your inventory: " + e.Message);
                        }
                    }
                }

                int cashIndex = -1;
                float cashBefore = 0f, cashAsked = 0f;
                // cashOwed is what this record still owes in cash.
                double cashOwed = rec.Cash - rec.CashReturned;
                if (cashOwed >= 0.01) {
                    CashOf(lits, out cashIndex);
                    // A missing CashData slot or CashBalance counts as busy. A host without a cash
                    // instance counts as short.
                    if (cashIndex < 0 || !CashRx.IsMatch(lits[cashIndex].Value)) { busy = true; cashIndex = -1; }
                    else if (inv.cashInstance == null) { shortOf = true; cashIndex = -1; }
                    else {
                        cashBefore = inv.cashInstance.Balance;
                        // Rounded down to whole cents and capped at the host's balance. For
                        // example, owing 40 with a balance of 25.5 asks 25.50 and sets shortOf.
                        cashAsked = (float)(Math.Floor(Math.Min(cashOwed, cashBefore) * 100) / 100);
                        if (cashAsked >= 0.01f) {
                            try { inv.cashInstance.ChangeBalance(-cashAsked); }
                            catch (Exception e) { MelonLogger.Warning("Couldn't take the cash out of your inventory: " + e.Message); }
                        } else {
                            cashAsked = 0f;
                            cashIndex = -1;
                        }
                        if (cashAsked < cashOwed - 0.005) shortOf = true;
                    }
                }

                // Nothing could be moved, so the host's inventory is unchanged, and the message
                // depends on which of the two reasons applied.
                if (pending.Count == 0 && cashIndex < 0) {
                    if (shortOf && !busy) return "You don't have any of what you took from " + name;
                    if (busy && !shortOf) return name + "'s slots for those items aren't empty any more. Nothing given back";
                    return "Nothing given back to " + name + ". You don't have the items, or their slots are in use";
                }
                // Set before the coroutine starts and cleared only in FinishGiveBack.
                _givingBack = true;
                MelonCoroutines.Start(FinishGiveBack(rec, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf, done));
                return "Giving back to " + name + "...";
            } catch (Exception e) {
                MelonLogger.Error($"Give back failed: {e}");
                return "Couldn't give the items back. See the log";
            }
        }

        private static IEnumerator FinishGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv,
            List<Pending> pending, Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
            bool busy, bool shortOf, Action<string> done)
        {
            // The player's file is written only after this real-time delay, once the host's slot
            // changes above can be measured.
            yield return new WaitForSecondsRealtime(0.5f);
            string msg;
            try {
                msg = WriteGiveBack(rec, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf);
            } catch (Exception e) {
                MelonLogger.Error($"Give back failed after taking from your inventory: {e}");
                msg = "Give back failed. See the log";
            }
            // The flag is cleared and caches invalidated whether or not the write succeeded. An
            // exception thrown by the callback is swallowed.
            _givingBack = false;
            Invalidate();
            try { done(msg); } catch { }
        }

        private static string WriteGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv,
            List<Pending> pending, Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
            bool busy, bool shortOf)
        {
            // what actually left the host's inventory for each kind of item
            var dropped = new Dictionary<string, int>();
            // What actually left the host for each key: the sum of each Held slot's measured drop,
            // capped at what was asked.
            foreach (var kv in stock)
                dropped[kv.Key] = Math.Min(kv.Value.Asked, kv.Value.Slots.Sum(h => h.Dropped(kv.Value.Id)));
            var give = new List<(Pending Pending, int Count)>();
            // Shared out among pending slots in order. Example: 8 asked but only 5 dropped means a
            // slot asking 6 gets 5, a following slot asking 2 gets 0 and is skipped, and shortOf
            // is set.
            foreach (var p in pending) {
                int n = Math.Min(p.Asked, dropped[p.Key]);
                dropped[p.Key] -= n;
                if (n < p.Asked) shortOf = true;
                if (n > 0) give.Add((p, n));
            }
            float cash = 0f;
            // The cash actually removed is the balance drop, capped at the amount asked and
            // rounded down to cents.
            if (cashIndex >= 0 && inv.cashInstance != null)
                cash = (float)(Math.Floor(Math.Min(cashAsked, cashBefore - inv.cashInstance.Balance) * 100f) / 100);

            // If the player came back or their file vanished during the delay, everything removed
            // goes back to the host.
            if (IsHere(rec.SteamId) || !File.Exists(file)) {
                PutBack();
                return File.Exists(file)
                    ? name + " rejoined while giving back. Nothing was given back"
                    : name + "'s saved inventory is gone. Nothing was given back";
            }
            // Nothing left the host, so there is nothing to put back either.
            if (give.Count == 0 && cash < 0.01f) return "Nothing given back to " + name + ". Your inventory didn't change";

            string text;
            // If the read fails, the host gets the removed items back, and the exception reaches
            // FinishGiveBack's error message.
            try { text = File.ReadAllText(file); } catch { PutBack(); throw; }
            var lits = ParseItemsArray(text);
            // The file is parsed again as it is now. A slot that filled in the meantime has its
            // share restored to the host and dropped from give. The loop runs backwards so
            // RemoveAt doesn't shift entries still to be checked.
            for (int i = give.Count - 1; i >= 0; i--) {
                int index = give[i].Pending.Slot.Index;
                var m = index < lits.Count ? IdRx.Match(lits[index].Value) : null;
                if (m != null && m.Success && m.Groups[1].Value.Length == 0) continue;
                // the slot was filled meanwhile: the host gets these back
                Restore(inv, give[i].Pending.Slot, give[i].Count);
                give.RemoveAt(i);
                busy = true;
            }
            // The same check for the cash slot: if it is gone or has no balance field, the cash
            // goes back to the host.
            if (cashIndex >= lits.Count || (cashIndex >= 0 && !CashRx.IsMatch(lits[cashIndex].Value))) {
                if (cash >= 0.01f) inv.cashInstance?.ChangeBalance(cash);
                cash = 0f;
                busy = true;
            }
            if (give.Count == 0 && cash < 0.01f) return "Nothing given back to " + name + ". Their slots aren't empty any more";

            var replace = new Dictionary<int, string>();
            var gave = new List<string>();
            foreach (var g in give) {
                var slot = g.Pending.Slot;
                // The record's original JSON for this slot, with its first Quantity set to the
                // count given, quoted as a string for the splice.
                replace[slot.Index] = MiniJson.Quote(QtyRx.Replace(slot.Literal, "\"Quantity\":" + g.Count, 1));
                // Returned changes only in memory here. WriteRecord saves it after the player's
                // file is written.
                slot.Returned += g.Count;
                ItemInstance item = null;
                try { item = ItemDeserializer.LoadItem(slot.Literal); } catch { }
                gave.Add($"{g.Count}x {SafeName(item, slot.Id)}");
            }
            if (cash >= 0.01f) {
                string json = lits[cashIndex].Value;
                var m = CashRx.Match(json);
                double had = m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double v) ? v : 0d;
                // New balance is the existing balance plus the cash given, rounded to cents. ".0"
                // is added to a whole number so the value reads like the game's decimals. For
                // example, 20 plus 5 gives "25.0".
                string balance = MiniJson.Number(Math.Round(had + cash, 2));
                if (balance.IndexOf('.') < 0 && balance.IndexOf('E') < 0) balance += ".0";
                replace[cashIndex] = MiniJson.Quote(CashRx.Replace(json, "\"CashBalance\":" + balance, 1));
                rec.CashReturned += cash;
                gave.Add(string.Format("${0:N0}", cash));
            }
            try {
                Directory.CreateDirectory(TakenDir);
                // The player's file is copied to the Taken folder before it is changed.
                File.Copy(file, Path.Combine(TakenDir, $"{rec.SteamId}_{Stamp()}_BeforeGiveBack_Inventory.json"), true);
                // If either the copy or the write fails, the host gets everything back and the
                // record is not rewritten, so it still shows these items as owed.
                AutoSave.WriteAtomic(file, Splice(text, lits, replace));
            } catch { PutBack(); throw; }
            WriteRecord(rec);
            string summary = string.Join(", ", gave);
            Log.Info($"Gave back to {name} ({rec.SteamId}) from the take at {rec.Utc:u}: {summary}");
            // The log line has no record column. History marks it as a give back by its "Gave
            // back" prefix.
            AppendLog(rec.SteamId, name, "Gave back " + summary);
            if (shortOf) return "Gave back " + summary + " to " + name + ". You don't have the rest";
            if (busy) return "Gave back " + summary + " to " + name + ". Some of their slots aren't empty any more";
            return "Gave back " + summary + " to " + name;

            // Whatever left the host and isn't in their file goes back to the host: on a rejoin, or
            // when their file can't be read or written.
            void PutBack() {
                foreach (var g in give) Restore(inv, g.Pending.Slot, g.Count);
                if (cash >= 0.01f) inv.cashInstance?.ChangeBalance(cash);
            }
        }

        private static void Restore(PlayerInventory inv, TakenSlot s, int n)
        {
            ItemInstance item = null;
            // Rebuilds the item from the record's JSON with quantity n. If the game can't load it,
            // nothing is added and a warning is logged.
            try { item = ItemDeserializer.LoadItem(QtyRx.Replace(s.Literal, "\"Quantity\":" + n, 1)); } catch { }
            if (item != null) inv.AddItemToInventory(item);
            else MelonLogger.Warning($"Couldn't put {n}x {s.Id} back in your inventory");
        }

        public static string SafeName(ItemInstance item, string fallback)
        {
            try {
                // Any exception, or a null or empty name, gives the fallback.
                string name = item != null ? item.Name : null;
                if (!string.IsNullOrEmpty(name)) return name;
            } catch { }
            return fallback;
        }

        public static Sprite Icon(ItemInstance item)
        {
            // Returns null for a null item or if reading the icon throws.
            try { return item != null ? item.Icon : null; } catch { return null; }
        }

        // ------------------------------------------------------------------- what they left with

        public static void InitLeftWith(MelonPreferences_Category cat)
        {
            // Default true. RestoreLeftWith reads false until this has run.
            _restoreEntry = cat.CreateEntry("RestoreLeftWith", true, "Put back what players left with",
                "As host, when a player rejoins and their saved items or clothes differ from what they left with (minus anything you took), put their file back first so they spawn with exactly that.");
        }

        public static bool RestoreLeftWith
        {
            get => _restoreEntry?.Value ?? false;
            set {
                // Does nothing before InitLeftWith or when the value doesn't change; otherwise it
                // saves preferences at once.
                if (_restoreEntry == null || _restoreEntry.Value == value) return;
                _restoreEntry.Value = value;
                MelonPreferences.Save();
            }
        }

        /// <summary>
        /// Snapshots live in a folder per save key, one "&lt;SteamId&gt;.json" per player.
        /// </summary>
        private static string LeftDir(string save) => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "LeftWith", save);

        private static string LeftPath(ulong id)
        {
            // The folder for the full save key is checked first, then the bare-name folder.
            // Returns null when neither has a snapshot.
            string path = Path.Combine(LeftDir(SaveKey()), id + ".json");
            if (File.Exists(path)) return path;
            path = Path.Combine(LeftDir(SaveName()), id + ".json");
            return File.Exists(path) ? path : null;
        }

        private static void PruneOld()
        {
            // Snapshots older than 30 days or beyond the newest 300 are deleted. In Taken the
            // limits are 60 days and 1500 files, and the pattern there covers records and
            // inventory backups but not the TSV log.
            PruneDir(Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "LeftWith"), TimeSpan.FromDays(30), 300);
            PruneDir(TakenDir, TimeSpan.FromDays(60), 1500);
        }

        // Keeps the newest maxFiles records younger than maxAge.
        private static void PruneDir(string dir, TimeSpan maxAge, int maxFiles)
        {
            // Files are sorted newest first, and one is deleted if its rank is at or past maxFiles
            // or it is older than the cutoff. Example: with maxFiles 300, the 301st newest file
            // goes even if it is a day old. A file that can't be deleted is skipped silently.
            try {
                if (!Directory.Exists(dir)) return;
                var files = new DirectoryInfo(dir).GetFiles("*.json", SearchOption.AllDirectories)
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                var cutoff = DateTime.UtcNow - maxAge;
                int removed = 0;
                for (int i = 0; i < files.Count; i++) {
                    if (i < maxFiles && files[i].LastWriteTimeUtc >= cutoff) continue;
                    try { files[i].Delete(); removed++; } catch { }
                }
                if (removed > 0) {
                    Log.Info($"Removed {removed} old record(s) from {Path.GetFileName(dir)}");
                    Invalidate();
                }
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't clean up old records in " + dir + ": " + e.Message);
            }
        }

        /// <summary>
        /// Non-empty, all digits, and not "0". UpdateLeftWith and the prefix only deal with codes
        /// that pass this.
        /// </summary>
        private static bool SafeCode(string code) => code.Length > 0 && code.All(char.IsDigit) && code != "0";

        /// <summary>Notices who left, and keeps a copy of their files a few seconds later.</summary>
        public static void UpdateLeftWith()
        {
            // Runs at most every 2 s. It only tracks players while hosting in the Main scene.
            float now = Time.unscaledTime;
            if (now < _nextScan) return;
            _nextScan = now + 2f;
            try {
                bool hosting = SceneManager.GetActiveScene().name == "Main" && InstanceFinder.IsServer;
                if (!hosting) {
                    // Leaving Main or hosting forgets who was present and drops queued departures,
                    // so snapshots are taken only during the session that saw the player leave.
                    if (_inMain) { _seen.Clear(); _pending.Clear(); }
                    _inMain = false;
                    return;
                }
                if (!_inMain && !_pruned) { _pruned = true; PruneOld(); }
                _inMain = true;

                var players = Player.PlayerList;
                if (players == null) return;
                // count has every present code, loaded or not. loaded maps codes of fully loaded
                // players to their names. The host's own player and host id are left out.
                var count = new Dictionary<string, int>();
                var loaded = new Dictionary<string, string>();
                string host = BanList.HostSteamId().ToString();
                for (int i = 0; i < players.Count; i++) {
                    var p = players[i];
                    if (p == null || p.IsLocalPlayer) continue;
                    string code = p.PlayerCode ?? "";
                    if (!SafeCode(code) || code == host) continue;
                    count[code] = count.TryGetValue(code, out int n) ? n + 1 : 1;
                    if (p.PlayerLoaded) loaded[code] = (p.PlayerName ?? "").Trim();
                }

                foreach (var kv in loaded) {
                    // two characters under one code can't be told apart
                    if (count[kv.Key] != 1) continue;
                    // _seen is refreshed with the current name every scan. Only a first sighting
                    // goes on to clear old state.
                    bool known = _seen.ContainsKey(kv.Key);
                    _seen[kv.Key] = kv.Value;
                    if (known) continue;
                    // back in the game: what was kept from their last departure no longer applies
                    _pending.RemoveAll(x => x.Id.ToString() == kv.Key);
                    try {
                        foreach (var dir in new[] { LeftDir(SaveKey()), LeftDir(SaveName()) }) {
                            string path = Path.Combine(dir, kv.Key + ".json");
                            if (File.Exists(path)) File.Delete(path);
                        }
                    } catch { }
                }

                // A code seen before but now absent from count, loaded or not, is treated as a
                // departure. It is queued with the departure time taken now and handled 10 s
                // later.
                foreach (var code in _seen.Keys.ToList()) {
                    if (count.ContainsKey(code)) continue;
                    string name = _seen[code];
                    _seen.Remove(code);
                    if (ulong.TryParse(code, out ulong id))
                        _pending.Add(new Departure { Id = id, Name = name, Utc = DateTime.UtcNow, At = now + 10f });
                }

                for (int i = _pending.Count - 1; i >= 0; i--) {
                    var d = _pending[i];
                    if (now < d.At || IsHere(d.Id)) continue;
                    _pending.RemoveAt(i);
                    Record(d);
                }
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't keep track of who left: " + e.Message);
                // After an error the next scan waits 30 s instead of 2 s.
                _nextScan = now + 30f;
            }
        }

        private static void Record(Departure d)
        {
            try {
                var players = PlayersFolder();
                if (players == null) return;
                string dir = Path.Combine(players, "Player_" + d.Id);
                string inventory = Path.Combine(dir, "Inventory.json");
                if (!File.Exists(inventory)) return;
                // rec.Utc is the departure time, not the time the copy is made, so TakesSince can
                // find takes made in the 10 s before the copy.
                var rec = new LeftRecord { Save = SaveKey(), SteamId = d.Id, Name = d.Name, Utc = d.Utc };
                // a take since they left has already changed their file: its backup is what they left with
                var first = TakesSince(rec).FirstOrDefault();
                string backup = first != null && first.Backup.Length > 0
                    ? Path.Combine(TakenDir, Path.GetFileName(first.Backup)) : "";
                rec.Inventory = backup.Length > 0 && File.Exists(backup) ? File.ReadAllText(backup) : File.ReadAllText(inventory);
                string clothing = Path.Combine(dir, "Clothing.json");
                // A missing clothing file is stored as "". Compare and PutBack then skip clothing
                // for this player.
                rec.Clothing = File.Exists(clothing) ? File.ReadAllText(clothing) : "";
                Directory.CreateDirectory(LeftDir(rec.Save));
                // Written under the current save key. A snapshot from an earlier departure is
                // overwritten.
                rec.Path = Path.Combine(LeftDir(rec.Save), d.Id + ".json");
                WriteLeft(rec);
                Log.Info(NameOf(d.Id) + " left; kept a copy of what they left with");
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't keep what " + NameOf(d.Id) + " left with: " + e.Message);
            }
        }

        private static void WriteLeft(LeftRecord r)
        {
            // Each whole file is stored as one quoted JSON string, so it comes back byte for byte.
            var b = new StringBuilder();
            b.Append("{\n");
            b.Append("  \"version\": 1,\n");
            b.Append("  \"save\": ").Append(MiniJson.Quote(r.Save)).Append(",\n");
            b.Append("  \"steamId\": ").Append(MiniJson.Quote(r.SteamId.ToString())).Append(",\n");
            b.Append("  \"name\": ").Append(MiniJson.Quote(r.Name)).Append(",\n");
            b.Append("  \"utc\": ").Append(MiniJson.Quote(r.Utc.ToString("o", CultureInfo.InvariantCulture))).Append(",\n");
            b.Append("  \"inventory\": ").Append(MiniJson.Quote(r.Inventory)).Append(",\n");
            b.Append("  \"clothing\": ").Append(MiniJson.Quote(r.Clothing)).Append('\n');
            b.Append("}\n");
            AutoSave.WriteAtomic(r.Path, b.ToString());
        }

        private static LeftRecord ReadLeft(ulong id)
        {
            try {
                // LeftPath prefers the save-key folder over the bare-name folder.
                string path = LeftPath(id);
                if (path == null) return null;
                var d = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (d == null) return null;
                // The stored steamId must equal the requested id. An empty inventory or a record
                // from another save also gives null.
                if (MiniJson.Str(d, "steamId") != id.ToString()) return null;
                DateTime.TryParse(MiniJson.Str(d, "utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var utc);
                var rec = new LeftRecord { Path = path, Save = MiniJson.Str(d, "save"), SteamId = id,
                    Name = MiniJson.Str(d, "name"), Utc = utc.ToUniversalTime(),
                    Inventory = MiniJson.Str(d, "inventory"), Clothing = MiniJson.Str(d, "clothing") };
                return rec.Inventory.Length > 0 && InThisSave(rec.Save, rec.Utc) ? rec : null;
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't read what " + NameOf(id) + " left with: " + e.Message);
                return null;
            }
        }

        // Takes from this player in this save since they left, oldest first.
        private static List<TakeRecord> TakesSince(LeftRecord rec)
        {
            // Only "<id>_*.take.json" files are read, which leaves out inventory backups in the
            // same folder. A take counts only if it belongs to this save and was made after
            // rec.Utc.
            var takes = new List<TakeRecord>();
            try {
                if (!Directory.Exists(TakenDir)) return takes;
                foreach (var path in Directory.GetFiles(TakenDir, rec.SteamId + "_*.take.json")) {
                    var take = ReadRecord(path);
                    if (take != null && take.SteamId == rec.SteamId && InThisSave(take.Save, take.Utc) && take.Utc > rec.Utc)
                        takes.Add(take);
                }
            } catch { }
            // Oldest first, so Record's FirstOrDefault is the earliest take.
            return takes.OrderBy(t => t.Utc).ToList();
        }

        /// <summary>
        /// How a departed player's saved files differ from what they left with, less what was taken
        /// from them since. Null if nothing was kept for them.
        /// </summary>
        public static LeftCheck Compare(ulong id)
        {
            // Starts from the snapshot's inventory and takes off every outstanding take, slot by
            // slot, to get what their file should say. It then diffs the result against the
            // current inventory and clothing files. CanRestore starts true and is cleared whenever
            // a take doesn't line up with the snapshot.
            try {
                var left = ReadLeft(id);
                var players = PlayersFolder();
                if (left == null || players == null) return null;
                string dir = Path.Combine(players, "Player_" + id);
                var check = new LeftCheck { LeftUtc = left.Utc, CanRestore = true };
                string text = left.Inventory;
                var lits = ParseItemsArray(text);
                var replace = new Dictionary<int, string>();
                // expected holds unescaped slot JSON for the diff. replace holds the quoted
                // replacements for splicing into the snapshot text.
                var expected = lits.Select(l => l.Value).ToList();
                string empty = lits.Count > 0 ? EmptySlot(lits[0].Value) : "";
                double cashTaken = 0;
                foreach (var take in TakesSince(left)) {
                    foreach (var slot in take.Slots) {
                        // Only what hasn't been given back counts. A fully returned slot adds
                        // nothing.
                        int kept = slot.Quantity - slot.Returned;
                        if (kept <= 0) continue;
                        check.Taken.Add($"{kept}x {ItemName(slot.Literal, slot.Id)}");
                        // The take's slot index must still hold the same kind of item in the
                        // snapshot; otherwise nothing can be subtracted there.
                        if (slot.Index < 0 || slot.Index >= expected.Count
                            || DataKey(expected[slot.Index]) != DataKey(slot.Literal)) {
                            check.CanRestore = false;
                            continue;
                        }
                        int.TryParse(QtyRx.Match(expected[slot.Index]).Groups[1].Value, out int had);
                        // Example: the snapshot slot held 10, and 7 were taken of which 2 were
                        // given back. That leaves kept 5 and rest 5, so Quantity becomes 5. A rest
                        // of 0 turns the slot into an empty slot, and a negative rest is clamped
                        // to 0 and clears CanRestore.
                        int rest = had - kept;
                        if (rest < 0) { check.CanRestore = false; rest = 0; }
                        expected[slot.Index] = rest == 0 ? empty : QtyRx.Replace(expected[slot.Index], "\"Quantity\":" + rest, 1);
                        replace[slot.Index] = MiniJson.Quote(expected[slot.Index]);
                    }
                    double cash = take.Cash - take.CashReturned;
                    if (cash >= 0.01) {
                        cashTaken += cash;
                        check.Taken.Add(string.Format("${0:N0} cash", cash));
                    }
                }
                if (cashTaken >= 0.01) {
                    // Cash still taken is subtracted from the snapshot's first CashData slot.
                    // Example: a balance of 100 with 30 taken gives "70.0". A result below −0.01
                    // clears CanRestore, and the balance is clamped at 0.
                    int cashIndex = expected.FindIndex(s => TypeRx.Match(s).Groups[1].Value == "CashData");
                    var m = cashIndex >= 0 ? CashRx.Match(expected[cashIndex]) : null;
                    if (m == null || !m.Success) check.CanRestore = false;
                    else {
                        double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double balance);
                        double remaining = Math.Round(balance - cashTaken, 2);
                        if (remaining < -0.01) check.CanRestore = false;
                        string value = MiniJson.Number(Math.Max(0d, remaining));
                        if (value.IndexOf('.') < 0 && value.IndexOf('E') < 0) value += ".0";
                        expected[cashIndex] = CashRx.Replace(expected[cashIndex], "\"CashBalance\":" + value, 1);
                        replace[cashIndex] = MiniJson.Quote(expected[cashIndex]);
                    }
                }
                // With no takes to subtract, the expected inventory is the snapshot text
                // unchanged.
                check.ExpectedInventory = replace.Count > 0 ? Splice(text, lits, replace) : text;
                check.ExpectedClothing = left.Clothing;
                string inventory = Path.Combine(dir, "Inventory.json");
                string clothing = Path.Combine(dir, "Clothing.json");
                // A missing current inventory file counts as empty, so everything expected shows
                // up as missing.
                Diff(expected, File.Exists(inventory)
                    ? ParseItemsArray(File.ReadAllText(inventory)).Select(l => l.Value).ToList() : new List<string>(), check, "");
                // Clothing is compared only when the snapshot has it, and its entries get the "
                // (worn)" suffix.
                if (left.Clothing.Length > 0)
                    Diff(ParseItemsArray(left.Clothing).Select(l => l.Value).ToList(), File.Exists(clothing)
                        ? ParseItemsArray(File.ReadAllText(clothing)).Select(l => l.Value).ToList() : new List<string>(),
                        check, " (worn)");
                return check;
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't compare what " + NameOf(id) + " left with: " + e.Message);
                return null;
            }
        }

        private static void Diff(List<string> expected, List<string> actual, LeftCheck c, string suffix)
        {
            // Items are compared as totals per kind, not slot by slot, so the same items moved to
            // other slots don't count as a difference.
            var want = Tally(expected, out double wantCash);
            var have = Tally(actual, out double haveCash);
            foreach (var key in want.Keys.Union(have.Keys)) {
                want.TryGetValue(key, out var w);
                have.TryGetValue(key, out var h);
                int diff = w.Count - h.Count;
                string name = ItemName(w.Json ?? h.Json ?? "", key);
                // A positive difference is listed as missing and a negative one as extra, each
                // with the first JSON seen for the name.
                if (diff > 0) c.Missing.Add($"{diff}x {name}{suffix}");
                else if (diff < 0) c.Extra.Add($"{-diff}x {name}{suffix}");
            }
            // Cash is compared to the cent and reported whole-dollar formatted.
            double cash = Math.Round(wantCash - haveCash, 2);
            if (cash >= 0.01) c.Missing.Add(string.Format("${0:N0} cash", cash));
            else if (cash <= -0.01) c.Extra.Add(string.Format("${0:N0} cash", -cash));
        }

        // Counts each kind of item, keeping the first JSON seen for its name, and adds up the cash.
        private static Dictionary<string, (int Count, string Json)> Tally(List<string> slots, out double cash)
        {
            // The key is the item's DataKey, or its id when the JSON won't parse, so identical
            // stacks add up: stacks of 3 and 4 give 7. Empty slots and quantities of 0 or less are
            // skipped, and all CashData balances are added together.
            cash = 0;
            var tally = new Dictionary<string, (int Count, string Json)>();
            foreach (var json in slots) {
                if (TypeRx.Match(json).Groups[1].Value == "CashData") {
                    var m = CashRx.Match(json);
                    if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double v)) cash += v;
                    continue;
                }
                string id = IdRx.Match(json).Groups[1].Value;
                int.TryParse(QtyRx.Match(json).Groups[1].Value, out int qty);
                if (id.Length == 0 || qty <= 0) continue;
                string key = DataKey(json);
                if (key.Length == 0) key = id;
                tally.TryGetValue(key, out var had);
                tally[key] = (had.Count + qty, had.Json ?? json);
            }
            return tally;
        }

        private static string ItemName(string json, string fallback)
        {
            ItemInstance item = null;
            // Tries to load the item for its display name; falls back to the JSON's ID, then to
            // fallback.
            try { if (json.Length > 0) item = ItemDeserializer.LoadItem(json); } catch { }
            string id = IdRx.Match(json).Groups[1].Value;
            return SafeName(item, id.Length > 0 ? id : fallback);
        }

        public static string CompareLine(LeftCheck c)
        {
            // The text names what was taken first, then either says the rest matches or lists the
            // differences and whether they can be put back.
            string took = c.Taken.Count > 0 ? "You took " + string.Join(", ", c.Taken) + ". " : "";
            if (c.Matches)
                return took + (took.Length > 0 ? "The rest matches what they left with" : "Their save matches what they left with");
            var parts = new List<string>();
            if (c.Missing.Count > 0) parts.Add("missing " + string.Join(", ", c.Missing));
            if (c.Extra.Count > 0) parts.Add("extra " + string.Join(", ", c.Extra));
            string after = !c.CanRestore ? " Can't put it back: a take doesn't match what they left with"
                : RestoreLeftWith ? " It'll be put back when they rejoin" : "";
            return took + "Their save differs from what they left with: " + string.Join("; ", parts) + "." + after;
        }

        private static void PutBack(ulong id)
        {
            // Does nothing with no snapshot or no difference, and only warns when a take doesn't
            // line up.
            var check = Compare(id);
            if (check == null || check.Matches) return;
            string name = NameOf(id);
            if (!check.CanRestore) {
                MelonLogger.Warning(name + "'s save differs from what they left with, but a take doesn't line up, so it wasn't changed: " + CompareLine(check));
                return;
            }
            var players = PlayersFolder();
            if (players == null) return;
            string dir = Path.Combine(players, "Player_" + id);
            if (!Directory.Exists(dir)) return;
            // AutoSave.BackUp is called for this id before either file is overwritten.
            AutoSave.BackUp(id.ToString(), true);
            AutoSave.WriteAtomic(Path.Combine(dir, "Inventory.json"), check.ExpectedInventory);
            // Clothing is rewritten only when the snapshot held clothing.
            if (check.ExpectedClothing.Length > 0) AutoSave.WriteAtomic(Path.Combine(dir, "Clothing.json"), check.ExpectedClothing);
            Invalidate();
            string what = string.Join("; ", new[] {
                check.Missing.Count > 0 ? "gave back " + string.Join(", ", check.Missing) : "",
                check.Extra.Count > 0 ? "removed " + string.Join(", ", check.Extra) : "" }.Where(s => s.Length > 0));
            // The message lists what was given back (missing items) and what was removed (extra
            // items).
            MelonLogger.Msg(name + " rejoined with a save that differed from what they left with; put it back (" + what
                + "). The replaced files are in UserData/BiggerLobbies/PlayerBackups");
        }

        /// <summary>
        /// Last result of List. The same instance is handed to every caller until the next rescan.
        /// </summary>
        private static List<Info> _cache = new List<Info>();

        /// <summary>
        /// These four regexes read fields straight from slot JSON text and replace them with
        /// Replace(…, 1), which changes only the first match. QtyRx matches digits only, so a
        /// negative quantity isn't found. CashRx accepts any run of digits, signs, dots and
        /// exponent characters.
        /// </summary>
        private static readonly Regex IdRx = new Regex("\"ID\"\\s*:\\s*\"([^\"]*)\"");
        private static readonly Regex QtyRx = new Regex("\"Quantity\"\\s*:\\s*(\\d+)");
        private static readonly Regex TypeRx = new Regex("\"DataType\"\\s*:\\s*\"([^\"]*)\"");
        private static readonly Regex CashRx = new Regex("\"CashBalance\"\\s*:\\s*(-?[0-9.eE+-]+)");

        /// <summary>
        /// Keyed by player folder path. Each entry holds the FileSig key it was built for and the
        /// Info, or null when that player has nothing to show.
        /// </summary>
        private static readonly Dictionary<string, (string Key, Info Info)> _infoCache = new Dictionary<string, (string Key, Info Info)>();
        /// <summary>
        /// Code to name for each loaded player seen in the current hosting session.
        /// </summary>
        private static readonly Dictionary<string, string> _seen = new Dictionary<string, string>();
        /// <summary>
        /// Departures waiting to be recorded, each with the Time.unscaledTime when it is due.
        /// </summary>
        private static readonly List<Departure> _pending = new List<Departure>();

        /// <summary>
        /// One item slot of a departed player's saved inventory. Index is its position in the
        /// file's Items array.
        /// </summary>
        public sealed class Slot { public int Index; public int Quantity; public ItemInstance Item;
            // the item exactly as the save has it, held for giving things back
            public string Json = ""; public string Id = ""; }

        public sealed class Info
        {
            /// <summary>
            /// One departed player as shown by List: their items, cash, when their file was last
            /// written, and how it compares with what they left with.
            /// </summary>
            public ulong SteamId;
            public DateTime SavedUtc;
            public List<Slot> Items = new List<Slot>();
            public float Cash;
            public string Name = "", Folder = "";
            public LeftCheck Compare;
        }

        public sealed class TakenSlot { public int Index; public int Quantity;
            /// <summary>
            /// Quantity is how many were taken from this slot. Quantity − Returned is what give
            /// back and Compare still treat as taken.
            /// </summary>
            public int Returned;                 // how many have been given back
            public string Literal = "";          // the item exactly as the save has it, for splicing back
            public string Id = ""; }

        public sealed class TakeRecord
        {
            public string Path = "", Save = "", Name = "", Backup = "";
            public ulong SteamId;
            public DateTime Utc;
            public List<TakenSlot> Slots = new List<TakenSlot>();
            public double Cash, CashReturned;
            /// <summary>
            /// True when every slot and the cash are fully returned. GiveBack then refuses the
            /// record.
            /// </summary>
            public bool AllReturned => Slots.All(s => s.Returned >= s.Quantity) && Cash - CashReturned < 0.01;
        }

        public sealed class Taken
        {
            public DateTime Utc;
            public ulong SteamId;
            public string Name = "", Summary = "", Save = "";
            public TakeRecord Record;            // set when the .take.json can still be read
            public bool GiveBack;                // logged by a give back rather than a take
        }

        /// <summary>
        /// Start is the offset of the opening quote and End is the offset just past the closing
        /// quote. Value is the decoded JSON.
        /// </summary>
        private sealed class Literal { public int Start; public int End; public string Value = ""; }

        // One of the host's slots holding an item to give back, with its quantity beforehand.
        private sealed class Held
        {
            public ItemSlot Slot;
            public int Before;
            /// <summary>
            /// If the slot is now empty, its whole earlier amount counts as dropped. If it holds a
            /// different item, or reading it throws, the drop counts as 0.
            /// </summary>
            public int Dropped(string id)
            {
                // only this item's own decrease counts
                try { var item = Slot.ItemInstance; if (item == null) return Before;
                    if (item.ID != id) return 0; return Math.Max(0, Before - item.Quantity); } catch { return 0; }
            }
        }

        private sealed class Stock
        {
            public string Id = "";
            public int Usable;            // how many the host holds that can be handed back
            /// <summary>
            /// Total requested from the host for this kind across all pending slots. FinishGiveBack
            /// never credits more than this.
            /// </summary>
            public int Asked;
            public readonly List<Held> Slots = new List<Held>();
        }

        private sealed class Pending
        {
            /// <summary>
            /// One record slot chosen for give back, with its DataKey and the amount requested for
            /// it.
            /// </summary>
            public TakenSlot Slot;
            public string Key = "";
            public int Asked;
        }

        /// <summary>A player's files as they were when they left.</summary>
        private sealed class LeftRecord
        {
            /// <summary>
            /// Inventory and Clothing are whole file texts. Utc is the departure time, which
            /// TakesSince compares take times against.
            /// </summary>
            public string Path = "", Save = "", Name = "", Inventory = "", Clothing = "";
            public ulong SteamId;
            public DateTime Utc;
        }

        public sealed class LeftCheck
        {
            /// <summary>
            /// Missing and Extra hold "count x name" lines for the diff, and Taken holds lines for
            /// what is still taken. CanRestore is false when a take can't be subtracted from the
            /// snapshot.
            /// </summary>
            public DateTime LeftUtc;
            public readonly List<string> Missing = new List<string>();
            public readonly List<string> Extra = new List<string>();
            public readonly List<string> Taken = new List<string>();
            // what their file should end up saying: what they left with, less what was taken since
            internal string ExpectedInventory = "";
            internal string ExpectedClothing = "";
            public bool CanRestore;
            public bool Matches => Missing.Count == 0 && Extra.Count == 0;
        }

        /// <summary>
        /// At is the Time.unscaledTime when UpdateLeftWith may record this departure.
        /// </summary>
        private sealed class Departure { public ulong Id; public string Name = ""; public DateTime Utc; public float At; }

        // Before the game loads a rejoining player's data, their files are put back to what they
        // left with, but only when the request comes from their own verified connection.
        [HarmonyPatch]
        private static class RequestPlayerDataPatch
        {
            /// <summary>
            /// The method is found by name prefix and two parameters, because its full name has a
            /// generated suffix. The first match is used.
            /// </summary>
            private static MethodBase Find() => AccessTools.GetDeclaredMethods(typeof(Player)).FirstOrDefault(m =>
                m.Name.StartsWith("RpcLogic___RequestPlayerData_Server_", StringComparison.Ordinal)
                && m.GetParameters().Length == 2);

            /// <summary>
            /// When Prepare returns false, Harmony skips the patch, so the rest of the class keeps
            /// working without it.
            /// </summary>
            private static bool Prepare()
            {
                if (Find() != null) return true;
                MelonLogger.Warning("Couldn't find the game's RequestPlayerData method: putting back what players left with is off");
                return false;
            }

            private static MethodBase TargetMethod() => Find();

            private static void Prefix(Player __instance, string playerCode, bool isHost)
            {
                try {
                    // Runs only for non-host requests on the server, and only while
                    // RestoreLeftWith is on.
                    if (isHost || !InstanceFinder.IsServer || !RestoreLeftWith) return;
                    if (!SafeCode(playerCode ?? "") || !ulong.TryParse(playerCode, out ulong id)) return;
                    var owner = __instance?.Owner;
                    // The connection's verified id must equal the requested code, so one
                    // connection can't have another player's files rewritten.
                    ulong from = owner != null ? BanList.VerifiedSteamId(owner.ClientId) : 0;
                    if (from != id) {
                        Log.Info($"Not restoring {id}'s files: the request came from {(from == 0 ? "a connection with no checked Steam ID" : from.ToString())}");
                        return;
                    }
                    // A departure still in its 10 s wait is recorded now, so a snapshot exists
                    // before PutBack compares the files.
                    for (int i = _pending.Count - 1; i >= 0; i--)
                        if (_pending[i].Id == id) {
                            var d = _pending[i];
                            _pending.RemoveAt(i);
                            Record(d);
                        }
                    // Runs as a prefix, so the game reads the rewritten files when it handles this
                    // request.
                    PutBack(id);
                } catch (Exception e) {
                    MelonLogger.Warning("Couldn't check what a rejoining player left with: " + e.Message);
                }
            }
        }

        // Warns if the host's inventory didn't gain what was taken.
        private static IEnumerator VerifyTake(string name, PlayerInventory inv,
            Dictionary<string, int> wanted, Dictionary<string, uint> before)
        {
            // After 0.5 s, compares each id's gain since the take against the amount added. Any
            // shortfall is only logged; the gain is shown as 0 if the count went down.
            yield return new WaitForSecondsRealtime(0.5f);
            try {
                foreach (var kv in wanted) {
                    uint now = inv.GetAmountOfItem(kv.Key);
                    long gained = (long)now - before[kv.Key];
                    if (gained < kv.Value)
                        MelonLogger.Warning($"Took {kv.Value}x {kv.Key} from {name} but your inventory only "
                            + $"gained {Math.Max(0L, gained)}. Some may be missing: the original file is in "
                            + "UserData/BiggerLobbies/Taken");
                }
            } catch (Exception e) {
                MelonLogger.Warning("Couldn't verify the take from " + name + ": " + e.Message);
            }
        }
    }
}
