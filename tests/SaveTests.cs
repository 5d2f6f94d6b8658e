/*
 * Checks the autosave features on a hosted game: world saves on a timer and when a player leaves,
 * saves of each player that skip clients whose data hasn't loaded, rotating player backups, and
 * clothing read from the save while a client loads. WorldSaves counts the game's "Saved the game"
 * log lines. Join adds a Steam user and joins them; loaded: false means the client never asked for
 * its data.
 */
namespace BiggerLobbies.Tests;

public class SaveTests : HostTest
{
    private static int WorldSaves() => StandIn.Game.Log.Count(l => l == "Saved the game");

    private static Player Join(ulong id, string name, bool loaded = true)
    {
        StandIn.Steam.AddUser(id, name);
        return StandIn.Game.Join(new CSteamID(id), requestData: loaded);
    }

    [Fact]
    public void WorldAutosave_SavesEveryIntervalAndWhenAPlayerLeaves_NotWhileAsleepOrOff()
    {
        Host.Start(Root);
        AutoSave.WorldMinutes = 1;
        Host.LoadSave("Autosave", "Org");
        Join(76561198000000011, "Ann");

        // With a 1-minute interval there is no save by 50 s and one by 70 s.
        Host.Run(50f);
        Assert.Equal(0, WorldSaves());
        Host.Run(20f);
        Assert.Equal(1, WorldSaves());

        // A player leaving triggers a world save within 6 s.
        StandIn.Game.Leave(new CSteamID(76561198000000011));
        Host.Run(6f);
        Assert.Equal(2, WorldSaves());

        StandIn.Game.Sleep(true);
        Host.Run(70f);
        Assert.Equal(2, WorldSaves());
        StandIn.Game.Sleep(false);          // waking saves by itself
        Assert.Equal(3, WorldSaves());

        AutoSave.WorldEnabled = false;
        Host.Run(70f);
        Assert.Equal(3, WorldSaves());
        // A value of 90 is saved as 60 when the game quits, together with enabled = false.
        AutoSave.WorldMinutes = 90;
        Host.Quit();
        string cfg = File.ReadAllText(PrefsFile);
        Assert.Contains("AutoSaveEnabled = false", cfg);
        Assert.Contains("AutoSaveMinutes = 60", cfg);
    }

    [Fact]
    public void PlayerSaves_SaveEachClientOnTheirInterval_NeverOneStillLoading()
    {
        Host.Start(Root);
        AutoSave.PlayerSeconds = 10;
        SaveInfo save = Host.LoadSave("PlayerSaves", "Org");
        Join(76561198000000012, "Bob").GetComponent<PlayerInventory>().AddItemToInventory(StandIn.Game.Item("cuke", 2));
        AutoSave.SaveNow();
        StandIn.Game.Leave(new CSteamID(76561198000000012));

        // Bob is back but his data hasn't loaded: neither his interval nor a full save writes him.
        Join(76561198000000012, "Bob", loaded: false);
        var cleo = Join(76561198000000013, "Cleo");
        Host.Run(35f);                      // a run already scheduled at the old 30 s comes first
        cleo.GetComponent<PlayerInventory>().AddItemToInventory(StandIn.Game.Item("jar", 3));
        int before = WorldSaves();
        // An 11 s run goes past the 10 s player interval: it writes Cleo's inventory but adds no
        // world save.
        Host.Run(11f);
        Assert.Equal(before, WorldSaves());
        Assert.Contains("jar", File.ReadAllText(PlayerFile(save, 76561198000000013, "Inventory.json")));
        // SaveNow returns "Saved", and Bob's file still holds the cuke from before he left,
        // because his unloaded data is not written over it.
        Assert.Equal("Saved", AutoSave.SaveNow());
        Assert.Contains("cuke", File.ReadAllText(PlayerFile(save, 76561198000000012, "Inventory.json")));
    }

    [Fact]
    public void PlayerBackups_CopyEachChangedSetOnce_AndKeepTheNewestTen()
    {
        // Eleven backups left from one busy second of an earlier session.
        string backups = Path.Combine(Root, "UserData", "BiggerLobbies", "PlayerBackups", "Backups", "76561198000000014");
        // All eleven names share one timestamp, with suffixes 2 to 11. The two new sets make
        // thirteen, and keeping ten drops the bare name, -2 and -3, while -4 to -11 stay.
        Directory.CreateDirectory(Path.Combine(backups, "20200101-120000"));
        for (int n = 2; n <= 11; n++) Directory.CreateDirectory(Path.Combine(backups, "20200101-120000-" + n));
        Host.Start(Root);
        SaveInfo save = Host.LoadSave("Backups", "Org");
        var dee = Join(76561198000000014, "Dee");
        // This first SaveNow writes Dee's set before the soil is added.
        AutoSave.SaveNow();
        dee.GetComponent<PlayerInventory>().AddItemToInventory(StandIn.Game.Item("soil", 1));
        AutoSave.SaveNow();                 // the set before the soil is kept
        AutoSave.SaveNow();                 // the set with the soil is kept
        AutoSave.SaveNow();                 // nothing changed: no copy

        string[] kept = Directory.GetDirectories(backups).Select(Path.GetFileName).ToArray();
        Assert.Equal(10, kept.Length);
        Assert.DoesNotContain("20200101-120000-3", kept);
        Assert.Contains("20200101-120000-4", kept);
        Assert.Contains("20200101-120000-11", kept);
        // The new backup names don't start with 2020; sorting by length and then by text puts the
        // set without soil first.
        string[] mine = kept.Where(k => !k.StartsWith("2020")).OrderBy(k => k.Length).ThenBy(k => k).ToArray();
        Assert.Equal(2, mine.Length);
        Assert.DoesNotContain("soil", File.ReadAllText(Path.Combine(backups, mine[0], "Inventory.json")));
        Assert.Equal(File.ReadAllText(PlayerFile(save, 76561198000000014, "Inventory.json")),
            File.ReadAllText(Path.Combine(backups, mine[1], "Inventory.json")));
    }

    [Fact]
    public void ClothingGuard_WhileAClientLoads_TheGameReadsTheirSavedClothing()
    {
        Host.Start(Root);
        SaveInfo save = Host.LoadSave("Clothing", "Org");
        Join(76561198000000015, "Eve");
        AutoSave.SaveNow();
        StandIn.Game.Leave(new CSteamID(76561198000000015));

        var eve = Join(76561198000000015, "Eve", loaded: false);
        // Eve rejoins without loading, yet GetClothingString already returns the Clothing.json
        // written by the earlier SaveNow.
        Assert.Equal(File.ReadAllText(PlayerFile(save, 76561198000000015, "Clothing.json")), eve.GetClothingString());
    }
}
