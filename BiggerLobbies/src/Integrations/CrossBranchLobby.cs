using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using Steamworks;
using UnityEngine;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Experimental: while hosting, also open extra hidden game lobbies. With the cross-branch switch on, one is opened for
    /// players on the other Steam branch; with large lobbies on, overflow lobbies on this branch are opened for players past
    /// the first 250. The extras are kept in line with the main lobby's data and limits, and its chat is mirrored into them.
    /// </summary>
    [HarmonyPatch]
    public static class CrossBranchLobby
    {
        /// <summary>
        /// True while one of the game's lobby callbacks is being handled here for one of our extra lobbies
        /// </summary>
        public static bool Handling { get; private set; }

        /// <summary>
        /// True while our own CreateLobby call is being made
        /// </summary>
        public static bool Creating { get; private set; }

        // -------------------------------------------------------------- state

        private sealed class Extra
        {
            public ulong Id;
            public string Version = "";
            /// <summary>
            /// Far in the past, so that spacing never holds back the first send.
            /// </summary>
            public float LastReady = -999f;
            public bool ReadyPending;
            public bool Draining;
        }

        /// <summary>
        /// One create we issued, stamped at issue. Several can be alive at once; each one's answer is matched to it either through
        /// its own callback or by reading the call result directly (<see cref="Resolve" />). An abandoned call closes whatever it brings.
        /// </summary>
        private sealed class OurCall
        {
            public SteamAPICall_t Call;
            public string Version = "";
            public float Since;
            public bool Abandoned;
            public bool Done;
            public bool Failed;
            // The call has been polled for its result (see Resolve)
            public bool Polled;
            public ulong Id;
            // How we heard, and how to stop hearing
            public object Watch;
            public Action Unwatch;
        }

        /// <summary>
        /// Copied from the main lobby into each extra on every sync. Index 2 is also the text
        /// SendText sends.
        /// </summary>
        private static readonly string[] Keys =
            { "owner", "host_loading", "ready", "load_tutorial", "max_players", "num_slots" };
        private static readonly List<Extra> _extras = new List<Extra>();
        private static ulong _main;
        private static OurCall _current;
        // Creates we are still waiting to hear about
        private static readonly List<OurCall> _calls = new List<OurCall>();
        // Lobbies we opened and closed again this session
        private static readonly HashSet<ulong> _closed = new HashSet<ulong>();
        // When each member entered the main lobby, to spot those who leave straight away
        private static readonly Dictionary<ulong, float> _enteredAt = new Dictionary<ulong, float>();
        // How long a create call is kept before it is forgotten
        private const float ForgetCallsAfter = 300f;
        // Steam's callback id for LobbyCreated_t, used to read a result directly (ReadResult)
        private const int LobbyCreatedId = 513;
        // One failed Watch that says why
        private static bool _warnedWatch;
        // Gap between a failed create and the next try; see Update
        private const float RetryAfter = 30f;
        private static float _retryAt;
        // How often the extras are brought back into line with the main lobby
        private const float SyncEvery = 1f;
        private static float _nextSync;
        // While above zero, chat sent to the main lobby is not mirrored into the extras
        private static int _noMirror;

        /// <summary>
        /// A sent chat that must not reach the extra lobbies
        /// </summary>
        public static IDisposable NoMirror()
        {
            _noMirror++;
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose() => _noMirror--;
        }

        /// <summary>
        /// True if the lobby is one of our open extra lobbies
        /// </summary>
        public static bool IsExtra(ulong id) => id != 0 && Find(id) != null;

        private static Extra Find(ulong id)
        {
            foreach (var e in _extras)
                if (e.Id == id) return e;

            return null;
        }

        // -------------------------------------------------------------- switches

        private const float QuickLeave = 5;
        private const float FlipWindow = 15;
        // While set, the main lobby accepts the other branch until this time (see WatchJoinGame)
        private static float _flipUntil = -1;
        private static MelonPreferences_Entry<bool> _entry;

        /// <summary>
        /// Whether a lobby for players on the other Steam branch is opened when hosting. Cannot be turned on while large lobbies are on.
        /// </summary>
        public static bool Enabled
        {
            get => _entry?.Value ?? false;
            set
            {
                if (_entry == null) return;
                // Turning the switch on while large lobbies are on is ignored without a message.
                // SetEnabled reports why instead.
                if (value && LobbySize.LargeLobbies) return;
                _entry.Value = value;
                MelonPreferences.Save();
                // Lets Update try a create straight away instead of waiting out an earlier
                // failure.
                _retryAt = 0;
            }
        }

        /// <summary>
        /// Whether an extra lobby is wanted right now: the switch, and large lobbies off
        /// </summary>
        public static bool CrossActive => Enabled && !LobbySize.LargeLobbies;

        /// <summary>
        /// One create in flight, but not so old that we have given up on it
        /// </summary>
        private static bool Pending => _current != null && Time.realtimeSinceStartup - _current.Since < PendingTimeout;

        // A create with no answer after this long is abandoned and tried again
        private const float PendingTimeout = 15;

        // How much room the main lobby is given when the extras hold members
        public static int MainLimitFor(int size) =>
            LobbySize.SteamLimit(_extras.Count == 0 ? size : size - ExtraMembers());

        // How long after a member joins an extra lobby before 'ready' is sent to it
        private const float ReadyDelay = 2;

        // Time between sends of 'ready' on the same lobby
        private const float ReadySpacing = 5;

        // The greatest number of extra lobbies at once
        private const int MaxExtras = 2;

        private static void Log(Func<string> s)
        {
            if (BiggerLobbies.Utils.Log.Verbose) BiggerLobbies.Utils.Log.Info("[diag] [extra lobbies] " + s());
        }

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("CrossBranchLobby", false, "Cross-branch lobby",
                "Experimental. While you host, also open a hidden lobby for players on the other Steam branch (Il2Cpp default or Mono alternate), so both can join your game. Invite them with Invite (other branch) in Host settings. Off while ExperimentalLargeLobbies is on.");

            if (Enabled && LobbySize.LargeLobbies)
                MelonLogger.Warning("CrossBranchLobby is on, but ExperimentalLargeLobbies is too; cross-branch play stays off");
            else if (Enabled)
                MelonLogger.Warning($"CrossBranchLobby is on: players on the other Steam branch ({OtherVersion()}) can join through a second lobby. Experimental.");
        }

        public static string SetEnabled(bool on)
        {
            if (on && LobbySize.LargeLobbies) return "Turn off large lobbies first";

            Enabled = on;
            return on ? $"Players on {OtherVersion()} can join too" : "Only players on your branch can join";
        }

        /// <summary>The game version of the other Steam branch: the alternate one carries " Alternate" at the end</summary>
        public static string OtherVersion()
        {
            string version = Application.version;
            // The two branches differ only by the suffix: "X" maps to "X Alternate" and back.
            return version.EndsWith(" Alternate", StringComparison.OrdinalIgnoreCase)
                ? version.Substring(0, version.Length - " Alternate".Length)
                : version + " Alternate";
        }

        // -------------------------------------------------------------- upkeep

        /// <summary>The versions extra lobbies are wanted for right now</summary>
        private static List<string> Wanted()
        {
            var wanted = new List<string>();

            if (LobbySize.LargeLobbies)
            {
                int over = LobbySize.MaxPlayers - LobbySize.SteamMax;
                // Each extra lobby holds 249 players besides the host, so this rounds the overflow
                // up to whole lobbies, capped at MaxExtras. With MaxPlayers 251 the overflow is 1,
                // giving (1 + 248) / 249 = 1. With MaxPlayers 500 the overflow is 250, giving 498
                // / 249 = 2. At 250 or below, no extra lobby is wanted.
                int count = over <= 0 ? 0 : (over + LobbySize.SteamMax - 2) / (LobbySize.SteamMax - 1);
                for (int i = 0; i < Math.Min(count, MaxExtras); i++)
                    wanted.Add(Application.version);
            }
            else if (Enabled)
            {
                wanted.Add(OtherVersion());
            }

            return wanted;
        }

        public static void Update()
        {
            float now = Time.realtimeSinceStartup;

            // A create unanswered for PendingTimeout is marked abandoned but stays in _calls. If
            // its lobby arrives later, Claim closes it.
            if (_current != null && !Pending)
            {
                AbandonPending();
                _retryAt = now + RetryAfter;
                MelonLogger.Warning("Extra lobby: Steam didn't answer in time; trying again in 30 s");
            }

            if (_calls.Count > 0) Resolve();

            try { EndFlip(now); }
            catch (Exception ex) { Log(() => "ending the Join Game window failed: " + ex.Message); }

            bool hosting = HostLobby.TryGet(out CSteamID main);

            // Extras belong to one main lobby. Losing the host role or changing the main lobby
            // closes them all before anything else is done.
            if (_extras.Count > 0 && (!hosting || main.m_SteamID != _main))
            {
                LeaveAll(!hosting ? "you're not hosting" : "the main lobby changed");
                return;
            }

            if (!hosting)
            {
                // Abandoning means a lobby that arrives after hosting ends is closed by Claim
                // instead of being kept.
                AbandonPending();
                return;
            }

            _main = main.m_SteamID;

            var wanted = Wanted();
            foreach (var e in _extras)
            {
                // Each extra uses up one matching entry. Several overflow lobbies share the same
                // version, so extras beyond the wanted count start draining, and a draining one
                // that is wanted again takes players again.
                int at = wanted.IndexOf(e.Version);
                if (at >= 0)
                {
                    wanted.RemoveAt(at);
                    if (e.Draining)
                    {
                        e.Draining = false;
                        Log(() => $"lobby {e.Id} wanted again");
                    }
                }
                else if (!e.Draining)
                {
                    e.Draining = true;
                    BiggerLobbies.Utils.Log.Info($"Extra lobby {e.Id} no longer needed: it takes no new players and closes once empty");
                }
            }

            // Copied, because Leave removes from _extras.
            foreach (var e in _extras.ToArray())
                if (e.Draining && Others(new CSteamID(e.Id)) == 0)
                    Leave(e, "no longer needed");

            // Only one create is in flight at a time, for the first version still unmatched.
            // Draining extras count toward MaxExtras.
            if (wanted.Count > 0 && !Pending && now >= _retryAt && _extras.Count < MaxExtras)
                Create(main, wanted[0]);

            if (_extras.Count > 0 && now >= _nextSync)
            {
                _nextSync = now + SyncEvery;
                foreach (var e in _extras) Sync(main, e);
                ApplyLimits();
            }
        }

        private static void Create(CSteamID main, string version)
        {
            _main = main.m_SteamID;

            SteamAPICall_t call;
            // Set only for the duration of the synchronous CreateLobby call. The finally clears it
            // even if the call throws.
            Creating = true;
            try
            {
                try
                {
                    // An invisible lobby, so the extra does not show up as a lobby of its own. 250
                    // is the cap each extra is sized for above.
                    call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, LobbySize.SteamMax);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"Extra lobby: couldn't create it: {ex.Message}");
                    call = SteamAPICall_t.Invalid;
                }
            }
            finally
            {
                Creating = false;
            }

            if (call == SteamAPICall_t.Invalid)
            {
                _retryAt = Time.realtimeSinceStartup + RetryAfter;
                return;
            }

            var c = new OurCall { Call = call, Version = version, Since = Time.realtimeSinceStartup };

            try
            {
                // If the CallResult can't be set up, the call is still recorded and Resolve reads
                // its result by polling.
                var watch = CallResult<LobbyCreated_t>.Create((r, ioFailure) => OnResult(c, r, ioFailure));
                watch.Set(call);
                c.Watch = watch;
                c.Unwatch = () => watch.Dispose();
            }
            catch (Exception ex)
            {
                if (!_warnedWatch)
                {
                    _warnedWatch = true;
                    MelonLogger.Warning($"Extra lobby: couldn't watch Steam's answer ({ex.Message}); reading it directly instead");
                }
            }

            _current = c;
            _calls.Add(c);
            Log(() => $"creating an extra lobby ({version}) for main lobby {_main}");
        }

        private static void AbandonPending()
        {
            if (_current == null) return;

            _current.Abandoned = true;
            _current = null;
        }

        private static void OnResult(OurCall c, LobbyCreated_t r, bool ioFailure)
        {
            // The callback and ReadResult can both answer the same call. Whichever comes first
            // wins.
            if (c.Done) return;

            c.Done = true;
            c.Id = r.m_ulSteamIDLobby;
            c.Failed = ioFailure || r.m_eResult != EResult.k_EResultOK || c.Id == 0;
            Log(() => $"create answered: lobby {c.Id}{(c.Failed ? " (failed)" : "")}{(c.Abandoned ? " (abandoned)" : "")}");
        }

        private static void RemoveCall(OurCall c)
        {
            _calls.Remove(c);
            if (_current == c) _current = null;

            try { c.Unwatch?.Invoke(); }
            catch { }

            c.Watch = null;
            c.Unwatch = null;
        }

        /// <summary>
        /// Forgets stale creates and reads the result of any whose call has completed without a callback arriving
        /// </summary>
        private static void Resolve()
        {
            float now = Time.realtimeSinceStartup;

            foreach (var c in _calls.ToArray())
            {
                if (now - c.Since > ForgetCallsAfter)
                {
                    RemoveCall(c);
                    continue;
                }

                if (c.Done || c.Polled) continue;

                try
                {
                    if (!SteamUtils.IsAPICallCompleted(c.Call, out bool failed)) continue;

                    // Set before reading, so a call whose result can't be read or that failed for
                    // another reason is not read again every frame.
                    c.Polled = true;

                    if (failed)
                    {
                        var reason = SteamUtils.GetAPICallFailureReason(c.Call);
                        // Only network failure and Steam gone count as a failed create. Any other
                        // failure reason leaves the call polled but not done, so it waits for its
                        // callback or for ForgetCallsAfter.
                        if (reason == ESteamAPICallFailure.k_ESteamAPICallFailureNetworkFailure ||
                            reason == ESteamAPICallFailure.k_ESteamAPICallFailureSteamGone)
                        {
                            c.Done = true;
                            c.Failed = true;
                        }
                        continue;
                    }

                    ReadResult(c);
                }
                catch (Exception ex)
                {
                    c.Polled = true;
                    Log(() => "couldn't read a create result: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------ host: hidden twin lobby

        private static void MaybeSendReady(Extra e)
        {
            if (!LateJoinFix.Enabled) return;
            // One pending send per extra. Joins during the wait are covered by that same send.
            if (e.ReadyPending) return;

            // Only once the host's world is loaded
            if (Singleton<LoadManager>.Instance == null || !Singleton<LoadManager>.Instance.IsGameLoaded) return;

            e.ReadyPending = true;
            MelonCoroutines.Start(SendReadySoon(e));
        }

        private static IEnumerator SendReadySoon(Extra e)
        {
            float now = Time.realtimeSinceStartup;
            // A send waits at least ReadyDelay after the join and ReadySpacing after the last send
            // on this lobby. For example, with the last send at 100 s and a join at 101 s, the
            // send happens at max(103, 105) = 105 s.
            float sendAt = Math.Max(now + ReadyDelay, e.LastReady + ReadySpacing);

            while (Time.realtimeSinceStartup < sendAt)
                yield return null;

            // Cleared before the checks below, so a later join can schedule a new send even when
            // this one ends early.
            e.ReadyPending = false;

            try
            {
                // The extra may have been closed during the wait.
                if (!_extras.Contains(e))
                    yield break;

                var lobby = new CSteamID(e.Id);
                int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
                int members = 0;

                for (int i = 0; i < n; i++)
                    if (!KickNotice.IsHidden(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID))
                        members++;

                if (members <= 4)
                    yield break;

                e.LastReady = Time.realtimeSinceStartup;

                SteamMatchmaking.SetLobbyData(lobby, "ready", "true");
                SendText(lobby, Keys[2]); // "ready"

                BiggerLobbies.Utils.Log.Info($"Extra lobby {e.Id}: player joined mid-game; sent 'ready' so they can connect");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Extra lobby: 'ready' re-send failed: {ex.Message}");
            }
        }

        private static void SendText(CSteamID lobby, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            byte[] wire = Shim.Bytes(bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++)
                wire[i] = bytes[i];

            // Keeps the mirror postfix from copying this send.
            _noMirror++;
            try { SteamMatchmaking.SendLobbyChatMsg(lobby, wire, wire.Length); }
            finally { _noMirror--; }
        }

        // Sets the member limit of the main lobby and of each extra: every lobby is given room for one more than it holds now,
        // and whatever is left of the overall cap goes to each lobby that is not draining
        public static void ApplyLimits()
        {
            if (_extras.Count == 0) return;
            if (!HostLobby.TryGet(out CSteamID main)) return;

            try
            {
                int cap = LobbySize.MaxPlayers;

                // (lobby, name for the log, draining)
                var all = new List<(CSteamID, string, bool)> { (main, "main", false) };
                foreach (var extra in _extras)
                    all.Add((new CSteamID(extra.Id), extra.Id.ToString(), extra.Draining));

                int[] inUse = new int[all.Count];
                int used = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    inUse[i] = Others(all[i].Item1);
                    used += inUse[i];
                }

                for (int i = 0; i < all.Count; i++)
                {
                    // Others leaves out the local player, so the +1 counts the host back in. A
                    // draining lobby is therefore held at exactly its present size and takes no
                    // one new.
                    int wanted = inUse[i] + 1;
                    // A lobby that is not draining may take the overall cap minus everyone in the
                    // other lobbies. For example, with cap 300, 200 others in the main lobby and
                    // 50 in an extra, the main lobby gets 250 and the extra gets 100.
                    // LobbySize.SteamLimit then clamps this, but never below wanted.
                    int limit = all[i].Item3 ? wanted : cap - (used - inUse[i]);
                    limit = Math.Max(wanted, LobbySize.SteamLimit(limit));

                    SetLimit(all[i].Item1, limit, all[i].Item2);
                }
            }
            catch (Exception ex)
            {
                Log(() => $"limit update failed: {ex.Message}");
            }
        }

        /// <summary>Everyone in a lobby except the local player: the people a limit has to count</summary>
        private static int Others(CSteamID lobby)
        {
            try
            {
                ulong self = SteamUser.GetSteamID().m_SteamID;
                int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
                int count = 0;
                for (int i = 0; i < n; i++)
                    if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID != self)
                        count++;
                return count;
            }
            catch
            {
                return 0;
            }
        }

        private static void SetLimit(CSteamID lobby, int limit, string which)
        {
            // Skips the Steam call when the limit is already right, since this runs on every sync
            // and member change.
            if (SteamMatchmaking.GetLobbyMemberLimit(lobby) == limit)
                return;

            bool ok = SteamMatchmaking.SetLobbyMemberLimit(lobby, limit);
            Log(() => $"{which} lobby limit -> {limit} ({(ok ? "accepted" : "refused")})");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        private static void Main_PlayerEnterOrLeave_Postfix(LobbyChatUpdate_t result)
        {
            if (Handling) return;

            ApplyLimits();

            try { WatchJoinGame(result); }
            catch (Exception ex) { Log(() => "join game fallback failed: " + ex.Message); }
        }

        /// <summary>
        /// A member who leaves the main lobby straight away was probably turned away for being on the other branch: the lobby's
        /// version is switched to theirs for a short while so their next Join Game works, and switched back once that window is over
        /// </summary>
        private static void WatchJoinGame(LobbyChatUpdate_t result)
        {
            if (!CrossActive || !HostLobby.TryGet(out CSteamID main) || result.m_ulSteamIDLobby != main.m_SteamID) return;

            ulong user = result.m_ulSteamIDUserChanged;
            if (user == 0 || user == SteamUser.GetSteamID().m_SteamID) return;

            float now = Time.realtimeSinceStartup;
            uint change = result.m_rgfChatMemberStateChange;

            // Bit 1 of the Steam member state change is "entered". Only the time of entering is
            // recorded here.
            if ((change & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0)
            {
                _enteredAt[user] = now;
                return;
            }

            // This covers "left" (2) and "disconnected" (4). Other changes, and members whose entry
            // was never seen, are ignored.
            if ((change & ((uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft | (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected)) == 0) return;
            if (!_enteredAt.TryGetValue(user, out float enteredAt)) return;

            _enteredAt.Remove(user);
            // Only a leave within QuickLeave of entering counts. Members KickNotice hides are not
            // taken as wrong-branch joins.
            if (now - enteredAt > QuickLeave || KickNotice.IsHidden(user)) return;

            string mine = Application.version;
            // This toggles rather than always switching to the other branch. A quick leaver while
            // the lobby is already switched sends it back to this branch and cancels the window.
            string accepts = SteamMatchmaking.GetLobbyData(main, "version") == mine ? OtherVersion() : mine;
            SteamMatchmaking.SetLobbyData(main, "version", accepts);

            string name = DepartedPlayers.NameOf(user);
            if (accepts != mine)
            {
                // For these 15 s the main lobby advertises the other version only. EndFlip puts it
                // back once the window has passed.
                _flipUntil = now + FlipWindow;
                MelonLogger.Warning($"{name} left your lobby straight away, probably on the other branch. For {FlipWindow:0} s your lobby accepts {accepts}, so their next Join Game works. Players on your branch can't join until then");
            }
            else
            {
                _flipUntil = -1;
                MelonLogger.Warning($"{name} left your lobby straight away, probably on your branch; it accepts {mine} again");
            }
        }

        private static void EndFlip(float now)
        {
            if (_flipUntil < 0 || now < _flipUntil) return;

            // The window ends here even when the version is not put back, so this runs once per
            // window.
            _flipUntil = -1;
            if (CrossBranchTest.Active || !HostLobby.TryGet(out CSteamID main)) return;

            string mine = Application.version;
            if (SteamMatchmaking.GetLobbyData(main, "version") == mine) return;

            SteamMatchmaking.SetLobbyData(main, "version", mine);
            BiggerLobbies.Utils.Log.Info($"Join Game window over: your lobby accepts {mine} again");
        }

        /// <summary>
        /// True if the lobby is one of our extras, one we closed this session, or the answer to a create of ours still waiting
        /// </summary>
        private static bool IsOurs(ulong id, bool enter)
        {
            if (id == 0) return false;
            if (IsExtra(id) || _closed.Contains(id)) return true;   // a twin we opened ourselves, or one from this session we already closed
            return CallFor(id, enter) != null;
        }

        /// <summary>
        /// The create of ours that failed, if any: one already answered as failed, or else the current one while the game itself
        /// has no create of its own going
        /// </summary>
        private static OurCall FailedCall()
        {
            Resolve();

            foreach (var c in _calls)
                if (c.Done && c.Failed) return c;

            var p = _current;
            // A failed answer carries no lobby id. While the game has no create of its own going,
            // the only unanswered create left to blame is our current one.
            return p != null && !p.Done && LobbyDedupePatches.GameCreateSince < 0 ? p : null;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static bool OnLobbyCreated_Prefix(LobbyCreated_t result)
        {
            // Cleared first, so that a value left by an earlier callback never carries into this
            // one.
            Handling = false;

            var id = result.m_ulSteamIDLobby;
            bool failed = result.m_eResult != EResult.k_EResultOK || id == 0;

            // A failed answer is ours only if one of our creates can have failed; a successful one if it names a lobby of ours.
            // Anything else is left to the game
            OurCall failedCall = failed ? FailedCall() : null;
            bool accept = failed ? failedCall != null : IsOurs(id, false);

            // Returning false in these prefixes skips the game's own handler for our lobbies. The
            // Priority.Last postfixes below still run and clear Handling.
            if (!accept) return true;

            Handling = true;

            if (failed)
            {
                // A failed create that was already abandoned is only dropped. It sets no retry
                // time, because Update set one when it abandoned it.
                bool mine = failedCall == _current;
                RemoveCall(failedCall);
                if (!mine) { Log(() => "an abandoned create failed"); return false; }

                _retryAt = Time.realtimeSinceStartup + RetryAfter;

                MelonLogger.Warning($"Extra lobby: Steam couldn't create it ({result.m_eResult}); trying again in 30 s");
                return false;
            }

            Claim(result.m_ulSteamIDLobby);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        private static bool OnLobbyEntered_Prefix(LobbyEnter_t result)
        {
            Handling = false;

            if (!IsOurs(result.m_ulSteamIDLobby, true)) return true;

            Handling = true;
            Claim(result.m_ulSteamIDLobby);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        private static bool PlayerEnterOrLeave_Prefix(LobbyChatUpdate_t result)
        {
            Handling = false;

            Extra extra = Find(result.m_ulSteamIDLobby);
            if (extra == null) return true;

            Handling = true;

            try
            {
                ulong user = result.m_ulSteamIDUserChanged;
                bool joined = (result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0;

                BiggerLobbies.Utils.Log.Info($"Extra lobby {extra.Id}: {DepartedPlayers.NameOf(user)} ({user}) {(joined ? "joined" : "left")}");
                ApplyLimits();

                if (joined) MaybeSendReady(extra);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Extra lobby: couldn't handle a member change: {ex.Message}");
            }

            return false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyChatMessage")]
        private static bool OnLobbyChatMessage_Prefix(LobbyChatMsg_t result)
        {
            // Chat arriving in an extra lobby never reaches the game's handler.
            Handling = IsExtra(result.m_ulSteamIDLobby);
            return !Handling;
        }

        /// <summary>
        /// Last, so that the other postfixes on these methods, such as
        /// Main_PlayerEnterOrLeave_Postfix, still see Handling set while one of our lobbies is
        /// being dealt with.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void OnLobbyCreated_Postfix() => Handling = false;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        private static void OnLobbyEntered_Postfix() => Handling = false;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        private static void PlayerEnterOrLeave_Postfix() => Handling = false;

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyChatMessage")]
        private static void OnLobbyChatMessage_Postfix() => Handling = false;

        /// <summary>Chat sent to the main lobby is sent to every extra lobby too</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamMatchmaking), "SendLobbyChatMsg")]
        private static void SendLobbyChatMsg_Postfix(CSteamID __0, byte[] __1, int __2)
        {
            // Only chat sent to the main lobby is copied. The _noMirror guard also covers the
            // sends in the loop below, which this same postfix sees.
            if (_extras.Count == 0 || _noMirror > 0 || __0.m_SteamID != _main || __1 == null) return;

            _noMirror++;
            try
            {
                foreach (var e in _extras)
                {
                    try { SteamMatchmaking.SendLobbyChatMsg(new CSteamID(e.Id), __1, __2); }
                    catch (Exception ex) { Log(() => $"chat mirror to {e.Id} failed: {ex.Message}"); }
                }
            }
            finally
            {
                _noMirror--;
            }
        }

        /// <summary>
        /// When anything else leaves an extra lobby, it is only dropped from the list. Leaving the
        /// main lobby closes all the extras.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamMatchmaking), "LeaveLobby")]
        private static void LeaveLobby_Prefix(CSteamID __0)
        {
            if (_extras.Count == 0) return;

            Extra extra = Find(__0.m_SteamID);
            if (extra != null)
                _extras.Remove(extra);
            else if (__0.m_SteamID == _main)
                LeaveAll("you left your lobby");
        }

        /// <summary>
        /// Reads a create's result straight from Steam because its callback never arrived: first as the full 16-byte
        /// LobbyCreated_t with the lobby id at offset 8, then packed as 12 bytes with the id at offset 4
        /// </summary>
        private static void ReadResult(OurCall c)
        {
            var wire = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
            try
            {
                // The 16-byte layout is tried first, then the packed 12-byte one. A size Steam
                // does not accept returns false and the next layout is tried. The 16 bytes
                // allocated above fit both.
                foreach (var attempt in new[] { (16, 8), (12, 4) })
                {
                    int size = attempt.Item1, off = attempt.Item2;
                    if (!SteamUtils.GetAPICallResult(c.Call, wire, size, LobbyCreatedId, out bool bIOFailure))
                        continue;

                    c.Done = true;
                    if (bIOFailure) { c.Failed = true; return; }

                    // The result code is the first 4 bytes in both layouts. Only the lobby id's
                    // offset differs.
                    int reason = System.Runtime.InteropServices.Marshal.ReadInt32(wire, 0);
                    c.Id = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(wire, off);
                    c.Failed = reason != (int)EResult.k_EResultOK || c.Id == 0;
                    return;
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(wire);
            }
        }

        /// <summary>
        /// The create of ours a lobby belongs to: one already answered with that id, or else the current one, unless the game has
        /// a create of its own going, the lobby is the game's own, or (on entering) we don't own it
        /// </summary>
        private static OurCall CallFor(ulong id, bool enter)
        {
            Resolve();

            foreach (var c in _calls)
                if (c.Done && !c.Failed && c.Id == id)
                    return c;

            var p = _current;
            if (p == null || p.Done || LobbyDedupePatches.GameCreateSince >= 0) return null;

            try
            {
                var service = HostLobby.Service();

                // The lobby the game itself is in is never one of ours
                if (service != null && service._lobbySteamID.m_SteamID == id) return null;

                // On entering, the current create can only claim a lobby the local user owns. Any
                // other lobby the game enters is left to the game.
                if (enter && SteamMatchmaking.GetLobbyOwner(new CSteamID(id)).m_SteamID != SteamUser.GetSteamID().m_SteamID)
                    return null;
            }
            catch
            {
                return null;
            }

            return p;
        }

        private static void Claim(ulong id)
        {
            if (Find(id) != null || _closed.Contains(id)) return;

            OurCall c = CallFor(id, false);
            if (c == null) return;

            bool mine = c == _current;
            RemoveCall(c);

            if (!mine)
            {
                // The set is emptied whole once it holds more than 64 ids. Older closed lobbies
                // are then no longer recognised as ours.
                if (_closed.Count > 64) _closed.Clear();
                _closed.Add(id);

                try { SteamMatchmaking.LeaveLobby(new CSteamID(id)); } catch { }
                BiggerLobbies.Utils.Log.Info($"Extra lobby {id} arrived after its create was abandoned; closed it");
                return;
            }

            _current = null;

            var extra = new Extra { Id = id, Version = c.Version };
            _extras.Add(extra);
            // Forces a full sync and limit pass on the next Update as well.
            _nextSync = 0;

            try
            {
                if (HostLobby.TryGet(out CSteamID main))
                    Sync(main, extra);

                ApplyLimits();

                BiggerLobbies.Utils.Log.Info(extra.Version == Application.version
                    ? $"Overflow lobby {id} open for players past the first {LobbySize.SteamMax}"
                    : $"Cross-branch lobby {id} open for players on {extra.Version}");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Extra lobby: couldn't set it up: {ex.Message}");
            }
        }

        private static void Sync(CSteamID main, Extra e)
        {
            try
            {
                var lobby = new CSteamID(e.Id);

                // The main lobby's game data, then the extra's own version
                foreach (var key in Keys)
                {
                    // A key missing on the main lobby is copied as empty, so a stale value on the
                    // extra is cleared.
                    string mainValue = SteamMatchmaking.GetLobbyData(main, key) ?? "";
                    if (SteamMatchmaking.GetLobbyData(lobby, key) != mainValue)
                        SteamMatchmaking.SetLobbyData(lobby, key, mainValue);
                }

                if (SteamMatchmaking.GetLobbyData(lobby, "version") != e.Version)
                    SteamMatchmaking.SetLobbyData(lobby, "version", e.Version);
            }
            catch (Exception ex)
            {
                Log(() => $"sync of {e.Id} failed: {ex.Message}");
            }
        }

        private static void Leave(Extra e, string why)
        {
            // Removed before LeaveLobby is called, so LeaveLobby_Prefix no longer finds it and
            // does not treat it as an outside leave.
            _extras.Remove(e);
            if (_closed.Count > 64) _closed.Clear();
            _closed.Add(e.Id);

            try { SteamMatchmaking.LeaveLobby(new CSteamID(e.Id)); }
            catch (Exception ex) { MelonLogger.Warning($"Extra lobby: couldn't leave it: {ex.Message}"); }

            BiggerLobbies.Utils.Log.Info($"Extra lobby {e.Id} closed ({why})");
            ApplyLimits();

            // The main lobby goes back to the limit Steam allows for it once the extras are gone
            if (_extras.Count == 0)
            {
                try { if (HostLobby.TryGet(out CSteamID main)) SteamMatchmaking.SetLobbyMemberLimit(main, LobbySize.SteamLimit(LobbySize.MaxPlayers)); }
                catch { }
            }
        }

        /// <summary>
        /// Closes every extra lobby and drops any create still waiting
        /// </summary>
        private static void LeaveAll(string why)
        {
            AbandonPending();
            _enteredAt.Clear();
            // Copied, because Leave removes from _extras. Leave also re-applies limits after each
            // closing.
            foreach (var e in _extras.ToArray()) Leave(e, why);
            _main = 0;
        }

        // ---------------------------------------------------------- the Host menu

        public static string OpenInvite()
        {
            if (LobbySize.LargeLobbies) return "Other branches are off while large lobbies are on";
            if (!Enabled) return "Turn on Accept other branches first";
            if (!HostLobby.TryGet(out _)) return "Host a save first";

            Extra extra = null;
            foreach (var e in _extras)
                if (!e.Draining && e.Version != Application.version) { extra = e; break; }

            if (extra == null) return "The other-branch lobby isn't open yet. Try again in a moment";

            try
            {
                SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(extra.Id));
                return $"Invite friends on {OtherVersion()}";
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Extra lobby: couldn't open the invite dialog: {ex.Message}");
                return "Couldn't open Steam's invite dialog";
            }
        }

        /// <summary>
        /// With large lobbies on and the main lobby full, opens the invite dialog for an overflow lobby with room instead.
        /// True if the invite was dealt with here
        /// </summary>
        public static bool RedirectInvite()
        {
            try
            {
                if (!LobbySize.LargeLobbies || _extras.Count == 0 || !HostLobby.TryGet(out CSteamID main)) return false;
                // A redirect only happens once the main lobby has reached its limit.
                if (SteamMatchmaking.GetNumLobbyMembers(main) < SteamMatchmaking.GetLobbyMemberLimit(main)) return false;

                foreach (var e in _extras)
                {
                    if (e.Draining || e.Version != Application.version) continue;

                    var lobby = new CSteamID(e.Id);
                    if (SteamMatchmaking.GetNumLobbyMembers(lobby) >= SteamMatchmaking.GetLobbyMemberLimit(lobby)) continue;

                    SteamFriends.ActivateGameOverlayInviteDialog(lobby);
                    BiggerLobbies.Utils.Log.Info($"Main lobby is full: inviting into overflow lobby {e.Id}");
                    return true;
                }

                MelonLogger.Warning("Every lobby is full; nobody else can be invited");
                // Still reported as handled, so the caller does not open an invite into a full
                // lobby.
                return true;
            }
            catch (Exception ex)
            {
                Log(() => "invite redirect failed: " + ex.Message);
                // False on error, so the caller carries on with its own invite.
                return false;
            }
        }

        /// <summary>Members of the extra lobbies: what the main lobby's count does not include once one is open</summary>
        public static int ExtraMembers()
        {
            int count = 0;
            foreach (var e in _extras)
                count += Others(new CSteamID(e.Id));
            return count;
        }

        /// <summary>
        /// What the game should say where it names the other branch
        /// </summary>
        public static string OtherBranchName()
        {
            // The other version ends in "Alternate" exactly when this game is on the default
            // branch.
            return OtherVersion().EndsWith("Alternate", StringComparison.OrdinalIgnoreCase)
                ? "the alternate (Mono) Steam branch"
                : "the default Steam branch";
        }

        public static string StatusLine()
        {
            if (LobbySize.LargeLobbies) return "Off while large lobbies are on";
            if (!Enabled) return "Off. Only players on your branch can join";
            if (!HostLobby.TryGet(out _)) return "Ready. It opens when you host a save";
            if (_extras.Count == 0) return "Opening...";
            if (_flipUntil > 0) return $"Letting a friend in through Join Game: {Math.Max(0, _flipUntil - Time.realtimeSinceStartup):0} s left";

            int n = ExtraMembers();
            return n == 0 ? "Open. Nobody from the other branch yet" : $"Open. {n} from the other branch";
        }

        /// <summary>Large-lobby counterpart of <see cref="StatusLine"/>: total players and the extra lobbies open</summary>
        public static string LargeStatusLine()
        {
            if (!LobbySize.LargeLobbies) return $"Off. Lobby size goes up to {LobbySize.NormalMax}";

            if (!HostLobby.TryGet(out CSteamID main))
                return $"Extra lobbies open when you host with more than {LobbySize.SteamMax} places";

            // The host is taken out of the main lobby's count and added back as +1 below.
            // ExtraMembers already leaves the host out.
            int total = Math.Max(0, SteamMatchmaking.GetNumLobbyMembers(main) - 1) + ExtraMembers();

            int open = 0, closing = 0;
            foreach (var e in _extras)
            {
                if (e.Draining) closing++; else open++;
            }

            string extras = _extras.Count == 0
                ? (LobbySize.MaxPlayers > LobbySize.SteamMax ? "opening an extra lobby..." : "no extra lobby needed")
                : $"{open} extra {(open == 1 ? "lobby" : "lobbies")} open" + (closing > 0 ? $", {closing} closing" : "");

            return $"{total + 1} of {LobbySize.MaxPlayers} players, {extras}";
        }
    }
}
