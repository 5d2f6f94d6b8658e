using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BiggerLobbies.Utils;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Players who have saved this save but aren't in the game right now, with what they're carrying:
/// take some of it away, or give it back. The game already keeps their inventory in
/// <c>Players/Player_&lt;steamId&gt;/Inventory.json</c>; the host's machine does the wiping and
/// handing over.
///
/// Everything that's taken is kept: a copy of the original file in <c>UserData/BiggerLobbies/Taken</c>
/// plus one line in a log, so a take on a shared save can be undone by an admin who wasn't there.
/// Logged-out players can't be enumerated from the game, so names are remembered while they're here
/// (<c>UserData/BiggerLobbies/PlayerNames.tsv</c>).
/// </summary>
public static class DepartedPlayers
{
    /// <summary>
    /// Unscaled time until which List hands back _cache without rescanning; Invalidate sets it to 0
    /// so the next call rescans.
    /// </summary>
    private static float _cacheUntil;
    /// <summary>
    /// Take and GiveBack refuse while Inventory.json was written less than this many seconds ago.
    /// For example, an age of 3.2 s gives "Try again in 7 s", because Math.Ceiling(6.8) is 7.
    /// </summary>
    private const double SettleSeconds = 10;

    // Set while a give back waits to write its file (see FinishGiveBack), so a take or a second
    // give back can't act on the same slots in between.
    private static bool _givingBack;

    /// <summary>
    /// Set by InitLeftWith. Until then RestoreLeftWith reads false and its setter does nothing.
    /// </summary>
    private static MelonPreferences_Entry<bool>? _restoreEntry;
    /// <summary>
    /// _nextScan throttles UpdateLeftWith to one pass every 2 s, or every 30 s after an error.
    /// _inMain records whether the last pass ran in the Main scene as server. _pruned makes
    /// PruneOld run only once per process.
    /// </summary>
    private static float _nextScan;
    private static bool _inMain;
    private static bool _pruned;

    private static string SaveName()
    {
        // The trailing slashes are trimmed because Path.GetFileName returns an empty string for a
        // path that ends in a separator. Any failure, or no loaded game, gives an empty name.
        try { return Path.GetFileName((Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? "").TrimEnd('/', '\\')); }
        catch { return ""; }
    }

    /// <summary>
    /// The moment this save was started, in ticks with the sub-second part dropped.
    /// 0 when there's no loaded save to read it from.
    /// </summary>
    private static long CreatedTicks()
    {
        try
        {
            // A missing LoadManager or ActiveSaveInfo makes t null, which falls through to 0.
            var t = Singleton<LoadManager>.Instance?.ActiveSaveInfo?.DateCreated.Ticks;
            // Rounds down to a whole second (TicksPerSecond is 10,000,000). For example, c =
            // 25,000,123 gives 25,000,123 - 5,000,123 = 20,000,000.
            return t is { } c ? c - c % TimeSpan.TicksPerSecond : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Which save a record or take was written in, kept from then on so a take stays tied to the
    /// save it was made in after another world claims the folder name. Folder name alone can't
    /// tell a deleted save from a new one that was given the same name.
    /// </summary>
    private static string SaveKey()
    {
        // For example, folder "SaveGame_2" with creation ticks T gives "SaveGame_2_T". With no
        // creation time the key is just the folder name, the same form that older logs hold.
        long created = CreatedTicks();
        return created > 0 ? SaveName() + "_" + created : SaveName();
    }

    // Take logs written before the key above were just the folder name.
    private static bool InThisSave(string recSave, DateTime utc)
    {
        // The exact key is the common case and needs no further checks.
        if (recSave == SaveKey()) return true;
        // The folder name and creation ticks are re-read here for the tolerance match and for the
        // bare-name fallback below.
        string name = SaveName();
        long created = CreatedTicks();
        // Keys whose creation ticks differ by up to CreatedTicksTolerance still count. Example: ticks
        // 1000000000 and 1030000000 differ by 3 s and match.
        if (created > 0 && recSave.StartsWith(name + "_", StringComparison.Ordinal) &&
            long.TryParse(recSave[(name.Length + 1)..], out long ticks) && Math.Abs(ticks - created) <= CreatedTicksTolerance)
            return true;
        // Past the tolerance check, recSave is either the bare folder name from an older record or
        // a key for some other creation time. Only the bare name can still match.
        if (recSave != name) return false;   // a deleted save's record must never read as this one's
        if (created <= 0) return true;       // no loaded save to compare against, so keep old behaviour
        // Start of the save to now, pushed back fourteen hours at the start so a timezone change
        // between the save being made and the record being written can't get in the way.
        DateTime start = new DateTime(created, DateTimeKind.Local).ToUniversalTime();
        // For example, with the save created at 10:00 UTC, a bare-name record stamped 21:00 UTC
        // the previous day still counts, while one stamped 19:00 that day does not.
        return utc >= start - TimeSpan.FromHours(14);
    }

    /// <summary>
    /// 5 s × 10,000,000 ticks per second.
    /// </summary>
    private const long CreatedTicksTolerance = 50000000; // five seconds of ticks

    /// <summary>
    /// TakenDir holds backups, take records and TakenLog.tsv. NamesFile holds one
    /// "steamId&lt;TAB&gt;name" line per player.
    /// </summary>
    private static string TakenDir => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "Taken");
    private static string NamesFile => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "PlayerNames.tsv");

    /// <summary>
    /// Loaded lazily by Names and kept in memory from then on. _nextNameScan throttles Update to
    /// every 5 s, and _namesWarned limits the write warning to once per session.
    /// </summary>
    private static Dictionary<ulong, string>? _names;
    private static float _nextNameScan;
    private static bool _namesWarned;

    private static Dictionary<ulong, string> Names()
    {
        // The file is read once per session, and Update keeps the file and this dictionary in step
        // afterwards.
        if (_names != null) return _names;
        // The dictionary is assigned before reading, so a read error leaves whatever was parsed so
        // far cached, and the file isn't tried again.
        _names = new Dictionary<ulong, string>();
        try
        {
            if (File.Exists(NamesFile))
                foreach (var line in File.ReadAllLines(NamesFile))
                {
                    var p = line.Split('\t');
                    // Lines without a tab, with a zero or unparsable id, or with a blank name are
                    // skipped. A repeated id takes the value of its last line.
                    if (p.Length >= 2 && ulong.TryParse(p[0], out ulong id) && id != 0 && p[1].Trim().Length > 0)
                        _names[id] = p[1].Trim();
                }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read saved player names: " + e.Message); }
        return _names;
    }

    /// <summary>Remembers the names of players who are here, so they're still known once they've left.</summary>
    public static void Update()
    {
        // Throttled to one pass every 5 s of unscaled time.
        if (Time.unscaledTime < _nextNameScan) return;
        _nextNameScan = Time.unscaledTime + 5f;
        try
        {
            // Only the host's machine records names; clients return straight away.
            if (!InstanceFinder.IsServer) return;
            var list = Player.PlayerList;
            if (list == null) return;
            var names = Names();
            bool changed = false;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                // Skips the host's own player and any local-client connection, leaving only remote
                // players.
                if (p == null || p.IsLocalPlayer) continue;
                var conn = p.Connection;
                if (conn == null || conn.IsLocalClient) continue;
                // A zero id is skipped below, so a name is only stored against the id that
                // BanList.VerifiedSteamId returns for the connection.
                ulong id = BanList.VerifiedSteamId(conn.ClientId);
                // Tsv strips tabs and line breaks, so a name can't break the two-column lines of
                // NamesFile.
                string name = Tsv(p.PlayerName ?? "").Trim();
                if (id == 0 || name.Length == 0) continue;
                // An unchanged name leaves changed false, so the file is rewritten only when some
                // name is new or different.
                if (names.TryGetValue(id, out var old) && old == name) continue;
                names[id] = name;
                changed = true;
            }
            if (!changed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(NamesFile)!);
            // The whole map is rewritten on each change, one "id<TAB>name" line per entry with a
            // trailing newline, in the form Names reads back.
            AutoSave.WriteAtomic(NamesFile, string.Join("\n", names.Select(kv => kv.Key + "\t" + kv.Value)) + "\n");
        }
        catch (Exception e)
        {
            // Only the first failure per session is warned about, because this runs every 5 s.
            if (!_namesWarned) { _namesWarned = true; MelonLogger.Warning("Couldn't save player names: " + e.Message); }
        }
    }

    public static string NameOf(ulong steamId)
    {
        // A remembered name wins. An empty or missing one, or any error, falls through to
        // Friends.NameOf.
        try { if (Names().TryGetValue(steamId, out string? n) && n.Length > 0) return n; }
        catch { }
        return Friends.NameOf(steamId);
    }

    // ---- The take log ----

    private static string LogFile => Path.Combine(TakenDir, "TakenLog.tsv");

