/*
 * Each test starts the host, opens the panel from the main menu, the pause menu or its key, then
 * clicks buttons, moves sliders and sets input fields, checking the status line and the raw
 * preferences file. The helpers at the end find what is active on screen depth first; Click and
 * Tab each run one frame afterwards so the click's effects can be seen.
 */
namespace BiggerLobbies.Tests;

/// <summary>
/// The Host settings screen as the user drives it: clicks, slider moves, typing and keys. Controls
/// are found by their visible labels, since the two builds lay the pages out in different orders.
/// </summary>
public class HostSettingsTests : HostTest
{
    [Fact]
    public void HostSettings_FromTheMainMenu_OpensOnEveryTabAndThePicker()
    {
        Host.Start(Root);
        StandIn.Steam.AddUser(76561198000000002, "Alice");
        StandIn.Steam.AddUser(76561198000000003, "Bob");
        Host.Run(1f);

        // The main menu's Host settings button opens the panel and hides the game's Settings
        // screen.
        Click(Screen("Home"), "Host settings");
        Assert.True(Screen("BiggerLobbies Host settings").gameObject.activeSelf);
        Assert.False(Screen("Settings").gameObject.activeSelf);
        Assert.Equal("These apply when you host a save", Status);
        foreach (var (tab, row) in new[] { ("Players", "In the game"), ("Access", "Only listed players"), ("Lobby", "Who can join"),
                     ("Saving", "World saves"), ("Experimental", "Enable large lobbies") })
        {
            Tab(tab);
            // Only the chosen tab's page is active, so Single proves its row shows once and no
            // other page shows it.
            Assert.Single(Shown(Panel), t => Label(t) == row);
        }

        Tab("Access");
        Click(Row("Whitelist"), "Add friends");
        var picker = Screen("BiggerLobbies Add from friends");
        Assert.Equal("Add to whitelist", Label(picker.Find("Title")));
        // Typing "ali" in the picker's first input field filters the friends list.
        Shown(picker).Select(t => t.GetComponent<TMP_InputField>()).First(f => f != null).text = "ali";
        Assert.Contains(Shown(picker), t => Label(t) == "1 of 2 friends match");
        Assert.DoesNotContain(Shown(picker), t => Label(t) == "Bob");
        // Back closes the picker and shows the panel again.
        Click(picker, "Back");
        Assert.True(Panel.gameObject.activeSelf);
    }

    [Fact]
    public void HostSettings_WhileHosting_OpensFromThePauseMenuAndTheKey()
    {
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        var pause = Singleton<PauseMenu>.Instance;

        // Pausing shows the pause menu's Menu screen, where the Host settings button is.
        pause.Pause();
        Click(Screen("Menu"), "Host settings");
        Assert.Contains(Shown(Panel), t => Label(t) == "In the game");
        Click(Panel, "×");
        Assert.False(Panel.gameObject.activeSelf);
        // Closing the panel with × also unpauses the game.
        Assert.False(pause.IsPaused);

        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        // One frame after F6, the default key, the game is paused and the panel is open.
        Assert.True(pause.IsPaused);
        Assert.Contains(Shown(Panel), t => Label(t) == "In the game");
    }

    [Fact]
    public void HostPanelKey_NotAKeyName_FallsBackToF6()
    {
        // The saved key name is not a key, so the mod logs that and uses F6.
        Prefs("HostPanelKey = \"Banana\"");
        Host.Start(Root);
        Assert.True(Logged("HostPanelKey 'Banana' isn't a key name; using F6"));
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        Assert.True(Panel.gameObject.activeSelf);
    }

