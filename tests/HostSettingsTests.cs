#if IL2CPP
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppTMPro;
#else
using ScheduleOne.UI;
using ScheduleOne.UI.MainMenu;
using TMPro;
#endif
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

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

        Click(Screen("Home"), "Host settings");
        Assert.True(Screen("BiggerLobbies Host settings").gameObject.activeSelf);
        Assert.False(Screen("Settings").gameObject.activeSelf);
        Assert.Equal("These apply when you host a save", Status);
        foreach (var (tab, row) in new[] { ("Players", "In the game"), ("Access", "Only listed players"), ("Lobby", "Who can join"),
                     ("Saving", "World saves"), ("Experimental", "Enable large lobbies") })
        {
            Tab(tab);
            Assert.Single(Shown(Panel), t => Label(t) == row);
        }

        Tab("Access");
        Click(Row("Whitelist"), "Add friends");
        var picker = Screen("BiggerLobbies Add from friends");
        Assert.Equal("Add to whitelist", Label(picker.Find("Title")));
        Shown(picker).Select(t => t.GetComponent<TMP_InputField>()).First(f => f != null).text = "ali";
        Assert.Contains(Shown(picker), t => Label(t) == "1 of 2 friends match");
        Assert.DoesNotContain(Shown(picker), t => Label(t) == "Bob");
        Click(Row("Alice", picker), "Add");
        Assert.Contains(Whitelist.Players, p => p.Name == "Alice");
    }

    [Fact]
    public void HostSettings_WhileHosting_OpensFromThePauseMenuAndTheKey()
    {
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        Host.Run(1f);
        var pause = Singleton<PauseMenu>.Instance;

        pause.Pause();
        Click(Screen("Menu"), "Host settings");
        Assert.Contains(Shown(Panel), t => Label(t) == "In the game");
        Click(Panel, "×");
        Assert.False(Panel.gameObject.activeSelf);
        Assert.False(pause.IsPaused);

        StandIn.Keys.Tap(Key.F6);
        Host.Run(Host.FrameSeconds);
        Assert.True(pause.IsPaused);
        Assert.Contains(Shown(Panel), t => Label(t) == "In the game");
    }

    [Fact]
    public void HostPanelKey_NotAKeyName_FallsBackToF6()
    {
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
        UnityEngine.Object.DestroyImmediate(Singleton<PauseMenu>.Instance.Container.Find("Menu/Bank/Panel/Settings").gameObject);
        Host.Run(1f);
        Assert.True(Logged("No Settings button to copy; Host settings is only on the F9 key"));
        Assert.True(Logged("nobody else can join until you add players in Host settings (pause menu or F9)"));
        StandIn.Keys.Tap(Key.F9);
        Host.Run(Host.FrameSeconds);
        Assert.True(Panel.gameObject.activeSelf);
    }

    private void Prefs(string lines)
    {
        Directory.CreateDirectory(Path.Combine(Root, "UserData"));
        File.WriteAllText(Path.Combine(Root, "UserData", "MelonPreferences.cfg"), "[BiggerLobbies]\n" + lines + "\n");
    }

    private static Transform Panel => Screen("BiggerLobbies Host settings");

    private static Transform Screen(string name) =>
        UnityEngine.Object.FindObjectsOfType<MenuScreen>(true).First(s => s.name == name).transform;

    private static string Status => Label(Panel.Find("Status"));

    private static string Label(Transform t) => t.GetComponent<TextMeshProUGUI>()?.text;

    // What is shown under root: active objects, depth first.
    private static IEnumerable<Transform> Shown(Transform root)
    {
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
        StandIn.GameUi.Click(Shown(within).First(t => t.GetComponent<Button>() != null && Label(t.GetChild(0)) == label).gameObject);
        Host.Run(Host.FrameSeconds);
    }

    private static void Tab(string name)
    {
        StandIn.GameUi.Click(Shown(Panel).First(t => t.GetComponent<Toggle>() != null && Label(t.GetChild(0)).StartsWith(name)).gameObject);
        Host.Run(Host.FrameSeconds);
    }
}
