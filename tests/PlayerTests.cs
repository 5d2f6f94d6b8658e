// The tests' assembly doubles as another mod the user has installed.
[assembly: MelonLoader.MelonInfo(typeof(BiggerLobbies.Tests.ItemSafety), "ItemSafety", "1.0.0", "Someone")]

namespace BiggerLobbies.Tests;

public class ItemSafety : MelonLoader.MelonMod { }

public class PlayerTests : HostTest
{
    const ulong Ann = 76561198000000511, Ben = 76561198000000512, Cy = 76561198000000513, Dee = 76561198000000514;
    const ulong Hal = 76561198000000599;   // hosts a lobby the local user joins

    static string[] InGame => Player.PlayerList.Select(p => p.PlayerName).ToArray();

    [Fact]
    public void PlayerList_ShowsEachPlayer_AndKickRemovesOnlyARealOne()
    {
        Prefs("DebugFakePlayers = 1");
        HostWith((Ann, "Ann"));
        StandIn.Steam.SetPing(Ann, 80);

        var rows = HostPlayers.List();
        var ann = rows.Single(r => !r.Fake);
        Assert.Equal(("Ann", Ann, 80), (ann.Name, ann.SteamId, ann.Ping));
        // A test row is named after a friend and may carry their Steam ID, yet kicks no one.
        var fake = rows.Single(r => r.Fake);
        Assert.Equal(fake.Name + " is a test player (DebugFakePlayers). Nothing to kick", HostPlayers.Kick(fake, false));

        Assert.Equal("Kicked Ann. They can rejoin unless you ban them", HostPlayers.Kick(ann, false));
        Assert.Contains($"bl1|kick|{Ann}|kick|-1", StandIn.Steam.ChatTexts(LobbyId.m_SteamID));
        Host.Run(1f);
        Assert.Contains("Ann", InGame);
        Host.Run(1f);
        Assert.DoesNotContain("Ann", InGame);
    }

    [Fact]
    public void KickNotice_FromTheHost_NamingThisClient_SendsItToTheMenuWithThePopup()
    {
        Host.Start(Root);
        StandIn.Steam.AddUser(Hal, "Hal");
        ulong lobby = StandIn.Steam.CreateLobbyAs(Hal);
        StandIn.Steam.Enter(Ann, lobby);
        GameLobby._lobbyService.JoinLobby(new CSteamID(lobby));
        Host.Run(0.2f);
        StandIn.Steam.Chat(Hal, lobby, "ready");
        Host.Run(0.2f);
        var load = Singleton<LoadManager>.Instance;
        Assert.True(load.IsGameLoaded);

        ulong me = StandIn.Steam.LocalId;
        StandIn.Steam.Chat(Ann, lobby, $"bl1|kick|{me}|kick|-1");   // not the lobby's owner
        StandIn.Steam.Chat(Hal, lobby, $"bl1|kick|{Ann}|ban|-1");   // meant for someone else
        Host.Run(0.2f);
        Assert.True(load.IsGameLoaded);

        StandIn.Steam.Chat(Hal, lobby, $"bl1|kick|{me}|ban|3600|spamming the chat");
        Host.Run(0.2f);
        var popup = Singleton<MainMenuPopup>.Instance;
        Assert.False(load.IsGameLoaded);
        Assert.False(GameLobby.IsInLobby);
        Assert.True(popup.Container.activeSelf);
        Assert.Equal("Banned from this lobby", popup.TitleLabel.text);
        Assert.Equal("Hal banned you for 1 h: spamming the chat.", popup.DescriptionLabel.text);
    }

    [Fact]
    public void KickNotice_CapsRefusalsButNotTheHostsKick_AndHidesTheKickedUntilTheyLogInAgain()
    {
        HostWith((Ann, "Ann"));
        StandIn.Game.RemoteGames = false;   // a kicked game is slow to leave the Steam lobby

        // Seven banned players knock at once: six notices go out, yet all seven are turned away.
        var knocking = Enumerable.Range(1, 7).Select(i => 76561198000000530 + (ulong)i).ToArray();
        foreach (var id in knocking)
        {
            StandIn.Steam.AddUser(id, "P" + id);
            BanList.Ban(id, "P" + id);
        }
        foreach (var id in knocking) Assert.Null(StandIn.Game.Join(new CSteamID(id)));
        var chat = StandIn.Steam.ChatTexts(LobbyId.m_SteamID);
        Assert.Equal(6, chat.Count(t => t.EndsWith("|ban|-1")));

        HostPlayers.Kick(HostPlayers.List().Single(), false);
        Assert.Contains($"bl1|kick|{Ann}|kick|-1", StandIn.Steam.ChatTexts(LobbyId.m_SteamID));
        Host.Run(2f);
        Assert.DoesNotContain(new CSteamID(Ann), GameLobby.Players);
        StandIn.Game.Join(new CSteamID(Ann));
        Assert.Contains(new CSteamID(Ann), GameLobby.Players);
    }

