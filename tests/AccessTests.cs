/*
 * Tests who may play in the host's game: Steam login checks, bans kept with a length and reason,
 * moving the old ban setting, the whitelist and saved crews. Each test hosts with some Steam
 * users, acts through the mod's static classes, then checks who is still in the game, the log, the
 * chat texts sent to the lobby and the raw lines of the preferences file.
 */
namespace BiggerLobbies.Tests;

public class AccessTests : HostTest
{
    const ulong Ann = 76561198000000521, Ben = 76561198000000522, Cy = 76561198000000523, Kim = 76561198000000524;

    /// <summary>
    /// Names of everyone now in the game, host included, in list order.
    /// </summary>
    static string[] InGame => Player.PlayerList.Select(p => p.PlayerName).ToArray();

    /// <summary>
    /// All chat texts sent to the lobby, joined by newlines, so Contains searches every message
    /// while a regex ending in $ (no Multiline) matches only the last one.
    /// </summary>
    static string Chat => string.Join("\n", StandIn.Steam.ChatTexts(LobbyId.m_SteamID));

    /// <summary>
    /// Returns what follows "key = " on the one line for that key; Single throws if there is none
    /// or more than one. For example, "WhitelistEnabled = true" gives "true" (16 + 3 characters
    /// skipped), and string values keep their quotes, which is why the asserts include them.
    /// </summary>
    string Saved(string key) => File.ReadAllLines(PrefsFile).Single(l => l.StartsWith(key + " = "))[(key.Length + 3)..];

    [Fact]
    public void LoginCheck_RefusesFalseClaims_RestartsAReauth_AndKeepsWhoLoggedIn()
    {
        HostWith((Ann, "Ann"), (Ben, "Ben"));
        int bensClient = Player.PlayerList.Single(p => p.PlayerName == "Ben").Connection.ClientId;
        // The client ID Ben joined with maps to his Steam ID once Steam has confirmed who he is.
        Assert.Equal(Ben, BanList.VerifiedSteamId(bensClient));

        // Cy's game claims to be Ben: Steam says otherwise.
        StandIn.Steam.AddUser(Cy, "Cy");
        // Join gives null when the player is refused.
        Assert.Null(StandIn.Game.Join(new CSteamID(Cy), claim: Ben));
        Assert.True(Logged($"claimed Steam ID {Ben} but is {Cy}; disconnecting"));

        // Ann logs in again: Steam's open session is restarted and she stays; as Ben she is dropped.
        Assert.True(StandIn.Game.Reauthenticate(new CSteamID(Ann)));
        Assert.Contains("Ann", InGame);
        // A reauth that claims a different Steam ID drops the player.
        StandIn.Game.Reauthenticate(new CSteamID(Ann), claim: Ben);
        Assert.DoesNotContain("Ann", InGame);
        // Her old session doesn't stop her coming back.
        Assert.NotNull(StandIn.Game.Join(new CSteamID(Ann)));

        StandIn.Game.Leave(new CSteamID(Ben));
        // Once Ben leaves, his client ID no longer maps to anyone; 0 stands for no ID.
        Assert.Equal(0UL, BanList.VerifiedSteamId(bensClient));
    }

    [Fact]
    public void Ban_IsStoredWithLengthAndReason_AndRefusesThePlayerAtLogin()
    {
        HostWith((Ann, "Ann"));
        var row = HostPlayers.List().Single();
        // The reason is saved as "griefing again": the comma and brackets are left out, since in
        // the saved list ", " separates bans and brackets hold the reason.
        Assert.Equal("Banned Ann (1 day)", HostPlayers.Kick(row, true, TimeSpan.FromDays(1), "griefing, [again]"));
        Assert.Matches($@"^""{Ann} \(Ann\) \[griefing again\] until \d{{4}}-\d\d-\d\dT\d\d:\d\d:\d\dZ""$", Saved("BannedPlayers"));
        // The lobby is told of the kick with the ban length in seconds: one day is 86400.
        Assert.Contains($"bl1|kick|{Ann}|ban|86400|griefing again", Chat);
        Host.Run(3f);
        Assert.DoesNotContain("Ann", InGame);

        Assert.Null(StandIn.Game.Join(new CSteamID(Ann)));
        // On a later join the message carries the time still left, so a little under 86400
        // (863xx), and $ checks it is the newest message.
        Assert.Matches($@"bl1\|kick\|{Ann}\|ban\|863\d\d\|griefing again$", Chat);
    }

