using System;
using HarmonyLib;
using MelonLoader;
using Il2CppFishNet;
using Il2CppFishySteamworks;
using Il2CppFishySteamworks.Server;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.UI;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Lobby size: <see cref="Min"/> to 250 players, or up to <see cref="LargeMax"/> with ExperimentalLargeLobbies,
/// where overflow lobbies take the players past Steam's 250-member limit. Keeps the Steam lobby, the Steam
/// transport and the lobby screen in step with the size.
/// </summary>
[HarmonyPatch]
public static class LobbySize
{
    /// <summary>
    /// Lower bound for both the saved setting and the live size; LiveMin never goes under it even
    /// with fewer players in.
    /// </summary>
    public const int Min = 4;
    public const int SteamMax = 250;   // Steam lobby member limit; clamp for CreateLobby
    public const int NormalMax = 250;  // the default ceiling
    public const int LargeMax = 748;
    public const int Tested = 20;      // tested with real people up to 20

    static MelonPreferences_Entry<int> _entry;
    static MelonPreferences_Entry<int> _fake;
    static MelonPreferences_Entry<bool> _large;

    public const int PerRow = 20;
    public const int MaxRows = 5;

    static GridLayoutGroup _grid;
    static float _spacingY;
    static bool _loggedLayout;
    static bool _tableApplied;

    /// <summary>The ceiling right now: 250 normally, <see cref="LargeMax"/> with ExperimentalLargeLobbies.</summary>
    public static int Max => LargeLobbies ? LargeMax : NormalMax;

    /// <summary>What Steam's lobby member limit gets set to: never above 250.</summary>
    public static int SteamLimit(int n) => Math.Clamp(n, 1, SteamMax);
    public static bool LargeLobbies => _large?.Value ?? false;

    /// <summary>
    /// Debug only: how many placeholder players the lobby screen shows. Cosmetic: they are not networked
    /// and can't be invited.
    /// </summary>
    public static int FakePlayers => Math.Clamp(_fake?.Value ?? 0, 0, Max);

    /// <summary>
    /// Used until Init replaces it with the clamped config value.
    /// </summary>
    public static int MaxPlayers { get; private set; } = Tested;

    /// <summary>
    /// Starts at -1 so the first EnsureTransportCapacity call always logs, whatever the limit is.
    /// </summary>
    static int _lastLogged = -1;
    /// <summary>
    /// Defaults hold only until RememberGrid reads the real grid; the -75 example in
    /// MoveInviteOutOfTable comes from these two.
    /// </summary>
    static float _cellX = 75f;
    static float _origSpacingX = -150f;
    static GridLayoutGroup.Constraint _origConstraint = GridLayoutGroup.Constraint.Flexible;

    public static void Init(MelonPreferences_Category cat)
    {
        _large = cat.CreateEntry("ExperimentalLargeLobbies", false,
            "Experimental: large lobbies",
            $"Experimental. Allows a lobby size up to {LargeMax}, using up to two hidden overflow lobbies " +
            $"once the first {SteamMax} places fill. Turns off cross-branch play. Untested at this size: " +
            "your upload speed and CPU are the real limit.");
        _entry = cat.CreateEntry("MaxPlayers", Tested,
            "Max players",
            $"Lobby size, {Min} to {SteamMax} ({LargeMax} with ExperimentalLargeLobbies). Default {Tested}. " +
            "If you edit this file, restart the game. The host panel changes it without a restart.");
        // The large-lobbies entry has to exist before the clamp below, because Max reads it:
        // created later, the clamp would always use 250.
        if (LargeLobbies)
            MelonLogger.Warning($"ExperimentalLargeLobbies is on: lobby size can go up to {LargeMax}, with overflow lobbies past {SteamMax}. Experimental.");
        var raw = _entry.Value;
        // For example, 300 with large lobbies off gives 250 and 2 gives 4. The clamped value isn't
        // written back, so the file keeps what the user typed.
        var clamped = Math.Clamp(raw, Min, Max);
        if (clamped != raw) MelonLogger.Warning($"MaxPlayers {raw} is outside {Min}-{Max}; using {clamped}");
        MaxPlayers = clamped;

        // FakePlayers clamps to Max, so this is 0 to 250, or 0 to 748 with large lobbies.
        _fake = cat.CreateEntry("DebugFakePlayers", 0,
            "Debug: fake lobby players",
            "Testing only. Shows this many placeholder players on the lobby screen to check the layout. " +
            "They aren't real, aren't sent over the network and can't be invited. Leave at 0.");
        if (FakePlayers > 0) MelonLogger.Warning(
            $"DebugFakePlayers is {FakePlayers}: the lobby screen shows placeholder players for testing. " +
            "Set it back to 0 to play normally.");
        Log.Info($"Lobby size: {MaxPlayers} players");
    }

