/*
 * Tests Discord rich presence: with Discord started in a folder under the test root, creating a
 * lobby connects and shows the player count; without it, turning presence on never reaches
 * Connected.
 */
namespace BiggerLobbies.Tests;

public class DiscordPresenceTests : HostTest
{
    // Discord's side runs on the client library's own thread, so frames alternate with short waits.
    private static bool RunUntil(Func<bool> done, float seconds = 8f)
    {
        // Each pass runs 0.1 s of game time, so the 8 s default gives about 80 passes; done is
        // checked once more after the loop.
        for (float t = 0; t < seconds; t += 0.1f)
        {
            if (done()) return true;
            Host.Run(0.1f);
            System.Threading.Thread.Sleep(25);
        }
        return done();
    }

    [Fact]
    public void RichPresence_WithDiscordRunning_ShowsThePlayerCount()
    {
        StandIn.Discord.Start(Path.Combine(Root, "d"));
        Host.Start(Root);
        GameLobby.CreateLobby();

        Assert.True(RunUntil(() => DiscordPresence.Status == "Connected"));
        Assert.True(RunUntil(() => StandIn.Discord.Activity?.State?.Contains("1 of 20 players") == true));
    }

    [Fact]
    public void RichPresence_WithoutDiscord_IsNotConnected()
    {
        Host.Start(Root);
        DiscordPresence.Enabled = true;
        RunUntil(() => false, 2f);
        Assert.NotEqual("Connected", DiscordPresence.Status);
    }
}