    [Fact]
    public void BanList_MovesTheOldSetting_DropsEndedAndUnreadableBans_AndNeverBansTheHost()
    {
        // Kim is under the old Blacklist key; Ann's ban ended in 2001; the middle entry has no
        // Steam ID; Ben's ban has no end.
        Prefs($"Blacklist = \"{Kim} (Old Timer)\"",
              $"BannedPlayers = \"{Ann} (Ann) [spam] until 2001-01-01T00:00:00Z, not-an-id (Bob), {Ben} (Ben) [cheats]\"");
        Host.Start(Root);
        // Ann's ended ban and the unreadable entry are dropped, and Kim is moved in with the name
        // from the old setting.
        Assert.Equal($"\"{Ben} (Ben) [cheats], {Kim} (Old Timer)\"", Saved("BannedPlayers"));
        Assert.Equal("\"\"", Saved("Blacklist"));
        Assert.True(Logged("Banned players: 'not-an-id (Bob)' doesn't start with a Steam ID; skipped"));

        // Ban returns false for the host's own Steam ID and bans nobody.
        Assert.False(BanList.Ban(StandIn.Steam.LocalId, "Host"));
        Assert.True(Logged("Refused to ban your own Steam ID"));
        BanList.Unban(Ben);
        Assert.Equal($"\"{Kim} (Old Timer)\"", Saved("BannedPlayers"));
    }

    [Fact]
    public void Whitelist_On_RemovesUnlistedPlayers_AndRefusesThemAtLogin()
    {
        HostWith((Ann, "Ann"), (Ben, "Ben"));
        Whitelist.Replace(new BanList.Entry[0]);   // the list lives for the session; this one starts empty
        Assert.True(Whitelist.Add(Ben, "Ben"));
        BanList.Ban(Kim, "Kim");
        // A banned player can't be put on the whitelist.
        Assert.False(Whitelist.Add(Kim, "Kim"));

        Whitelist.SetEnabled(true);
        Assert.Equal("true", Saved("WhitelistEnabled"));
        // Switching the whitelist on tells the lobby to kick unlisted Ann, with -1 as the length.
        Assert.Contains($"bl1|kick|{Ann}|whitelist|-1", Chat);
        Host.Run(2f);
        // Two seconds later only the host and listed Ben remain.
        Assert.Equal(new[] { "Host", "Ben" }, InGame);
        Assert.Null(StandIn.Game.Join(new CSteamID(Ann)));

        Whitelist.Remove(Ben);
        StandIn.Game.Leave(new CSteamID(Ben));
        // With Ben off the list, his next join is refused.
        Assert.Null(StandIn.Game.Join(new CSteamID(Ben)));
    }

    [Fact]
    public void Crews_SaveTheWhitelist_LoadItBackWithoutTheBanned_AndDelete()
    {
        // Eleven crews are saved already, so Friday is the twelfth and Saturday goes over the
        // limit of 12.
        Prefs("SavedCrews = \"" + string.Join("; ", Enumerable.Range(1, 11).Select(i => $"Crew {i}={Kim} (Kim)")) + "\"");
        HostWith((Ann, "Ann"), (Ben, "Ben"), (Cy, "Cy"));
        Whitelist.Replace(new BanList.Entry[0]);
        // A name of only spaces, ";" and "=" counts as no name; in the saved form ";" separates
        // crews and "=" ends a crew's name.
        Assert.Equal("Type a name for the crew first", Crews.SaveCurrent(" ;= "));
        Assert.Equal("Add players to the whitelist first", Crews.SaveCurrent("Friday"));
        Whitelist.Add(Ben, "Ben");
        Whitelist.Add(Ann, "Ann");
        Assert.Equal("Saved Friday (2)", Crews.SaveCurrent("Friday"));
        // Members are joined by "|" and listed Ann first, though Ben was added first.
        Assert.EndsWith($"; Friday={Ann} (Ann)|{Ben} (Ben)\"", Saved("SavedCrews"));
        Assert.Equal("You can keep up to 12 crews. Delete one first", Crews.SaveCurrent("Saturday"));

        Whitelist.Replace(new BanList.Entry[0]);
        BanList.Ban(Ben, "Ben");
        // Loading puts Ann on the whitelist and leaves banned Ben off, switches the whitelist on
        // and kicks Cy, who isn't on it.
        Assert.Equal("Loaded Friday: 1 on the whitelist, 1 banned and left off", Crews.Load("Friday"));
        Assert.True(Whitelist.Enabled);
        Assert.Contains($"bl1|kick|{Cy}|whitelist|-1", Chat);

        Crews.Delete("Friday");
        Assert.DoesNotContain("Friday", Saved("SavedCrews"));
    }
}