    [Fact]
    public void HostPanelKey_IsTheKeyItsMessagesName()
    {
        // A pause menu without a Settings button to copy, and an empty whitelist switched on.
        Prefs("HostPanelKey = \"F9\"\nWhitelistEnabled = true");
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        // With the pause menu's Settings button gone, the mod logs that the panel is only on the
        // key, naming F9, the saved key.
        UnityEngine.Object.DestroyImmediate(Singleton<PauseMenu>.Instance.Container.Find("Menu/Bank/Panel/Settings").gameObject);
        Host.Run(1f);
        Assert.True(Logged("No Settings button to copy; Host settings is only on the F9 key"));
        // An empty whitelist that is switched on gets a warning that names the same key.
        Assert.True(Logged("nobody else can join until you add players in Host settings (pause menu or F9)"));
        StandIn.Keys.Tap(Key.F9);
        Host.Run(Host.FrameSeconds);
        Assert.True(Panel.gameObject.activeSelf);
    }

    [Fact]
    public void LobbyTab_SetsPrivacySizeAndDiscord()
    {
        Host.Start(Root);
        GameLobby.CreateLobby();
        Host.Run(1f);
        Click(Screen("Home"), "Host settings");

        foreach (var (button, mode) in new[] { ("Private", "Private"), ("Open", "Open"), ("Friends only", "FriendsOnly") })
        {
            Click(Row("Who can join"), button);
            Assert.Equal("Privacy is now " + button, Status);
            // "Friends only" is saved as FriendsOnly.
            Assert.Contains($"LobbyPrivacy = \"{mode}\"", Cfg);
        }

        // A dragged size applies once the mouse button is let go.
        StandIn.Keys.PressMouse();
        Row("Lobby size").GetComponentInChildren<Slider>(true).value = 12;
        Host.Run(1f);
        // While the mouse is held, the Steam lobby keeps its old limit of 20.
        Assert.Equal(20, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
        StandIn.Keys.ReleaseMouse();
        Host.Run(1f);
        Assert.Equal(12, SteamMatchmaking.GetLobbyMemberLimit(LobbyId));
        Assert.Equal("Lobby size set to 12. Steam lobby limit is now 12", Status);
        Assert.Contains("MaxPlayers = 12", Cfg);

        foreach (var (row, key) in new[] { ("Save name", "DiscordShowSaveName"), ("Lobby type", "DiscordShowLobbyType"),
                     ("Player count", "DiscordShowPlayers"), ("Rich presence", "DiscordPresence") })
            foreach (var state in new[] { "Off", "On" })
            {
                Click(Row(row), state);
                Assert.Equal($"Discord: {row.ToLowerInvariant()} {state.ToLowerInvariant()}", Status);
                // Each Discord row goes Off then On, so every option ends switched on.
                Assert.Contains($"{key} = {(state == "On" ? "true" : "false")}", Cfg);
            }
        // The status line says what the last click did, for six seconds.
        Host.Run(6.5f);
        // After more than six seconds the status line is empty.
        Assert.Equal("", Status);
    }

    [Fact]
    public void AccessTab_SetsTheWhitelistCrewsAndBans()
    {
        Host.Start(Root);
        StandIn.Steam.AddUser(76561198000000002, "Alice");
        StandIn.Steam.AddUser(76561198000000003, "Bob");
        Host.Run(1f);
        Click(Screen("Home"), "Host settings");
        Tab("Access");
        // The picker can be found while closed, since Screen includes inactive objects.
        var picker = Screen("BiggerLobbies Add from friends");

        Click(Row("Only listed players"), "On");
        Assert.Equal("Whitelist on. Add players, or nobody else can join", Status);
        Assert.Contains("WhitelistEnabled = true", Cfg);
        Click(Row("Only listed players"), "Off");
        Assert.Equal("Whitelist off", Status);
        Assert.Contains("WhitelistEnabled = false", Cfg);
        Click(Row("Whitelist"), "Add friends");
        // Row with the picker looks for Alice's row inside the picker instead of the panel.
        Click(Row("Alice", picker), "Add");
        Click(picker, "Back");
        Host.Run(1f);
        // After Back, Alice's whitelist row on the panel has a Remove button.
        Assert.Contains(Shown(Row("Alice")), t => Label(t) == "Remove");

        Type(Row("Save whitelist as"), "Friday");
        Click(Row("Save whitelist as"), "Save crew");
        Assert.Equal("Saved Friday (1)", Status);
        // A crew is saved as its name, "=" and each member's Steam ID and name.
        Assert.Contains("SavedCrews = \"Friday=76561198000000002 (Alice)\"", Cfg);
        Click(Row("Friday"), "Load");
        // Loading a crew switches the whitelist on.
        Assert.Equal("Loaded Friday: whitelist on with 1", Status);
        Click(Row("Friday"), "Delete");
        // Delete only asks; Confirm, shown in the same row, deletes.
        Click(Row("Friday"), "Confirm");
        Assert.Equal("Deleted Friday", Status);
        Click(Row("Alice"), "Remove");
        Assert.Equal("Removed Alice from the whitelist", Status);

        foreach (var length in new[] { "1 hour", "1 week", "Permanent", "1 day" })
        {
            Click(Row("Ban length"), length);
            // The last length chosen is "1 day", so the ban below has an end and its saved form
            // has "until".
            Assert.Equal("New bans: " + length.ToLowerInvariant(), Status);
        }
        Type(Row("Ban reason"), "griefing");
        Click(Row("Banned"), "Ban friends");
        // The same picker screen is reused, titled for banning.
        Assert.Equal("Ban friends", Label(picker.Find("Title")));
        Click(Row("Bob", picker), "Ban");
        Click(picker, "Back");
        Host.Run(1f);
        // The typed reason is saved in brackets.
        Assert.Contains("76561198000000003 (Bob) [griefing] until ", Cfg);
        Click(Row("Bob"), "Unban");
        Assert.Equal("Unbanned Bob", Status);
        // Unbanning removes Bob's Steam ID from the file entirely.
        Assert.DoesNotContain("76561198000000003", Cfg);
    }

    [Fact]
    public void SavingTab_SetsAutosaveAndSavesNow()
    {
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        Tab("Saving");

        foreach (var (row, key, status) in new[] { ("World saves", "AutoSaveEnabled", "World autosave"), ("Player saves", "PlayerSaveEnabled", "Player saves") })
            foreach (var state in new[] { "Off", "On" })
            {
                Click(Row(row), state);
                Assert.Equal($"{status} {state.ToLowerInvariant()}", Status);
                // Each row goes Off then On, so both saves end switched on.
                Assert.Contains($"{key} = {(state == "On" ? "true" : "false")}", Cfg);
            }

        // The two "Every" sliders, world then players; they are saved once the mouse button is up.
        var every = Shown(Panel).Where(t => Label(t) == "Every").Select(t => t.parent.GetComponentInChildren<Slider>(true)).ToArray();
        StandIn.Keys.PressMouse();
        every[0].value = 10;
        every[1].value = 60;
        Host.Run(0.5f);
        // While the mouse is held, neither slider's value is saved.
        Assert.DoesNotContain("AutoSaveMinutes = 10", Cfg);
        StandIn.Keys.ReleaseMouse();
        Host.Run(0.5f);
        Assert.Contains("AutoSaveMinutes = 10", Cfg);
        Assert.Contains("PlayerSaveSeconds = 60", Cfg);

        Click(Row("Save everything"), "Save now");
        Assert.Equal("Saved", Status);
        // Save now makes the game itself save.
        Assert.Contains("Saved the game", StandIn.Game.Log);
    }

    [Fact]
    public void ExperimentalTab_SetsOtherBranchesAndLargeLobbies()
    {
        Host.Start(Root);
        GameLobby.CreateLobby();
        Host.Run(1f);
        Click(Screen("Home"), "Host settings");
        Tab("Experimental");

        Click(Row("Accept other branches"), "On");
        Assert.Equal("Players on 0.4.0 Alternate can join too", Status);
        Assert.Contains("CrossBranchLobby = true", Cfg);
        Click(Row("Accept other branches"), "Off");
        Assert.Equal("Only players on your branch can join", Status);
        Assert.Contains("CrossBranchLobby = false", Cfg);
        Click(Row("Accept other branches"), "On");
        Host.Run(2f);
        Click(Row("Other branches"), "Invite (other branch)");
        Assert.Equal("Invite friends on 0.4.0 Alternate", Status);
        // The invite opens for a lobby whose version data is the other branch.
        Assert.Equal("0.4.0 Alternate", SteamMatchmaking.GetLobbyData(new CSteamID(StandIn.Steam.InviteOverlays.Last()), "version"));

        Click(Row("Enable large lobbies"), "On");
        Assert.Equal("Large lobbies on. Lobby size can now go up to 748. Other branches are off", Status);
        Assert.Contains("ExperimentalLargeLobbies = true", Cfg);
        // Turning large lobbies on switches other branches off.
        Assert.Contains("CrossBranchLobby = false", Cfg);
        Row("Large lobby size").GetComponentInChildren<Slider>(true).value = 300;
        Host.Run(1f);
        // No mouse button is held, so the size applies at once; the setting keeps 300 while the
        // Steam lobby limit stops at 250.
        Assert.Equal("Lobby size set to 300. Steam lobby limit is now 250", Status);
        Assert.Contains("MaxPlayers = 300", Cfg);
        Click(Row("Enable large lobbies"), "Off");
        // Turning large lobbies off brings the size back to 250.
        Assert.StartsWith("Large lobbies off. Lobby size set to 250.", Status);
        Assert.Contains("ExperimentalLargeLobbies = false", Cfg);
    }

    [Fact]
    public void PlayersTab_KicksBansAndTakesItems()
    {
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        StandIn.Steam.AddUser(76561198000000002, "Alice");
        StandIn.Steam.AddUser(76561198000000003, "Bob");
        var alice = StandIn.Game.Join(new CSteamID(76561198000000002));
        StandIn.Game.Join(new CSteamID(76561198000000003));
        alice.GetComponent<PlayerInventory>().AddItemToInventory(StandIn.Game.Item("jar", 5));
        // The save writes Alice's five jars to her inventory file.
        Singleton<SaveManager>.Instance.Save();
        Host.Run(1f);
        StandIn.Keys.Tap(Key.F6);
        Host.Run(1f);

        // The tab's heading counts the two players who joined.
        Assert.Equal("Players 2", Label(Shown(Panel).First(t => Label(t)?.StartsWith("Players") == true)));
        Click(Row("Alice"), "Kick");
        Assert.Equal("Kicked Alice. They can rejoin unless you ban them", Status);
        Click(Row("Bob"), "Ban");
        Click(Row("Bob"), "Confirm");
        // No ban length was chosen in this run, so the ban has no end.
        Assert.Equal("Banned Bob (permanent)", Status);
        Assert.Contains("76561198000000003 (Bob)", Cfg);
        Host.Run(4f);
        // Four seconds later Bob's row is gone.
        Assert.DoesNotContain(Shown(Panel), t => Label(t) == "Bob");

        Click(Row("Alice"), "Take items");
        // The save just wrote Alice's file, so Take is refused.
        Assert.Equal("They only just left. Try again in 10 s", Status);
        // Her file's age is read from the clock on the wall: ten seconds pass there.
        var inventory = Path.Combine(Root, "Saves", "SaveGame_1", "Players", "Player_76561198000000002", "Inventory.json");
        // The click comes a moment after this, so the file is already more than ten seconds old.
        File.SetLastWriteTimeUtc(inventory, DateTime.UtcNow.AddSeconds(-10));
        Click(Row("Alice"), "Take items");
        Assert.Equal("Took everything from Alice: 5x Jar", Status);
        Host.Run(1f);
        Click(Row("Alice"), "Give back");
        // The take just rewrote her file, so Give back waits again.
        Assert.Equal("Alice only just left. Try again in 10 s", Status);
    }

    [Fact]
    public void Showcase_FillsEveryListWithInventedPlayersThatDoNothing()
    {
        Prefs("DebugShowcase = true");
        Host.Start(Root);
        Assert.True(Logged("DebugShowcase is on"));
        Host.LoadSave("SaveGame_1", "Test Growers");
        StandIn.Steam.AddUser(76561198000000002, "Alice");
        var alice = StandIn.Game.Join(new CSteamID(76561198000000002));
        Host.Run(1f);
        StandIn.Keys.Tap(Key.F6);
        Host.Run(1f);

        // Alice is real, so she isn't among them, and Kick on an invented row reaches nobody.
        Assert.Equal("In the game  <color=#8C8C8C>8</color>", Heading("In the game"));
        Assert.DoesNotContain(Shown(Panel), t => Label(t) == "Alice");
        Assert.Equal("Left the game  <color=#8C8C8C>2</color>", Heading("Left the game"));
        Assert.Equal("Taken items  <color=#8C8C8C>3</color>", Heading("Taken items"));
        foreach (var button in new[] { "Kick", "Take items", "Give back" })
        {
            // Click presses the first matching button, which here is on an invented row.
            Click(Panel, button);
            Assert.EndsWith(" is a showcase player. Nothing happens", Status);
        }
        Host.Run(3f);
        // Three seconds on, Alice is still connected, so no kick reached her.
        Assert.True(alice.Connection.IsActive);

        Tab("Access");
        Assert.Equal("Whitelist  <color=#8C8C8C>5</color>", Heading("Whitelist"));
        Assert.Equal("Saved crews  <color=#8C8C8C>2</color>", Heading("Saved crews"));
        Assert.Equal("Banned  <color=#8C8C8C>2</color>", Heading("Banned"));
        foreach (var button in new[] { "Remove", "Load", "Delete", "Unban" })
        {
            Click(Panel, button);
            Assert.EndsWith(" is a showcase player. Nothing happens", Status);
        }
    }

    private string Cfg => File.ReadAllText(PrefsFile);

    private static Transform Panel => Screen("BiggerLobbies Host settings");

    /// <summary>
    /// Inactive screens are included, so a closed screen can be found and checked with activeSelf.
    /// </summary>
    private static Transform Screen(string name) =>
        UnityEngine.Object.FindObjectsOfType<MenuScreen>(true).First(s => s.name == name).transform;

    private static string Status => Label(Panel.Find("Status"));

    /// <summary>
    /// Null for objects with no text, which is why callers use ?. on the result.
    /// </summary>
    private static string Label(Transform t) => t.GetComponent<TextMeshProUGUI>()?.text;

    // What is shown under root: active objects, depth first.
    private static IEnumerable<Transform> Shown(Transform root)
    {
        // An inactive object ends the walk, so children of a hidden parent are never yielded even
        // if they are active themselves.
        if (!root.gameObject.activeSelf) yield break;
        yield return root;
        for (int i = 0; i < root.childCount; i++)
            foreach (var t in Shown(root.GetChild(i))) yield return t;
    }

    /// <summary>The row that shows <paramref name="label"/>.</summary>
    private static Transform Row(string label, Transform screen = null) =>
        Shown(screen ?? Panel).First(t => Label(t) == label).parent;

    private static void Click(Transform within, string label)
    {
        // The button's label must be on its first child and match exactly; one frame runs after
        // the click.
        StandIn.GameUi.Click(Shown(within).First(t => t.GetComponent<Button>() != null && Label(t.GetChild(0)) == label).gameObject);
        Host.Run(Host.FrameSeconds);
    }

    /// <summary>
    /// Each section is an object named "Section " plus its name, with a child named Heading.
    /// </summary>
    private static string Heading(string section) => Label(Shown(Panel).First(t => t.name == "Section " + section).Find("Heading"));

    /// <summary>
    /// Sets the text directly, with no key presses, even on an inactive field.
    /// </summary>
    private static void Type(Transform row, string text) => row.GetComponentInChildren<TMP_InputField>(true).text = text;

    private static void Tab(string name)
    {
        // Tabs are matched by StartsWith, so a tab label with more text after its name still
        // matches.
        StandIn.GameUi.Click(Shown(Panel).First(t => t.GetComponent<Toggle>() != null && Label(t.GetChild(0)).StartsWith(name)).gameObject);
        Host.Run(Host.FrameSeconds);
    }
}
