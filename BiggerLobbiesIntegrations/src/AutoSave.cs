using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BiggerLobbies.Utils;
using Il2CppFishNet;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using MelonLoader;
using HarmonyLib;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BiggerLobbies.Integrations;

// Autosave for hosted worlds (game has none; saving is manual + on death/sleep). While
// hosting, the host periodically runs the game's own normal save (SaveManager.Save: anti
// save spam, local-authority checks, remote clients saved first, money record, all
// managers; skipped while someone's sleeping). Remote clients never save on their own,
// which would upload their copy and overwrite host / other players' progress.
public static class AutoSave
{
    static MelonPreferences_Category _cat;
    static MelonPreferences_Entry<bool> _enabled;
    static MelonPreferences_Entry<int> _minutes;
    static MelonPreferences_Entry<bool> _playerSaveEnabled;
    static MelonPreferences_Entry<int> _playerSaveSeconds;

    static float _nextCheck;
    static float _nextPlayerSave;

    // Client player-save interval (seconds). The full world autosave alone is rarely enough to
    // cover a client; a per-player save every N seconds bounds how much a host crash costs.
    public static bool PlayersEnabled
    {
        // Before Init has run, this reads false and the setter does nothing.
        get => _playerSaveEnabled?.Value ?? false;
        set { if (_playerSaveEnabled != null) _playerSaveEnabled.Value = value; }
    }
    public static int PlayerSeconds
    {
        // The read side floors at 10 s even if the stored preference was edited lower. The setter
        // clamps to 10..300. A stored 3 is read as 10.
        get => Math.Max(10, _playerSaveSeconds?.Value ?? 30);
        set { if (_playerSaveSeconds != null) _playerSaveSeconds.Value = Math.Clamp(value, 10, 300); }
    }
    /// <summary>
    /// Starts at -1, so the first pass always records a count. It logs only if that count is above
    /// zero.
    /// </summary>
    static int _lastPlayerCount = -1;

    /// <summary>
    /// Remote player codes seen at the previous check. A code missing from the next check means
    /// that player left.
    /// </summary>
    readonly static HashSet<string> _remoteCodes = new();
    static string _session;

    static readonly string[] BackupFiles = { "Clothing.json", "Appearance.json", "Inventory.json" };
    /// <summary>
    /// Per player code: _lastBackup holds the last backed-up time+size signature and is cleared
    /// when the session changes. _lastHash holds the content hash and is not cleared.
    /// </summary>
    readonly static Dictionary<string, string> _lastBackup = new();
    readonly static Dictionary<string, string> _lastHash = new();

