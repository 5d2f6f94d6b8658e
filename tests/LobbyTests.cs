/*
 * Runs the host's game through the Host and StandIn helpers to check lobby behaviour from start to
 * finish: the lobby size set by MaxPlayers, its clamping and live resizing, the lobby screen,
 * inviting, privacy, guards on lobby creation, hosting on save load, resent ready messages and the
 * debug options. Each test writes its preference lines before Host.Start. It then creates a lobby
 * or loads a save and advances simulated time with Host.Run, so that Steam's callbacks arrive
 * before anything is asserted.
 */
namespace BiggerLobbies.Tests;

public class LobbyTests : HostTest
{
    /// <summary>The user's preference lines are in the file before the game starts.</summary>
    private void StartWith(params string[] prefs)
    {
        // Prefs runs before Host.Start so that values such as MaxPlayers = 12 already hold when
        // the first lobby is made; written later, the defaults would be used instead.
        Prefs(prefs);
        Host.Start(Root);
    }

    /// <summary>
    /// Friend ids are a fixed base plus n, so Friend(3) is three above Friend(0), and every n used
    /// here gives a distinct id.
    /// </summary>
    private static ulong Friend(int n) => 76561198000002000UL + (ulong)n;

    /// <summary>Friends first to last enter the host's Steam lobby; Steam tells the game on the next frame.</summary>
    private static void Enter(int first, int last)
    {
        // Both bounds are inclusive: Enter(1, 8) adds eight friends, so with the host the lobby
        // holds nine, which the 9/12 title test expects.
        for (int n = first; n <= last; n++)
        {
            // Each user gets the name "Friend n"; the lobby screen test reads this name back from
            // the slot text.
            StandIn.Steam.AddUser(Friend(n), "Friend " + n);
            StandIn.Steam.Enter(Friend(n), LobbyId.m_SteamID);
        }
        // A single frame runs after the whole loop, so every entry from one call arrives together;
        // the late-join test counts on this to make a burst.
        Host.Run(Host.FrameSeconds);
    }

    private static LobbyInterface LobbyScreen => UnityEngine.Object.FindObjectOfType<LobbyInterface>();

    /// <summary>
    /// Only chat lines that are exactly "ready" are counted: one after the save loads, one more for
    /// each resend.
    /// </summary>
    private static int ReadyMessages => StandIn.Steam.ChatTexts(LobbyId.m_SteamID).Count(t => t == "ready");

    /// <summary>F6 in a hosted game opens Host settings on the pause menu; the tab is clicked.</summary>
    private static Transform HostSettingsTab(string tab)
    {
        // The key press takes effect only once a frame has run, so the screen is looked up by its
        // object name under the pause menu's Container after Host.Run.
        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        var screen = PauseMenu.Instance.Container.Find("BiggerLobbies Host settings");
        StandIn.GameUi.Click(Named(screen, "Tab " + tab).gameObject);
        // The whole settings screen is returned, not the tab, so callers can find controls such as
        // "Lobbysize" or "Button Private" beneath it.
        return screen;
    }

