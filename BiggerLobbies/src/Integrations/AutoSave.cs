/*
 * Keeps a host's world and its connected clients' player data saved, and copies each client's
 * player files aside before they are overwritten. Update is polled and does its work at most every
 * 5 seconds of real time. It first resets per-session state when the loaded save changes. Then,
 * only as server in the Main scene, it saves the world when a client has left, otherwise when the
 * world interval has passed, otherwise it saves each loaded remote player on its own interval.
 * Harmony patches on the game's player save and write paths call BackUp before files change, and
 * skip saving clients whose data hasn't finished loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FishNet;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Periodic host-only save of the world, plus more frequent saves of each connected
    /// client's player data, with backups of their files before they are replaced.
    /// </summary>
    public static class AutoSave
    {
        static MelonPreferences_Category? _cat;
        static MelonPreferences_Entry<bool>? _enabled;
        static MelonPreferences_Entry<int>? _minutes;
        static MelonPreferences_Entry<bool>? _playerSaveEnabled;
        static MelonPreferences_Entry<int>? _playerSaveSeconds;
        /// <summary>
        /// Starts at -1 so the first run's count always differs from it; a first count of 0 is
        /// recorded without a log line.
        /// </summary>
        static int _lastPlayerCount = -1;
        /// <summary>
        /// Real time at which Update next does work; 0 means the first call runs at once.
        /// </summary>
        static float _nextCheck;
        static float _nextPlayerSave;
        /// <summary>
        /// Identifies the loaded save as its folder path plus its creation ticks; null while no
        /// game is loaded.
        /// </summary>
        static string? _session;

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

        // Settings the autosave buttons can change on a running client.
        public static bool WorldEnabled
        {
            // Before Init runs, every entry is null, so the properties read as disabled and
            // setters do nothing.
            get => _enabled?.Value ?? false;
            set { if (_enabled != null) _enabled.Value = value; }
        }
        public static int WorldMinutes
        {
            // The getter still floors at 1 in case a stored value is below range, e.g. 0 reads as
            // 1 minute; the setter clamps to 1–60.
            get => Math.Max(1, _minutes?.Value ?? 5);
            set { if (_minutes != null) _minutes.Value = Math.Clamp(value, 1, 60); }
        }
        public static bool PlayersEnabled
        {
            get => _playerSaveEnabled?.Value ?? false;
            set { if (_playerSaveEnabled != null) _playerSaveEnabled.Value = value; }
        }
        public static int PlayerSeconds
        {
            // Same pattern with a 10-second floor and a 10–300 setter range, so 5 reads as 10.
            get => Math.Max(10, _playerSaveSeconds?.Value ?? 30);
            set { if (_playerSaveSeconds != null) _playerSaveSeconds.Value = Math.Clamp(value, 10, 300); }
        }

        // Keeps timestamped copies of a player's files whenever they change.
        static readonly string?[] BackupFiles = { "Clothing.json", "Appearance.json", "Inventory.json" };
        /// <summary>
        /// Both maps are keyed by player code: this one holds the file signature of the last
        /// backup, the next one its content hash.
        /// </summary>
        static readonly Dictionary<string, string> _lastBackup = new Dictionary<string, string>();
        static readonly Dictionary<string, string> _lastHash = new Dictionary<string, string>();

        /// <summary>
        /// Copies a client's listed files into
        /// UserData/BiggerLobbies/PlayerBackups/&lt;slot&gt;/&lt;code&gt;/&lt;timestamp&gt;,
        /// skipping when neither the signature nor the content changed; force skips both checks.
        /// Any error is logged as a warning and not rethrown.
        /// </summary>
        internal static void BackUp(string? code, bool force = false)
        {
            try
            {
                string? playersDir = DepartedPlayers.PlayersFolder();
                // A code containing characters that are invalid in file names is rejected before
                // it is joined into a path.
                if (playersDir == null || string.IsNullOrEmpty(code) || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                string src = Path.Combine(playersDir, "Player_" + code);
                if (!Directory.Exists(src)) return;
                // The slot is the name of the folder that holds the players folder, so backups
                // from different saves stay apart.
                string slot = Path.GetFileName(Path.GetDirectoryName(playersDir) ?? "");
                string backups = Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "PlayerBackups", slot, code);
                string signature = "";
                foreach (string f in BackupFiles)
                {
                    var fi = new FileInfo(Path.Combine(src, f));
                    // The signature joins each existing file's name, write time in ticks and
                    // length, a cheap test that avoids reading contents when nothing was touched.
                    if (fi.Exists) signature += f + fi.LastWriteTimeUtc.Ticks + ":" + fi.Length + ";";
                }
                if (signature.Length == 0) return;       // nothing to save
                if (!force && _lastBackup.TryGetValue(code, out var last) && last == signature) return;
                // A save can touch every file for the player whether or not anything
                // about them changed, so hash the content too and only take a copy when
                // the contents actually differ.
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var joined = new System.Text.StringBuilder();
                    foreach (string f in BackupFiles)
                    {
                        string fp = Path.Combine(src, f);
                        joined.Append(f).Append('\n').Append(File.Exists(fp) ? File.ReadAllText(fp) : "").Append('\n');
                    }
                    // Uppercase hex SHA-256 of every file's name and text, with missing files
                    // counted as empty.
                    hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(joined.ToString()))).Replace("-", "");
                    if (!force && _lastHash.TryGetValue(code, out var lastHash) && lastHash == hash) return;
                }
                // Folder named by local time to the second; if that name is taken, -2, -3 and so
                // on are appended until it is free.
                string dir = Path.Combine(backups, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(backups, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n);
                Directory.CreateDirectory(dir);
                foreach (string f in BackupFiles) { string fp = Path.Combine(src, f); if (File.Exists(fp)) File.Copy(fp, Path.Combine(dir, f), true); }
                // Keep the newest 10. Names sort chronologically; n suffixes break ties deterministically.
                string[] all = Directory.GetDirectories(backups);
                // With the n suffix padded, ordinal order of the names is oldest first ("-10" after
                // "-9"), so with 12 folders the first 2 are deleted.
                string[] keys = Array.ConvertAll(all, d => { string n = Path.GetFileName(d); return n.Length > 16 ? n.Substring(0, 16) + n.Substring(16).PadLeft(9, '0') : n; });
                // Sorts the folder paths in step with their keys.
                Array.Sort(keys, all, StringComparer.Ordinal);
                // With 10 or fewer folders the loop doesn't run.
                for (int i = 0; i < all.Length - 10; i++) Directory.Delete(all[i], true);
                // The signature and hash are recorded only after the copy succeeds, so a failed
                // backup is tried again on the next call.
                _lastBackup[code] = signature;
                _lastHash[code] = hash;
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't back up " + code + "'s player files: " + ex.Message); }
        }

        /// <summary>
        /// Writes the text to path.tmp and moves it over the target with Shim.MoveOverwrite; on any
        /// failure the temp file is deleted and the exception is rethrown.
        /// </summary>
        internal static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            try { File.WriteAllText(tmp, text); Shim.MoveOverwrite(tmp, path); }
            catch { try { File.Delete(tmp); } catch { } throw; }
        }

        /// <summary>
        /// True only in the Main scene while FishNet runs as server.
        /// </summary>
        static bool Hosting() => SceneManager.GetActiveScene().name == "Main" && InstanceFinder.IsServer;

        /// <summary>Seconds since the game last saved, whoever saved. Null unless this is
        /// the host in a loaded world.</summary>
        public static float? SecondsSinceLastSave()
        {
            try
            {
                if (!Hosting()) return null;
                var save = Singleton<SaveManager>.Instance;
                // SaveManager keeps this count for every save, not only the ones started here.
                return save == null ? null : save.SecondsSinceLastSave;
            }
            catch { return null; }
        }

        /// <summary>Save the world on demand and say what happened.</summary>
        public static string SaveNow()
        {
            try
            {
                if (!Hosting()) return "Load a save as host to save";
                var save = Singleton<SaveManager>.Instance;
                if (save == null) return "The game isn't ready to save";
                if (save.IsSaving) return "Already saving";
                var sleep = NetworkSingleton<SleepController>.Instance;
                // Refuses during sleep, as Update does, leaving that save to the game.
                if (sleep != null && sleep.IsSleepInProgress) return "Can't save while everyone's sleeping";
                save.Save();
                return "Saved";
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Save now failed: {ex}");
                return "Save failed. See the log";
            }
        }

        public static void Update()
        {
            // Cheap enough to run always: a changed load is how the per-save state gets
            // forgotten, so it clears even while this is off.
            float now = Time.realtimeSinceStartup;
            // Throttles the body to one pass per 5 seconds of real time.
            if (now < _nextCheck) return;
            _nextCheck = now + 5f;
            try
            {
                var load = Singleton<LoadManager>.Instance;
                // With no game loaded, the remote codes and the session are forgotten, so the next
                // load starts fresh.
                if (load == null || !load.IsGameLoaded || load.IsLoading)
                {
                    _remoteCodes.Clear(); _session = null;
                    return;
                }
                string session = load.LoadedGameFolderPath ?? "";
                // The creation date is added inside its own try, so a missing or failing save info
                // leaves the folder path alone.
                try { session += "|" + load.ActiveSaveInfo?.DateCreated.Ticks; } catch { }
                if (session != _session)
                {
                    _session = session;
                    _remoteCodes.Clear();
                    _lastBackup.Clear();    // the next session's files need backing up at least once
                }
                // Session tracking above runs in any scene; saving below needs the Main scene and
                // server role.
                if (SceneManager.GetActiveScene().name != "Main") return;
                if (!InstanceFinder.IsServer) return;
                var save = Singleton<SaveManager>.Instance;
                if (save == null || save.IsSaving) return;
                var sleep = NetworkSingleton<SleepController>.Instance;
                if (sleep != null && sleep.IsSleepInProgress) return;

                // A player leaving is a save.
                if (ClientLeft())
                {
                    BiggerLobbies.Utils.Log.Info("A player left; saving now");
                    save.Save();
                    return;
                }
                // At most one kind of save runs per pass: the leave save, then the world save,
                // then player saves.
                if (TryFullSave(save)) return;
                TrySavePlayers(now);
            }
            catch (Exception ex) { MelonLogger.Error($"Autosave failed: {ex}"); _nextCheck = now + 60f; }
        }

        /// <summary>
        /// Player codes of remote players seen at the previous check; cleared on a session change
        /// so a reload doesn't read as players leaving.
        /// </summary>
        static readonly HashSet<string> _remoteCodes = new HashSet<string>();

        /// <summary>True when a connected client has gone since the previous check.
        /// Saving then captures the whole session while this client and their files
        /// still exist.</summary>
        static bool ClientLeft()
        {
            if (_enabled == null || !_enabled.Value) return false;
            var players = Player.PlayerList;
            if (players == null) return false;
            var codes = new HashSet<string>();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.IsLocalPlayer || string.IsNullOrEmpty(p.PlayerCode)) continue;
                codes.Add(p.PlayerCode);
            }
            bool departed = false;
            // E.g. previous {A, B} and now {A} gives true; a pass where players only arrive gives
            // false.
            foreach (string c in _remoteCodes)
                if (!codes.Contains(c)) { departed = true; break; }
            _remoteCodes.Clear();
            _remoteCodes.UnionWith(codes);
            return departed;
        }

        static bool TryFullSave(SaveManager save)
        {
            if (_enabled == null || !_enabled.Value) return false;
            // E.g. 5 minutes gives 300 s, measured from the game's last save of any kind, so a
            // manual or leave save restarts the wait.
            float cadence = Math.Max(1, _minutes!.Value) * 60f;
            if (save.SecondsSinceLastSave < cadence) return false;
            BiggerLobbies.Utils.Log.Info($"Autosaving (last save {save.SecondsSinceLastSave / 60f:0.0} min ago)");
            save.Save();
            return true;
        }
        static void TrySavePlayers(float now)
        {
            if (_playerSaveEnabled == null || !_playerSaveEnabled.Value) return;
            if (now < _nextPlayerSave) return;
            // The next player save is scheduled before saving, so a failing save is retried after
            // the interval, not every 5 seconds.
            _nextPlayerSave = now + Math.Max(10, _playerSaveSeconds!.Value);
            var pm = Singleton<PlayerManager>.Instance;
            var players = Player.PlayerList;
            if (pm == null || players == null) return;
            int saved = 0;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || player.IsLocalPlayer || string.IsNullOrEmpty(player.PlayerCode)) continue;
                // Clients still loading are skipped here; SavePlayerGuard would skip them anyway.
                if (!player.PlayerLoaded) continue;
                try { pm.SavePlayer(player); saved++; }
                catch (Exception ex) { MelonLogger.Error($"Saving player {player.PlayerCode} failed: {ex}"); }
            }
            // Quiet unless the count changes.
            if (saved != _lastPlayerCount)
            {
                if (saved > 0) BiggerLobbies.Utils.Log.Info($"Saving {saved} connected player(s) every {Math.Max(10, _playerSaveSeconds!.Value)} s");
                _lastPlayerCount = saved;
            }
        }

        [HarmonyPatch(typeof(PlayerManager), "SavePlayer")]
        private static class SavePlayerGuard
        {
            /// <summary>
            /// Returning false skips the game's SavePlayer for a remote client whose data hasn't
            /// loaded; if the guard itself throws, the save is allowed to run.
            /// </summary>
            private static bool Prefix(Player player)
            {
                try
                {
                    if (player == null || player.IsLocalPlayer) return true;
                    // Back up the files as they stand before the save replaces them.
                    if (player.PlayerLoaded)
                    {
                        AutoSave.BackUp(player.PlayerCode);
                        return true;
                    }
                    BiggerLobbies.Utils.Log.Info("Skipped saving " + player.PlayerCode + ": their data hasn't finished loading");
                    return false;
                }
                catch (Exception ex) { MelonLogger.Warning("Save guard failed: " + ex.Message); return true; }
            }
        }

        /// <summary>While a client's data hasn't finished loading, report their saved clothing.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetClothingString))]
        private static class ClothingStringGuard
        {
            /// <summary>
            /// On the server, while a remote client hasn't finished loading, replaces the reported
            /// clothing with the text of their saved Clothing.json, so a save made during loading
            /// keeps what was on disk.
            /// </summary>
            private static void Postfix(Player __instance, ref string __result)
            {
                try
                {
                    if (__instance == null || __instance.IsLocalPlayer || !InstanceFinder.IsServer) return;
                    string code = __instance.PlayerCode;
                    if (__instance.PlayerLoaded) return;
                    string? playersDir = DepartedPlayers.PlayersFolder();
                    if (playersDir == null || string.IsNullOrEmpty(code) || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                    string src = Path.Combine(playersDir, "Player_" + code, "Clothing.json");
                    if (!File.Exists(src)) return;
                    __result = File.ReadAllText(src);
                    BiggerLobbies.Utils.Log.Info("Kept " + code + "'s saved clothing: their data hasn't finished loading");
                }
                catch (Exception ex) { MelonLogger.Warning("Clothing save guard failed: " + ex.Message); }
            }
        }

        /// <summary>Back up a player's files before the game writes them.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.WriteData))]
        private static class WriteDataBackup
        {
            /// <summary>
            /// Runs before the game writes a remote player's data on the server; BackUp's signature
            /// and hash checks mean repeated writes with no change copy nothing.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                try
                {
                    if (__instance == null || __instance.IsLocalPlayer || !InstanceFinder.IsServer) return;
                    AutoSave.BackUp(__instance.PlayerCode);
                }
                catch (Exception ex) { MelonLogger.Warning("Backup before save failed: " + ex.Message); }
            }
        }
    }
}
