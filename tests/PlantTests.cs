/*
 * Checks how the host sends a pot's moisture and growth to a joined client under the
 * PlantSyncMinutes preference. Garden starts the game with that preference, loads a save, joins
 * one client and places a planted pot at moisture 0.5, which the client was sent.
 */
namespace BiggerLobbies.Tests;

public class PlantTests : HostTest
{
    // The host's game with the user's PlantSyncMinutes, a client in it, and a planted pot the client was sent.
    private (Pot Pot, NetworkConnection Client) Garden(int minutes)
    {
        Prefs($"PlantSyncMinutes = {minutes}");
        Host.Start(Root);
        Host.LoadSave("Garden", "Org");
        StandIn.Steam.AddUser(76561198000000031, "Flo");
        var client = StandIn.Game.Join(new CSteamID(76561198000000031)).Connection;
        return (StandIn.Game.PlacePot(0.5f, planted: true, growth: 0.1f), client);
    }

    [Fact]
    public void PlantSync_PushesAfterWateringATimeSkipAndEveryNMinutes()
    {
        var (pot, client) = Garden(10);

        // At 9 of 10 minutes the client still has 0.5; at 10 it receives the pot's current
        // moisture and growth.
        StandIn.Game.PassMinutes(9);
        Assert.Equal(0.5f, StandIn.Game.SentMoisture(pot, client));
        StandIn.Game.PassMinutes(1);
        Assert.Equal(pot._currentMoistureAmount, StandIn.Game.SentMoisture(pot, client));
        Assert.Equal(pot.Plant.NormalizedGrowthProgress, StandIn.Game.SentGrowth(pot, client));

        StandIn.Game.Water(pot);
        Assert.Equal(1f, StandIn.Game.SentMoisture(pot, client));
        StandIn.Game.SkipTime(360);
        Assert.Equal(0.5f, StandIn.Game.SentMoisture(pot, client));
    }

    [Fact]
    public void PlantSync_AtZeroMinutes_StopsOnlyThePeriodicPush()
    {
        var (pot, client) = Garden(0);

        // Zero switches off only the timed push: after 60 minutes the client still has 0.5, but
        // watering still sends 1.
        StandIn.Game.PassMinutes(60);
        Assert.Equal(0.5f, StandIn.Game.SentMoisture(pot, client));
        StandIn.Game.Water(pot);
        Assert.Equal(1f, StandIn.Game.SentMoisture(pot, client));
    }
}