    // Keep a rolling copy of a client's saved files before the host overwrites them, so a bad
    // save (an overwrite by character creation, a wrong write) never permanently loses work.
    internal static void BackUp(string code, bool force = false)
    {
        try
        {
            var playersDir = DepartedPlayers.PlayersFolder();
            // The code becomes a folder name, so an empty code or one with invalid file-name
            // characters is skipped.
            if (playersDir == null || string.IsNullOrEmpty(code) || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            var dir = Path.Combine(playersDir, "Player_" + code);
            if (!Directory.Exists(dir)) return;
            // The name of the players folder's parent keys the backups, so backups from different
            // worlds with the same player code stay apart.
            string worldKey = Path.GetFileName(Path.GetDirectoryName(playersDir) ?? "");
            string root = Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "PlayerBackups",
                worldKey, code);

            // One cheap combined signature across the three files (time + size). The write
            // dances rewrite Clothing.json many times (see ClothingStringGuard): only call it a
            // new backup when this actually differs, and only hash the contents when it does, so
            // the recurring save loop doesn't spin up a copy every few seconds.
            var sigParts = new System.Text.StringBuilder();
            foreach (var f in BackupFiles)
            {
                var fi = new FileInfo(Path.Combine(dir, f));
                if (fi.Exists) sigParts.Append(f).Append(fi.LastWriteTimeUtc.Ticks).Append(':').Append(fi.Length).Append(';');
            }
            // None of the three files exist: nothing is backed up and no signature is recorded.
            if (sigParts.Length == 0) return;
            string sig = sigParts.ToString();
            // force skips both this signature check and the hash check below.
            if (!force && _lastBackup.TryGetValue(code, out string previousSig) && previousSig == sig) return;

            using var sha = SHA256.Create();
            var joined = new System.Text.StringBuilder();
            foreach (var f in BackupFiles)
            {
                var path = Path.Combine(dir, f);
                // Each file's name and a newline go in with its text, so the same text in a
                // different file changes the hash. A missing file contributes empty text.
                joined.Append(f).Append('\n').Append(File.Exists(path) ? File.ReadAllText(path) : "").Append('\n');
            }
            string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(joined.ToString()))).Replace("-", "");
            if (!force && _lastHash.TryGetValue(code, out string last) && last == hash) return;
            // Folders are named by local time to the second, so ordinal order is creation order once
            // the suffix is padded. A second backup within the same second gets "-2", then "-3".
            string target = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int n = 2;
            while (Directory.Exists(target)) target = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n++);
            Directory.CreateDirectory(target);
            foreach (var f in BackupFiles)
            {
                var src = Path.Combine(dir, f);
                if (File.Exists(src)) File.Copy(src, Path.Combine(target, f), true);
            }
            var old = Directory.GetDirectories(root);
            var keys = Array.ConvertAll(old, d => { string s = Path.GetFileName(d); return s.Length > 16 ? s[..16] + s[16..].PadLeft(9, '0') : s; });
            Array.Sort(keys, old, StringComparer.Ordinal);
            // Keeps only the 10 last by ordinal name. With 12 folders, the first 2 are deleted.
            for (int i = 0; i < old.Length - 10; i++) Directory.Delete(old[i], true);
            // The signature and hash are stored only after the copy succeeded.
            _lastBackup[code] = sig;
            _lastHash[code] = hash;
        }
        catch (Exception ex) { MelonLogger.Warning("Couldn't back up " + code + "'s player files: " + ex.Message); }
    }

    public static void Init(MelonPreferences_Category cat)
    {
        _cat = cat;
        _enabled = _cat.CreateEntry("AutoSaveEnabled", true, "Host autosave enabled",
            "As host, periodically run the game's normal save so a crash doesn't lose progress since the last sleep.");
        _minutes = _cat.CreateEntry("AutoSaveMinutes", 5, "Autosave interval (minutes)");
        _playerSaveEnabled = _cat.CreateEntry("PlayerSaveEnabled", true, "Client player saves enabled",
            "As host, save each connected client's money, inventory and position more often than the full autosave.");
        _playerSaveSeconds = _cat.CreateEntry("PlayerSaveSeconds", 30, "Client player save interval (seconds)");
    }

    public static bool WorldEnabled
    {
        get => _enabled?.Value ?? false;
        set { if (_enabled != null) _enabled.Value = value; }
    }
    public static int WorldMinutes
    {
        get => Math.Max(1, _minutes?.Value ?? 5);
        set { if (_minutes != null) _minutes.Value = Math.Clamp(value, 1, 60); }
    }

    // True only on the host once the world is loaded.
    static bool Hosting()
        => SceneManager.GetActiveScene().name == "Main" && InstanceFinder.IsServer;

    // Seconds since the last normal world save, or null when this isn't a host with a
    // loaded world. SaveManager.SecondsSinceLastSave is the game's own save timer.
    public static float? SecondsSinceLastSave()
    {
        try
        {
            if (!Hosting()) return null;
            var save = Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance;
            return save != null ? save.SecondsSinceLastSave : null;
        }
        catch { return null; }
    }

    // Run the game's normal full save now (SaveManager.Save: money record, every manager,
    // client player saves, anti save spam). Returns a short status for the mod menu.
    public static string SaveNow()
    {
        try
        {
            if (!Hosting()) return "Load a save as host to save";
            var save = Singleton<SaveManager>.Instance;
            if (save == null) return "The game isn't ready to save";
            if (save.IsSaving) return "Already saving";
            var sleep = NetworkSingleton<SleepController>.Instance;
            if (sleep != null && sleep.IsSleepInProgress) return "Can't save while everyone's sleeping";
            save.Save();
            return "Saved";
        }
        catch (Exception ex)
        {
            MelonLogger.Error("Save now failed: " + ex);
            return "Save failed. See the log";
        }
    }

    public static void Update()
    {
        // Real time, so the schedule keeps running while game time is paused or scaled.
        float now = Time.realtimeSinceStartup;
        if (now < _nextCheck) return;
        // The whole check runs at most once every 5 s.
        _nextCheck = now + 5f;
        try
        {
            var load = Singleton<LoadManager>.Instance;
            if (load == null || !load.IsGameLoaded || load.IsLoading)
            {
                // No loaded world: forget the players and the session, so the next load starts
                // from an empty set.
                _remoteCodes.Clear();
                _session = null;
                return;
            }
            string session = load.LoadedGameFolderPath ?? "";
            // The session key is the save folder plus the save's creation ticks. If reading those
            // throws, the folder alone is used.
            try { session += "|" + load.ActiveSaveInfo?.DateCreated.Ticks; } catch { }
            if (session != _session)
            {
                _session = session;
                _remoteCodes.Clear();
                // On a new session, known players and backup signatures reset. Content hashes are
                // kept, so unchanged files are still not copied again.
                _lastBackup.Clear();
            }

            if (SceneManager.GetActiveScene().name != "Main") return;
            if (!InstanceFinder.IsServer) return;
            var save = Singleton<SaveManager>.Instance;
            // These early returns come before ClientLeft, so a departure during a save or sleep is
            // only noticed on a later check.
            if (save == null || save.IsSaving) return;
            var sleep = NetworkSingleton<SleepController>.Instance;
            if (sleep != null && sleep.IsSleepInProgress) return;

            // A client left: their progress since the last full save is gone. Save now.
            if (ClientLeft())
            {
                Log.Info("A player left; saving now");
                // A departure save takes this check. The interval save and player saves wait at
                // least 5 s.
                save.Save();
                return;
            }
            if (TryFullSave(save)) return;
            TrySavePlayers(now);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"Autosave failed: {ex}");
            // After a failure the next check waits 60 s instead of 5.
            _nextCheck = now + 60f;
        }
    }

    static bool ClientLeft()
    {
        // With world autosave off, departures aren't tracked and _remoteCodes keeps its last
        // contents.
        if (_enabled == null || !_enabled.Value) return false;
        var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        if (players == null) return false;
        var current = new HashSet<string>();
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p == null || p.IsLocalPlayer || string.IsNullOrEmpty(p.PlayerCode)) continue;
            current.Add(p.PlayerCode);
        }
        bool left = false;
        // Only a departure counts; an arrival alone returns false. Right after a reset the set is
        // empty, so the first check never reports a departure.
        foreach (var code in _remoteCodes)
            if (!current.Contains(code)) { left = true; break; }
        _remoteCodes.Clear();
        _remoteCodes.UnionWith(current);
        return left;
    }

    static bool TryFullSave(SaveManager save)
    {
        if (_enabled == null || !_enabled.Value) return false;
        // Measured against the game's own save timer, so any save (manual, sleep, departure)
        // restarts the countdown. 5 minutes gives 300 s.
        float interval = Math.Max(1, _minutes.Value) * 60f;
        if (save.SecondsSinceLastSave < interval) return false;
        Log.Info($"Autosaving (last save {save.SecondsSinceLastSave / 60:0.0} min ago)");
        save.Save();
        return true;
    }

    static void TrySavePlayers(float now)
    {
        if (_playerSaveEnabled == null || !_playerSaveEnabled.Value) return;
        if (now < _nextPlayerSave) return;
        // The next deadline is set before any saving, so a failing player still waits a full
        // interval before retrying.
        _nextPlayerSave = now + Math.Max(10, _playerSaveSeconds.Value);
        var pm = Il2CppScheduleOne.DevUtilities.Singleton<PlayerManager>.Instance;
        var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        if (pm == null || players == null) return;
        int count = 0;
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p == null || p.IsLocalPlayer || string.IsNullOrEmpty(p.PlayerCode)) continue;
            if (!p.PlayerLoaded) continue; // never save a player whose data hasn't finished loading
            try { pm.SavePlayer(p); count++; }
            catch (Exception ex) { MelonLogger.Error($"Saving player {p.PlayerCode} failed: {ex}"); }
        }
        // Logs only when the number of saved players changes, not on every pass.
        if (count != _lastPlayerCount)
        {
            if (count > 0) Log.Info($"Saving {count} connected player(s) every {Math.Max(10, _playerSaveSeconds.Value)} s");
            _lastPlayerCount = count;
        }
    }

    // Player saves: only ever save a remote player whose data loaded, and back up a
    // client's files before the host overwrites them (kept rolling on disk).
    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.PlayerManager), nameof(Il2CppScheduleOne.PlayerScripts.PlayerManager.SavePlayer))]
    static class SavePlayerGuard
    {
        /// <summary>
        /// Returning false skips the game's SavePlayer for a player whose data hasn't loaded. The
        /// local player always passes. The backup runs before the game writes. If the guard itself
        /// throws, the save still runs.
        /// </summary>
        static bool Prefix(Il2CppScheduleOne.PlayerScripts.Player player)
        {
            try
            {
                if (player == null || player.IsLocalPlayer) return true;
                if (player.PlayerLoaded) { BackUp(player.PlayerCode); return true; }
                Log.Info("Skipped saving " + player.PlayerCode + ": their data hasn't finished loading");
                return false;
            }
            catch (Exception ex) { MelonLogger.Warning("Save guard failed: " + ex.Message); }
            return true;
        }
    }

    // Before a remote player's data has loaded, never overwrite their saved clothing with the
    // character-creation defaults: a host theft of appearance. Once data is loaded the stock
    // tracking applies normally.
    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.Player), nameof(Il2CppScheduleOne.PlayerScripts.Player.GetClothingString))]
    static class ClothingStringGuard
    {
        /// <summary>
        /// The stock string is replaced only on the host, for a remote player not yet loaded whose
        /// Clothing.json exists. Otherwise the game's value stands.
        /// </summary>
        static void Postfix(Il2CppScheduleOne.PlayerScripts.Player __instance, ref string __result)
        {
            try
            {
                if (__instance == null || __instance.IsLocalPlayer || !InstanceFinder.IsServer) return;
                string code = __instance.PlayerCode;
                if (__instance.PlayerLoaded) return;
                var playersDir = DepartedPlayers.PlayersFolder();
                if (playersDir == null || string.IsNullOrEmpty(code) || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                string saved = Path.Combine(playersDir, "Player_" + code, "Clothing.json");
                if (!File.Exists(saved)) return;
                __result = File.ReadAllText(saved);
                Log.Info("Kept " + code + "'s saved clothing: their data hasn't finished loading");
            }
            catch (Exception ex) { MelonLogger.Warning("Clothing save guard failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.Player), nameof(Il2CppScheduleOne.PlayerScripts.Player.WriteData))]
    static class WriteDataBackup
    {
        /// <summary>
        /// Runs before every remote WriteData on the host. BackUp's signature check makes repeated
        /// calls cheap when nothing changed.
        /// </summary>
        static void Prefix(Il2CppScheduleOne.PlayerScripts.Player __instance)
        {
            try
            {
                if (__instance == null || __instance.IsLocalPlayer || !InstanceFinder.IsServer) return;
                BackUp(__instance.PlayerCode);
            }
            catch (Exception ex) { MelonLogger.Warning("Backup before save failed: " + ex.Message); }
        }
    }

    // Save files must never be torn by a crash or power loss; and one bad write must not
    // crash the host.
    internal static void WriteAtomic(string path, string text)
    {
        // The temp file sits beside the target, so the move stays within one directory.
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, text);
            Shim.MoveOverwrite(tmp, path);
        }
        catch
        {
            // The partial temp file is removed and the original error rethrown to the caller.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

}