    /// <summary>Tabs and line breaks inside a field would throw the columns out.</summary>
    private static string Tsv(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// Writes six tab-separated columns: ISO "o" UTC time, save key, steam id, name, summary and
    /// record file name. History reads these back by position, and the record column is empty for
    /// give backs and failed record writes.
    /// </summary>
    private static void AppendLog(ulong id, string name, string summary, string record = "")
    {
        try
        {
            string line = Tsv(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)) + "\t" + Tsv(SaveKey()) + "\t" +
                          id + "\t" + Tsv(name) + "\t" + Tsv(summary) + "\t" + Tsv(record);
            // Both callers have already created TakenDir; a failed write only warns.
            File.AppendAllText(LogFile, line + "\n");
            // History also compares the file's write time, but clearing the cache here also covers
            // a write that lands within the same timestamp.
            _log = null; // re-read next time History is asked
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't write the take log: " + e.Message); }
    }

    /// <summary>
    /// _log caches every parsed log line from every save. _logStamp is the log's last write time
    /// when it was parsed.
    /// </summary>
    private static List<Taken>? _log;
    private static DateTime _logStamp;
    // Bumped by Invalidate, so List re-reads players whose files haven't changed on disk.
    private static int _takeVersion;

    /// <summary>The most recent takes in this save, newest first.</summary>
    public static List<Taken> History(int max = 8)
    {
        try
        {
            if (!File.Exists(LogFile)) return new List<Taken>();
            // The log is re-parsed only when the cache was cleared or the file's write time has
            // changed.
            DateTime stamp = File.GetLastWriteTimeUtc(LogFile);
            if (_log == null || stamp != _logStamp)
            {
                _logStamp = stamp;
                _log = new List<Taken>();
                foreach (var line in File.ReadAllLines(LogFile))
                {
                    var p = line.Split('\t');
                    // Lines with fewer than five columns or an unparsable id are skipped, so a
                    // damaged line doesn't hide the rest.
                    if (p.Length < 5 || !ulong.TryParse(p[2], out ulong id)) continue;
                    // RoundtripKind keeps the "Z" from the "o" format, so ToUniversalTime below
                    // leaves the value unchanged.
                    if (!DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utc)) continue;
                    // The log covers every save: what's taken is read again when the host
                    // comes back to that one, and must not vanish if a different world was
                    // in between.
                    var taken = new Taken { Utc = utc.ToUniversalTime(), Save = p[1], SteamId = id, Name = p[3], Summary = p[4] };
                    // Give backs are told apart by the "Gave back" prefix that WriteGiveBack puts
                    // on its summary.
                    taken.GiveBack = taken.Summary.StartsWith("Gave back", StringComparison.Ordinal);
                    if (p.Length >= 6 && p[5].Trim().Length > 0)
                        taken.Record = ReadRecord(Path.Combine(TakenDir, Path.GetFileName(p[5].Trim())));
                    _log.Add(taken);
                }
            }
            // Filters to this save, then sorts newest first and keeps at most max entries (8 by
            // default).
            return _log.Where(e => InThisSave(e.Save, e.Utc))
                       .OrderByDescending(e => e.Utc).Take(max).ToList();
        }
        catch { return new List<Taken>(); }
    }

    /// <summary>
    /// The record is written after the fact: Take sets Path before calling this, and WriteGiveBack
    /// rewrites the same path with updated Returned counts.
    /// </summary>
    private static void WriteRecord(TakeRecord r)
    {
        // Hand-built JSON, read back by ReadRecord with MiniJson.Parse.
        var b = new StringBuilder();
        b.Append("{\n");
        b.Append("  \"version\": 1,\n");
        b.Append("  \"save\": ").Append(MiniJson.Quote(r.Save)).Append(",\n");
        // The steam id is stored as a quoted string and read back with ulong.TryParse, so the full
        // 64-bit value is kept as text.
        b.Append("  \"steamId\": ").Append(MiniJson.Quote(r.SteamId.ToString())).Append(",\n");
        b.Append("  \"name\": ").Append(MiniJson.Quote(r.Name)).Append(",\n");
        b.Append("  \"utc\": ").Append(MiniJson.Quote(r.Utc.ToString("o", CultureInfo.InvariantCulture))).Append(",\n");
        b.Append("  \"backup\": ").Append(MiniJson.Quote(r.Backup)).Append(",\n");
        b.Append("  \"slots\": [");
        for (int i = 0; i < r.Slots.Count; i++)
        {
            var s = r.Slots[i];
            // The first slot is opened with a newline and each later one with a comma and newline,
            // so the array has no trailing comma.
            b.Append(i == 0 ? "\n" : ",\n");
            b.Append("    {\"index\": ").Append(s.Index)
             .Append(", \"id\": ").Append(MiniJson.Quote(s.Id))
             .Append(", \"quantity\": ").Append(s.Quantity)
             .Append(", \"returned\": ").Append(s.Returned)
             .Append(", \"literal\": ").Append(MiniJson.Quote(s.Literal)).Append('}');
        }
        // A non-empty array closes on its own line; an empty one becomes "[]".
        b.Append(r.Slots.Count > 0 ? "\n  ],\n" : "],\n");
        b.Append("  \"cash\": ").Append(MiniJson.Number(r.Cash)).Append(",\n");
        b.Append("  \"cashReturned\": ").Append(MiniJson.Number(r.CashReturned)).Append('\n');
        b.Append("}\n");
        // r.Path must already be set by the caller.
        AutoSave.WriteAtomic(r.Path, b.ToString());
    }

    /// <summary>Reads one take record written by <see cref="WriteRecord"/>; null if it can't be read.</summary>
    private static TakeRecord? ReadRecord(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var d = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object?>;
            if (d == null) return null;
            // A record with a zero or unreadable steam id counts as unreadable.
            if (!ulong.TryParse(MiniJson.Str(d, "steamId"), out ulong id) || id == 0) return null;
            // A failed time parse leaves DateTime's default value, which then sorts as older than
            // any real take.
            DateTime.TryParse(MiniJson.Str(d, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utc);
            var r = new TakeRecord
            {
                Path = path, Save = MiniJson.Str(d, "save"), SteamId = id, Name = MiniJson.Str(d, "name"),
                Utc = utc.ToUniversalTime(),
                Backup = MiniJson.Str(d, "backup"),
                Cash = MiniJson.Num(d, "cash"),
                CashReturned = MiniJson.Num(d, "cashReturned"),
            };
            if (d.TryGetValue("slots", out var raw) && raw is List<object?> slots)
            {
                foreach (var o in slots)
                {
                    // Entries that aren't objects are skipped rather than failing the whole
                    // record.
                    if (o is not Dictionary<string, object?> p) continue;
                    var s = new TakenSlot
                    {
                        Index = (int)MiniJson.Num(p, "index"),
                        Id = MiniJson.Str(p, "id"),
                        Quantity = (int)MiniJson.Num(p, "quantity"),
                        Returned = (int)MiniJson.Num(p, "returned"),
                        Literal = MiniJson.Str(p, "literal"),
                    };
                    // Slots with no literal, no id or no positive quantity are dropped, so
                    // GiveBack and Compare never work with an empty stack.
                    if (s.Literal.Length == 0 || s.Id.Length == 0 || s.Quantity <= 0) continue;
                    r.Slots.Add(s);
                }
            }
            return r;
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read the take record " + Path.GetFileName(path) + ": " + e.Message); return null; }
    }

    // ---- Reading the saved inventory ----

    internal static string? PlayersFolder()
    {
        // Returns null when no game is loaded, when the Players folder doesn't exist, or on any
        // error.
        try
        {
            var load = Singleton<LoadManager>.Instance;
            string? saveFolder = load?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(saveFolder)) return null;
            string dir = Path.Combine(saveFolder, "Players");
            return Directory.Exists(dir) ? dir : null;
        }
        catch { return null; }
    }

