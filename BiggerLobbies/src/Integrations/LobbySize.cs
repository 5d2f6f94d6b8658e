using System;
using BiggerLobbies.Utils;
using FishNet;
using FishySteamworks;
using FishySteamworks.Server;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Networking;
using ScheduleOne.Persistence;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Lobby size, 4 to <see cref="NormalMax"/> (250, the largest size Steam accepts).
/// Turn on ExperimentalLargeLobbies for up to <see cref="LargeMax"/>, which only
/// fits with overflow lobbies.
///
/// We raise the transport's max clients before every Steam lobby creation and
/// save load (prefix patches), logging every change.
/// </summary>
[HarmonyPatch]
public static class LobbySize
{
    /// <summary>
    /// Lower bound for the lobby size from settings. While hosting, SetLive uses LiveMin instead,
    /// which can be higher.
    /// </summary>
    public const int Min = 4;
    public const int SteamMax = 250;
    public const int NormalMax = 250;
    public const int LargeMax = 748;
    public const int Tested = 20;

    static MelonPreferences_Entry<int> _entry;   // MaxPlayers
    static MelonPreferences_Entry<int> _fake;    // DebugFakePlayers
    static MelonPreferences_Entry<bool> _large;  // ExperimentalLargeLobbies
    public static int MaxPlayers { get; private set; } = Tested;
    /// <summary>
    /// The starting value of -1 makes the first transport check always log.
    /// </summary>
    static int _lastLogged = -1;
    public static bool LargeLobbies => _large?.Value ?? false;

    /// <summary>
    /// Steam lobby member limits must be 1 to 250, so 748 becomes 250 and 0 becomes 1.
    /// </summary>
    public static int SteamLimit(int n) => Math.Clamp(n, 1, SteamMax);   // Steamworks: 1 to 250
    public static int Max => LargeLobbies ? LargeMax : NormalMax;
    /// <summary>
    /// The clamp is applied on every read, so turning large lobbies off also lowers the cap on fake
    /// players.
    /// </summary>
    public static int FakePlayers => Math.Clamp(_fake?.Value ?? 0, 0, Max);

    public static void Init(MelonPreferences_Category cat)
    {
        // This must be created before MaxPlayers is clamped, because Max depends on LargeLobbies.
        _large = cat.CreateEntry("ExperimentalLargeLobbies", false,
            "Experimental: large lobbies",
            $"Experimental. Allows a lobby size up to {LargeMax}, using up to two hidden overflow lobbies once the first {SteamMax} places fill. Turns off cross-branch play. Untested at this size: your upload speed and CPU are the real limit.");
        _entry = cat.CreateEntry("MaxPlayers", Tested,
            "Max players",
            $"Lobby size, {Min} to {SteamMax} ({LargeMax} with ExperimentalLargeLobbies). Default {Tested}. If you edit this file, restart the game. The host panel changes it without a restart.");
        if (LargeLobbies)
            MelonLogger.Warning($"ExperimentalLargeLobbies is on: lobby size can go up to {LargeMax}, with overflow lobbies past {SteamMax}. Experimental.");
        int n = _entry.Value;
        // For example, 500 with large lobbies off becomes 250, and 2 becomes 4. The clamped value
        // is used but not written back to the file.
        var clamped = Math.Clamp(n, Min, Max);
        if (clamped != n) MelonLogger.Warning($"MaxPlayers {n} is outside {Min}-{Max}; using {clamped}");
        MaxPlayers = clamped;
        _fake = cat.CreateEntry("DebugFakePlayers", 0,
            "Debug: fake lobby players",
            "Testing only. Shows this many placeholder players on the lobby screen to check the layout. They aren't real, aren't sent over the network and can't be invited. Leave at 0.");
        if (FakePlayers > 0)
            MelonLogger.Warning($"DebugFakePlayers is {FakePlayers}: the lobby screen shows placeholder players for testing. Set it back to 0 to play normally.");
        Log.Info($"Lobby size: {MaxPlayers} players");
    }

    /// <summary>
    /// Before every lobby creation, check the transport's running cap and raise it.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
    static void CreateLobby_Prefix() => EnsureTransportCapacity("creating lobby");

    /// <summary>The same check before a save loads.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
    static void StartGame_Prefix() => EnsureTransportCapacity("loading save");

    static Boolean _loggedLayout;   // log the lobby row's layout once
    static Boolean _tableApplied;   // whether FitRow changed the grid

