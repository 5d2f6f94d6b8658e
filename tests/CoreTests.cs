/*
 * Checks that a feature whose per-frame update throws is logged at most once per 10 seconds while
 * the others still run; a Harmony prefix makes AutoSave.Update throw, and Dispose removes the
 * patch.
 */
using HarmonyLib;

namespace BiggerLobbies.Tests;

public class CoreTests : HostTest
{
    private readonly Harmony _harmony = new Harmony("tests.core");

    // The fault: the first feature's update throws on every frame.
    private static bool Fail() => throw new IOException("disk gone");

    [Fact]
    public void FailingUpdate_IsLoggedOncePer10SecondsAndTheOthersStillRun()
    {
        Prefs("DiagnosticLog = true");
        _harmony.Patch(AccessTools.Method(typeof(AutoSave), nameof(AutoSave.Update)), prefix: new HarmonyMethod(typeof(CoreTests), nameof(Fail)));
        Host.Start(Root);
        Host.Run(12f);

        // Twelve seconds of frames give two log lines: the first failure and one more after 10 s.
        Assert.Equal(2, StandIn.Melon.Log.Count(l => l.Contains("AutoSave update failed: System.IO.IOException: disk gone")));
        Assert.True(Logged("Version label shown in the bottom-left corner"));
    }

    public override void Dispose()
    {
        _harmony.UnpatchAll(_harmony.Id);
        base.Dispose();
    }
}
