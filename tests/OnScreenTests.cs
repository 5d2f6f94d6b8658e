namespace BiggerLobbies.Tests;

/// <summary>What the mod puts on screen by itself: the version stamp, the screenshot tour and the dummy crowd.</summary>
public class OnScreenTests : HostTest
{
    [Fact]
    public void VersionLabel_ShowsInTheCornerAndStaysAcrossScenes()
    {
        Host.Start(Root);
        Host.Run(1f);
        var label = Labels().Single();
        Assert.Equal("BiggerLobbies V2.2.0 by Veldenex", label.text);
        Assert.Equal(Vector2.zero, label.rectTransform.anchorMin);
        Assert.Equal(Vector2.zero, label.rectTransform.pivot);

        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(2f);
        Assert.Same(label, Labels().Single());
        Assert.True(label.gameObject.activeInHierarchy);
    }

    [Fact]
    public void DebugTour_ScreenshotsMenuAndGameOnceAndLoadsTheLastSave()
    {
        // An earlier launch played a save; this one has the tour switched on.
        Host.Start(Root);
        Host.Run(1f);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        Host.Quit();
        Prefs("DebugTour = true");
        Host.Start(Root);
        Assert.True(Logged("DebugTour is on"));

        // Each screenshot, with the screens open as it was taken.
        string tour = Path.Combine(Root, "UserData", "BiggerLobbies", "Tour");
        var shots = new Dictionary<string, string>();
        for (int frame = 0; frame < 80 * 30; frame++)
        {
            Host.Run(Host.FrameSeconds);
            if (!Directory.Exists(tour)) continue;
            foreach (var file in Directory.GetFiles(tour).Select(Path.GetFileNameWithoutExtension).Where(f => !shots.ContainsKey(f)))
                shots[file] = string.Join(", ", UnityEngine.Object.FindObjectsOfType<MenuScreen>(false).Select(m => m.name)
                    .Concat(UnityEngine.Object.FindObjectsOfType<Transform>(false).Where(t => t.name.StartsWith("Page ")).Select(t => t.name)));
        }
        string[] tabs = { "Players", "Access", "Lobby", "Saving", "Experimental" };
        var expected = new[] { ("menu-0-main", "Home"), ("game-0-world", ""), ("game-0-pause-lobby", "Menu") }
            .Concat(tabs.Select((t, i) => ($"menu-{i + 1}-{t.ToLowerInvariant()}", "BiggerLobbies Host settings, Page " + t)))
            .Concat(tabs.Select((t, i) => ($"game-{i + 1}-{t.ToLowerInvariant()}", "BiggerLobbies Host settings, Page " + t)));
        Assert.Equal(expected.OrderBy(e => e.Item1), shots.Select(s => (s.Key, s.Value)).OrderBy(e => e.Item1));
        // Each is a PNG of the screen's size: 1920 by 1080 in its header.
        byte[] png = File.ReadAllBytes(Path.Combine(tour, "game-1-players.png"));
        Assert.Equal(new byte[] { 0, 0, 7, 128, 0, 0, 4, 56 }, png.Skip(16).Take(8).ToArray());

        // Once per launch: back to the menu and into the game again, nothing is taken again.
        var taken = Directory.GetFiles(tour).Select(File.GetLastWriteTimeUtc).ToArray();
        Singleton<LoadManager>.Instance.ExitToMenu(LoadManager.LastPlayedGame, null, false);
        Host.Run(60f);
        Assert.Equal(taken, Directory.GetFiles(tour).Select(File.GetLastWriteTimeUtc));
    }

    [Fact]
    public void DebugDummies_StandInTurningRingsAroundTheHostUntilTheSceneChanges()
    {
        Prefs("DebugDummyPlayers = 10\nDiagnosticLog = true");
        Host.Start(Root);
        Assert.True(Logged("DebugDummyPlayers is 10"));
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(9.5f);
        Assert.Empty(Dummies());
        Host.Run(1f);

        // Eight on the first ring, 3 m out; the other two on the next, 4.6 m out.
        var centre = Player.Local.transform.position;
        float Distance(GameObject d) { var v = d.transform.position - centre; return (float)Math.Round(Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z), 2); }
        var dummies = Dummies();
        Assert.Equal(new[] { 3f, 3f, 3f, 3f, 3f, 3f, 3f, 3f, 4.6f, 4.6f }, dummies.Select(Distance).OrderBy(d => d));
        // Copies of the local avatar, drawn in full although the local one casts only shadows.
        Assert.All(dummies.SelectMany(d => d.GetComponentsInChildren<Renderer>(true)), r =>
            Assert.Equal((0, UnityEngine.Rendering.ShadowCastingMode.On), (r.gameObject.layer, r.shadowCastingMode)));
        var before = dummies[0].transform.position;
        Host.Run(1f);
        Assert.NotEqual(before, dummies[0].transform.position);
        Assert.Equal(3f, Distance(dummies[0]));

        Host.Run(10f);
        Assert.True(Logged("[dummies] 10 dummies: 30 fps average, 30 lowest (last 10 s)"));
        Singleton<LoadManager>.Instance.ExitToMenu(null, null, false);
        Host.Run(Host.FrameSeconds);
        Assert.Empty(Dummies());
        Assert.True(Logged("[dummies] removed 10 dummy characters"));
    }

    private static GameObject[] Dummies() =>
        UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.StartsWith("BiggerLobbies_Dummy_")).ToArray();

    // Every text on screen that reads as the version stamp, the Host settings footer aside.
    private static TextMeshProUGUI[] Labels() => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(false)
        .Where(t => t.text.StartsWith("BiggerLobbies V") && t.name != "Credit").ToArray();
}