    [Fact]
    public void LobbySize_AtCreation_FollowsMaxPlayers()
    {
        StartWith("MaxPlayers = 12");
        GameLobby.CreateLobby();
        // A run of 0.2 s gives Steam's create callback time to arrive before the lobby is read;
        // the other tests use the same wait.
        Host.Run(0.2f);
        Assert.Equal(12, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
        // The size shows up in three places: Steam's member limit and the max_players and
        // num_slots lobby data, both stored as strings.
        Assert.Equal("12", SteamMatchmaking.GetLobbyData(LobbyId, "max_players"));
        Assert.Equal("12", SteamMatchmaking.GetLobbyData(LobbyId, "num_slots"));

        // The game tracks all twelve members, and once the save loads all eleven friends connect.
        Enter(1, 11);
        // PlayerCount counts lobby members, host included (1 + 11), before the save loads;
        // PlayerList only fills once the save has loaded.
        Assert.Equal(12, GameLobby.PlayerCount);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(0.5f);
        Assert.Equal(12, Player.PlayerList.Count);
    }

    [Fact]
    public void LobbySize_OutOfRange_IsClamped()
    {
        // 2 is below the 4–250 range, so it is raised to the lower bound, and the log line names
        // both the value and the range.
        StartWith("MaxPlayers = 2");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.True(Logged("MaxPlayers 2 is outside 4-250; using 4"));
        Assert.Equal(4, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
    }

    [Fact]
    public void LiveResize_FromHostSettings_NeverGoesBelowThePlayersIn()
    {
        StartWith();
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        // Eight friends plus the host make nine players in the game before the slider is moved.
        Enter(1, 8);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        var screen = HostSettingsTab("Lobby");

        // Dragged down to 6 with nine in: the size stops at 9, in Steam, the preference and the transport.
        Named(screen, "Lobbysize").GetComponentInChildren<Slider>(true).value = 6;
        Host.Run(1f);
        Assert.Equal(9, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
        Assert.Equal("9", SteamMatchmaking.GetLobbyData(LobbyId, "max_players"));
        Assert.Equal("9", SteamMatchmaking.GetLobbyData(LobbyId, "num_slots"));
        Assert.Contains("MaxPlayers = 9", File.ReadAllText(PrefsFile));
        // These two users join the game directly without entering the Steam lobby: the first gets
        // a Player and the second gets null, which is how the test checks the transport's limit.
        StandIn.Steam.AddUser(Friend(9), "Friend 9");
        StandIn.Steam.AddUser(Friend(10), "Friend 10");
        Assert.NotNull(StandIn.Game.Join(new CSteamID(Friend(9))));
        Assert.Null(StandIn.Game.Join(new CSteamID(Friend(10))));
    }

    [Fact]
    public void LobbyScreen_WithNineOfTwelve_ShowsEveryMemberAndTheCount()
    {
        StartWith("MaxPlayers = 12");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Enter(1, 8);

        var ui = LobbyScreen;
        // The title shows members over the limit: the host plus eight friends against MaxPlayers
        // 12.
        Assert.Equal("Lobby (9/12)", ui.LobbyTitle.text);
        // One slot exists for each of the MaxPlayers, and only the members' slots are active;
        // Friend 8 sits at index 8, so indices 1 to 8 hold the friends in the order they entered.
        Assert.Equal(12, ui.PlayerSlots.Length);
        Assert.Equal(9, ui.PlayerSlots.Count(s => s.gameObject.activeSelf));
        Assert.Equal("Friend 8", ui.PlayerSlots[8].Find("Name").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void LobbyScreen_PastTwenty_IsTwentyAcross_WithTheInviteOneCellOver()
    {
        StartWith("MaxPlayers = 30");
        // The grid is read right after start, before any lobby exists; MaxPlayers 30 is past
        // twenty, so the grid is fixed at twenty columns.
        var grid = LobbyScreen.GetComponentInChildren<GridLayoutGroup>(true);
        // Child 0 of the grid is the invite cell, and an x of 160 is the one-cell shift.
        var invite = (RectTransform)grid.transform.GetChild(0);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 20), (grid.constraint, grid.constraintCount));
        Assert.Equal(160f, invite.anchoredPosition.x);

        // The game lays its grid out its own way again; the next refresh makes it twenty across, the invite still one cell over.
        grid.constraint = GridLayoutGroup.Constraint.Flexible;
        // Creating a lobby is the refresh that applies the twenty-column layout again after the
        // constraint was set back to Flexible.
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 160f), (grid.constraint, invite.anchoredPosition.x));
    }

    [Fact]
    public void Invite_PastFour_OpensSteamsOverlayUntilTheLobbyIsFull()
    {
        // With MaxPlayers 6, the host and four friends make five, leaving one slot, so the invite
        // button opens Steam's overlay on this lobby.
        StartWith("MaxPlayers = 6");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Enter(1, 4);
        StandIn.GameUi.Click(LobbyScreen.InviteButton.gameObject);
        Assert.Equal(new[] { LobbyId.m_SteamID }, StandIn.Steam.InviteOverlays);

        // The fifth friend fills the sixth slot; a further invite attempt adds no overlay and logs
        // the capacity message instead.
        Enter(5, 5);
        GameLobby.TryOpenInviteInterface();
        Assert.Single(StandIn.Steam.InviteOverlays);
        Assert.True(Logged("Lobby already at max capacity!"));
    }

    [Fact]
    public void Privacy_OldNamePublic_OpensTheLobbyToStrangersUntilMadePrivate()
    {
        StartWith("LobbyPrivacy = \"Public\"");
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        Assert.Equal(ELobbyType.k_ELobbyTypePublic, StandIn.Steam.LobbyType(LobbyId.m_SteamID));
        // With friend: false the user is not a friend, yet they can still join while the lobby is
        // public.
        StandIn.Steam.AddUser(Friend(1), "Stranger", friend: false);
        Assert.NotNull(StandIn.Game.Join(new CSteamID(Friend(1))));

        // Clicking Private changes the live lobby's type and also writes the new value back to the
        // prefs file.
        StandIn.GameUi.Click(Named(HostSettingsTab("Lobby"), "Button Private").gameObject);
        Assert.Equal(ELobbyType.k_ELobbyTypePrivate, StandIn.Steam.LobbyType(LobbyId.m_SteamID));
        Assert.Contains("LobbyPrivacy = \"Private\"", File.ReadAllText(PrefsFile));
    }

    [Fact]
    public void Invite_WithNoLobby_HostsOneLobbyAndOpensTheOverlayOnceEntered()
    {
        StartWith();
        // A double click: the second press comes before Steam has answered the first.
        StandIn.GameUi.Click(LobbyScreen.InviteButton.gameObject);
        StandIn.GameUi.Click(LobbyScreen.InviteButton.gameObject);
        // No overlay opens before Steam has answered; after 0.2 s there is one lobby and one
        // overlay, so the second click made neither a second lobby nor a second overlay.
        Assert.Empty(StandIn.Steam.InviteOverlays);
        Host.Run(0.2f);
        Assert.Single(StandIn.Steam.Lobbies);
        Assert.Equal(new[] { LobbyId.m_SteamID }, StandIn.Steam.InviteOverlays);
    }

    [Fact]
    public void CreateLobby_StuckOrInALobby_IsBlockedButAStuckOneOnlyFor15Seconds()
    {
        StartWith();
        // The create callbacks are dropped, so the first request is never answered, and at 14 s a
        // second CreateLobby is still refused.
        StandIn.Steam.DropNextCreateCallbacks = true;
        GameLobby.CreateLobby();
        Host.Run(14f);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.False(GameLobby.IsInLobby);

        // Once 15.2 s have passed in total, the stuck request no longer blocks and a new request
        // enters a lobby.
        Host.Run(1f);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.True(GameLobby.IsInLobby);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        // A final count of two shows that the call made while already in a lobby was refused too.
        Assert.Equal(2, StandIn.Steam.Lobbies.Count);
    }

    [Fact]
    public void AlwaysHost_LoadingASave_HostsASteamLobbyFirst()
    {
        StartWith();
        Host.LoadSave("SaveGame_1", "Test Growers");
        // LoadSave returns with the game loaded, this game as host, and the lobby's "ready" data
        // set to the string "true".
        Assert.True(Singleton<LoadManager>.Instance.IsGameLoaded);
        Assert.True(GameLobby.IsHost);
        Assert.Equal("true", SteamMatchmaking.GetLobbyData(LobbyId, "ready"));
    }

    [Fact]
    public void AlwaysHost_SteamSilentFor10Seconds_LoadsSoloAndLeavesTheLateLobby()
    {
        StartWith();
        StandIn.Steam.Slow = true;
        Singleton<LoadManager>.Instance.StartGame(StandIn.Game.NewSave("SaveGame_1", "Test Growers"), false, true);
        // With Steam slow, the load is still waiting at 9.5 s and done by 10.5 s, so it gives up
        // on Steam after 10 s.
        Host.Run(9.5f);
        Assert.False(Singleton<LoadManager>.Instance.IsGameLoaded);
        Host.Run(1f);
        Assert.True(Singleton<LoadManager>.Instance.IsGameLoaded);

        // When Steam's late answer finally comes, the game leaves that lobby, and no lobby
        // remains.
        StandIn.Steam.Slow = false;
        Host.Run(0.2f);
        Assert.Empty(StandIn.Steam.Lobbies);
        Assert.False(GameLobby.IsInLobby);
    }

    [Fact]
    public void AlwaysHost_NotSignedInToSteam_LoadsSoloAtOnce()
    {
        StartWith();
        StandIn.Steam.LoggedOn = false;
        // When not logged on, StartGame loads the save at once without any Host.Run and makes no
        // lobby.
        Singleton<LoadManager>.Instance.StartGame(StandIn.Game.NewSave("SaveGame_1", "Test Growers"), false, true);
        Assert.True(Singleton<LoadManager>.Instance.IsGameLoaded);
        Assert.Empty(StandIn.Steam.Lobbies);
    }

    [Fact]
    public void LateJoin_PastFour_ResendsReadyOnceTwoSecondsAfterABurst()
    {
        StartWith();
        Host.LoadSave("SaveGame_1", "Test Growers");
        // Up to four the players' games connect by themselves: "ready" is said only at the load.
        Enter(1, 3);
        // After 2.5 s there is one "ready", from the load, and four players: the host and three
        // friends.
        Host.Run(2.5f);
        Assert.Equal(1, ReadyMessages);
        Assert.Equal(4, Player.PlayerList.Count);

        // This burst takes the count past four: at 1.8 s there is no resend yet and the new
        // players are not in; by 2.2 s one resend has gone out and all seven are in.
        Enter(4, 6);
        Host.Run(1.8f);
        Assert.Equal(1, ReadyMessages);
        Assert.Equal(4, Player.PlayerList.Count);
        Host.Run(0.4f);
        Assert.Equal(2, ReadyMessages);
        Assert.Equal(7, Player.PlayerList.Count);
    }

    [Fact]
    public void FakePlayers_FillSlotsAndMarkTheTitle()
    {
        // Three fake players plus the host fill four of the default 20 slots, and the title gains
        // the [test] mark.
        StartWith("DebugFakePlayers = 3");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.Equal("Lobby (4/20) [test]", LobbyScreen.LobbyTitle.text);
        Assert.Equal(4, LobbyScreen.PlayerSlots.Count(s => s.gameObject.activeSelf));
    }

    [Fact]
    public void CrossBranchKey_WhileHosting_FlipsTheLobbyVersionAndBack()
    {
        // The key is given by name; each tap switches the version lobby data between
        // Application.version and the same text with " Alternate" added.
        StartWith("DebugCrossBranchKey = \"F8\"");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        StandIn.Keys.Tap(Key.F8);
        Host.Run(Host.FrameSeconds);
        Assert.Equal(Application.version + " Alternate", SteamMatchmaking.GetLobbyData(LobbyId, "version"));
        StandIn.Keys.Tap(Key.F8);
        Host.Run(Host.FrameSeconds);
        Assert.Equal(Application.version, SteamMatchmaking.GetLobbyData(LobbyId, "version"));
    }

    [Fact]
    public void CrossBranchKey_UnknownName_StaysOff()
    {
        // "Eff8" is not a key name, so the option is logged as off and F8 changes nothing.
        StartWith("DebugCrossBranchKey = \"Eff8\"");
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.True(Logged("DebugCrossBranchKey 'Eff8' isn't a key name; cross-branch test is off"));
        StandIn.Keys.Tap(Key.F8);
        Host.Run(Host.FrameSeconds);
        Assert.Equal(Application.version, SteamMatchmaking.GetLobbyData(LobbyId, "version"));
    }

    [Fact]
    public void DiagnosticLog_ShowsTheLobbyLifecycleOnlyWhileOn()
    {
        // The same start runs twice in one test, off first and then on; both log lines appear only
        // when the option is on, and the created line reports the default 20 slots.
        foreach (bool on in new[] { false, true })
        {
            StartWith("DiagnosticLog = " + (on ? "true" : "false"));
            GameLobby.CreateLobby();
            Host.Run(0.2f);
            Assert.Equal(on, Logged("[diag] Lobby.CreateLobby"));
            Assert.Equal(on, Logged($"Lobby {LobbyId.m_SteamID} created with 20 slots"));
        }
    }
}