    /// <summary>
    /// This only ever raises the transport limit. A limit already at or above MaxPlayers is left
    /// alone and logged only when it differs from the last logged value, so repeated creates and
    /// loads don't flood the log.
    /// </summary>
    public static void EnsureTransportCapacity(string when)
    {
        try
        {
            var steam = SteamIdentity.Transport();
            if (steam == null) return;
            // The transport field is a UInt16. Every size here is at most 748, so the cast in
            // ApplyMaxClients never wraps.
            var before = steam._maximumClients;
            if (before < MaxPlayers)
            {
                ApplyMaxClients(steam, MaxPlayers);
                Log.Info($"Steam transport player limit raised from {before} to {MaxPlayers} ({when})");
                _lastLogged = MaxPlayers;
            }
            else if (before != _lastLogged)
            {
                Log.Info($"Steam transport player limit is {before}; lobby size {MaxPlayers} fits ({when})");
                _lastLogged = before;
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't check the network transport's player limit: " + e.Message); }
    }

    static Int32 _origConstraintCount;      // restored by RestoreRow

    /// <summary>
    /// Set the cap on the transport and, if the server is running, on its live socket.
    /// </summary>
    static string ApplyMaxClients(FishySteamworks.FishySteamworks steam, Int32 n)
    {
        steam._maximumClients = (UInt16)n;
        _lastLogged = n;
        var socket = steam._server;
        // With no server socket, only the field is set.
        if (socket == null) return $"transport limit {n} (server not started)";
        try
        {
            socket.SetMaximumClients(n);
            // The limit reported back comes from the socket, so it can differ from n.
            return $"transport limit now {socket.GetMaximumClients()}";
        }
        catch (Exception e)
        {
            // If the socket call fails, the field keeps n anyway.
            return $"transport limit field set to {n}, live socket not changed ({e.Message})";
        }
    }

    /// <summary>
    /// Change the lobby size while running: saves the setting, updates the open
    /// Steam lobby's member limit and lobby data, and sets the transport limit.
    /// Never goes below the players already in the lobby.
    /// </summary>
    public static string SetLive(Int32 requested)
    {
        // The lower bound is LiveMin, so the size never drops below the people already in the
        // lobby. For example, with 12 members a request of 8 gives 12.
        var n = Math.Clamp(requested, LiveMin, Max);
        var old = MaxPlayers;
        if (n == old) return $"Lobby size is {n}";

        MaxPlayers = n;
        // The preferences file is written only when the value actually changes.
        if (_entry != null && _entry.Value != n)
        {
            _entry.Value = n;
            MelonPreferences.Save();
        }

        var lobbyNote = "not hosting a Steam lobby yet";
        if (HostLobby.TryGet(out var lobby))
        {
            var reply = false;
            var actual = -1;
            // The Steam member limit comes from MainLimitFor(n) and can differ from n. The
            // max_players and num_slots lobby data always carry the full size n.
            var steamMain = CrossBranchLobby.MainLimitFor(n);
            try
            {
                reply = SteamMatchmaking.SetLobbyMemberLimit(lobby, steamMain);
                SteamMatchmaking.SetLobbyData(lobby, "max_players", n.ToString());
                SteamMatchmaking.SetLobbyData(lobby, "num_slots", n.ToString());
                actual = SteamMatchmaking.GetLobbyMemberLimit(lobby);
                CrossBranchLobby.ApplyLimits();
            }
            catch (Exception e) { MelonLogger.Warning("SetLobbyMemberLimit failed: " + e.Message); }
            // This counts as success only if Steam accepted the change and reports back the limit
            // asked for. An actual of -1 means a call threw before the limit was read back.
            lobbyNote = reply && actual == steamMain
                ? $"Steam lobby limit is now {actual}"
                : $"Steam {(reply ? "accepted" : "refused")} the change and reports {actual}";
        }

        // The transport limit is set even when not hosting, so the new size holds when a lobby is
        // created later. Unlike EnsureTransportCapacity, this path can also lower it.
        var transportNote = SetTransportLimit(n);
        LobbyHarmonyPatches.RefreshLobbyScreen();
        Log.Info($"Lobby size changed from {old} to {n} while running: {lobbyNote}; {transportNote}");
        return HostLobby.TryGet(out _)
            ? $"Lobby size set to {n}. {lobbyNote}"
            : $"Lobby size set to {n}. It applies when you host";
    }

    static string SetTransportLimit(Int32 n)
    {
        try
        {
            var steam = SteamIdentity.Transport();
            if (steam == null) return "no Steam transport found";
            return ApplyMaxClients(steam, n);
        }
        catch (Exception e) { return "transport limit not changed (" + e.Message + ")"; }
    }

    public static string SetLarge(Boolean on)
    {
        // Nothing changes when the preference doesn't exist yet or is already in the requested
        // state.
        if (_large == null || on == LargeLobbies) return on ? "Large lobbies are on" : "Large lobbies are off";
        // Turning large lobbies off would cap Max at 250 below the current members, so it is
        // refused.
        if (!on && LiveMin > SteamMax) return $"{HostLobby.MemberCount()} players are in. Large lobbies can only be turned off with {SteamMax} or fewer";
        _large.Value = on;
        MelonPreferences.Save();
        if (on)
        {
            // Large lobbies and cross-branch play are exclusive, so turning one on turns the other
            // off.
            if (CrossBranchLobby.Enabled) CrossBranchLobby.Enabled = false;
            Log.Info($"Large lobbies on: lobby size can go up to {LargeMax}");
            return $"Large lobbies on. Lobby size can now go up to {LargeMax}. Other branches are off";
        }
        // This runs after _large.Value is false, so SetLive clamps to NormalMax.
        var shrink = MaxPlayers > SteamMax ? " " + SetLive(SteamMax) : "";
        Log.Info("Large lobbies off");
        return "Large lobbies off." + shrink;
    }

    /// <summary>
    /// Smallest legal lobby right now: no fewer than the host plus anyone
    /// already connected.
    /// </summary>
    public static int LiveMin => Math.Max(Min, HostLobby.MemberCount());

    /// <summary>Show at most this many on the lobby screen.</summary>
    public static Int32 MaxShown => 100;
    /// <summary>Players a row holds once the grid is laid out as a table.</summary>
    public const Int32 PerRow = 20;
    public const Int32 MaxRows = 5;

    static GridLayoutGroup _grid;
    public static GridLayoutGroup Grid => _grid;
    static float _cellX = 75f, _spacingY;
    static Single _origSpacingX = -150f;
    static GridLayoutGroup.Constraint _origConstraint = GridLayoutGroup.Constraint.Flexible;

    public static void RememberGrid(GridLayoutGroup grid)
    {
        // A different grid object means the table was never applied to it.
        if (grid != _grid) _tableApplied = false;   // new screen, old table object is gone
        _grid = grid;
        // The originals are captured only while the table isn't applied, so the mod's
        // FixedColumnCount is never recorded as the game's layout.
        if (!_tableApplied)
        {
            _origConstraint = grid.constraint;
            _origConstraintCount = grid.constraintCount;
        }
        // Cell size and spacing are re-read on every call. FitRow writes the same spacing back, so
        // re-reading doesn't change anything.
        _cellX = grid.cellSize.x;
        _origSpacingX = grid.spacing.x;
        _spacingY = grid.spacing.y;
        if (_loggedLayout) return;
        _loggedLayout = true;
        try
        {
            RectTransform rt = grid.GetComponent<RectTransform>();
            Log.Info($"[diag] lobby row: constraint={grid.constraint} count={grid.constraintCount} cell={grid.cellSize} spacing={grid.spacing} " +
                $"start={grid.startCorner}/{grid.startAxis} align={grid.childAlignment} anchors={rt.anchorMin}-{rt.anchorMax} pos={rt.anchoredPosition}");
        }
        catch { }
    }

    static Boolean _inviteHadIgnoreLayout;
    static Boolean _inviteAddedLayoutElement;
    static RectTransform _invite;

    /// <summary>
    /// Take the grid's first child (the invite button) out of the layout, so
    /// its cell doesn't shift the whole table, and move it one cell step over.
    /// What was changed is remembered so <see cref="RestoreRow"/> can undo it.
    /// </summary>
    static void MoveInviteOutOfTable()
    {
        try
        {
            if (_grid == null || _grid.transform.childCount == 0) return;
            var rt = _grid.GetComponent<RectTransform>();
            // The layout is rebuilt first so that child 0's anchoredPosition is its laid-out
            // position.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            var invite = _grid.transform.GetChild(0).GetComponent<RectTransform>();
            if (invite == null) return;

            _invite = invite;
            var pos0 = invite.anchoredPosition;
            var existing = invite.GetComponent<LayoutElement>();
            // Like the line below, this is recorded only on first apply, so re-applying doesn't
            // overwrite the original state with the mod's own changes.
            if (!_tableApplied) _inviteAddedLayoutElement = (existing == null);
            var layout = existing != null ? existing : invite.gameObject.AddComponent<LayoutElement>();
            if (!_tableApplied) _inviteHadIgnoreLayout = layout.ignoreLayout;
            layout.ignoreLayout = true;

            // For example, a cell of 75 and spacing of 10 give an offset of -85, so the button
            // moves 85 to the right. It moves on the first apply only: after that the layout
            // ignores it, so pos0 is where it was moved to already.
            var offset = -(_cellX + _origSpacingX);
            var x = pos0.x - offset;
            if (!_tableApplied) invite.anchoredPosition = new Vector2(x, pos0.y);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't move the invite button out of the table: " + e.Message); }
    }

    static void RestoreRow()
    {
        try
        {
            if (_grid == null) return;
            _grid.constraint = _origConstraint;
            _grid.constraintCount = _origConstraintCount;
            _grid.spacing = new Vector2(_origSpacingX, _spacingY);
            if (_invite != null && !Shim.get_WasCollected(_invite))
            {
                var le = _invite.GetComponent<LayoutElement>();
                if (le != null)
                {
                    // The LayoutElement is removed only if the mod added it. Otherwise
                    // ignoreLayout goes back to its old value.
                    if (_inviteAddedLayoutElement) UnityEngine.Object.Destroy(le);
                    else le.ignoreLayout = _inviteHadIgnoreLayout;
                }
            }
            _invite = null;
            _tableApplied = false;
            // This queues a rebuild rather than forcing one immediately.
            LayoutRebuilder.MarkLayoutForRebuild(_grid.GetComponent<RectTransform>());
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't restore the lobby row layout: " + e.Message); }
    }

    /// <summary>
    /// Hide active slots past <see cref="MaxShown"/> and, for lobbies larger
    /// than one row, lay the grid out <see cref="PerRow"/> columns wide.
    /// Returns how many slots were hidden.
    /// </summary>
    public static Int32 FitRow(RectTransform[] slots)
    {
        if (_grid == null || slots == null) return 0;
        Int32 used = 0;
        // Only active slots are counted. Slots past MaxShown are hidden, so with 130 active slots
        // the last 30 are hidden and 30 is returned.
        for (int i = 0; i < slots.Length; i++)
        {
            var s = slots[i];
            if (s == null || !s.gameObject.activeSelf) continue;
            used++;
            if (used > MaxShown) s.gameObject.SetActive(false);
        }
        if (MaxPlayers <= PerRow)
        {
            // Restore what we changed so a small lobby keeps the game's own layout.
            if (_tableApplied) RestoreRow();
            return 0;
        }
        // Fixed column count: PerRow players per row.
        Boolean retable = _grid.constraint != GridLayoutGroup.Constraint.FixedColumnCount
                          || _grid.constraintCount != PerRow;
        if (retable)
        {
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = PerRow;
            _grid.spacing = new Vector2(_origSpacingX, _spacingY);
            MoveInviteOutOfTable();
            _tableApplied = true;
        }
        return Math.Max(0, used - MaxShown);
    }

    /// <summary>
    /// Fake players for the host's lobby screen, if DebugFakePlayers is set.
    /// Testing only: turns on free slots with placeholder faces so the layout
    /// can be checked with one person.
    /// </summary>
    public static Int32 ShowFakePlayers(RectTransform[] slots)
    {
        int fakes = FakePlayers;
        if (fakes <= 0 || slots == null) return 0;
        Int32 shown = 0;
        // Only inactive slots are filled, so real players' slots are never used for placeholders.
        for (int i = 0; i < slots.Length && shown < fakes; i++)
        {
            var s = slots[i];
            if (s == null || s.gameObject.activeSelf) continue;
            s.gameObject.SetActive(true);
            // The count of placeholders shown so far picks the face.
            if (Showcase.TrySlotFace(shown, out var sprite))
            {
                try
                {
                    var raw = s.Find("Frame/Avatar")?.GetComponent<RawImage>();
                    if (raw != null)
                    {
                        Avatars.ShowSprite(raw, sprite);
                        var uv = raw.uvRect;
                        // Moving y up by the height and negating the height flips the image
                        // vertically.
                        raw.uvRect = new Rect(uv.x, uv.y + uv.height, uv.width, -uv.height);
                    }
                }
                catch { /* keep the silhouette */ }
            }
            shown++;
        }
        return fakes;
    }
}