    /// <summary>
    /// Raise the Steam transport's player limit to the lobby size if it is below it. Logs the limit once
    /// when it already fits.
    /// </summary>
    public static void EnsureTransportCapacity(string when)
    {
        try
        {
            var steam = SteamIdentity.Transport();
            if (steam == null) return;
            var current = steam._maximumClients;
            // This only raises the limit. A transport limit already above MaxPlayers is left as it
            // is.
            if (current < MaxPlayers)
            {
                ApplyMaxClients(steam, MaxPlayers);
                Log.Info($"Steam transport player limit raised from {current} to {MaxPlayers} ({when})");
                _lastLogged = MaxPlayers;
            }
            else if (current != _lastLogged)
            {
                Log.Info($"Steam transport player limit is {current}; lobby size {MaxPlayers} fits ({when})");
                _lastLogged = current;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't check the network transport's player limit: " + e.Message);
        }
    }

    /// <summary>
    /// Set the transport's player limit field, and the live server socket's limit when the server is running.
    /// </summary>
    static string ApplyMaxClients(FishySteamworks steam, int n)
    {
        // The ushort cast can't wrap here: both callers pass a value already clamped to at most
        // LargeMax (748).
        steam._maximumClients = (ushort)n;
        // Counts as logged, so EnsureTransportCapacity stays quiet until the limit changes again.
        _lastLogged = n;

        var socket = steam._server;
        // Before the server starts, the field alone sets the limit the socket gets when it's
        // created.
        if (socket == null) return $"transport limit {n} (server not started)";
        try
        {
            socket.SetMaximumClients(n);
            return $"transport limit now {socket.GetMaximumClients()}";
        }
        catch (Exception e)
        {
            // The field still applies, so the next socket creation gets the new limit.
            return $"transport limit field set to {n}, live socket not changed ({e.Message})";
        }
    }

    /// <summary>
    /// Turn large lobbies on or off from the host panel. Switching off is refused, without saving,
    /// while more than 250 are in.
    /// </summary>
    public static string SetLarge(bool on)
    {
        // Nothing is changed or saved when the entry doesn't exist yet or the state already
        // matches.
        if (_large == null || on == LargeLobbies)
            return on ? "Large lobbies are on" : "Large lobbies are off";

        // LiveMin includes players in the overflow lobbies, so 260 players across all lobbies
        // refuse the switch even when the main lobby holds 250.
        if (!on && LiveMin > SteamMax)
            return $"{HostLobby.MemberCount()} players are in. Large lobbies can only be turned off with {SteamMax} or fewer";
        // Set before SetLive below, so Max already reads 250 when the size is shrunk.
        _large.Value = on;
        MelonPreferences.Save();
        if (on)
        {
            // Large lobbies and cross-branch play don't run together.
            if (CrossBranchLobby.Enabled) CrossBranchLobby.Enabled = false;
            Log.Info($"Large lobbies on: lobby size can go up to {LargeMax}");
            return $"Large lobbies on. Lobby size can now go up to {LargeMax}. Other branches are off";
        }
        // Max is now 250, so a larger size is cut down to it; SetLive then clamps to the new Max.
        var shrunk = MaxPlayers > SteamMax ? " " + SetLive(SteamMax) : "";
        Log.Info("Large lobbies off");
        return "Large lobbies off." + shrunk;
    }

    /// <summary>The size a running lobby can't be set below: the players already in, and never under <see cref="Min"/>.</summary>
    public static int LiveMin => Math.Max(Min, HostLobby.MemberCount());

    /// <summary>
    /// Change the lobby size while it's running, without restarting: the saved setting, the Steam lobby
    /// when we host one, and the Steam transport.
    /// </summary>
    public static string SetLive(int requested)
    {
        // For example, asking for 10 with 12 players in gives 12, and asking for 900 with large
        // lobbies on gives 748.
        var n = Math.Clamp(requested, LiveMin, Max);
        var before = MaxPlayers;
        if (n == before) return $"Lobby size is {n}";
        MaxPlayers = n;
        // Saved only when the value differs, so an unchanged value causes no file write.
        if (_entry != null && _entry.Value != n) { _entry.Value = n; MelonPreferences.Save(); }

        var steamSaid = "not hosting a Steam lobby yet";
        if (HostLobby.TryGet(out var id))
        {
            // actual stays -1 when a Steam call throws, which the message below then reports.
            var ok = false; var actual = -1;
            // The main lobby's own Steam limit; the overflow lobbies hold the rest.
            var limit = CrossBranchLobby.MainLimitFor(n);
            try
            {
                ok = Il2CppSteamworks.SteamMatchmaking.SetLobbyMemberLimit(id, limit);
                SteamMatchmaking.SetLobbyData(id, "max_players", n.ToString());
                SteamMatchmaking.SetLobbyData(id, "num_slots", n.ToString());
                actual = Il2CppSteamworks.SteamMatchmaking.GetLobbyMemberLimit(id);
                CrossBranchLobby.ApplyLimits();
            }
            catch (Exception e) { MelonLogger.Warning("SetLobbyMemberLimit failed: " + e.Message); }
            // A mismatch is reported even when Steam returned true, because it compares the limit
            // Steam reads back with the one asked for.
            steamSaid = !ok || actual != limit
                ? $"Steam {(ok ? "accepted" : "refused")} the change and reports {actual}"
                : $"Steam lobby limit is now {actual}";
        }
        // The transport is updated even when not hosting, so the next hosted lobby starts with the
        // new limit.
        var transportNote = SetTransportLimit(n);
        LobbyHarmonyPatches.RefreshLobbyScreen();
        Log.Info($"Lobby size changed from {before} to {n} while running: {steamSaid}; {transportNote}");
        return HostLobby.TryGet(out var _)
            ? $"Lobby size set to {n}. {steamSaid}" : $"Lobby size set to {n}. It applies when you host";
    }

    static string SetTransportLimit(int n)
    {
        try
        {
            var st = SteamIdentity.Transport();
            if (st == null) return "no Steam transport found";
            return ApplyMaxClients(st, n);
        }
        catch (Exception e)
        {
            return "transport limit not changed (" + e.Message + ")";
        }
    }

    static int _origConstraintCount;
    static bool _inviteHadIgnoreLayout, _inviteAddedLayoutElement;
    static RectTransform _invite;

    /// <summary>
    /// Runs before the game creates the lobby, so the transport already allows MaxPlayers when
    /// players start joining.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
    static void CreateLobby_Prefix() => EnsureTransportCapacity("creating lobby");

    [HarmonyPrefix, HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
    static void StartGame_Prefix() => EnsureTransportCapacity("loading save");

    /// <summary>Players shown in the lobby UI at once; active slots past this are hidden.</summary>
    public static int MaxShown => 100;

    /// <summary>The lobby screen's slot grid, as last remembered.</summary>
    public static GridLayoutGroup Grid => _grid;

    /// <summary>
    /// Hold on to the grid and its original layout, so <see cref="RestoreRow"/> can put it back.
    /// </summary>
    public static void RememberGrid(GridLayoutGroup grid)
    {
        // A different grid object means our layout isn't applied to it yet.
        if (grid != _grid) _tableApplied = false;
        _grid = grid;
        // The original constraint is captured only while our layout isn't applied. Otherwise
        // RestoreRow would get our 20-column values back.
        if (!_tableApplied)
        {
            _origConstraint = grid.constraint;
            _origConstraintCount = grid.constraintCount;
        }
        // Read on every call. FitRow writes spacing.x back unchanged, so these keep the grid's own
        // values.
        _cellX = grid.cellSize.x;
        _origSpacingX = grid.spacing.x;
        _spacingY = grid.spacing.y;
        // The diagnostic line is logged once per session, not once per grid.
        if (_loggedLayout) return;
        _loggedLayout = true;
        try
        {
            var rt = grid.GetComponent<RectTransform>();
            Log.Info($"[diag] lobby row: constraint={grid.constraint} count={grid.constraintCount} cell={grid.cellSize} spacing={grid.spacing} " +
                $"start={grid.startCorner}/{grid.startAxis} align={grid.childAlignment} anchors={rt.anchorMin}-{rt.anchorMax} pos={rt.anchoredPosition}");
        }
        catch { }
    }

    /// <summary>
    /// Light up inactive LobbySlots as placeholder players (see <see cref="FakePlayers"/>) so the layout can
    /// be checked. Called after the game has lit the real players: a real slot is never faked.
    /// Returns the number of placeholders asked for.
    /// </summary>
    public static int ShowFakePlayers(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RectTransform> slots)
    {
        var want = FakePlayers;
        // Zero, a negative setting or a missing slot array shows nothing.
        if (want <= 0 || slots == null) return 0;

        var shown = 0;
        for (var i = 0; i < slots.Length && shown < want; i++)
        {
            var slot = slots[i];
            if (slot == null || slot.gameObject.activeSelf) continue;   // a real player is here
            slot.gameObject.SetActive(true);
            // Faces are chosen by placeholder index. Without one, the slot is shown with whatever
            // its avatar already holds.
            if (Showcase.TrySlotFace(shown, out var face))
            {
                try
                {
                    var avatar = slot.transform.Find("Frame/Avatar")?.GetComponent<RawImage>();
                    if (avatar != null)
                    {
                        Avatars.ShowSprite(avatar, face);
                        // Flip the sprite vertically to match the game's avatar images.
                        var u = avatar.uvRect;
                        // For example, (0, 0, 1, 1) becomes (0, 1, 1, -1): the rect starts at the
                        // top edge and its height is negated.
                        avatar.uvRect = new Rect(u.x, u.y + u.height, u.width, -u.height);
                    }
                }
                catch { }
            }
            shown++;
        }
        // This is the number asked for, not the number lit. It can exceed the inactive slots
        // available.
        return want;
    }

    /// <summary>
    /// Take the invite button, the grid's first child, out of the grid layout and shift it one cell over,
    /// so it doesn't take a slot's place in the table.
    /// </summary>
    static void MoveInviteOutOfTable()
    {
        try
        {
            if (_grid == null || _grid.transform.childCount == 0) return;
            var gridRt = _grid.GetComponent<RectTransform>();
            // Rebuilt first so the anchoredPosition read next is the one the grid gave the button.
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRt);

            var rt = _grid.transform.GetChild(0).GetComponent<RectTransform>();
            if (rt == null) return;
            _invite = rt;
            var before = rt.anchoredPosition;

            // Remember what the button had before we first touched it, so RestoreRow can undo it.
            LayoutElement le = rt.GetComponent<LayoutElement>();
            // Both originals are recorded only on first application. A later pass would otherwise
            // record our own LayoutElement and ignoreLayout = true as the original.
            if (!_tableApplied) _inviteAddedLayoutElement = le == null;
            if (le == null) le = rt.gameObject.AddComponent<LayoutElement>();
            if (!_tableApplied) _inviteHadIgnoreLayout = le.ignoreLayout;
            le.ignoreLayout = true;

            var cell = _cellX + _origSpacingX; // 75-150 = -75 with the defaults
            float overlap = -cell;
            // Moves the button by one cell. With the defaults, cell is -75, so x goes from 0 to
            // -75. Only on the first application: the layout ignores the button after that, so
            // `before` is already the moved position.
            if (!_tableApplied) rt.anchoredPosition = new Vector2(before.x - overlap, before.y);
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRt);
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't move the invite button out of the table: " + e.Message); }
    }

    /// <summary>
    /// Put the lobby row back exactly as we found it, including the invite button's LayoutElement.
    /// </summary>
    static void RestoreRow()
    {
        try
        {
            if (_grid == null) return;
            _grid.constraint = _origConstraint;
            _grid.constraintCount = _origConstraintCount;
            _grid.spacing = new Vector2(_origSpacingX, _spacingY);
            // The button may have been destroyed with its scene. The check keeps RestoreRow from
            // touching a dead object.
            if (_invite != null && !_invite.WasCollected)
            {
                var le = _invite.GetComponent<LayoutElement>();
                if (le != null)
                {
                    if (_inviteAddedLayoutElement) UnityEngine.Object.Destroy(le);   // we created it
                    else le.ignoreLayout = _inviteHadIgnoreLayout;
                }
            }
            _invite = null;
            // Lets the next RememberGrid capture the grid's originals again.
            _tableApplied = false;
            LayoutRebuilder.MarkLayoutForRebuild(_grid.GetComponent<RectTransform>());
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't restore the lobby row layout: " + e.Message); }
    }

    /// <summary>
    /// Lay the lobby row out as 20 across when the lobby is bigger than 20, and hide active slots past
    /// <see cref="MaxShown"/>. At 20 or fewer the original row is put back. Returns how many were hidden.
    /// </summary>
    public static int FitRow(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RectTransform> slots)
    {
        // A null grid means RememberGrid hasn't run yet.
        if (_grid == null || slots == null) return 0;
        var active = 0;
        for (var i = 0; i < slots.Length; i++)
        {
            var s = slots[i];
            if (s == null || !s.gameObject.activeSelf) continue;
            active++;
            // Every active slot after the 100th is deactivated. On the next call they are inactive
            // and no longer counted.
            if (active > MaxShown) s.gameObject.SetActive(false);
        }

        // At 20 or fewer there is at most one row, so nothing past MaxShown can be active.
        if (MaxPlayers <= PerRow)
        {
            // If we changed the row earlier, put the base game's values back.
            if (_tableApplied) RestoreRow();
            return 0;
        }

        // The game re-applies its own layout, so check every call and re-apply ours when it differs.
        if (_grid.constraint != GridLayoutGroup.Constraint.FixedColumnCount || _grid.constraintCount != PerRow)
        {
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = PerRow;
            _grid.spacing = new Vector2(_origSpacingX, _spacingY);
            MoveInviteOutOfTable();
            // Set after MoveInviteOutOfTable, so on the first pass that method still records the
            // button's originals.
            _tableApplied = true;
        }
        // For example, 130 active slots hide 30.
        return Math.Max(0, active - MaxShown);
    }
}
