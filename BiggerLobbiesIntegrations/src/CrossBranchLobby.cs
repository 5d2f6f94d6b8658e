/*
 * Runs extra Steam lobbies beside the one the game hosts: one tagged with the other branch's
 * version, or, with large lobbies on, overflow lobbies of our own version. Each frame, Update
 * compares the lobbies wanted with those held, starts at most one create, drains lobbies no longer
 * wanted, and copies selected data from the main lobby every second. A create's answer can arrive
 * through a CallResult watch, direct polling, or the game's own callbacks; Harmony prefixes catch
 * those callbacks and hand our lobbies to Claim. Member caps are shared across all lobbies, and
 * main-lobby chat is mirrored into the extras.
 */
using BiggerLobbies.Integrations;
using BiggerLobbies.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using MelonLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Let players on the other Steam branch join a Schedule One game.
    ///
    /// While you host, this opens a second lobby carrying the other branch's version string
    /// and keeps its data in step with the main lobby, so players on that branch can find
    /// and join it. With large lobbies on, it opens overflow lobbies of your own version
    /// instead, for players past Steam's limit of 250.
    /// </summary>
    [HarmonyPatch]
    public static class CrossBranchLobby
    {
        /// <summary>
        /// Backs Enabled. It stays null until Init runs, so before then Enabled reads false and
        /// setting it does nothing.
        /// </summary>
        static MelonLoader.MelonPreferences_Entry<bool> _entry;

        // Our own creates are matched through Steam's call results rather than the service's
        // own callbacks.
        const float PendingTimeout = 15f;
        /// <summary>
        /// Wait after a create times out, fails or returns an invalid handle, before Update may try
        /// again. The log messages state the same 30 s in their text.
        /// </summary>
        const float RetryAfter = 30f;
        /// <summary>
        /// Interval between the data sync and cap update that Update runs over all extra lobbies.
        /// </summary>
        const float SyncEvery = 1f;
        /// <summary>
        /// SendReadySoon sends no earlier than this many seconds after a join.
        /// </summary>
        const float ReadyDelay = 2f;
        /// <summary>
        /// Minimum gap between two "ready" sends in the same lobby, measured from LastReady.
        /// </summary>
        const float ReadySpacing = 5f;
        /// <summary>
        /// Upper bound both on the overflow copies Wanted asks for and on how many lobbies Update
        /// lets exist, draining ones included.
        /// </summary>
        const int MaxExtras = 2;
        /// <summary>
        /// A main-lobby member who leaves within this many seconds of entering makes WatchJoinGame
        /// flip the lobby's version.
        /// </summary>
        const float QuickLeave = 5f;
        /// <summary>
        /// How long a flipped version stays before EndFlip puts our own back.
        /// </summary>
        const float FlipWindow = 15f;

        /// <summary>
        /// One extra lobby we hold. Version is what Sync writes to its "version" key; Draining
        /// means it takes nobody new and is left once empty; ReadyPending and LastReady pace the
        /// "ready" re-sends.
        /// </summary>
        class Extra
        {
            public ulong Id;
            public string Version = "";
            public bool Draining;
            public bool ReadyPending;
            /// <summary>
            /// Far in the past, so the first send is held only by ReadyDelay: Max(now + 2, -999 +
            /// 5) is now + 2.
            /// </summary>
            public float LastReady = -999f;
        }

        /// <summary>
        /// One CreateLobby request. Since drives the timeout and the forgetting; Done, Failed and
        /// Id hold whichever answer arrives first; Polled stops Resolve reading it twice; Watch
        /// keeps the CallResult alive until Unwatch disposes it.
        /// </summary>
        class OurCall
        {
            public SteamAPICall_t Call;
            public string Version = "";
            public float Since;
            public bool Abandoned, Done, Failed, Polled;
            public ulong Id;
            public object Watch;
            public Action Unwatch;
        }

        /// <summary>
        /// Lobbies we hold, in creation order. Update, Sync, ApplyLimits and the invite code all
        /// walk this list.
        /// </summary>
        static readonly List<Extra> _extras = new List<Extra>();
        /// <summary>
        /// Creates not yet claimed, consumed as failed, or older than ForgetCallsAfter. Abandoned
        /// calls stay here so a late success can still be recognised and closed.
        /// </summary>
        static readonly List<OurCall> _calls = new List<OurCall>();
        /// <summary>
        /// Ids of lobbies we left. IsOurs counts them as ours so late callbacks for them never
        /// reach the game. The set is bounded by clearing it whenever it grows past 64.
        /// </summary>
        static readonly HashSet<ulong> _closed = new HashSet<ulong>();

        /// <summary>
        /// Steam id of the hosted lobby the extras belong to. Update uses it to spot a change of
        /// host lobby, and the chat mirror to pick which messages to copy. LeaveAll resets it to
        /// zero.
        /// </summary>
        static ulong _main;
        // Most recent unclaimed create we made. Older calls stay listed until Steam answers
        // them, but no longer count as our current one.
        static OurCall _current;
        /// <summary>
        /// Resolve drops any call still listed after this many seconds, answered or not.
        /// </summary>
        const float ForgetCallsAfter = 300f;
        /// <summary>
        /// Passed as the expected callback id when ReadResult asks Steam for a create's result
        /// directly.
        /// </summary>
        const int LobbyCreatedId = 513;
        /// <summary>
        /// Keeps the watch-failure warning to one log line per session.
        /// </summary>
        static bool _warnedWatch;
        /// <summary>
        /// Earliest time Update may start another create. The Enabled setter zeroes it so a change
        /// acts on the next Update.
        /// </summary>
        static float _retryAt;
        static float _nextSync;

        /// <summary>
        /// True from the point one of our prefixes takes a SteamLobbyService callback for our own
        /// lobby until the Last-priority postfix clears it. Main_PlayerEnterOrLeave_Postfix reads
        /// it to ignore events in extra lobbies.
        /// </summary>
        public static bool Handling { get; private set; }

        /// <summary>
        /// True only for the duration of our own SteamMatchmaking.CreateLobby call.
        /// </summary>
        public static bool Creating { get; private set; }

        /// <summary>
        /// The setter will not switch on while large lobbies are on. It saves preferences on every
        /// accepted change.
        /// </summary>
        public static bool Enabled
        {
            get => _entry?.Value ?? false;
            set
            {
                if (_entry == null) return;
                if (value && LobbySize.LargeLobbies) return;
                _entry.Value = value;
                MelonPreferences.Save();
                _retryAt = 0f;
            }
        }

        /// <summary>
        /// Cross-branch mode needs both the setting and large lobbies off; the two modes never run
        /// together.
        /// </summary>
        public static bool CrossActive => Enabled && !LobbySize.LargeLobbies;

        /// <summary>
        /// A current create older than PendingTimeout no longer counts as pending. Update then
        /// abandons it and schedules a retry.
        /// </summary>
        static bool Pending => _current != null
            && Time.realtimeSinceStartup - _current.Since < PendingTimeout;

        /// <summary>
        /// Takes a delegate so the message is only built when verbose logging is on.
        /// </summary>
        static void Log(Func<string> s)
        {
            if (Utils.Log.Verbose) Utils.Log.Info($"[diag] [extra lobbies] {s()}");
        }

        /// <summary>
        /// Must run before the rest of the class; until it does, _entry is null and the feature
        /// reads as off.
        /// </summary>
        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("CrossBranchLobby", false,
                "Cross-branch lobby",
                "Experimental. While you host, also open a hidden lobby for players on the " +
                "other Steam branch (Il2Cpp default or Mono alternate), so both can join your " +
                "game. Invite them with Invite (other branch) in Host settings. Off while " +
                "ExperimentalLargeLobbies is on.");
            if (Enabled && LobbySize.LargeLobbies)
                MelonLogger.Warning("CrossBranchLobby is on, but ExperimentalLargeLobbies is too; cross-branch play stays off");
            else if (Enabled)
                MelonLogger.Warning($"CrossBranchLobby is on: players on the other Steam branch ({OtherVersion()}) can join through a second lobby. Experimental.");
        }

        /// <summary>
        /// Repeats the large-lobby check so the caller gets a reason to show, rather than the
        /// setter silently ignoring the request.
        /// </summary>
        public static string SetEnabled(bool on)
        {
            if (on && LobbySize.LargeLobbies) return "Turn off large lobbies first";
            Enabled = on;
            return on ? $"Players on {OtherVersion()} can join too" : "Only players on your branch can join";
        }

        /// <summary>
        /// Toggles the suffix: "X" gives "X Alternate" and "X Alternate" gives "X". The check
        /// ignores case, so a lower-case suffix is stripped too.
        /// </summary>
        public static string OtherVersion()
        {
            string v = Application.version;
            return v.EndsWith(" Alternate", StringComparison.OrdinalIgnoreCase)
                ? v.Substring(0, v.Length - " Alternate".Length)
                : v + " Alternate";
        }

        /// <summary>
        /// Counting scope: while _noMirror is above zero the SendLobbyChatMsg postfix copies
        /// nothing. Nested scopes stack, and each Dispose undoes one increment.
        /// </summary>
        class Scope : IDisposable { public void Dispose() => _noMirror--; }
        static int _noMirror;
        public static IDisposable NoMirror() { _noMirror++; return new Scope(); }

        /// <summary>
        /// A zero id never matches, even if some Extra still held a zero Id.
        /// </summary>
        public static bool IsExtra(ulong id)
        {
            if (id == 0) return false;
            return Find(id) != null;
        }

        static Extra Find(ulong id)
        {
            foreach (var e in _extras)
                if (e.Id == id) return e;
            return null;
        }

        /// <summary>How many other lobbies we want and of which version: overflow copies of
        /// our own version with large lobbies on, else one of the other branch's.</summary>
        static List<string> Wanted()
        {
            // Each overflow lobby has room for SteamMax - 1 other players, because we occupy one
            // slot, so copies is need divided by that, rounded up. If SteamMax is 250 and
            // MaxPlayers is 500: need 250, copies (250 + 248) / 249 = 2. With MaxPlayers 300: need
            // 50, copies (50 + 248) / 249 = 1.
            var wanted = new List<string>();
            if (LobbySize.LargeLobbies)
            {
                int need = LobbySize.MaxPlayers - LobbySize.SteamMax;
                int copies = need <= 0 ? 0 : (need + LobbySize.SteamMax - 2) / (LobbySize.SteamMax - 1);
                for (int i = 0; i < Math.Min(copies, MaxExtras); i++)
                    wanted.Add(Application.version);
            }
            else if (Enabled)
            {
                wanted.Add(OtherVersion());
            }
            return wanted;
        }

        /// <summary>
        /// Step order matters: time out a stale create, read answered calls, end any version flip,
        /// drop extras tied to a lost main lobby, then match, drain, create and sync.
        /// </summary>
        public static void Update()
        {
            float now = Time.realtimeSinceStartup;
            // The timed-out call stays in _calls, so if Steam answers later, Claim recognises the
            // lobby and leaves it.
            if (_current != null && !Pending)
            {
                AbandonPending();
                _retryAt = now + RetryAfter;
                MelonLogger.Warning("Extra lobby: Steam didn't answer in time; trying again in 30 s");
            }
            if (_calls.Count > 0) Resolve();
            try { EndFlip(now); }
            catch (Exception e) { Log(() => $"ending the Join Game window failed: {e.Message}"); }

            bool hosting = HostLobby.TryGet(out var main);
            // Extras belong to one main lobby. If we stopped hosting or the hosted lobby changed,
            // close them all and skip the rest of this frame.
            if (_extras.Count > 0
                && (!hosting || main.m_SteamID != _main))
            {
                LeaveAll(!hosting ? "you're not hosting" : "the main lobby changed");
                return;
            }
            if (!hosting)
            {
                AbandonPending();
                return;
            }
            _main = main.m_SteamID;

            // Each held lobby consumes one matching entry of wanted; whatever entries remain are
            // lobbies still to create. A cross-branch lobby held when large lobbies are switched
            // on finds no match and is set draining.
            var wanted = Wanted();
            foreach (var e in _extras)
            {
                int i = wanted.IndexOf(e.Version);
                if (i >= 0)
                {
                    wanted.RemoveAt(i);
                    if (e.Draining)
                    {
                        e.Draining = false;
                        Log(() => $"lobby {e.Id} wanted again");
                    }
                }
                // Wrong version for what we need now: take no new players and close once empty.
                else if (!e.Draining)
                {
                    e.Draining = true;
                    Utils.Log.Info($"Extra lobby {e.Id} no longer needed: it takes no new players and closes once empty");
                }
            }
            // Close draining lobbies once empty.
            foreach (var e in _extras.ToArray())
                if (e.Draining && Others(new CSteamID(e.Id)) == 0) Leave(e, "no longer needed");

            // One create at a time.
            if (wanted.Count > 0 && !Pending && now >= _retryAt && _extras.Count < MaxExtras)
                Create(main, wanted[0]);

            // Runs only while extras exist. Claim zeroes _nextSync, so a new lobby is synced on
            // the very next frame.
            if (_extras.Count > 0 && now >= _nextSync)
            {
                _nextSync = now + SyncEvery;
                foreach (var e in _extras) Sync(main, e);
                ApplyLimits();
            }
        }

        /// <summary>
        /// Starts one invisible lobby create. The result arrives later through the watch, through
        /// Resolve's polling, or through the game's OnLobbyCreated callback.
        /// </summary>
        static void Create(CSteamID main, string version)
        {
            _main = main.m_SteamID;
            Creating = true;
            SteamAPICall_t call;
            try
            {
                // Invisible, so the lobby is reachable only through the invite dialog or the Join
                // Game path, not through searches.
                call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, LobbySize.SteamMax);
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Extra lobby: couldn't create it: {e.Message}");
                call = SteamAPICall_t.Invalid;
            }
            finally { Creating = false; }

            // No handle means no answer will ever come, so nothing is tracked; only a retry is
            // scheduled.
            if (call == SteamAPICall_t.Invalid)
            {
                _retryAt = Time.realtimeSinceStartup + RetryAfter;
                return;
            }
            var c = new OurCall { Call = call, Version = version, Since = Time.realtimeSinceStartup };
            try
            {
                // The closure captures c, so whichever create this is, OnResult fills in its own
                // call record.
                var watch = CallResult<LobbyCreated_t>.Create(
                    (Action<LobbyCreated_t, bool>)((r, f) => OnResult(c, r, f)));
                watch.Set(call);
                c.Watch = watch;
                c.Unwatch = () => watch.Dispose();
            }
            catch (Exception e)
            {
                if (!_warnedWatch)
                {
                    _warnedWatch = true;
                    MelonLogger.Warning($"Extra lobby: couldn't watch Steam's answer ({e.Message}); reading it directly instead");
                }
            }
            // Create is reached only when nothing is pending, so this replaces either nothing or a
            // call already abandoned.
            _current = c;
            _calls.Add(c);
            Log(() => $"creating an extra lobby ({version}) for main lobby {_main}");
        }

        /// <summary>
        /// Marks the call but leaves it in _calls. A late success can then still be matched and
        /// closed instead of left open.
        /// </summary>
        static void AbandonPending()
        {
            if (_current == null) return;
            _current.Abandoned = true;
            _current = null;
        }

        /// <summary>
        /// The first answer wins; later answers for the same call are ignored. A create counts as
        /// failed on an I/O failure, a non-OK result, or a zero lobby id.
        /// </summary>
        static void OnResult(OurCall c, LobbyCreated_t r, bool ioFailure)
        {
            if (c.Done) return;
            c.Done = true;
            c.Id = r.m_ulSteamIDLobby;
            c.Failed = ioFailure || r.m_eResult != EResult.k_EResultOK || c.Id == 0;
            Log(() => $"create answered: lobby {c.Id}{(c.Failed ? " (failed)" : "")}{(c.Abandoned ? " (abandoned)" : "")}");
        }

        /// <summary>
        /// Disposes the watch and ignores any error doing so. If the call was current, nothing is
        /// current afterwards.
        /// </summary>
        static void RemoveCall(OurCall c)
        {
            _calls.Remove(c);
            if (_current == c) _current = null;
            try { c.Unwatch?.Invoke(); } catch { }
            c.Watch = null;
            c.Unwatch = null;
        }

        /// <summary>
        /// Polls Steam for every listed call the watch has not answered, so creates still resolve
        /// when the CallResult could not be set up.
        /// </summary>
        static void Resolve()
        {
            float now = Time.realtimeSinceStartup;
            foreach (var c in _calls.ToArray())
            {
                // Calls older than ForgetCallsAfter are dropped whatever their state, which also
                // bounds how long _calls can grow.
                if (now - c.Since > ForgetCallsAfter) { RemoveCall(c); continue; }
                if (c.Done || c.Polled) continue;
                try
                {
                    if (!SteamUtils.IsAPICallCompleted(c.Call, out bool failed))
                        continue;
                    c.Polled = true;
                    if (failed)
                    {
                        var why = SteamUtils.GetAPICallFailureReason(c.Call);
                        // Steam gone or the network failed: this call won't answer.
                        if (why == ESteamAPICallFailure.k_ESteamAPICallFailureNetworkFailure
                            || why == ESteamAPICallFailure.k_ESteamAPICallFailureSteamGone)
                        { c.Done = true; c.Failed = true; }
                        continue;
                    }
                    ReadResult(c);
                }
                catch (Exception e)
                {
                    // An exception also marks the call Polled, so a call that throws is not
                    // retried every frame.
                    c.Polled = true;
                    Log(() => $"couldn't read a create result: {e.Message}");
                }
            }
        }

        // Two layouts of the create result, tried in order.
        static void ReadResult(OurCall c)
        {
            // The buffer is sized for the larger of the two layouts.
            IntPtr buf = Marshal.AllocHGlobal(16);
            try
            {
                // In both layouts the result code is at offset 0; the lobby id is at offset 8 in
                // the 16-byte layout and at offset 4 in the 12-byte one. The first layout Steam
                // accepts is used.
                foreach (var (size, idOff) in new[] { (16, 8), (12, 4) })
                {
                    if (!SteamUtils.GetAPICallResult(c.Call, buf, size, LobbyCreatedId, out bool failed))
                        continue;
                    c.Done = true;
                    if (failed) { c.Failed = true; return; }
                    int result = Marshal.ReadInt32(buf, 0);
                    c.Id = (ulong)Marshal.ReadInt64(buf, idOff);
                    // A zero id counts as a failure even when the result is OK.
                    c.Failed = result != (int)EResult.k_EResultOK || c.Id == 0;
                    return;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // ---------- outgoing patches ----------

        static OurCall CallFor(ulong id, bool enter)
        {
            // Resolves first so any polled answers count. A call already answered with this id
            // wins. Otherwise an unanswered current create is assumed to be the source, but not
            // while the game has a create of its own in flight, not for the game's own lobby, and,
            // on entry, not for a lobby someone else owns.
            Resolve();
            foreach (var c in _calls)
                if (c.Done && !c.Failed && c.Id == id) return c;
            if (_current == null || _current.Done || LobbyDedupePatches.GameCreateSince >= 0) return null;
            // Still unanswered: a new lobby that isn't the game's own (and, on entry, one we
            // own) is taken to be our pending create.
            try
            {
                var svc = HostLobby.Service();
                if (svc != null && svc._lobbySteamID.m_SteamID == id) return null;
                if (enter && SteamMatchmaking.GetLobbyOwner(new CSteamID(id)).m_SteamID != SteamUser.GetSteamID().m_SteamID)
                    return null;
            }
            catch { return null; }
            return _current;
        }

        /// <summary>
        /// Ids we already hold or have closed are skipped. Because of that, the created and entered
        /// callbacks for one lobby claim it only once.
        /// </summary>
        static void Claim(ulong id)
        {
            if (Find(id) != null || _closed.Contains(id)) return;
            var c = CallFor(id, false);
            if (c == null) return;
            bool current = (c == _current);
            RemoveCall(c);
            // This call is not current, meaning it was abandoned. Leave the lobby and remember the
            // id so its later callbacks are still swallowed.
            if (!current)
            {
                // An abandoned attempt that worked after all: close it instead of orphaning it.
                if (_closed.Count > 64) _closed.Clear();
                _closed.Add(id);
                try { SteamMatchmaking.LeaveLobby(new CSteamID(id)); } catch { }
                Utils.Log.Info($"Extra lobby {id} arrived after its create was abandoned; closed it");
                return;
            }
            // The claimed lobby becomes an Extra with the version its create asked for. It is
            // synced and capped at once instead of waiting for the next interval.
            _current = null;
            var e = new Extra { Id = id, Version = c.Version };
            _extras.Add(e);
            _nextSync = 0f;
            try
            {
                if (HostLobby.TryGet(out var main)) Sync(main, e);
                ApplyLimits();
                Utils.Log.Info(c.Version == Application.version
                    ? $"Overflow lobby {id} open for players past the first {LobbySize.SteamMax}"
                    : $"Cross-branch lobby {id} open for players on {c.Version}");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Extra lobby: couldn't set it up: {ex.Message}");
            }
        }

        /// <summary>
        /// Keys copied from the main lobby to every extra. "version" is left out because each extra
        /// carries its own.
        /// </summary>
        static readonly string[] Keys = { "owner", "host_loading", "ready", "load_tutorial", "max_players", "num_slots" };

        /// <summary>
        /// Writes only values that differ, so a steady state costs reads but no writes. A key
        /// missing on the main lobby is copied as an empty string. Errors are logged and the sync
        /// carries on next interval.
        /// </summary>
        static void Sync(CSteamID main, Extra e)
        {
            try
            {
                var lobby = new CSteamID(e.Id);
                foreach (string key in Keys)
                {
                    string mainValue = SteamMatchmaking.GetLobbyData(main, key) ?? "";
                    if (SteamMatchmaking.GetLobbyData(lobby, key) != mainValue)
                        SteamMatchmaking.SetLobbyData(lobby, key, mainValue);
                }
                // Its own version: that is what this lobby is for.
                if (SteamMatchmaking.GetLobbyData(lobby, "version") != e.Version)
                    SteamMatchmaking.SetLobbyData(lobby, "version", e.Version);
            }
            catch (Exception ex) { Log(() => $"sync of {e.Id} failed: {ex.Message}"); }
        }

        /// <summary>
        /// Removing the lobby before calling LeaveLobby means LeaveLobby_Prefix finds nothing to
        /// drop for it. Recording it in _closed keeps its late callbacks away from the game.
        /// </summary>
        static void Leave(Extra e, string why)
        {
            _extras.Remove(e);
            if (_closed.Count > 64) _closed.Clear();
            _closed.Add(e.Id);
            try { SteamMatchmaking.LeaveLobby(new CSteamID(e.Id)); }
            catch (Exception ex) { MelonLogger.Warning($"Extra lobby: couldn't leave it: {ex.Message}"); }
            Utils.Log.Info($"Extra lobby {e.Id} closed ({why})");
            ApplyLimits();
            // ApplyLimits returns early once no extras remain, so the main cap is restored here
            // directly from MaxPlayers.
            if (_extras.Count == 0)
            {
                try
                {
                    if (HostLobby.TryGet(out var main))
                        SteamMatchmaking.SetLobbyMemberLimit(main, LobbySize.SteamLimit(LobbySize.MaxPlayers));
                }
                catch { }
            }
        }

        /// <summary>
        /// Also forgets the quick-leave timestamps, which belong to the old main lobby. Zeroing
        /// _main stops the chat mirror and LeaveLobby_Prefix from matching the old lobby.
        /// </summary>
        static void LeaveAll(string why)
        {
            AbandonPending();
            _enteredAt.Clear();
            foreach (var e in _extras.ToArray()) Leave(e, why);
            _main = 0;
        }

        // ---------- invites ----------

        /// <summary>Open Steam's own invite dialog for the other-branch lobby.</summary>
        public static string OpenInvite()
        {
            // Checks run in order, and the first failing one supplies the message shown to the
            // host.
            if (LobbySize.LargeLobbies) return "Other branches are off while large lobbies are on";
            if (!Enabled) return "Turn on Accept other branches first";
            if (!HostLobby.TryGet(out _)) return "Host a save first";
            Extra target = null;
            // Overflow lobbies carry our own version, so only a non-draining cross-branch lobby
            // can be the target.
            foreach (var e in _extras)
                if (!e.Draining && e.Version != Application.version) { target = e; break; }
            if (target == null) return "The other-branch lobby isn't open yet. Try again in a moment";
            try
            {
                SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(target.Id));
                return $"Invite friends on {OtherVersion()}";
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Extra lobby: couldn't open the invite dialog: {e.Message}");
                return "Couldn't open Steam's invite dialog";
            }
        }

        /// <summary>With large lobbies on and the main lobby full, open Steam's invite dialog
        /// for an overflow lobby that still has room. Returns whether the invite was handled
        /// here.</summary>
        public static bool RedirectInvite()
        {
            try
            {
                // Returning false lets the caller fall back to its normal invite; while the main
                // lobby still has room, that is the main lobby.
                if (!LobbySize.LargeLobbies || _extras.Count == 0) return false;
                if (!HostLobby.TryGet(out var main)) return false;
                if (SteamMatchmaking.GetNumLobbyMembers(main) < SteamMatchmaking.GetLobbyMemberLimit(main)) return false;
                foreach (var e in _extras)
                {
                    if (e.Draining || e.Version != Application.version) continue;
                    var lobby = new CSteamID(e.Id);
                    if (SteamMatchmaking.GetNumLobbyMembers(lobby) >= SteamMatchmaking.GetLobbyMemberLimit(lobby)) continue;
                    SteamFriends.ActivateGameOverlayInviteDialog(lobby);
                    Utils.Log.Info($"Main lobby is full: inviting into overflow lobby {e.Id}");
                    return true;
                }
                MelonLogger.Warning("Every lobby is full; nobody else can be invited");
                // Returns true even when every lobby is full, so the caller opens no dialog at
                // all.
                return true;
            }
            catch (Exception e) { Log(() => $"invite redirect failed: {e.Message}"); return false; }
        }

        /// <summary>
        /// Counts members other than the local user. Any error counts as zero, so an unreadable
        /// draining lobby is treated as empty and closed by Update.
        /// </summary>
        static int Others(CSteamID lobby)
        {
            try
            {
                ulong me = SteamUser.GetSteamID().m_SteamID;
                int n = SteamMatchmaking.GetNumLobbyMembers(lobby), count = 0;
                for (int i = 0; i < n; i++)
                    if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID != me) count++;
                return count;
            }
            catch { return 0; }
        }

        /// <summary>Players other than us in the extra lobbies.</summary>
        public static int ExtraMembers()
        {
            int total = 0;
            foreach (var e in _extras) total += Others(new CSteamID(e.Id));
            return total;
        }

        /// <summary>
        /// If the other version carries the suffix, we are on the default branch, and the other
        /// branch is the alternate one.
        /// </summary>
        public static string OtherBranchName() => OtherVersion().EndsWith("Alternate", StringComparison.OrdinalIgnoreCase)
            ? "the alternate (Mono) Steam branch"
            : "the default Steam branch";

        public static string StatusLine()
        {
            if (LobbySize.LargeLobbies) return "Off while large lobbies are on";
            if (!Enabled) return "Off. Only players on your branch can join";
            if (!HostLobby.TryGet(out _)) return "Ready. It opens when you host a save";
            if (_extras.Count == 0) return "Opening...";
            // Shows the time left in a Join Game flip, rounded to whole seconds.
            if (_flipUntil > 0f)
                return $"Letting a friend in through Join Game: {Math.Max(0f, _flipUntil - Time.realtimeSinceStartup):0} s left";
            int n = ExtraMembers();
            return n == 0 ? $"Open. Nobody from the other branch yet" : $"Open. {n} from the other branch";
        }

        public static string LargeStatusLine()
        {
            if (!LobbySize.LargeLobbies) return $"Off. Lobby size goes up to {LobbySize.NormalMax}";
            if (!HostLobby.TryGet(out var main)) return $"Extra lobbies open when you host with more than {LobbySize.SteamMax} places";
            // Main-lobby members minus ourselves, plus the others in every extra; the +1 adds us
            // back once. Example: 200 in main and 30 in an extra gives 199 + 30 = 229, shown as
            // 230.
            int total = Math.Max(0, SteamMatchmaking.GetNumLobbyMembers(main) - 1) + ExtraMembers();
            int open = 0, draining = 0;
            foreach (var e in _extras)
            {
                if (e.Draining) draining++; else open++;
            }
            string extras = _extras.Count == 0 ? (LobbySize.MaxPlayers > LobbySize.SteamMax ? "opening an extra lobby..." : "no extra lobby needed")
                : $"{open} extra {(open == 1 ? "lobby" : "lobbies")} open" + (draining > 0 ? $", {draining} closing" : "");
            return $"{total + 1} of {LobbySize.MaxPlayers} players, {extras}";
        }

        /// <summary>What the main lobby's own cap should be for a total of size, leaving out
        /// the players already in extra lobbies.</summary>
        public static int MainLimitFor(int size) => LobbySize.SteamLimit(_extras.Count == 0 ? size : size - ExtraMembers());

        /// <summary>Keep the caps at what's needed: a draining lobby takes nobody new, the
        /// others may take whatever the total has left over.</summary>
        public static void ApplyLimits()
        {
            // Each open lobby may take every slot not used by players in the other lobbies.
            // Example with MaxPlayers 500, 200 others in main and 30 in one extra: main gets 500 -
            // 30 = 470 and the extra gets 500 - 200 = 300, both then passed through SteamLimit. A
            // draining lobby is capped at its current count, so nobody new fits.
            if (_extras.Count == 0 || !HostLobby.TryGet(out var main)) return;
            try
            {
                int size = LobbySize.MaxPlayers;
                var lobbies = new List<(CSteamID id, string which, bool draining)> { (main, "main", false) };
                foreach (var e in _extras) lobbies.Add((new CSteamID(e.Id), e.Id.ToString(), e.Draining));
                int[] others = new int[lobbies.Count];
                int totalOthers = 0;
                for (int i = 0; i < lobbies.Count; i++) { others[i] = Others(lobbies[i].id); totalOthers += others[i]; }
                for (int i = 0; i < lobbies.Count; i++)
                {
                    // The + 1 counts us, so a cap never drops below the lobby's current members.
                    int needed = others[i] + 1;
                    int cap = lobbies[i].draining ? needed : size - (totalOthers - others[i]);
                    cap = Math.Max(needed, LobbySize.SteamLimit(cap));
                    SetLimit(lobbies[i].id, cap, lobbies[i].which);
                }
            }
            catch (Exception e) { Log(() => $"limit update failed: {e.Message}"); }
        }

        static void SetLimit(CSteamID lobby, int limit, string which)
        {
            // Skips the Steam call when the cap is unchanged. A refused change is only logged and
            // is tried again on the next ApplyLimits.
            if (SteamMatchmaking.GetLobbyMemberLimit(lobby) == limit) return;
            bool ok = SteamMatchmaking.SetLobbyMemberLimit(lobby, limit);
            Log(() => $"{which} lobby limit -> {limit} ({(ok ? "accepted" : "refused")})");
        }

        // ---------- Join Game ----------

        static readonly Dictionary<ulong, float> _enteredAt = new Dictionary<ulong, float>();
        // >= 0 while flipped: when the lobby goes back to our branch.
        static float _flipUntil = -1f;

        /// <summary>Member changes in the main lobby: update the caps, then watch for players
        /// who leave straight away after Join Game.</summary>
        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        [HarmonyPostfix]
        static void Main_PlayerEnterOrLeave_Postfix(LobbyChatUpdate_t result)
        {
            // This postfix has default priority, so it runs before the Last-priority postfix
            // clears Handling. A true Handling means our prefix took the event for an extra lobby.
            if (Handling) return;
            ApplyLimits();
            try
            {
                WatchJoinGame(result);
            }
            catch (Exception e) { Log(() => $"join game fallback failed: {e.Message}"); }
        }

        /// <summary>A player who leaves the main lobby within seconds of entering is probably
        /// on the other branch: switch the lobby's version for a while so their next Join Game
        /// works, or back if it was already switched.</summary>
        static void WatchJoinGame(LobbyChatUpdate_t result)
        {
            // Only events in the hosted main lobby count, and only in cross-branch mode. Our own
            // entries and leaves are ignored.
            if (!CrossActive || !HostLobby.TryGet(out var lobby) || result.m_ulSteamIDLobby != lobby.m_SteamID)
                return;
            ulong who = result.m_ulSteamIDUserChanged;
            if (who == 0 || who == SteamUser.GetSteamID().m_SteamID) return;
            float now = Time.realtimeSinceStartup;
            uint state = result.m_rgfChatMemberStateChange;
            if ((state & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0)
            {
                _enteredAt[who] = now;
                return;
            }
            if ((state & ((uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft | (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected)) == 0)
                return;
            // A leave with no recorded entry is ignored. The entry is removed whether or not a
            // flip follows, so each entry is judged once.
            if (!_enteredAt.TryGetValue(who, out float entered)) return;
            _enteredAt.Remove(who);
            // Example: entered at 100.0 and left at 103.5 is a 3.5 s stay, within QuickLeave, so
            // the version flips and holds until 118.5. Players hidden by KickNotice never trigger
            // a flip.
            if (now - entered > QuickLeave || KickNotice.IsHidden(who)) return;
            string mine = Application.version;
            // Toggles: a lobby showing our version switches to the other one, and an already
            // flipped lobby goes back to ours.
            string accepts = SteamMatchmaking.GetLobbyData(lobby, "version") == mine ? OtherVersion() : mine;
            SteamMatchmaking.SetLobbyData(lobby, "version", accepts);
            string name = DepartedPlayers.NameOf(who);
            if (accepts != mine)
            {
                _flipUntil = now + FlipWindow;
                MelonLogger.Warning($"{name} left your lobby straight away, probably on the other branch. For {FlipWindow:0} s your lobby accepts {accepts}, so their next Join Game works. Players on your branch can't join until then");
            }
            else
            {
                _flipUntil = -1f;
                MelonLogger.Warning($"{name} left your lobby straight away, probably on your branch; it accepts {mine} again");
            }
        }

        /// <summary>Back to our branch once the Join Game window has passed.</summary>
        static void EndFlip(float now)
        {
            // Called every Update. It clears _flipUntil first, so each window ends only once even
            // if the version write below is skipped.
            if (_flipUntil < 0 || now < _flipUntil) return;
            _flipUntil = -1f;
            // While CrossBranchTest is active, the version is left as it is.
            if (CrossBranchTest.Active || !HostLobby.TryGet(out var lobby)) return;
            string mine = Application.version;
            if (SteamMatchmaking.GetLobbyData(lobby, "version") == mine) return;
            SteamMatchmaking.SetLobbyData(lobby, "version", mine);
            Utils.Log.Info($"Join Game window over: your lobby accepts {mine} again");
        }

        // ---------- incoming patches ----------

        /// <summary>One of ours: an extra lobby, one we closed, or the answer to one of our
        /// creates.</summary>
        static bool IsOurs(ulong id, bool enter)
        {
            // _closed counts too, so callbacks for lobbies we already left are kept from the game.
            if (id == 0) return false;
            if (IsExtra(id) || _closed.Contains(id)) return true;
            return CallFor(id, enter) != null;
        }

        static OurCall FailedCall()
        {
            // A failed create carries no lobby id. It is matched first to a finished failed call,
            // else to the current unanswered create, unless the game has a create of its own in
            // flight.
            Resolve();
            foreach (var c in _calls)
                if (c.Done && c.Failed) return c;
            if (_current != null && !_current.Done && LobbyDedupePatches.GameCreateSince < 0) return _current;
            return null;
        }

        /// <summary>
        /// Runs first, so our lobbies are decided before other prefixes. Returning false keeps the
        /// game's OnLobbyCreated from treating our lobby as the game's own.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool OnLobbyCreated_Prefix(LobbyCreated_t result)
        {
            Handling = false;
            // A failed create carries no lobby id, so it is matched to our failed or pending call.
            bool failed = result.m_eResult != EResult.k_EResultOK || result.m_ulSteamIDLobby == 0;
            OurCall failedCall = failed ? FailedCall() : null;
            bool ours = failed ? failedCall != null : IsOurs(result.m_ulSteamIDLobby, false);
            if (!ours) return true;
            Handling = true;
            if (failed)
            {
                // A failure on an older, abandoned call is simply dropped. Only a failure on the
                // current create schedules a retry.
                bool current = (failedCall == _current);
                RemoveCall(failedCall);
                if (!current) { Log(() => "an abandoned create failed"); return false; }
                _retryAt = Time.realtimeSinceStartup + RetryAfter;
                MelonLogger.Warning($"Extra lobby: Steam couldn't create it ({result.m_eResult}); trying again in 30 s");
                return false;
            }
            Claim(result.m_ulSteamIDLobby);
            return false;
        }

        // Entering one of our lobbies is kept from the game's own handler and claimed here.
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool OnLobbyEntered_Prefix(LobbyEnter_t result)
        {
            // Passing enter as true means an unanswered create is only assumed to be the source
            // when we own the entered lobby.
            Handling = false;
            if (!IsOurs(result.m_ulSteamIDLobby, true)) return true;
            Handling = true;
            Claim(result.m_ulSteamIDLobby);
            return false;
        }

        /// <summary>Joins and leaves in our lobbies skip the game's handler: they are logged,
        /// the caps are updated, and a join may get a "ready" re-sent.</summary>
        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool PlayerEnterOrLeave_Prefix(LobbyChatUpdate_t result)
        {
            // Only lobbies currently held are intercepted; events for closed lobbies reach the
            // game. Any change without the Entered bit is logged as a leave.
            Handling = false;
            var extra = Find(result.m_ulSteamIDLobby);
            if (extra == null) return true;
            Handling = true;
            try
            {
                ulong who = result.m_ulSteamIDUserChanged;
                bool joined = (result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0;
                Utils.Log.Info($"Extra lobby {extra.Id}: {DepartedPlayers.NameOf(who)} ({who}) {(joined ? "joined" : "left")}");
                ApplyLimits();
                if (joined) MaybeSendReady(extra);
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Extra lobby: couldn't handle a member change: {e.Message}");
            }
            return false;
        }

        // Chat messages in our lobbies are not for the game's own handler.
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyChatMessage")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool OnLobbyChatMessage_Prefix(LobbyChatMsg_t result)
        {
            // Chat in an extra lobby skips the game's handler. Handling stays true until the
            // Last-priority postfix clears it.
            Handling = IsExtra(result.m_ulSteamIDLobby);
            return !Handling;
        }

        // These postfixes run last and end the handling window.
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void OnLobbyCreated_Postfix() => Handling = false;

        /// <summary>
        /// Priority.Last makes this run after every other postfix of the method, including
        /// Main_PlayerEnterOrLeave_Postfix, which reads Handling.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyEntered")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void OnLobbyEntered_Postfix() => Handling = false;

        [HarmonyPatch(typeof(SteamLobbyService), "PlayerEnterOrLeave")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void PlayerEnterOrLeave_Postfix() => Handling = false;

        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyChatMessage")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void OnLobbyChatMessage_Postfix() => Handling = false;

        /// <summary>After a join in one of our lobbies while the game is loaded, announce
        /// "ready" there shortly after, so a mid-game joiner can connect.</summary>
        static void MaybeSendReady(Extra e)
        {
            // At most one send is queued per lobby, and only when LateJoinFix is on and the game
            // has finished loading.
            if (!LateJoinFix.Enabled || e.ReadyPending) return;
            var inst = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            if (inst == null || !inst.IsGameLoaded) return;
            e.ReadyPending = true;
            MelonCoroutines.Start(SendReadySoon(e));
        }

        /// <summary>
        /// Waits in real time, checking every frame, until both ReadyDelay after the join and
        /// ReadySpacing after the last send have passed.
        /// </summary>
        static IEnumerator SendReadySoon(Extra e)
        {
            float now = Time.realtimeSinceStartup;
            float sendAt = Math.Max(now + ReadyDelay, e.LastReady + ReadySpacing);
            while (Time.realtimeSinceStartup < sendAt) yield return null;
            e.ReadyPending = false;
            try
            {
                // The lobby may have closed during the wait; a lobby no longer held gets nothing.
                if (!_extras.Contains(e)) yield break;
                var lobby = new CSteamID(e.Id);
                int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
                int members = 0;
                for (int i = 0; i < n; i++)
                    if (!KickNotice.IsHidden(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID)) members++;
                // Counts members KickNotice does not hide, ourselves included. With four or fewer,
                // nothing is sent.
                if (members <= 4) yield break;
                e.LastReady = Time.realtimeSinceStartup;
                SteamMatchmaking.SetLobbyData(lobby, "ready", "true");
                SendText(lobby, "ready");
                Utils.Log.Info($"Extra lobby {e.Id}: player joined mid-game; sent 'ready' so they can connect");
            }
            catch (Exception ex) { MelonLogger.Warning($"Extra lobby: 'ready' re-send failed: {ex.Message}"); }
        }

        /// <summary>SendLobbyChatMsg bypassing the mirror: our own traffic must not be echoed
        /// into the other lobbies.</summary>
        static void SendText(CSteamID lobby, string text)
        {
            // The buffer is one byte longer than the text. Only the text bytes are copied in, and
            // the whole buffer length is sent.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            var buf = Shim.Bytes(bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) buf[i] = bytes[i];
            // Raising _noMirror keeps the mirror postfix from copying this send into the other
            // lobbies.
            _noMirror++;
            try { SteamMatchmaking.SendLobbyChatMsg(lobby, buf, buf.Length); }
            finally { _noMirror--; }
        }

        /// <summary>Mirror every chat message sent in the main lobby into our extra lobbies.</summary>
        [HarmonyPatch(typeof(Il2CppSteamworks.SteamMatchmaking), "SendLobbyChatMsg")]
        [HarmonyPostfix]
        static void SendLobbyChatMsg_Postfix(CSteamID __0, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> __1, int __2)
        {
            // Copies only chat sent to the main lobby, and not while a NoMirror scope or another
            // send of ours is running.
            if (_extras.Count == 0 || _noMirror > 0 || __0.m_SteamID != _main || __1 == null) return;
            // Raised during the loop so each forwarded send does not re-enter this postfix. A
            // failure for one lobby is logged and does not stop the rest.
            _noMirror++;
            try
            {
                foreach (var e in _extras)
                    try { SteamMatchmaking.SendLobbyChatMsg(new CSteamID(e.Id), __1, __2); }
                    catch (Exception ex) { Log(() => $"chat mirror to {e.Id} failed: {ex.Message}"); }
            }
            finally { _noMirror--; }
        }

        /// <summary>Leaving one of our lobbies by other means drops it from our list; leaving
        /// the main lobby closes all of ours.</summary>
        [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.LeaveLobby))]
        [HarmonyPrefix]
        static void LeaveLobby_Prefix(CSteamID __0)
        {
            // Void prefix, so the leave always proceeds. An extra left this way is only dropped
            // from the list, not added to _closed; leaving the main lobby closes every extra.
            if (_extras.Count == 0) return;
            if (Find(__0.m_SteamID) is { } e)
            {
                _extras.Remove(e);
                return;
            }
            if (__0.m_SteamID == _main) LeaveAll("you left your lobby");
        }
    }
}
