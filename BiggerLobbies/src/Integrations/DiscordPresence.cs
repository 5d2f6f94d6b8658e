using System;
using BiggerLobbies.Utils;
using DiscordRPC;
using MelonLoader;
#if IL2CPP
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
#else
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence;
#endif

namespace BiggerLobbies.Integrations;

/// <summary>
/// Discord rich presence: the lines under "Playing Schedule I" on your Discord profile. Says
/// whether you're in the main menu or in a game, and while you host, how full the lobby is and
/// who can join; the save's organisation name only when you allow it. Talks to the Discord app on
/// this PC and keeps trying while Discord isn't running.
/// </summary>
public static class DiscordPresence
{
    /// <summary>
    /// The Discord application the presence is shown under. The real one is the mod author's
    /// registered Discord app, and none is shipped here: this is a placeholder of the same shape
    /// (a 19-digit snowflake). The library accepts any id; Discord itself shows nothing for one
    /// it doesn't know.
    /// </summary>
    private const string ApplicationId = "0000000000000000000";

    /// <summary>
    /// Seconds between fresh connection attempts while Discord isn't running. The library retries
    /// by itself, but with ever longer gaps, so a Discord started late could wait minutes.
    /// </summary>
    private const float RetrySeconds = 15f;

    /// <summary>
    /// Seconds between looks at the game's state. The lobby and the save change far slower than
    /// frames, and Discord accepts only a few activity updates every 20 seconds anyway.
    /// </summary>
    private const float CheckSeconds = 1f;

    /// <summary>Discord refuses lines over 128 characters; a long organisation name is cut to this.</summary>
    private const int MaxNameLength = 64;

    private static MelonPreferences_Entry<bool> _enabled;
    private static MelonPreferences_Entry<bool> _showPlayers;
    private static MelonPreferences_Entry<bool> _showLobbyType;
    private static MelonPreferences_Entry<bool> _showSaveName;

    /// <summary>Set on the main thread; the library's thread reads it to ignore a replaced client's events.</summary>
    private static volatile DiscordRpcClient _client;
    /// <summary>Written by the library's thread (its events), read per frame.</summary>
    private static volatile bool _connected;
    /// <summary>True once the current client has failed to reach Discord, so a fresh one may be tried.</summary>
    private static volatile bool _failed;
    private static bool _wasConnected;
    private static float _retryAt;
    private static float _nextCheck;
    /// <summary>A setting changed: look again on the next frame instead of waiting for the next check.</summary>
    private static bool _dirty;
    /// <summary>What Discord was last sent, as one string; null forces the next check to send.</summary>
    private static string _sentKey;
    /// <summary>Whether the last check found a game loaded, and since when, for Discord's "elapsed" time.</summary>
    private static bool _inGame;
    private static DateTime _since = DateTime.UtcNow;

    /// <summary>Creates the on/off switch and the three detail switches; connecting waits for the first Update.</summary>
    public static void Init(MelonPreferences_Category cat)
    {
        _enabled = cat.CreateEntry("DiscordPresence", true,
            "Discord rich presence",
            "Show what you're doing in the game under 'Playing Schedule I' on your Discord profile. Needs the Discord app running on this PC; it connects when Discord starts.");
        _showPlayers = cat.CreateEntry("DiscordShowPlayers", true,
            "Discord: player count",
            "While you host, show how many players are in your lobby out of its size (e.g. 3 of 20 players).");
        _showLobbyType = cat.CreateEntry("DiscordShowLobbyType", true,
            "Discord: lobby type",
            "While you host, show who can join your lobby (Private, Friends only or Open).");
        _showSaveName = cat.CreateEntry("DiscordShowSaveName", false,
            "Discord: save name",
            "Show the loaded save's organisation name. Anyone who can see your Discord profile can read it. Off by default.");
    }

    /// <summary>Rich presence on or off. Off clears the presence and closes the connection on the next frame.</summary>
    public static bool Enabled
    {
        // Nothing is sent before Init, so a missing entry reads as off.
        get => _enabled?.Value ?? false;
        set => Store(_enabled, value);
    }

    /// <summary>While hosting, show "N of M players".</summary>
    public static bool ShowPlayers
    {
        get => _showPlayers?.Value ?? true;
        set => Store(_showPlayers, value);
    }

    /// <summary>While hosting, show the lobby's privacy ("Friends only lobby").</summary>
    public static bool ShowLobbyType
    {
        get => _showLobbyType?.Value ?? true;
        set => Store(_showLobbyType, value);
    }

    /// <summary>In a game, show the save's organisation name. Off by default: it is public on the profile.</summary>
    public static bool ShowSaveName
    {
        get => _showSaveName?.Value ?? false;
        set => Store(_showSaveName, value);
    }

    /// <summary>"Connected" while the Discord app answers, "Not connected" while it doesn't, "Off" when switched off.</summary>
    public static string Status => !Enabled ? "Off" : _connected ? "Connected" : "Not connected";