    /// <summary>PlayerCodes of everyone in the game's player list.</summary>
    private static HashSet<string> OnlineCodes()
    {
        // Codes are compared with id.ToString() in IsHere, so a code is expected to be the decimal
        // steam id.
        var set = new HashSet<string>();
        var list = Player.PlayerList;
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && !string.IsNullOrEmpty(list[i].PlayerCode)) set.Add(list[i].PlayerCode);
        return set;
    }

    /// <summary>
    /// List builds the online set once and passes it in; other callers leave it null and get a
    /// fresh one.
    /// </summary>
    private static bool IsHere(ulong id, HashSet<string>? online = null)
        => (online ?? OnlineCodes()).Contains(id.ToString())
           || BanList.IsConnected(id); // connected but still loading, not in PlayerList yet

    /// <summary>
    /// Returns "ticks:length" of the last write, or "-" for a missing or unreadable file. A missing
    /// file still has a stable signature, so it doesn't force a rescan by itself.
    /// </summary>
    private static string FileSig(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? fi.LastWriteTimeUtc.Ticks + ":" + fi.Length : "-";
        }
        catch { return "-"; }
    }

    /// <summary>
    /// The last List result, returned as-is while _cacheUntil is in the future.
    /// </summary>
    private static List<Info> _cache = new();

    /// <summary>
    /// Each pattern is matched against one decoded literal and finds its first occurrence only. The
    /// Replace calls elsewhere pass a count of 1 for the same reason.
    /// </summary>
    private static readonly Regex IdRx = new(@"""ID""\s*:\s*""([^""]*)""");
    private static readonly Regex QtyRx = new(@"""Quantity""\s*:\s*(\d+)");
    private static readonly Regex TypeRx = new(@"""DataType""\s*:\s*""([^""]*)""");
    /// <summary>
    /// Captures an optional sign, digits, dot and exponent characters. For example, "CashBalance":
    /// 1250.5 captures "1250.5".
    /// </summary>
    private static readonly Regex CashRx = new(@"""CashBalance""\s*:\s*(-?[0-9.eE+-]+)");

    /// <summary>
    /// Reading and comparing the saves builds an Il2Cpp ItemInstance per stack, which is slow;
    /// <see cref="List"/> is asked every two seconds, so a player whose files haven't changed is
    /// served from here.
    /// </summary>
    private static readonly Dictionary<string, (string Sig, Info? Info)> _infoCache = new();

    /// <summary>
    /// _seen maps the codes of loaded players from the last UpdateLeftWith pass to their names.
    /// _pending holds departures waiting out the ten seconds before Record.
    /// </summary>
    private static readonly Dictionary<string, string> _seen = new();
    private static readonly List<Departure> _pending = new();

    /// <summary>Saved players who aren't here and have something to take or put back, most recently saved first.</summary>
    public static List<Info> List()
    {
        // Served from _cache for 2 s after each scan.
        if (Time.unscaledTime < _cacheUntil) return _cache;
        _cacheUntil = Time.unscaledTime + 2f;
        var list = new List<Info>();
        try
        {
            // A client gets an empty list, and that empty list is cached too.
            if (!InstanceFinder.IsServer) { _cache = list; return list; }
            string? players = PlayersFolder();
            if (players == null) { _cache = list; return list; }
            var online = OnlineCodes();
            foreach (string folder in Directory.GetDirectories(players, "Player_*"))
            {
                // The text after "Player_" must parse as a non-zero steam id, or the folder is
                // ignored.
                string code = Path.GetFileName(folder).Substring("Player_".Length);
                if (!ulong.TryParse(code, out ulong id) || id == 0) continue;
                // Connected players (including ones still loading) and the host are never listed.
                if (IsHere(id, online) || id == BanList.HostSteamId()) continue;
                string inventory = Path.Combine(folder, "Inventory.json");
                if (!File.Exists(inventory)) continue;
                // The signature covers the inventory, the clothing, the left-with copy and
                // _takeVersion, so a change to any of them, or an Invalidate, forces this folder
                // to be read again.
                string sig = FileSig(inventory) + "|" + FileSig(Path.Combine(folder, "Clothing.json")) + "|" +
                             FileSig(LeftPath(id) ?? "") + "|" + _takeVersion;
                if (_infoCache.TryGetValue(folder, out var cached) && cached.Sig == sig)
                {
                    // A cached null means the folder had nothing to show last time, so it is
                    // skipped without being read.
                    if (cached.Info != null)
                    {
                        // The name is refreshed even on a cache hit, because Update may have
                        // learned it since.
                        cached.Info.Name = NameOf(id);
                        list.Add(cached.Info);
                    }
                    continue;
                }
                var items = ReadItems(File.ReadAllText(inventory), out var literals, out _);
                float cash = CashOf(literals, out _);
                var check = Compare(id);
                // A player with no items, less than a cent, and either no left-with copy or one
                // that matches is cached as nothing.
                if (items.Count == 0 && cash < 0.01f && (check == null || check.Matches))
                {
                    _infoCache[folder] = (sig, null);
                    continue;
                }
                var info = new Info
                {
                    SteamId = id, Name = NameOf(id), Folder = folder, SavedUtc = File.GetLastWriteTimeUtc(inventory),
                    Items = items, Cash = cash, Compare = check,
                };
                _infoCache[folder] = (sig, info);
                list.Add(info);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read saved players: " + e.Message); }
        // Players saved most recently come first.
        _cache = list.OrderByDescending(r => r.SavedUtc).ToList();
        return _cache;
    }

    /// <summary>
    /// Clearing _cacheUntil forces the next List to rescan. Bumping _takeVersion changes every
    /// folder's signature, so none of the cached entries are reused.
    /// </summary>
    public static void Invalidate()
    {
        _cacheUntil = 0f;
        _takeVersion++;
    }

    /// <summary>
    /// Slot.Index is the literal's position in the whole Items array, counting cash and empty
    /// entries, which is the index Splice and the take records use.
    /// </summary>
    private static List<Slot> ReadItems(string text, out List<Literal> literals, out string fileText)
    {
        fileText = text;
        literals = ParseItemsArray(text);
        var slots = new List<Slot>();
        for (int i = 0; i < literals.Count; i++)
        {
            string json = literals[i].Value;
            string type = TypeRx.Match(json).Groups[1].Value;
            string id = IdRx.Match(json).Groups[1].Value;
            // A missing or unparsable quantity stays 0, and the check below then skips the
            // literal.
            int.TryParse(QtyRx.Match(json).Groups[1].Value, out int qty);
            // Cash entries, entries with no ID, the "cash" ID and zero quantities are not item
            // stacks.
            if (type == "CashData" || id.Length == 0 || id == "cash" || qty <= 0) continue;
            ItemInstance? item = null;
            // The item may stay null when the game can't load it; the slot is still listed.
            try { item = ItemDeserializer.LoadItem(json); }
            catch { }
            slots.Add(new Slot { Index = i, Json = json, Id = id, Quantity = qty, Item = item });
        }
        return slots;
    }

    private static float CashOf(List<Literal> literals, out int index)
    {
        // Returns index -1 and 0 when there is no CashData entry. A CashData entry without a
        // readable balance returns 0 but keeps its index.
        index = -1;
        for (int i = 0; i < literals.Count; i++)
        {
            string json = literals[i].Value;
            if (TypeRx.Match(json).Groups[1].Value != "CashData") continue;
            index = i;
            var m = CashRx.Match(json);
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cash) ? cash : 0f;
        }
        return 0f;
    }

    /// <summary>The string literals of the file's "Items" array, each with where it sits in the text.</summary>
    private static List<Literal> ParseItemsArray(string s)
    {
        var list = new List<Literal>();
        // The first "Items" key in the text is used, then the first '[' after it. No key or no
        // bracket gives an empty list.
        int at = s.IndexOf("\"Items\"", StringComparison.Ordinal);
        if (at < 0) return list;
        at = s.IndexOf('[', at);
        if (at < 0) return list;
        int i = at + 1;
        // Characters outside a literal, such as commas and whitespace, are skipped. The first ']'
        // outside a literal ends the array, so each item is expected as a JSON string holding that
        // item's own JSON.
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == ']') break;
            if (ch != '"') { i++; continue; }
            int start = i;
            var b = new StringBuilder();
            i++;
            while (i < s.Length && s[i] != '"')
            {
                // Escapes are decoded so Value is the item's JSON itself. For example, the text
                // "{\"ID\":\"x\"}" gives {"ID":"x"}.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char esc = s[i + 1];
                    switch (esc)
                    {
                        case 'n': b.Append('\n'); i += 2; continue;
                        case 't': b.Append('\t'); i += 2; continue;
                        case 'r': b.Append('\r'); i += 2; continue;
                        case 'b': b.Append('\b'); i += 2; continue;
                        case 'f': b.Append('\f'); i += 2; continue;
                        case 'u':
                            if (i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, null, out int code))
                            {
                                b.Append((char)code);
                                i += 6;
                                continue;
                            }
                            break;
                        // Covers \" \\ and \/ by appending the escaped character itself.
                        default: b.Append(esc); i += 2; continue;
                    }
                }
                b.Append(s[i]);
                i++;
            }
            // Start is the opening quote and End is one past the closing quote, so Splice can
            // replace the whole quoted literal.
            list.Add(new Literal { Start = start, End = i + 1, Value = b.ToString() });
            i++;
        }
        return list;
    }

    /// <summary>The file text with the literals at the given indexes swapped for new ones, and nothing else touched.</summary>
    private static string Splice(string text, List<Literal> literals, Dictionary<int, string> replace)
    {
        // The literals must be in file order, which ParseItemsArray gives. The replacements must
        // already be quoted JSON strings; every caller passes MiniJson.Quote output.
        var b = new StringBuilder();
        int pos = 0;
        for (int i = 0; i < literals.Count; i++)
        {
            if (!replace.TryGetValue(i, out var with)) continue;
            // For example, with literals spanning 10–20 and 22–40 and only index 1 replaced, the
            // output is text[0..22], then the new literal, then text[40..].
            b.Append(text, pos, literals[i].Start - pos).Append(with);
            pos = literals[i].End;
        }
        b.Append(text, pos, text.Length - pos);
        return b.ToString();
    }

    private static string EmptySlot(string sample)
    {
        // The game version is copied from a sample entry so the empty slot looks like the game's
        // own, with Application.version as the fallback.
        string version = Regex.Match(sample, "\"GameVersion\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        if (version.Length == 0) version = Application.version;
        // An ItemData with an empty ID and quantity 0 is what ReadItems skips and GiveBack accepts
        // as a free slot.
        return "{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":\"" + version + "\",\"ID\":\"\",\"Quantity\":0}";
    }

    /// <summary>
    /// Local time to the second. It names backups and records, so two takes of one player in the
    /// same second share a stamp.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    // ---- Taking ----

    /// <summary>Moves what an absent player carries into the host's inventory, as far as it fits.</summary>
    public static string Take(ulong steamId)
    {
        try
        {
            // The checks run in order: host only, no give back in progress, player away, save
            // found, file settled, host inventory ready.
            if (!InstanceFinder.IsServer) return "Only the host can take items";
            if (_givingBack) return "Wait for the give back to finish";
            string code = steamId.ToString();
            if (IsHere(steamId)) return "They're in the game. Items can only be taken after they leave";
            string? players = PlayersFolder();
            if (players == null) return "Couldn't find this save's player folders";
            string folder = Path.Combine(players, "Player_" + code);
            string file = Path.Combine(folder, "Inventory.json");
            if (!File.Exists(file)) return "Nothing saved for that player";
            double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
            if (age < SettleSeconds) return $"They only just left. Try again in {Math.Ceiling(SettleSeconds - age)} s";
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return "Your inventory isn't ready";

            string text = File.ReadAllText(file);
            var slots = ReadItems(text, out var literals, out _);
            float cash = CashOf(literals, out int cashIndex);
            // Nothing to take, but Invalidate still runs so List drops a row that was out of date.
            if (slots.Count == 0 && cash < 0.01f)
            {
                Invalidate();
                return "They aren't carrying anything";
            }

            Directory.CreateDirectory(TakenDir);
            string stamp = Stamp();
            string backup = code + "_" + stamp + "_Inventory.json";
            // The untouched file is copied before any change; Record later treats this copy as
            // what the player left with.
            File.Copy(file, Path.Combine(TakenDir, backup), true);
            string name = NameOf(steamId);
            var rec = new TakeRecord { Save = SaveKey(), SteamId = steamId, Name = name, Utc = DateTime.UtcNow, Backup = backup };
            var replace = new Dictionary<int, string>();
            var took = new List<string>();
            int left = 0;
            // Non-empty slots, or cash found, guarantee literals has at least one entry here.
            string empty = MiniJson.Quote(EmptySlot(literals[0].Value));
            // wanted totals the quantity added per item id and before holds the host's count of
            // that id before the first add. VerifyTake compares the two. Once stopped is set, no
            // further writes are tried.
            var wanted = new Dictionary<string, int>();
            var before = new Dictionary<string, uint>();
            bool stopped = false;

            foreach (var slot in slots)
            {
                // After a failed write, every remaining stack counts as left behind.
                if (stopped) { left++; continue; }
                ItemInstance? item = null;
                try { item = ItemDeserializer.LoadItem(slot.Json); }
                catch { }
                if (item == null) { left++; continue; }
                // ReadItems already drops quantities below 1, so this only guards the fit check.
                int qty = Math.Max(1, slot.Quantity);
                bool fits;
                // Each stack is checked against the host inventory as it is now, so the stacks
                // added earlier in this loop count against the space.
                try { fits = inv.CanItemFitInInventory(item, qty); }
                catch (Exception e)
                {
                    MelonLogger.Warning("Couldn't check whether " + slot.Id + " fits: " + e.Message);
                    fits = false;
                }
                if (!fits) { left++; continue; }

                // Their file loses the stack before the host gets it, so a failed write never duplicates it.
                replace[slot.Index] = empty;
                // Every write splices all replacements made so far into the original text, so the
                // file on disk always lacks exactly the stacks moved up to this point.
                try { AutoSave.WriteAtomic(file, Splice(text, literals, replace)); }
                catch (Exception e)
                {
                    // The replacement is withdrawn so the cash write below doesn't empty this slot
                    // after all.
                    replace.Remove(slot.Index);
                    stopped = true;
                    left++;
                    MelonLogger.Warning("Couldn't update " + name + "'s file, so the take stopped (nothing more was moved): " + e.Message);
                    continue;
                }
                // The host's count is taken only before the first add of each id; later stacks of
                // the same id share that baseline.
                if (!before.ContainsKey(slot.Id))
                {
                    try { before[slot.Id] = inv.GetAmountOfItem(slot.Id); }
                    catch { before[slot.Id] = 0; }
                }
                wanted[slot.Id] = (wanted.TryGetValue(slot.Id, out int had) ? had : 0) + qty;
                // An add failure is only logged. The stack is still recorded as taken, because the
                // player's file has already lost it.
                try { inv.AddItemToInventory(item); }
                catch (Exception e)
                {
                    MelonLogger.Warning($"Couldn't add {qty}x {slot.Id} to your inventory (the original file is in UserData/BiggerLobbies/Taken): {e.Message}");
                }
                took.Add($"{qty}x {SafeName(item, slot.Id)}");
                // The record keeps the original literal, so GiveBack and Compare can rebuild the
                // exact stack later.
                rec.Slots.Add(new TakenSlot { Index = slot.Index, Literal = slot.Json, Id = slot.Id, Quantity = qty });
            }

            float cashTaken = 0f;
            // Cash is taken only when no write failed, and only when the host has a cash instance
            // to receive it.
            if (!stopped && cash >= 0.01f && cashIndex >= 0 && inv.cashInstance != null)
            {
                // The replace map already holds the item replacements, so this write keeps them
                // and zeroes only the first CashBalance.
                replace[cashIndex] = MiniJson.Quote(CashRx.Replace(literals[cashIndex].Value, "\"CashBalance\":0.0", 1));
                try
                {
                    AutoSave.WriteAtomic(file, Splice(text, literals, replace));
                    took.Add($"${cash:N0} cash");
                    rec.Cash = cash;
                    cashTaken = cash;
                }
                catch (Exception e)
                {
                    replace.Remove(cashIndex);
                    MelonLogger.Warning("Couldn't update " + name + "'s file, so their cash was left: " + e.Message);
                }
            }

            // The record, the host's cash, the check and the log line happen only when something
            // actually moved.
            if (took.Count > 0)
            {
                string recordName = "";
                try
                {
                    recordName = code + "_" + stamp + ".take.json";
                    // A record name already in use gets a suffix, for example
                    // "<id>_<stamp>-2.take.json", then -3 and so on.
                    for (int n = 2; File.Exists(Path.Combine(TakenDir, recordName)); n++)
                        recordName = $"{code}_{stamp}-{n}.take.json";
                    rec.Path = Path.Combine(TakenDir, recordName);
                    WriteRecord(rec);
                }
                catch (Exception e)
                {
                    // An empty record name leaves the log column blank, so History has no record
                    // for this take.
                    recordName = "";
                    MelonLogger.Warning("Couldn't write the take record, so this take can't be given back: " + e.Message);
                }
                // The host's balance is raised only after the player's file has its zero written.
                if (cashTaken >= 0.01f) inv.cashInstance!.ChangeBalance(cashTaken);
                // VerifyTake re-reads the host's counts half a second later.
                if (wanted.Count > 0) MelonCoroutines.Start(VerifyTake(name, inv, wanted, before));
                Log.Info($"Took from {name} ({steamId}): {string.Join(", ", took)}. Their original inventory is saved in UserData/BiggerLobbies/Taken");
                AppendLog(steamId, name, string.Join(", ", took), recordName);
            }
            Invalidate();
            if (took.Count == 0)
                return stopped ? "Couldn't update their file. See the log" : "Your inventory is full. Make room and try again";
            if (left <= 0) return "Took everything from " + name + ": " + string.Join(", ", took);
            // For example, with two stacks not fitting the message ends "2 stacks left: make room
            // to take the rest".
            return $"Took {string.Join(", ", took)} from {name}. {left} stack{(left == 1 ? "" : "s")} left: make room to take the rest";
        }
        catch (Exception e)
        {
            MelonLogger.Error($"Take items failed: {e}");
            return "Couldn't take the items. See the log";
        }
    }

    // ---- Giving back ----

    /// <summary>An item's saved data without its quantity or game version, for telling copies of the same item apart.</summary>
    private static string DataKey(string json)
    {
        // For example, {"ID":"x","Quantity":5,"GameVersion":"a"} and
        // {"ID":"x","Quantity":2,"GameVersion":"b"} give the same key, while a different quality
        // field would not. An empty key means it couldn't be read, and callers treat it as no
        // match.
        try
        {
            var d = MiniJson.Parse(json) as Dictionary<string, object?>;
            if (d == null) return "";
            d.Remove("Quantity");
            d.Remove("GameVersion");
            return MiniJson.Canonical(d);
        }
        catch { return ""; }
    }

    /// <summary>The host's unlocked slots holding the item with this data key.</summary>
    private static void Holding(PlayerInventory inv, string id, string key, List<Held> found)
    {
        // Fills found rather than returning a list, so GiveBack can keep the slots on a Stock for
        // the later Dropped check.
        var slots = inv.GetAllInventorySlots();
        if (slots == null) return;
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (slot == null) continue;
            ItemInstance? item = null;
            try { item = slot.ItemInstance; }
            catch { }
            if (item == null || item.ID != id || item.Quantity <= 0) continue;
            // Locked slots are never drawn from.
            if (slot.IsLocked || slot.IsRemovalLocked) continue;
            string itemKey = "";
            try { itemKey = DataKey(item.GetItemData().GetJson(false)); }
            catch { }
            if (itemKey.Length == 0 || itemKey != key) continue;
            // Before records the slot's quantity now; Dropped later measures change against it.
            found.Add(new Held { Slot = slot, Before = item.Quantity });
        }
    }

    /// <summary>
    /// Takes what's still owed out of the host's inventory and, a moment later, writes it back
    /// into the player's empty slots. <paramref name="done"/> gets the result.
    /// </summary>
    public static string GiveBack(Taken t, Action<string> done)
    {
        try
        {
            // Guards in order: host, no give back already running, record present and readable,
            // same save, player away, something still owed, file present and settled, inventory
            // readable.
            if (!InstanceFinder.IsServer) return "Only the host can give items back";
            if (_givingBack) return "Already giving back. Wait a moment";
            if (t.Record == null) return "That take was logged before Give back existed";
            // The record is read again from disk so Returned reflects any earlier give back, not
            // the copy History loaded.
            var rec = ReadRecord(t.Record.Path);
            if (rec == null) return "Couldn't read what was taken. See the log";
            string name = NameOf(rec.SteamId);
            if (!InThisSave(rec.Save, rec.Utc)) return "That take is from a different save";
            if (IsHere(rec.SteamId)) return name + " is in the game. Items can only be given back while they're away";
            if (rec.AllReturned) return "Nothing left to give back";
            string? players = PlayersFolder();
            if (players == null) return "Couldn't find this save's player folders";
            string file = Path.Combine(players, "Player_" + rec.SteamId, "Inventory.json");
            if (!File.Exists(file)) return name + " has no saved inventory in this save";
            double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
            if (age < SettleSeconds) return $"{name} only just left. Try again in {Math.Ceiling(SettleSeconds - age)} s";
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return "Your inventory isn't ready";
            var literals = ParseItemsArray(File.ReadAllText(file));
            if (literals.Count == 0) return "Couldn't read " + name + "'s saved inventory";

            bool busy = false, shortOf = false;
            var used = new HashSet<int>();
            var pending = new List<Pending>();
            var stock = new Dictionary<string, Stock>();
            foreach (var slot in rec.Slots)
            {
                // Only the part not yet returned is owed. A fully returned slot is skipped.
                int owed = slot.Quantity - slot.Returned;
                if (owed <= 0) continue;
                // The slot must exist and not be claimed twice in one give back, otherwise it
                // counts as busy.
                if (slot.Index < 0 || slot.Index >= literals.Count || used.Contains(slot.Index)) { busy = true; continue; }
                string current = literals[slot.Index].Value;
                var idMatch = IdRx.Match(current);
                // The target literal must have an ID that is present and empty, and must not be
                // cash. Any item there now makes it busy.
                if (!(idMatch.Success && idMatch.Groups[1].Value.Length == 0) || TypeRx.Match(current).Groups[1].Value == "CashData")
                {
                    busy = true;
                    continue;
                }
                string key = DataKey(slot.Literal);
                if (key.Length == 0) { shortOf = true; continue; }
                // One Stock per data key: the host's matching slots are found once, and every owed
                // slot with the same key shares them.
                if (!stock.TryGetValue(key, out var s))
                {
                    s = new Stock { Id = slot.Id };
                    Holding(inv, slot.Id, key, s.Slots);
                    uint have = 0;
                    try { have = inv.GetAmountOfItem(slot.Id); }
                    catch { }
                    // Usable is the smaller of the matching slots' total and the host's whole
                    // count of that id. For example, 12 held in matching slots with 15 in total
                    // gives 12.
                    s.Usable = Math.Min(s.Slots.Sum(h => h.Before), (int)Math.Min(have, (uint)int.MaxValue));
                    stock[key] = s;
                }
                // For example, with 10 owed, 12 usable and 5 already asked, ask is 7 and shortOf
                // is set.
                int ask = Math.Min(owed, s.Usable - s.Asked);
                if (ask <= 0) { shortOf = true; continue; }
                if (ask < owed) shortOf = true;
                s.Asked += ask;
                used.Add(slot.Index);
                pending.Add(new Pending { Slot = slot, Key = key, Asked = ask });
            }

            // Removals go slot by slot until the asked amount is covered. A failure is only
            // logged; WriteGiveBack later measures what actually left.
            foreach (var s in stock.Values)
            {
                int remaining = s.Asked;
                foreach (var h in s.Slots)
                {
                    if (remaining <= 0) break;
                    try
                    {
                        int n = Math.Min(remaining, h.Before);
                        if (n <= 0) continue;
                        h.Slot!.ChangeQuantity(-n, false);
                        remaining -= n;
                    }
                    catch (Exception e) { MelonLogger.Warning("Couldn't take " + s.Id + " out of your inventory: " + e.Message); }
                }
            }

            int cashIndex = -1;
            float cashBefore = 0f, cashAsked = 0f;
            // The cash still owed is the taken cash less what earlier give backs returned.
            double owedCash = rec.Cash - rec.CashReturned;
            if (owedCash >= 0.01)
            {
                CashOf(literals, out cashIndex);
                // The player's file needs a CashData entry with a balance to receive cash;
                // otherwise it counts as busy.
                if (cashIndex < 0 || !CashRx.IsMatch(literals[cashIndex].Value))
                {
                    busy = true;
                    cashIndex = -1;
                }
                else if (inv.cashInstance == null)
                {
                    shortOf = true;
                    cashIndex = -1;
                }
                else
                {
                    cashBefore = inv.cashInstance.Balance;
                    // Floored to whole cents of the smaller of owed and held. For example, 250.757
                    // owed with 100.4 held gives 100.40, and 50.129 owed with 500 held gives
                    // 50.12.
                    cashAsked = (float)(Math.Floor(Math.Min(owedCash, cashBefore) * 100d) / 100d);
                    if (cashAsked >= 0.01f)
                    {
                        try { inv.cashInstance.ChangeBalance(-cashAsked); }
                        catch (Exception e) { MelonLogger.Warning("Couldn't take the cash out of your inventory: " + e.Message); }
                    }
                    else
                    {
                        cashAsked = 0f;
                        cashIndex = -1;
                    }
                    // Anything more than half a cent short of what's owed marks the give back as
                    // short.
                    if (cashAsked < owedCash - 0.005) shortOf = true;
                }
            }

            if (pending.Count == 0 && cashIndex < 0)
            {
                // The message depends on which of the two reasons left nothing to give.
                if (shortOf && !busy) return "You don't have any of what you took from " + name;
                if (busy && !shortOf) return name + "'s slots for those items aren't empty any more. Nothing given back";
                return "Nothing given back to " + name + ". You don't have the items, or their slots are in use";
            }
            // Set before the coroutine starts, so Take and a second GiveBack are refused until
            // FinishGiveBack clears it.
            _givingBack = true;
            MelonCoroutines.Start(FinishGiveBack(rec, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf, done));
            return "Giving back to " + name + "...";
        }
        catch (Exception e)
        {
            MelonLogger.Error($"Give back failed: {e}");
            return "Couldn't give the items back. See the log";
        }
    }

    private static IEnumerator FinishGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv, List<Pending> pending,
                                              Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
                                              bool busy, bool shortOf, Action<string> done)
    {
        // Waits half a second of real time before WriteGiveBack measures, through Dropped and the
        // cash balance, what left the host's slots.
        yield return new WaitForSecondsRealtime(0.5f);
        string msg;
        try
        {
            msg = WriteGiveBack(rec, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf);
        }
        catch (Exception e)
        {
            MelonLogger.Error($"Give back failed after taking from your inventory: {e}");
            msg = "Give back failed. See the log";
        }
        // Cleared on both success and failure; Invalidate then refreshes List.
        _givingBack = false;
        Invalidate();
        // The callback runs last, and an exception from it is swallowed so it can't affect the
        // give back's outcome.
        try { done(msg); }
        catch { }
    }

    private static string WriteGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv, List<Pending> pending,
                                        Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
                                        bool busy, bool shortOf)
    {
        // Only what actually left the host's slots goes back.
        var gone = new Dictionary<string, int>();
        // What left per key is capped at what was asked. For example, asking 7 when 9 dropped
        // counts as 7.
        foreach (var kv in stock)
            gone[kv.Key] = Math.Min(kv.Value.Asked, kv.Value.Slots.Sum(h => h.Dropped(kv.Value.Id)));
        var back = new List<(Pending Pending, int Count)>();
        // Each key's total is shared out in pending order. For example, 7 gone against asks of 5
        // and 4 gives 5 and 2, and the second marks shortOf.
        foreach (var p in pending)
        {
            int n = Math.Min(p.Asked, gone[p.Key]);
            gone[p.Key] -= n;
            if (n < p.Asked) shortOf = true;
            if (n > 0) back.Add((p, n));
        }
        float cash = 0f;
        // Cash given is what the balance actually fell, capped at what was asked and floored to
        // cents.
        if (cashIndex >= 0 && inv.cashInstance != null)
            cash = (float)(Math.Floor(Math.Min(cashAsked, cashBefore - inv.cashInstance.Balance) * 100f) / 100d);

        // A rejoin during the wait, or a deleted file, returns everything to the host and writes
        // nothing.
        if (IsHere(rec.SteamId) || !File.Exists(file))
        {
            PutBack();
            return File.Exists(file)
                ? name + " rejoined while giving back. Nothing was given back"
                : name + "'s saved inventory is gone. Nothing was given back";
        }
        // When nothing left the host, nothing needs returning or writing.
        if (back.Count == 0 && cash < 0.01f) return "Nothing given back to " + name + ". Your inventory didn't change";

        string text;
        // PutBack then rethrow, so FinishGiveBack reports the failure after the host has
        // everything back.
        try { text = File.ReadAllText(file); }
        catch { PutBack(); throw; }
        var literals = ParseItemsArray(text);
        // Walked backwards so RemoveAt keeps the unvisited indexes valid. A slot filled during the
        // wait sends its stack back to the host.
        for (int j = back.Count - 1; j >= 0; j--)
        {
            int index = back[j].Pending.Slot.Index;
            var m = index < literals.Count ? IdRx.Match(literals[index].Value) : null;
            if (m != null && m.Success && m.Groups[1].Value.Length == 0) continue;
            Restore(inv, back[j].Pending.Slot, back[j].Count);
            back.RemoveAt(j);
            busy = true;
        }
        // With cashIndex -1 both halves are false. A cash entry that vanished or lost its balance
        // refunds the cash to the host.
        if (cashIndex >= literals.Count || cashIndex >= 0 && !CashRx.IsMatch(literals[cashIndex].Value))
        {
            if (cash >= 0.01f) inv.cashInstance?.ChangeBalance(cash);
            cash = 0f;
            busy = true;
        }
        if (back.Count == 0 && cash < 0.01f) return "Nothing given back to " + name + ". Their slots aren't empty any more";

        var replace = new Dictionary<int, string>();
        var gave = new List<string>();
        foreach (var (p, n) in back)
        {
            // The original literal with only its first Quantity changed to n. Returned is updated
            // in memory and saved by WriteRecord below.
            replace[p.Slot.Index] = MiniJson.Quote(QtyRx.Replace(p.Slot.Literal, "\"Quantity\":" + n, 1));
            p.Slot.Returned += n;
            ItemInstance? item = null;
            try { item = ItemDeserializer.LoadItem(p.Slot.Literal); }
            catch { }
            gave.Add($"{n}x {SafeName(item, p.Slot.Id)}");
        }
        if (cash >= 0.01f)
        {
            string literal = literals[cashIndex].Value;
            var m = CashRx.Match(literal);
            double had = m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;
            // The new balance is the old one plus the cash, rounded to cents.
            string num = MiniJson.Number(Math.Round(had + cash, 2));
            // A whole number gets ".0" so the balance keeps a decimal point; for example, 150
            // becomes 150.0.
            if (num.IndexOf('.') < 0 && num.IndexOf('E') < 0) num += ".0";
            replace[cashIndex] = MiniJson.Quote(CashRx.Replace(literal, "\"CashBalance\":" + num, 1));
            rec.CashReturned += cash;
            gave.Add($"${cash:N0}");
        }
        try
        {
            Directory.CreateDirectory(TakenDir);
            // A copy of the file as it was just before the give back is kept next to the take
            // backups.
            File.Copy(file, Path.Combine(TakenDir, $"{rec.SteamId}_{Stamp()}_BeforeGiveBack_Inventory.json"), true);
            AutoSave.WriteAtomic(file, Splice(text, literals, replace));
        }
        catch { PutBack(); throw; }
        // The record is rewritten only after the player's file holds the items, so Returned never
        // counts something the file lacks.
        WriteRecord(rec);
        string summary = string.Join(", ", gave);
        Log.Info($"Gave back to {name} ({rec.SteamId}) from the take at {rec.Utc:u}: {summary}");
        // The "Gave back" prefix is what History uses to mark this line as a give back; no record
        // name is logged.
        AppendLog(rec.SteamId, name, "Gave back " + summary);
        if (shortOf) return $"Gave back {summary} to {name}. You don't have the rest";
        if (busy) return $"Gave back {summary} to {name}. Some of their slots aren't empty any more";
        return "Gave back " + summary + " to " + name;

        // Whatever left the host and isn't in their file returns to the host: on a rejoin, or when
        // their file can't be read or written.
        void PutBack()
        {
            // Uses back and cash as they stand when called: everything at the early exits, but at
            // the final write only the stacks and cash not already handed back in the loops above.
            foreach (var (p, n) in back) Restore(inv, p.Slot, n);
            if (cash >= 0.01f) inv.cashInstance?.ChangeBalance(cash);
        }
    }

    /// <summary>Puts a stack that couldn't go back into the player's file into the host's inventory again.</summary>
    private static void Restore(PlayerInventory inv, TakenSlot s, int n)
    {
        // Loads the original literal with its quantity set to n. A failure is only warned about.
        ItemInstance? item = null;
        try { item = ItemDeserializer.LoadItem(QtyRx.Replace(s.Literal, "\"Quantity\":" + n, 1)); }
        catch { }
        if (item != null) inv.AddItemToInventory(item);
        else MelonLogger.Warning($"Couldn't put {n}x {s.Id} back in your inventory");
    }

    public static string SafeName(ItemInstance? item, string fallback)
    {
        // Reading Il2Cpp properties can throw, so any failure or empty name falls back to the
        // given text.
        try
        {
            string? n = item != null ? item.Name : null;
            if (!string.IsNullOrEmpty(n)) return n;
        }
        catch { }
        return fallback;
    }

    public static Sprite? Icon(ItemInstance? item)
    {
        try { return item != null ? item.Icon : null; }
        catch { return null; }
    }

    // ---- What players left with ----

    public static void InitLeftWith(MelonPreferences_Category cat)
    {
        // Default is on. The description is what the preferences show to the host.
        _restoreEntry = cat.CreateEntry("RestoreLeftWith", true, "Put back what players left with",
            "As host, when a player rejoins and their saved items or clothes differ from what they left with (minus anything you took), put their file back first so they spawn with exactly that.");
    }

    public static bool RestoreLeftWith
    {
        // Reads false until InitLeftWith has run.
        get => _restoreEntry?.Value ?? false;
        set
        {
            // MelonPreferences.Save runs only when the value actually changes.
            if (_restoreEntry != null && _restoreEntry.Value != value)
            {
                _restoreEntry.Value = value;
                MelonPreferences.Save();
            }
        }
    }

    /// <summary>
    /// One folder per save key, so the copies of two saves that share a folder name stay apart.
    /// </summary>
    private static string LeftDir(string save) => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "LeftWith", save);

    private static string? LeftPath(ulong id)
    {
        // The keyed folder is tried first, then the bare folder name that older copies used.
        string path = Path.Combine(LeftDir(SaveKey()), id + ".json");
        if (File.Exists(path)) return path;
        path = Path.Combine(LeftDir(SaveName()), id + ".json");
        return File.Exists(path) ? path : null;
    }

    private static void PruneOld()
    {
        // Left-with copies expire after 30 days or past the newest 300; take backups and records
        // after 60 days or past the newest 1500. Only .json files are removed, so TakenLog.tsv
        // stays.
        PruneDir(Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "LeftWith"), TimeSpan.FromDays(30), 300);
        PruneDir(TakenDir, TimeSpan.FromDays(60), 1500);
    }

    private static void PruneDir(string dir, TimeSpan maxAge, int maxFiles)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // Sorted newest first, so the index below counts how many newer files there are.
            var files = new DirectoryInfo(dir).GetFiles("*.json", SearchOption.AllDirectories)
                                              .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            DateTime cutoff = DateTime.UtcNow - maxAge;
            int removed = 0;
            for (int i = 0; i < files.Count; i++)
            {
                // A file is kept only while it is both among the newest maxFiles and newer than
                // the cutoff. For example, the 301st newest left-with copy goes even if it is a
                // day old.
                if (i < maxFiles && files[i].LastWriteTimeUtc >= cutoff) continue;
                try
                {
                    files[i].Delete();
                    removed++;
                }
                catch { }
            }
            if (removed > 0)
            {
                Log.Info($"Removed {removed} old record(s) from {Path.GetFileName(dir)}");
                // Removed records change what List and Compare see, so the caches are dropped.
                Invalidate();
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't clean up old records in " + dir + ": " + e.Message); }
    }

    /// <summary>
    /// Only a non-empty, all-digit code other than "0" is accepted, because the code becomes part
    /// of file and folder names.
    /// </summary>
    private static bool SafeCode(string code) => code.Length > 0 && code.All(char.IsDigit) && code != "0";

    /// <summary>Notices players leaving and, once they've stayed away ten seconds, keeps a copy of what they left with.</summary>
    public static void UpdateLeftWith()
    {
        float now = Time.unscaledTime;
        if (now < _nextScan) return;
        _nextScan = now + 2f;
        try
        {
            // Only tracks departures in the Main scene and on the host's machine.
            bool active = SceneManager.GetActiveScene().name == "Main" && InstanceFinder.IsServer;
            if (!active)
            {
                if (_inMain)
                {
                    // On leaving Main, tracking starts fresh, so the next session doesn't count
                    // everyone from the last one as having left.
                    _seen.Clear();
                    _pending.Clear();
                }
                _inMain = false;
                return;
            }
            // Pruning happens once per process, on the first pass in Main.
            if (!_inMain && !_pruned)
            {
                _pruned = true;
                PruneOld();
            }
            _inMain = true;

            var list = Player.PlayerList;
            if (list == null) return;
            // count holds every player listed under each code, loaded or not. loaded holds the
            // names of those that finished loading.
            var count = new Dictionary<string, int>();
            var loaded = new Dictionary<string, string>();
            string host = BanList.HostSteamId().ToString();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null || p.IsLocalPlayer) continue;
                string code = p.PlayerCode ?? "";
                // The host's own code is never tracked, which matches List skipping the host.
                if (!SafeCode(code) || code == host) continue;
                count[code] = count.TryGetValue(code, out int c) ? c + 1 : 1;
                if (p.PlayerLoaded) loaded[code] = (p.PlayerName ?? "").Trim();
            }

            foreach (var kv in loaded)
            {
                // A code listed more than once is ambiguous and is left alone this pass.
                if (count[kv.Key] != 1) continue;
                // A player already known just has their name refreshed.
                if (_seen.ContainsKey(kv.Key))
                {
                    _seen[kv.Key] = kv.Value;
                    continue;
                }
                // Back in the game: what they left with last time no longer applies.
                _seen[kv.Key] = kv.Value;
                // A newly seen player cancels any pending departure and deletes both left-with
                // copies.
                _pending.RemoveAll(d => d.Id.ToString() == kv.Key);
                try
                {
                    foreach (string dir in new[] { LeftDir(SaveKey()), LeftDir(SaveName()) })
                    {
                        string path = Path.Combine(dir, kv.Key + ".json");
                        if (File.Exists(path)) File.Delete(path);
                    }
                }
                catch { }
            }

            // A tracked code no longer listed at all has left. Their departure is queued with the
            // current time, to be recorded ten seconds on.
            foreach (string code in _seen.Keys.ToList())
            {
                if (count.ContainsKey(code)) continue;
                string name = _seen[code];
                _seen.Remove(code);
                if (ulong.TryParse(code, out ulong id))
                    _pending.Add(new Departure { Id = id, Name = name, Utc = DateTime.UtcNow, At = now + 10f });
            }

            // Walked backwards so RemoveAt is safe. A departure whose player is back (IsHere)
            // stays queued until the new-arrival branch above drops it.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var d = _pending[i];
                if (now < d.At || IsHere(d.Id)) continue;
                _pending.RemoveAt(i);
                Record(d);
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't keep track of who left: " + e.Message);
            // After an error the next pass waits 30 s instead of 2.
            _nextScan = now + 30f;
        }
    }

    private static void Record(Departure d)
    {
        try
        {
            string? players = PlayersFolder();
            if (players == null) return;
            string folder = Path.Combine(players, "Player_" + d.Id);
            string inventory = Path.Combine(folder, "Inventory.json");
            if (!File.Exists(inventory)) return;
            // The departure time is used, not the time of recording, so TakesSince counts only
            // takes after they actually left.
            var rec = new LeftRecord { Save = SaveKey(), SteamId = d.Id, Name = d.Name, Utc = d.Utc };
            // A take since they left has already changed the file: what they left with is the copy that take kept.
            var first = TakesSince(rec).FirstOrDefault();
            // Only the first take after leaving matters: its backup is the file before anything
            // was taken.
            string backup = first != null && first.Backup.Length > 0 ? Path.Combine(TakenDir, Path.GetFileName(first.Backup)) : "";
            rec.Inventory = backup.Length > 0 && File.Exists(backup) ? File.ReadAllText(backup) : File.ReadAllText(inventory);
            string clothing = Path.Combine(folder, "Clothing.json");
            // A missing clothing file is stored as empty, and Compare then skips the clothing
            // check.
            rec.Clothing = File.Exists(clothing) ? File.ReadAllText(clothing) : "";
            Directory.CreateDirectory(LeftDir(rec.Save));
            rec.Path = Path.Combine(LeftDir(rec.Save), d.Id + ".json");
            // Overwrites any earlier copy for this player in this save.
            WriteLeft(rec);
            Log.Info(NameOf(d.Id) + " left; kept a copy of what they left with");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't keep what " + NameOf(d.Id) + " left with: " + e.Message); }
    }

    private static void WriteLeft(LeftRecord r)
    {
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
        // Same hand-built format as WriteRecord, with the inventory and clothing files kept as
        // quoted strings.
        AutoSave.WriteAtomic(r.Path, b.ToString());
    }

    private static LeftRecord? ReadLeft(ulong id)
    {
        try
        {
            string? path = LeftPath(id);
            if (path == null) return null;
            var d = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object?>;
            if (d == null) return null;
            // The id inside the file must match the one asked for.
            if (MiniJson.Str(d, "steamId") != id.ToString()) return null;
            DateTime.TryParse(MiniJson.Str(d, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime utc);
            var r = new LeftRecord
            {
                Path = path, Save = MiniJson.Str(d, "save"), SteamId = id, Name = MiniJson.Str(d, "name"),
                Utc = utc.ToUniversalTime(),
                Inventory = MiniJson.Str(d, "inventory"), Clothing = MiniJson.Str(d, "clothing"),
            };
            // An empty inventory or a copy from another save counts as no copy.
            return r.Inventory.Length != 0 && InThisSave(r.Save, r.Utc) ? r : null;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't read what " + NameOf(id) + " left with: " + e.Message);
            return null;
        }
    }

    /// <summary>This player's takes in this save made after they left, oldest first.</summary>
    private static List<TakeRecord> TakesSince(LeftRecord rec)
    {
        var list = new List<TakeRecord>();
        try
        {
            if (!Directory.Exists(TakenDir)) return list;
            // Only this player's records are listed by file name, and the id inside each is
            // checked again.
            foreach (string path in Directory.GetFiles(TakenDir, rec.SteamId + "_*.take.json"))
            {
                var take = ReadRecord(path);
                // Only takes strictly after the departure time count, so takes before they left
                // aren't subtracted again.
                if (take != null && take.SteamId == rec.SteamId && InThisSave(take.Save, take.Utc) && take.Utc > rec.Utc)
                    list.Add(take);
            }
        }
        catch { }
        // Oldest first, so quantities are subtracted in the order the takes happened.
        return list.OrderBy(t => t.Utc).ToList();
    }

    /// <summary>How a player's save compares to what they left with, less what was taken since; null with no copy to compare.</summary>
    public static LeftCheck? Compare(ulong id)
    {
        try
        {
            // Returns null with no copy or no Players folder, and List then treats the player as
            // having nothing to compare.
            var left = ReadLeft(id);
            string? players = PlayersFolder();
            if (left == null || players == null) return null;
            string folder = Path.Combine(players, "Player_" + id);
            var check = new LeftCheck { LeftUtc = left.Utc, CanRestore = true };
            string text = left.Inventory;
            var literals = ParseItemsArray(text);
            var replace = new Dictionary<int, string>();
            // slots starts as the left-with entries and has each still-owed take subtracted. It
            // becomes the expected side of the diff.
            var slots = literals.Select(l => l.Value).ToList();
            string empty = literals.Count > 0 ? EmptySlot(literals[0].Value) : "";
            double cashTaken = 0;

            foreach (var take in TakesSince(left))
            {
                foreach (var s in take.Slots)
                {
                    // Stacks already given back are no longer subtracted.
                    int owed = s.Quantity - s.Returned;
                    if (owed <= 0) continue;
                    check.Taken.Add($"{owed}x {ItemName(s.Literal, s.Id)}");
                    // The take must line up with the same data at the same index in the left-with
                    // copy; otherwise the copy can't be rebuilt exactly.
                    if (s.Index < 0 || s.Index >= slots.Count || DataKey(slots[s.Index]) != DataKey(s.Literal))
                    {
                        check.CanRestore = false;
                        continue;
                    }
                    int.TryParse(QtyRx.Match(slots[s.Index]).Groups[1].Value, out int had);
                    // For example, leaving with 10 at index 3 and 4 still owed leaves 6; 10 owed
                    // empties the slot.
                    int rest = had - owed;
                    // Taking more than they left with means the copy and the takes disagree, so
                    // restoring is off, but the slot is still emptied for the diff.
                    if (rest < 0)
                    {
                        check.CanRestore = false;
                        rest = 0;
                    }
                    slots[s.Index] = rest == 0 ? empty : QtyRx.Replace(slots[s.Index], "\"Quantity\":" + rest, 1);
                    replace[s.Index] = MiniJson.Quote(slots[s.Index]);
                }
                // Each take's outstanding cash adds to the total taken out of the balance.
                double cash = take.Cash - take.CashReturned;
                if (cash >= 0.01)
                {
                    cashTaken += cash;
                    check.Taken.Add($"${cash:N0} cash");
                }
            }

            if (cashTaken >= 0.01)
            {
                int cashIndex = -1;
                // The cash is subtracted from the first CashData entry.
                for (int i = 0; i < slots.Count; i++)
                    if (TypeRx.Match(slots[i]).Groups[1].Value == "CashData") { cashIndex = i; break; }
                var m = cashIndex >= 0 ? CashRx.Match(slots[cashIndex]) : null;
                if (m == null || !m.Success) check.CanRestore = false;
                else
                {
                    double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double had);
                    // For example, 500.25 held less 120.10 taken leaves 380.15. A result below
                    // -0.01 blocks restoring, and the written balance is clamped at 0.
                    double rest = Math.Round(had - cashTaken, 2);
                    if (rest < -0.01) check.CanRestore = false;
                    string num = MiniJson.Number(Math.Max(0d, rest));
                    // A whole number gets ".0", the same form WriteGiveBack writes.
                    if (num.IndexOf('.') < 0 && num.IndexOf('E') < 0) num += ".0";
                    slots[cashIndex] = CashRx.Replace(slots[cashIndex], "\"CashBalance\":" + num, 1);
                    replace[cashIndex] = MiniJson.Quote(slots[cashIndex]);
                }
            }

            // This is the text PutBack writes, spliced so every untouched entry stays as the game
            // wrote it.
            check.ExpectedInventory = replace.Count > 0 ? Splice(text, literals, replace) : text;
            check.ExpectedClothing = left.Clothing;
            string inventory = Path.Combine(folder, "Inventory.json");
            string clothing = Path.Combine(folder, "Clothing.json");
            // An inventory file that doesn't exist counts as empty, so everything expected shows
            // as missing.
            Diff(slots,
                 File.Exists(inventory) ? ParseItemsArray(File.ReadAllText(inventory)).Select(l => l.Value).ToList() : new List<string>(),
                 check, "");
            // Clothing is compared only when a copy was kept, and its lines get the " (worn)"
            // suffix.
            if (left.Clothing.Length > 0)
                Diff(ParseItemsArray(left.Clothing).Select(l => l.Value).ToList(),
                     File.Exists(clothing) ? ParseItemsArray(File.ReadAllText(clothing)).Select(l => l.Value).ToList() : new List<string>(),
                     check, " (worn)");
            return check;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't compare what " + NameOf(id) + " left with: " + e.Message);
            return null;
        }
    }

    private static void Diff(List<string> expected, List<string> actual, LeftCheck c, string suffix)
    {
        var want = Tally(expected, out double wantCash);
        var have = Tally(actual, out double haveCash);
        // Every key on either side is checked. For example, 5 expected against 3 present adds "2x
        // name" to Missing, and 2 against 6 adds "4x" to Extra.
        foreach (string key in want.Keys.Union(have.Keys))
        {
            want.TryGetValue(key, out var w);
            have.TryGetValue(key, out var h);
            int d = w.Count - h.Count;
            string name = ItemName(w.Json ?? h.Json ?? "", key);
            if (d > 0) c.Missing.Add($"{d}x {name}{suffix}");
            else if (d < 0) c.Extra.Add($"{-d}x {name}{suffix}");
        }
        // Cash is compared to the cent after rounding, and half a cent either way counts as equal.
        double cash = Math.Round(wantCash - haveCash, 2);
        if (cash >= 0.01) c.Missing.Add($"${cash:N0} cash");
        else if (cash <= -0.01) c.Extra.Add($"${-cash:N0} cash");
    }

    /// <summary>Item counts by data key, with the first literal seen for each; cash is summed separately.</summary>
    private static Dictionary<string, (int Count, string? Json)> Tally(List<string> slots, out double cash)
    {
        cash = 0;
        var tally = new Dictionary<string, (int Count, string? Json)>();
        foreach (string json in slots)
        {
            if (TypeRx.Match(json).Groups[1].Value == "CashData")
            {
                var m = CashRx.Match(json);
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) cash += v;
                continue;
            }
            // Empty slots and zero quantities don't count.
            string id = IdRx.Match(json).Groups[1].Value;
            int.TryParse(QtyRx.Match(json).Groups[1].Value, out int qty);
            if (id.Length == 0 || qty <= 0) continue;
            string key = DataKey(json);
            // An unreadable item falls back to its ID as the key, so it still counts.
            if (key.Length == 0) key = id;
            tally.TryGetValue(key, out var had);
            // Quantities of every stack with the same key are summed. The first literal seen is
            // kept for naming.
            tally[key] = (had.Count + qty, had.Json ?? json);
        }
        return tally;
    }

    private static string ItemName(string json, string fallback)
    {
        ItemInstance? item = null;
        // Loading the item gives its display name when possible; otherwise the literal's ID, then
        // the fallback.
        try { if (json.Length > 0) item = ItemDeserializer.LoadItem(json); }
        catch { }
        string id = IdRx.Match(json).Groups[1].Value;
        return SafeName(item, id.Length > 0 ? id : fallback);
    }

    public static string CompareLine(LeftCheck c)
    {
        // Takes are mentioned first, whether or not the rest matches.
        string took = c.Taken.Count > 0 ? "You took " + string.Join(", ", c.Taken) + ". " : "";
        if (c.Matches)
            return took + (took.Length > 0 ? "The rest matches what they left with" : "Their save matches what they left with");
        var parts = new List<string>();
        if (c.Missing.Count > 0) parts.Add("missing " + string.Join(", ", c.Missing));
        if (c.Extra.Count > 0) parts.Add("extra " + string.Join(", ", c.Extra));
        // The tail says why nothing will be put back, or that it will be, or nothing when the
        // setting is off.
        string tail = !c.CanRestore ? " Can't put it back: a take doesn't match what they left with"
                    : RestoreLeftWith ? " It'll be put back when they rejoin"
                    : "";
        return took + "Their save differs from what they left with: " + string.Join("; ", parts) + "." + tail;
    }

    private static void PutBack(ulong id)
    {
        var check = Compare(id);
        // Nothing is written when there's no copy or the save already matches.
        if (check == null || check.Matches) return;
        string name = NameOf(id);
        // A take that doesn't line up leaves the files untouched and only warns.
        if (!check.CanRestore)
        {
            MelonLogger.Warning(name + "'s save differs from what they left with, but a take doesn't line up, so it wasn't changed: " + CompareLine(check));
            return;
        }
        string? players = PlayersFolder();
        if (players == null) return;
        string folder = Path.Combine(players, "Player_" + id);
        if (!Directory.Exists(folder)) return;
        // AutoSave.BackUp runs before either file is overwritten.
        AutoSave.BackUp(id.ToString(), true);
        AutoSave.WriteAtomic(Path.Combine(folder, "Inventory.json"), check.ExpectedInventory);
        // Clothing is written only when a clothing copy was kept.
        if (check.ExpectedClothing.Length > 0) AutoSave.WriteAtomic(Path.Combine(folder, "Clothing.json"), check.ExpectedClothing);
        // The files just changed, so List is refreshed.
        Invalidate();
        string what = string.Join("; ", new[]
        {
            check.Missing.Count > 0 ? "gave back " + string.Join(", ", check.Missing) : "",
            check.Extra.Count > 0 ? "removed " + string.Join(", ", check.Extra) : "",
        }.Where(s => s.Length > 0));
        MelonLogger.Msg(name + " rejoined with a save that differed from what they left with; put it back (" + what +
                        "). The replaced files are in UserData/BiggerLobbies/PlayerBackups");
    }

    public sealed class Slot
    {
        public int Index;              // position in the Items array, for splicing a replacement in
        /// <summary>
        /// The quantity read from the literal; always above 0 here.
        /// </summary>
        public int Quantity;
        public ItemInstance? Item;
        public string Json = "";
        public string Id = "";
    }

    /// <summary>
    /// One row of List: an absent player, their stacks and cash, and, where a copy exists, how
    /// their save compares with it.
    /// </summary>
    public sealed class Info
    {
        public ulong SteamId;
        public string Name = "";
        public string Folder = "";
        public List<Slot> Items = new();
        public float Cash;
        public DateTime SavedUtc;
        public LeftCheck? Compare;   // what they left with, where a copy was kept
    }

    /// <summary>One stack a take moved, and how much of it has been given back.</summary>
    public sealed class TakenSlot
    {
        public int Index;
        public int Quantity;
        /// <summary>
        /// Returned counts up to Quantity over one or more give backs; Quantity - Returned is what
        /// is still owed.
        /// </summary>
        public int Returned;
        /// <summary>
        /// The stack's literal exactly as it was in the player's file when taken.
        /// </summary>
        public string Literal = "";
        public string Id = "";
    }

    public sealed class TakeRecord
    {
        public ulong SteamId;
        public DateTime Utc;
        public double Cash;
        public double CashReturned;
        /// <summary>
        /// True when every stack is fully returned and under a cent of cash is still owed. An empty
        /// record with no cash is already all returned.
        /// </summary>
        public bool AllReturned => Slots.All(s => s.Returned >= s.Quantity) && Cash - CashReturned < 0.01;
        /// <summary>
        /// Path of this record's .take.json file. Backup is only the file name of the copy inside
        /// TakenDir.
        /// </summary>
        public string Path = "";
        public string Save = "";
        public string Name = "";
        public string Backup = "";
        public List<TakenSlot> Slots = new();
    }

    /// <summary>One line of the take log.</summary>
    public sealed class Taken
    {
        public DateTime Utc;
        public ulong SteamId;
        /// <summary>
        /// Null for log lines without a record name or whose record can't be read.
        /// </summary>
        public TakeRecord? Record;
        /// <summary>
        /// True for give back lines, which have no record of their own.
        /// </summary>
        public bool GiveBack;
        public string Name = "";
        public string Summary = "";
        public string Save = "";
    }

    // One entry of the Items array: where the literal is in the file and what it holds. Literals are
    // kept from the parse so that putting part of a stack back writes this one line with its quantity
    // changed and nothing else: every other value in it was written by the game.
    private sealed class Literal
    {
        public int Start;        // the quote characters included
        /// <summary>
        /// One past the closing quote.
        /// </summary>
        public int End;
        /// <summary>
        /// The decoded JSON, with escapes already turned into characters.
        /// </summary>
        public string Value = "";
    }

    /// <summary>A host slot holding a matching item, and how much it held when the give back started.</summary>
    private sealed class Held
    {
        /// <summary>
        /// Before is the slot's quantity when the give back started.
        /// </summary>
        public ItemSlot? Slot;
        public int Before;

        /// <summary>
        /// How much has left this slot since then: all of it if the slot is empty, none if something
        /// else is in it now.
        /// </summary>
        public int Dropped(string id)
        {
            try
            {
                var item = Slot!.ItemInstance;
                // For example, with Before 8: an empty slot gives 8, a slot now holding 3 of the
                // same id gives 5, and a slot now holding another id gives 0.
                if (item == null) return Before;
                if (item.ID != id) return 0;
                return Math.Max(0, Before - item.Quantity);
            }
            catch { return 0; }
        }
    }

    /// <summary>What the host holds of one item, and how much of it this give back asks for.</summary>
    private sealed class Stock
    {
        /// <summary>
        /// Usable is capped at the matching slots' total and the host's count; Asked is what the
        /// pending stacks claimed from it, never more than Usable.
        /// </summary>
        public int Usable;
        public int Asked;
        public string Id = "";
        public readonly List<Held> Slots = new();
    }

    /// <summary>One stack going back out and where to put it.</summary>
    private sealed class Pending
    {
        /// <summary>
        /// How much of the owed amount this give back will try to return to this slot.
        /// </summary>
        public int Asked;
        public string Key = "";              // the data key it was matched by in the stock
        public TakenSlot Slot = null!;
    }

    private sealed class LeftRecord
    {
        public ulong SteamId;
        public DateTime Utc;
        public string Path = "";
        public string Save = "";
        public string Name = "";
        /// <summary>
        /// Read from the first take's backup when something was taken after they left, so it is the
        /// file before any take.
        /// </summary>
        public string Inventory = "";   // json the way the game wrote it
        public string Clothing = "";
    }

    /// <summary>How a rejoining player's save compares to what they left with.</summary>
    public sealed class LeftCheck
    {
        public DateTime LeftUtc;
        /// <summary>
        /// Set by Compare. When false, PutBack only warns.
        /// </summary>
        public bool CanRestore;   // the takes since they left line up with it, so it can be put back exactly
        /// <summary>
        /// Matches looks only at Missing and Extra, so a save that differs only by the takes still
        /// matches.
        /// </summary>
        public bool Matches => Missing.Count == 0 && Extra.Count == 0;
        public List<string> Missing = new();   // left with, not there now
        public List<string> Extra = new();     // there now, didn't leave with
        public List<string> Taken = new();     // taken since they left
        // What they left with, less those takes: written out as it stands by PutBack.
        internal string ExpectedInventory = "";
        internal string ExpectedClothing = "";
    }

    private sealed class Departure
    {
        public ulong Id;
        public string Name = "";
        /// <summary>
        /// Utc is when the departure was noticed, which TakesSince compares take times against.
        /// </summary>
        public DateTime Utc;
        /// <summary>
        /// In unscaled seconds, ten after the departure was noticed.
        /// </summary>
        public float At;   // recorded from then on, unless they're back
    }

    [HarmonyPatch]
    private static class RequestPlayerDataPatch
    {
        /// <summary>
        /// The game's handler is found by its name prefix and a parameter count of 2, so no exact
        /// name or signature is hardcoded.
        /// </summary>
        private static MethodBase? Find()
            => AccessTools.GetDeclaredMethods(typeof(Player))
                .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___RequestPlayerData_Server_", StringComparison.Ordinal)
                                     && m.GetParameters().Length == 2);

        private static bool Prepare()
        {
            // Returning false makes Harmony skip the patch, and the warning tells the host that
            // restoring is off.
            if (Find() != null) return true;
            MelonLogger.Warning("Couldn't find the game's RequestPlayerData method: putting back what players left with is off");
            return false;
        }

        private static MethodBase? TargetMethod() => Find();

        /// <summary>
        /// Harmony binds playerCode and isHost by name. Returning void lets the game's handler
        /// always run after this.
        /// </summary>
        private static void Prefix(Player __instance, string playerCode, bool isHost)
        {
            try
            {
                // Only on the host's machine, only when restoring is on, and never for the host's
                // own request.
                if (isHost || !InstanceFinder.IsServer || !RestoreLeftWith) return;
                if (!SafeCode(playerCode ?? "") || !ulong.TryParse(playerCode, out ulong id)) return;
                // What comes in as the player code can't be trusted by itself: a modded client
                // calls this RPC like any other. Putting a file back changes what the player gets,
                // so it must be the real owner's request.
                var owner = __instance?.Owner;
                // A zero id never matches a real code, so a connection whose Steam ID couldn't be
                // checked is refused.
                ulong from = owner != null ? BanList.VerifiedSteamId(owner.ClientId) : 0;
                if (from != id)
                {
                    Log.Info($"Not restoring {id}'s files: the request came from {(from == 0 ? "a connection with no checked Steam ID" : from.ToString())}");
                    return;
                }
                // Left within the ten-second window but rejoining anyway: record what they left with now.
                for (int i = _pending.Count - 1; i >= 0; i--)
                    if (_pending[i].Id == id) { var d = _pending[i]; _pending.RemoveAt(i); Record(d); }
                // Runs before the game's own handler, so any restored files are on disk before the
                // game handles the request.
                PutBack(id);
            }
            catch (Exception e) { MelonLogger.Warning("Couldn't check what a rejoining player left with: " + e.Message); }
        }
    }

    /// <summary>
    /// Re-reads the host's inventory a moment after a take and warns if it gained less of an item
    /// than was taken.
    /// </summary>
    private static IEnumerator VerifyTake(string name, PlayerInventory inv, Dictionary<string, int> wanted,
                                          Dictionary<string, uint> before)
    {
        // The half-second real-time wait gives the adds from Take time to appear in the host's
        // counts.
        yield return new WaitForSecondsRealtime(0.5f);
        try
        {
            foreach (var kv in wanted)
            {
                // For example, taking 20 with 5 held before and 20 now gives 15, so a warning is
                // logged. Items gained from elsewhere in that half second also count toward got.
                long got = (long)inv.GetAmountOfItem(kv.Key) - before[kv.Key];
                if (got < kv.Value)
                    MelonLogger.Warning($"Took {kv.Value}x {kv.Key} from {name} but your inventory only gained {Math.Max(0L, got)}. " +
                                        "Some may be missing: the original file is in UserData/BiggerLobbies/Taken");
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't verify the take from " + name + ": " + e.Message); }
    }
}
