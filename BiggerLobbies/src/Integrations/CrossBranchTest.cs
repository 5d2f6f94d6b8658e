/*
 * Reads a key name from preferences once in Init, after which Update polls that key and each press
 * calls Toggle, which writes the "version" field of the hosted Steam lobby and re-reads it to
 * confirm. _advertisingOther changes only when Steam reports the new value back, and the
 * OnLobbyCreated postfix clears it whenever a new lobby appears, so Active reflects the lobby
 * currently hosted.
 */
using HarmonyLib;
using MelonLoader;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using ScheduleOne.Networking;

namespace BiggerLobbies.Integrations
{
    // Debug only: while hosting, the key named in DebugCrossBranchKey (an InputSystem key name)
    // switches the lobby's advertised game version between this install's and the other Steam
    // branch's (this version with or without Suffix), so a player on the other branch can join.
    // Press again to switch back. Off unless a key is set.
    [HarmonyPatch]
    public static class CrossBranchTest
    {
        private const string Suffix = " Alternate";
        private static MelonPreferences_Entry<string> _keyEntry;
        /// <summary>
        /// Key.None means the test is off; Update returns at once and Toggle is never reached.
        /// </summary>
        private static Key _key = Key.None;

        private static bool _advertisingOther;

        public static bool Active => _advertisingOther;

        public static void Init(MelonPreferences_Category cat)
        {
            _keyEntry = cat.CreateEntry("DebugCrossBranchKey", "",
                "Debug: cross-branch join key",
                "Testing only. A key name (for example F8). While you host, it switches the lobby's game version between yours and the other Steam branch's, so a friend on the other branch can join. Leave empty to turn it off.");
            string name = _keyEntry.Value?.Trim() ?? "";
            if (name.Length == 0) return;
            // Parsing ignores case, so "f8" gives Key.F8; the IsDefined check also rejects numeric
            // text that parses to a value outside the enum.
            if (System.Enum.TryParse(name, true, out _key) && _key != Key.None && System.Enum.IsDefined(typeof(Key), _key))
                MelonLogger.Warning($"DebugCrossBranchKey is {_key}: while hosting, {_key} lets players on the other Steam branch ({OtherVersion()}) join. Testing only.");
            else
            {
                MelonLogger.Warning($"DebugCrossBranchKey '{name}' isn't a key name; cross-branch test is off");
                _key = Key.None;
            }
        }

        /// <summary>
        /// Adds or strips Suffix, ignoring case: a version "X" gives "X Alternate", and "X
        /// Alternate" gives "X", so each press flips between the two branches.
        /// </summary>
        private static string OtherVersion()
        {
            string v = Application.version;
            return v.EndsWith(Suffix, System.StringComparison.OrdinalIgnoreCase)
                ? v.Substring(0, v.Length - Suffix.Length) : v + Suffix;
        }

        public static void Update()
        {
            if (_key == Key.None) return;
            Keyboard kb = Keyboard.current;
            // wasPressedThisFrame fires once per press, so holding the key doesn't toggle on every
            // frame.
            if (kb == null || !kb[_key].wasPressedThisFrame) return;
            Toggle();
        }

        private static void Toggle()
        {
            if (!HostLobby.TryGet(out CSteamID sid))
            {
                MelonLogger.Warning("Cross-branch test: you aren't hosting a Steam lobby, nothing to switch");
                return;
            }
            bool on = !_advertisingOther;
            string to = on ? OtherVersion() : Application.version;
            // Both the return value and the re-read must match; if either fails, _advertisingOther
            // stays as it was and the next press asks for the same change again.
            bool ok = SteamMatchmaking.SetLobbyData(sid, "version", to);
            string actual = SteamMatchmaking.GetLobbyData(sid, "version");
            if (!ok || actual != to)
            {
                MelonLogger.Warning($"Cross-branch test: Steam didn't take the change (asked for '{to}', lobby says '{actual}')");
                return;
            }
            _advertisingOther = on;
            MelonLogger.Warning(on
                ? $"Cross-branch test ON: lobby version is '{to}'. Only players on the OTHER branch can join now. Press {_key} again once they're in."
                : $"Cross-branch test OFF: lobby version is back to '{to}'. Players on your branch can join again.");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void OnLobbyCreated_Postfix()
        {
            // A new lobby advertises our own version again; lobbies created during cross-branch
            // handling are skipped.
            if (CrossBranchLobby.Handling) return;
            if (!_advertisingOther) return;
            _advertisingOther = false;
            MelonLogger.Warning("Cross-branch test: new lobby, back to your own version");
        }
    }
}
