namespace BiggerLobbies.Tests;

// Every test turns the extra lobbies on through Host settings, as a user does. The switch also
// lets the mod retry a create at once, so a retry time left by an earlier test never holds it back.
public class CrossBranchTests : HostTest
{
    private static ulong Friend(int n) => 76561198000003000UL + (ulong)n;

    private static string Version(ulong lobby) => SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "version");

    /// <summary>Host settings from the main menu's button (the mod adds it half a second after the menu loads), on the tab given.</summary>
    private static Transform HostSettings(string tab)
    {
        Host.Run(0.5f);
        var screens = UnityEngine.Object.FindObjectsOfType<MenuScreen>(true);
        StandIn.GameUi.Click(screens.First(s => s.name == "Home").transform.Find("Bank/Panel/HostSettings").gameObject);
        var screen = screens.First(s => s.name == "BiggerLobbies Host settings").transform;
        StandIn.GameUi.Click(Named(screen, "Tab " + tab).gameObject);
        return screen;
    }

    /// <summary>Clicks a button on the settings row with this label, e.g. "Accept other branches" › "On".</summary>
    private static void Click(Transform screen, string row, string button) => StandIn.GameUi.Click(screen
        .GetComponentsInChildren<Transform>(true)
        .First(t => t.name == "Row" && t.GetComponentsInChildren<TextMeshProUGUI>(true).Any(x => x.text == row))
        .Find("Button " + button).gameObject);

    private static string[] Texts(Transform screen) =>
        screen.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).ToArray();

    [Fact]
    public void CrossBranch_TurnedOnWhileHosting_BringsAFriendOnTheOtherBranchIntoTheGame()
    {
        Host.Start(Root);
        StandIn.App.Version = "0.4.0 Alternate";
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        var screen = HostSettings("Experimental");
        Click(screen, "Accept other branches", "On");
        Host.Run(0.2f);

        // A hidden lobby for the default branch; the game itself stays in its own lobby.
        ulong main = LobbyId.m_SteamID, extra = StandIn.Steam.Lobbies.Single(l => l != main);
        Assert.Equal("0.4.0", Version(extra));
        Assert.Equal("0.4.0 Alternate", Version(main));
        Assert.Equal(ELobbyType.k_ELobbyTypeInvisible, StandIn.Steam.LobbyType(extra));
        StandIn.GameUi.Click(Named(screen, "Button Invite (other branch)").gameObject);
        Assert.Equal(new[] { extra }, StandIn.Steam.InviteOverlays);

        // Friends on each branch enter their lobby; the host's "ready" at the load reaches both.
        StandIn.Steam.AddUser(Friend(1), "Alternate friend");
        StandIn.Steam.AddUser(Friend(2), "Default friend");
        StandIn.Steam.Enter(Friend(1), main);
        StandIn.Steam.Enter(Friend(2), extra);
        Host.Run(Host.FrameSeconds);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1.5f);
        Assert.Equal("true", SteamMatchmaking.GetLobbyData(new CSteamID(extra), "ready"));
        Assert.Contains("ready", StandIn.Steam.ChatTexts(extra));
        Assert.Equal(3, Player.PlayerList.Count);

        // Host settings counts the friend in the other lobby among the lobby's members.
        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        Assert.Contains("Applies now. Lowest is 4 with 3 in the lobby", Texts(PauseMenu.Instance.Container.Find("BiggerLobbies Host settings")));

        // A friend entering the other-branch lobby of the running game connects by themselves.
        StandIn.Steam.AddUser(Friend(3), "Default friend 2");
        StandIn.Steam.Enter(Friend(3), extra);
        Host.Run(Host.FrameSeconds);
        Assert.Equal(4, Player.PlayerList.Count);
    }

    [Fact]
    public void CrossBranch_AQuickLeaveOpensTheLobbyToTheOtherBranchFor15s_AndOffClosesTheExtraLobbyOnceEmpty()
    {
        Host.Start(Root);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        var screen = HostSettings("Experimental");
        Click(screen, "Accept other branches", "On");
        Host.Run(0.2f);
        ulong main = LobbyId.m_SteamID, extra = StandIn.Steam.Lobbies.Single(l => l != main);

        // Join Game from the alternate branch: their game sees another version and leaves at once.
        StandIn.Steam.AddUser(Friend(1), "Alternate friend");
        StandIn.Steam.Enter(Friend(1), main);
        Host.Run(1f);
        StandIn.Steam.Leave(Friend(1), main);
        Host.Run(Host.FrameSeconds);
        Assert.Equal("0.4.0 Alternate", Version(main));
        // Their second Join Game gets in; 15 s after the leave the lobby is on the host's branch again.
        StandIn.Steam.Enter(Friend(1), main);
        Host.Run(14.8f);
        Assert.Equal("0.4.0 Alternate", Version(main));
        Host.Run(0.4f);
        Assert.Equal("0.4.0", Version(main));

        // Turned off, the extra lobby lets nobody new in and is left with its last player.
        StandIn.Steam.AddUser(Friend(2), "Alternate friend 2");
        StandIn.Steam.AddUser(Friend(3), "Alternate friend 3");
        StandIn.Steam.Enter(Friend(2), extra);
        Click(screen, "Accept other branches", "Off");
        Host.Run(1.2f);
        Assert.False(StandIn.Steam.Enter(Friend(3), extra));
        StandIn.Steam.Leave(Friend(2), extra);
        Host.Run(0.2f);
        Assert.Equal(new[] { main }, StandIn.Steam.Lobbies);
    }

    [Fact]
    public void LargeLobbies_At748_OpenTwoOverflowLobbiesAndInviteIntoOneWithRoom()
    {
        Host.Start(Root);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        var screen = HostSettings("Experimental");
        Click(screen, "Accept other branches", "On");
        Host.Run(0.2f);

        // Large lobbies turn the other branch off; at 748 two overflow lobbies of this branch open.
        Click(screen, "Enable large lobbies", "On");
        Named(screen, "Largelobbysize").GetComponentInChildren<Slider>(true).value = 748;
        Host.Run(1.5f);
        Assert.Contains("CrossBranchLobby = false", File.ReadAllText(PrefsFile));
        ulong main = LobbyId.m_SteamID;
        ulong[] overflow = StandIn.Steam.Lobbies.Where(l => l != main).OrderBy(l => l).ToArray();
        Assert.Equal(new[] { "0.4.0", "0.4.0" }, overflow.Select(Version));

        // Once the main lobby holds Steam's 250, and then the first overflow lobby too, an invite goes
        // to the next lobby with room.
        var invites = new System.Collections.Generic.List<ulong>();
        int n = 0;
        foreach (ulong lobby in new[] { main, overflow[0] })
        {
            for (int i = 0; i < 249; i++) StandIn.Steam.Enter(Friend(++n), lobby);
            Host.Run(Host.FrameSeconds);
            StandIn.GameUi.Click(UnityEngine.Object.FindObjectOfType<LobbyInterface>().InviteButton.gameObject);
            invites.Add(StandIn.Steam.InviteOverlays.Last());
        }
        Assert.Equal(overflow, invites);

        // Members count across the lobbies: too many to go back to 250.
        Click(screen, "Enable large lobbies", "Off");
        Assert.Contains("499 of 748 players, 2 extra lobbies open", Texts(screen));
        Assert.Contains("499 players are in. Large lobbies can only be turned off with 250 or fewer", Texts(screen));
    }

    [Fact]
    public void ExtraLobby_WithNoCallResult_IsReadFromSteam_ClosedWhenLateAndTakenOnTime()
    {
        Host.Start(Root);
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        var screen = HostSettings("Experimental");

        // Steam never answers the create through its call result, and everything else comes 16 s late.
        StandIn.Steam.DropNextCreateCallResult = true;
        StandIn.Steam.Slow = true;
        Click(screen, "Accept other branches", "On");
        Host.Run(16f);
        Assert.True(Logged("Extra lobby: Steam didn't answer in time; trying again in 30 s"));
        StandIn.Steam.Slow = false;
        Host.Run(0.2f);
        Assert.Equal(new[] { LobbyId.m_SteamID }, StandIn.Steam.Lobbies);

        // The retry, 30 s after giving up, gets no call result either and is kept.
        StandIn.Steam.DropNextCreateCallResult = true;
        Host.Run(30f);
        ulong extra = StandIn.Steam.Lobbies.Single(l => l != LobbyId.m_SteamID);
        Assert.Equal("0.4.0 Alternate", Version(extra));
    }
}
