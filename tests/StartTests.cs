namespace BiggerLobbies.Tests;

public class StartTests : HostTest
{
    [Fact]
    public void Start_PatchesTheGameAndSavesItsPreferences()
    {
        Host.Start(Root);

        // The game alone asks Steam for a lobby of four; patched, it asks for MaxPlayers.
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.Equal(20, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));

        Host.Quit();
        string cfg = File.ReadAllText(PrefsFile);
        Assert.Contains("[BiggerLobbies]", cfg);
        Assert.Contains("MaxPlayers = 20", cfg);
        Assert.Contains("LobbyPrivacy = \"FriendsOnly\"", cfg);
    }

    [Fact]
    public void Start_OnTheOtherRuntime_RefusesAndPatchesNothing()
    {
#if IL2CPP
        Host.Start(Root, gameIsIl2Cpp: false);
        Assert.True(Logged("This is the Il2Cpp (default) build of BiggerLobbies, but the game is the Mono (alternate) branch. It won't load."));
#else
        Host.Start(Root, gameIsIl2Cpp: true);
        Assert.True(Logged("This is the Mono (alternate) build of BiggerLobbies, but the game is the Il2Cpp (default) branch. It won't load."));
#endif
        GameLobby.CreateLobby();
        Host.Run(0.2f);
        Assert.Equal(4, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
        Assert.False(File.Exists(PrefsFile));
    }
}
