/*
 * Tests what the host can do about players who have left: list them with what their saved
 * inventory holds, take it all and give it back, and keep what a leaving player carried to restore
 * when they rejoin. PlayAndLeave joins a player, hands them items, saves and removes them; Settle
 * ages the player's file so the mod's ten-second wait is over; Mod builds paths under
 * UserData/BiggerLobbies, where the mod keeps its copies and logs.
 */
namespace BiggerLobbies.Tests;

public class DepartedTests : HostTest
{
    /// <summary>
    /// For example, Mod("Taken", "TakenLog.tsv") gives
    /// Root/UserData/BiggerLobbies/Taken/TakenLog.tsv.
    /// </summary>
    private string Mod(params string[] parts) => Path.Combine(new[] { Root, "UserData", "BiggerLobbies" }.Concat(parts).ToArray());

    // The mod waits ten seconds of the machine's clock after the file was written; here they have passed.
    private static void Settle(string file) => File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-11));

    // A player who played in the host's game with these things, was saved, and left.
    private static void PlayAndLeave(ulong id, string name, Action<PlayerInventory> carry)
    {
        StandIn.Steam.AddUser(id, name);
        carry(StandIn.Game.Join(new CSteamID(id)).GetComponent<PlayerInventory>());
        Host.Run(6f);
        AutoSave.SaveNow();
        StandIn.Game.Leave(new CSteamID(id));
    }

    [Fact]
    public void DepartedPlayer_IsListed_TakenFrom_AndGivenBack()
    {
        Host.Start(Root);
        SaveInfo save = Host.LoadSave("Departed", "Org");
        const ulong id = 76561198000000021;
        PlayAndLeave(id, "Gus", inv => { inv.AddItemToInventory(StandIn.Game.Item("ogkush", 5)); inv.cashInstance.ChangeBalance(120f); });
        Host.Run(3f);
        string file = PlayerFile(save, id, "Inventory.json");
        string original = File.ReadAllText(file);
        var mine = PlayerSingleton<PlayerInventory>.Instance;

        var gus = Assert.Single(DepartedPlayers.List());
        Assert.Equal(("Gus", "ogkush", 5, 120f), (gus.Name, gus.Items.Single().Id, gus.Items.Single().Quantity, gus.Cash));
        // The player's file was just written, so the first Take is refused.
        Assert.Equal("They only just left. Try again in 10 s", DepartedPlayers.Take(id));
        Settle(file);
        Assert.Equal("Took everything from Gus: 5x OG Kush, $120 cash", DepartedPlayers.Take(id));
        Assert.Equal((5u, 120f), (mine.GetAmountOfItem("ogkush"), mine.cashInstance.Balance));
        Assert.DoesNotContain("ogkush", File.ReadAllText(file));
        // The cash is zeroed in the player's file; the escaped quotes show the inventory data is
        // held there as a string of JSON.
        Assert.Contains("\\\"CashBalance\\\":0.0", File.ReadAllText(file));
        // A copy of the player's file from before the take is kept under Taken, named by Steam ID.
        Assert.Equal(original, File.ReadAllText(Assert.Single(Directory.GetFiles(Mod("Taken"), id + "_*_Inventory.json"))));
        Assert.Single(Directory.GetFiles(Mod("Taken"), id + "_*.take.json"));

        var taken = DepartedPlayers.History().Single();
        string done = null;
        // The give back waits the same ten seconds, since the take just rewrote the file.
        Assert.Equal("Gus only just left. Try again in 10 s", DepartedPlayers.GiveBack(taken, m => done = m));
        Settle(file);
        // Their file is held open elsewhere while the give back writes it: the host keeps what it gave.
        Assert.Equal("Giving back to Gus...", DepartedPlayers.GiveBack(taken, m => done = m));
        // No other process may open the file during this one-second run, so the give back's write
        // fails.
        using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) Host.Run(1f);
        Assert.Equal("Give back failed. See the log", done);
        Assert.Equal((5u, 120f), (mine.GetAmountOfItem("ogkush"), mine.cashInstance.Balance));
        Assert.Equal("Giving back to Gus...", DepartedPlayers.GiveBack(taken, m => done = m));
        Host.Run(1f);
        Assert.Equal("Gave back 5x OG Kush, $120 to Gus", done);
        Assert.Equal((0u, 0f), (mine.GetAmountOfItem("ogkush"), mine.cashInstance.Balance));
        // A successful give back restores the player's file to exactly what it was before the
        // take.
        Assert.Equal(original, File.ReadAllText(file));
        // The file as it stood just before the give back is kept too.
        Assert.Single(Directory.GetFiles(Mod("Taken"), id + "_*_BeforeGiveBack_Inventory.json"));
        string[] log = File.ReadAllLines(Mod("Taken", "TakenLog.tsv"));
        // The log has one tab-separated line for the take and one for the give back.
        Assert.Equal(2, log.Length);
        Assert.Contains($"\t{id}\tGus\t5x OG Kush, $120 cash\t{id}_", log[0]);
        Assert.Contains($"\t{id}\tGus\tGave back 5x OG Kush, $120\t", log[1]);
    }

    [Fact]
    public void LeavingPlayer_NameAndWhatTheyLeftWith_AreKept_AndPutBackOnRejoin()
    {
        Host.Start(Root);
        SaveInfo save = Host.LoadSave("LeftWith", "Org");
        const ulong id = 76561198000000022;
        PlayAndLeave(id, "Hana", inv => inv.AddItemToInventory(StandIn.Game.Item("jar", 3)));
        // Her Steam ID and name are kept, tab-separated, in PlayerNames.tsv.
        Assert.Contains($"{id}\tHana", File.ReadAllLines(Mod("PlayerNames.tsv")));
        Host.Run(12f);
        // Twelve seconds later, what she carried is saved as her Steam ID's .json somewhere under
        // LeftWith.
        Assert.Contains("jar", File.ReadAllText(Assert.Single(Directory.GetFiles(Mod("LeftWith"), id + ".json", SearchOption.AllDirectories))));

        // While she is away her saved inventory is lost; rejoining, she gets back what she left with.
        File.Delete(PlayerFile(save, id, "Inventory.json"));
        var hana = StandIn.Game.Join(new CSteamID(id));
        Assert.Equal(3u, hana.GetComponent<PlayerInventory>().GetAmountOfItem("jar"));
    }
}