    [Fact]
    public void Handshake_ClientSaysHello_HostListsMissingAndExtraMods_AndForgetsALeaver()
    {
        // As a client: entering the host's lobby sends our version and mods.
        Host.Start(Root);
        StandIn.Melon.Load(typeof(ItemSafety).Assembly);
        ulong lobby = StandIn.Steam.CreateLobbyAs(Hal);
        GameLobby._lobbyService.JoinLobby(new CSteamID(lobby));
        Host.Run(0.1f);
        string hello = StandIn.Steam.ChatTexts(lobby).Single();
        Assert.StartsWith($"bl1|hello|{StandIn.Steam.LocalId}|2.2.0|", hello);
        Assert.Contains("ItemSafety", hello.Split('|')[4].Split(','));

        // As the host: a player's hello is compared with our mods, leaving out HUD and ignored ones.
        Prefs("IgnoredModNames = \"ShaderTweaks, Other\"");
        HostWith((Ann, "Ann"));
        StandIn.Melon.Load(typeof(ItemSafety).Assembly);
        StandIn.Steam.Chat(Ann, LobbyId.m_SteamID, "bl1|hello|" + Ann + "|2.1.0|BiggerLobbies,MiniHUD,ShaderTweaks,Cheats");
        Host.Run(0.1f);
        Assert.True(ModHandshake.TryGet(Ann, out var got));
        Assert.Equal(("2.1.0", "ItemSafety", "Cheats"), (got.Version, string.Join(",", got.Missing), string.Join(",", got.Extra)));
        Assert.True(Logged($"Ann ({Ann}) doesn't have these mods you use: ItemSafety."));

        StandIn.Steam.Leave(Ann, LobbyId.m_SteamID);
        Host.Run(0.1f);
        Assert.False(ModHandshake.TryGet(Ann, out _));
    }

    [Fact]
    public void Friends_InThisGameThenOnlineThenOffline_AndAvatarsPaintOnceSteamHasThem()
    {
        Host.Start(Root);
        StandIn.Steam.AddUser(Ann, "ann", state: EPersonaState.k_EPersonaStateOffline);
        StandIn.Steam.AddUser(Ben, "Ben");
        StandIn.Steam.AddUser(Cy, "Cy", gameAppId: StandIn.Steam.AppId);
        StandIn.Steam.AddUser(Dee, "dee", gameAppId: 480);
        Assert.Equal("Cy,Ben,dee,ann", string.Join(",", Friends.List().Select(f => f.Name)));
        Assert.Equal(new[] { Friends.Presence.Offline, Friends.Presence.Online, Friends.Presence.Playing, Friends.Presence.Online },
            new[] { Ann, Ben, Cy, Dee }.Select(Friends.StateOf));

        // Steam hasn't downloaded Ben's picture yet: grey until it has, then Steam's pixels.
        StandIn.Steam.SetAvatarLoaded(Ben, false);
        var img = new GameObject("Avatar").AddComponent<UnityEngine.UI.RawImage>();
        Avatars.Show(img, Ben);
        Assert.Null(img.texture);
        Host.Run(1f);
#if IL2CPP
        var rgba = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(64 * 64 * 4);
#else
        var rgba = new byte[64 * 64 * 4];
#endif
        Assert.True(SteamUtils.GetImageRGBA(SteamFriends.GetMediumFriendAvatar(new CSteamID(Ben)), rgba, rgba.Length));
        Assert.Equal(rgba.ToArray(), ((Texture2D)img.texture).GetRawTextureData());

        // Re-bound to Dee before his picture is in, then back to Ben: Dee's late picture doesn't paint over Ben's.
        StandIn.Steam.SetAvatarLoaded(Dee, false);
        Avatars.Show(img, Dee);
        Avatars.Show(img, Ben);
        Host.Run(1f);
        Assert.Equal(rgba.ToArray(), ((Texture2D)img.texture).GetRawTextureData());
    }
}