    /// <summary>
    /// The host settings menu sets these and never saves afterwards, so each setter saves itself,
    /// and only when the value really changes.
    /// </summary>
    private static void Store(MelonPreferences_Entry<bool> entry, bool value)
    {
        if (entry == null || entry.Value == value) return;
        entry.Value = value;
        MelonPreferences.Save();
        _dirty = true;
    }

    /// <summary>
    /// Per frame: connects (again) while Discord isn't reachable, and sends the presence when what
    /// it would say has changed. Off, it costs one check.
    /// </summary>
    public static void Update()
    {
        if (!Enabled)
        {
            if (_client != null)
            {
                Close();
                Log.Info("Discord rich presence turned off; presence cleared");
            }
            return;
        }

        float now = UnityEngine.Time.realtimeSinceStartup;
        // A client still trying its first connection is left alone; only one that has failed is
        // replaced, and at most every RetrySeconds.
        if ((_client == null || (!_connected && _failed)) && now >= _retryAt)
        {
            Connect(now);
            return;
        }

        bool up = _connected;
        if (up != _wasConnected)
        {
            _wasConnected = up;
            // A new connection shows nothing yet, so the next check sends even an unchanged presence.
            _sentKey = null;
            _dirty = true;
            Log.Info(up ? "Discord connected" : "Discord connection lost; retrying");
        }
        var client = _client;
        if (!up || client == null || (!_dirty && now < _nextCheck)) return;
        _dirty = false;
        _nextCheck = now + CheckSeconds;

        Describe(out string details, out string state);
        string key = details + "|" + state;
        if (key == _sentKey) return;
        _sentKey = key;
        client.SetPresence(new RichPresence
        {
            Details = details,
            State = state,
            Timestamps = new Timestamps(_since),
        });
        Log.Info($"Discord presence: {details}{(state == null ? "" : " / " + state)}");
    }

    /// <summary>Clears the presence and closes the connection when the game quits.</summary>
    public static void Shutdown()
    {
        if (_client != null) Close();
    }

    /// <summary>Reads the game's state into the two lines Discord shows.</summary>
    private static void Describe(out string details, out string state)
    {
        LoadManager load = Singleton<LoadManager>.Instance;
        bool inGame = load != null && load.IsGameLoaded;
        // The elapsed time counts from entering or leaving a game, not from each lobby change.
        if (inGame != _inGame)
        {
            _inGame = inGame;
            _since = DateTime.UtcNow;
        }
        bool hosting = HostLobby.TryGet(out _);
        details = inGame
            ? (hosting ? "Hosting a game" : "In a game")
            : (hosting ? "Hosting a lobby" : "In the main menu");
        if (inGame && ShowSaveName)
        {
            string org = load.ActiveSaveInfo?.OrganisationName?.Trim();
            if (!string.IsNullOrEmpty(org))
                details += " · " + (org.Length > MaxNameLength ? org.Substring(0, MaxNameLength) : org);
        }

        // Lobby size and privacy are the host's own settings; as a client there is nothing to show.
        state = null;
        if (!hosting) return;
        string players = ShowPlayers ? $"{HostLobby.MemberCount()} of {LobbySize.MaxPlayers} players" : null;
        string type = ShowLobbyType ? LobbyPrivacy.Label(LobbyPrivacy.Current) + " lobby" : null;
        state = players != null && type != null ? players + " · " + type : players ?? type;
    }

    private static void Connect(float now)
    {
        if (_client != null) Close();
        _retryAt = now + RetrySeconds;
        _failed = false;
        try
        {
            var c = new DiscordRpcClient(ApplicationId);
            // The events run on the library's own thread. Each checks that its client is still
            // the current one, because a replaced client can still report its end.
            c.OnReady += (_, _) => { if (_client == c) _connected = true; };
            c.OnClose += (_, _) => { if (_client == c) _connected = false; };
            c.OnConnectionFailed += (_, _) =>
            {
                if (_client != c) return;
                _connected = false;
                _failed = true;
            };
            _client = c;
            // Returns at once: the library connects on its thread and answers through the events.
            c.Initialize();
        }
        catch (Exception e)
        {
            // Leaves _failed set, so the next try comes after RetrySeconds.
            MelonLogger.Warning("Couldn't start the Discord connection: " + e.Message);
            _client = null;
            _failed = true;
        }
    }

    /// <summary>Drops the current client. Discord removes an app's presence when its connection closes.</summary>
    private static void Close()
    {
        var c = _client;
        _client = null;
        _connected = false;
        _wasConnected = false;
        _failed = false;
        _sentKey = null;
        // Turning rich presence back on connects on the next frame, not after the retry wait.
        _retryAt = 0f;
        try
        {
            c.ClearPresence();
            c.Dispose();
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't close the Discord connection: " + e.Message); }
    }
}
