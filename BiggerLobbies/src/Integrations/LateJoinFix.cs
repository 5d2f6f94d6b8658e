/*
 * When a member enters the lobby while the host's game is loaded, a single coroutine is scheduled;
 * _pending collapses further joins until it runs. After a short delay, and no sooner than
 * MinSpacing after the previous send, it re-sends the "ready" lobby data and message, but only
 * when the lobby has more than four members.
 */
using System;
using System.Collections;
using HarmonyLib;
using MelonLoader;
using Steamworks;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using ScheduleOne.DevUtilities;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    public static class LateJoinFix
    {
        private static MelonPreferences_Entry<bool> _enabled;
        public static bool Enabled => _enabled?.Value ?? true;
        private static bool _pending;
        /// <summary>
        /// Starts far in the past so the first send is held only by FirstDelay.
        /// </summary>
        private static float _lastSend = -999f;
        private const float FirstDelay = 2f;
        private const float MinSpacing = 5f;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("LateJoinEnabled", true,
                "Late join enabled",
                "As host, let players join a game that has already started (re-sends the lobby 'ready' message when someone joins).");
        }

        private static System.Collections.IEnumerator SendReadySoon(SteamLobbyService svc)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Example: now 100 with the last send at 97 gives max(102, 102) = 102; with no earlier
            // send it is also 102.
            float sendAt = Math.Max(now + FirstDelay, _lastSend + MinSpacing);
            while (UnityEngine.Time.realtimeSinceStartup < sendAt) yield return null;
            // Cleared before the checks, so the next join can schedule a send even if this one
            // exits early.
            _pending = false;
            try
            {
                // The host may have left the lobby or lost host status during the wait.
                if (!svc.IsHost || !svc.IsInLobby) yield break;
                // Up to four lobby members the game connects a new player itself; beyond that,
                // re-send "ready" so the player who just joined can connect.
                int members = svc.PlayerCount;        // members, this one included
                if (members <= 4)
                {
                    Log.Info($"Player joined mid-game ({members} in lobby); the game connects them itself");
                    yield break;
                }
                _lastSend = UnityEngine.Time.realtimeSinceStartup;
                svc.SetLobbyData("ready", "true");
                using (CrossBranchLobby.NoMirror()) svc.SendMessage("ready");
                Log.Info("Player joined mid-game; re-sent lobby 'ready' so they can connect");
            }
            catch (Exception e) { MelonLogger.Error($"Late join 'ready' re-send failed: {e}"); }
        }

        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
        private static class PlayerEnterOrLeavePatch
        {
            private static void Postfix(SteamLobbyService __instance, Steamworks.LobbyChatUpdate_t result)
            {
                try
                {
                    if (CrossBranchLobby.Handling) return;
                    if (_enabled == null || !_enabled.Value || !__instance.IsHost) return;
                    // Only the Entered bit counts; leave and disconnect changes are ignored.
                    if ((result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0) return;
                    LoadManager load = Singleton<LoadManager>.Instance;
                    if (load == null || !load.IsGameLoaded) return;     // only once the game is running
                    // Joins during the wait share one send, and PlayerCount is read at send time,
                    // so it covers them too.
                    if (_pending) return;
                    _pending = true;
                    MelonCoroutines.Start(SendReadySoon(__instance));
                }
                catch (Exception e) { MelonLogger.Error($"Late join check failed: {e}"); }
            }
        }
    }
}
