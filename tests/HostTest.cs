// What every test shares: the game boots in a folder of its own through the example's host, and
// tests run one at a time because the game, Steam and the mod live in static state.
global using System;
global using System.IO;
global using System.Linq;
global using BiggerLobbies.Example;
global using BiggerLobbies.Integrations;
global using UnityEngine;
global using Xunit;
global using System.Collections.Generic;
global using UnityEngine.InputSystem;
global using UnityEngine.UI;
#if IL2CPP
global using Il2CppScheduleOne.DevUtilities;
global using Il2CppScheduleOne.Networking;
global using Il2CppScheduleOne.Persistence;
global using Il2CppSteamworks;
global using Il2CppFishNet.Connection;
global using Il2CppScheduleOne.ObjectScripts;
global using Il2CppScheduleOne.PlayerScripts;
global using Il2CppScheduleOne.UI.MainMenu;
global using Il2CppScheduleOne.UI.Multiplayer;
global using Il2CppScheduleOne.UI;
global using Il2CppTMPro;
#else
global using ScheduleOne.DevUtilities;
global using ScheduleOne.Networking;
global using ScheduleOne.Persistence;
global using Steamworks;
global using FishNet.Connection;
global using ScheduleOne.ObjectScripts;
global using ScheduleOne.PlayerScripts;
global using ScheduleOne.UI.MainMenu;
global using ScheduleOne.UI.Multiplayer;
global using ScheduleOne.UI;
global using TMPro;
#endif
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiggerLobbies.Tests;

/// <summary>
/// Gives each test its own game folder and removes it afterwards. Each test is a launch of its own:
/// the game closes at its end, and the mod's static fields start as a fresh process has them.
/// </summary>
public abstract class HostTest : IDisposable
{
    // The mod's static fields as loading the assembly left them: plain fields are set back to these
    // values, arrays get their elements back, and collections that started empty are emptied.
    private static readonly (FieldInfo Field, object Value, Array Items, bool Empty)[] Fresh = typeof(Core).Assembly.GetTypes()
        .Where(t => !t.ContainsGenericParameters)
        .SelectMany(t =>
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        })
        .Where(f => !f.IsLiteral)
        .Select(f => f.GetValue(null) switch
        {
            Array a => (f, (object)a, (Array)a.Clone(), false),
            System.Collections.IEnumerable c and not string => (f, c, (Array)null, !c.GetEnumerator().MoveNext()),
            var v => (f, v, (Array)null, false)
        })
        .ToArray();

    protected HostTest()
    {
        foreach (var (field, value, items, empty) in Fresh)
        {
            if (!field.IsInitOnly) field.SetValue(null, value);
            if (items != null) Array.Copy(items, (Array)value, items.Length);
            if (empty) value.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
        }
    }

    protected readonly string Root = Path.Combine(Path.GetTempPath(), "bl-" + Guid.NewGuid().ToString("N")[..10]);

    protected static bool Logged(string part) => StandIn.Melon.Log.Any(l => l.Contains(part));

    protected static Lobby GameLobby => Singleton<Lobby>.Instance;

    /// <summary>The Steam lobby the game's lobby service is in.</summary>
    protected static CSteamID LobbyId => HostLobby.Service()._lobbySteamID;

    /// <summary>Preference lines the user wrote before starting the game, e.g. "MaxPlayers = 12".</summary>
    protected void Prefs(params string[] lines)
    {
        Directory.CreateDirectory(Path.Combine(Root, "UserData"));
        File.WriteAllText(PrefsFile, "[BiggerLobbies]\n" + string.Join("\n", lines) + "\n");
    }

    protected string PrefsFile => Path.Combine(Root, "UserData", "MelonPreferences.cfg");

    /// <summary>The first object named <paramref name="name"/> under <paramref name="root"/>, shown or not.</summary>
    protected static Transform Named(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>Starts the mod and hosts a loaded save; each friend enters the lobby, and the game lets them in.</summary>
    protected void HostWith(params (ulong id, string name)[] friends)
    {
        Host.Start(Root);
        Host.LoadSave("SaveGame_1", "Test Growers");
        foreach (var (id, name) in friends)
        {
            StandIn.Steam.AddUser(id, name);
            StandIn.Steam.Enter(id, LobbyId.m_SteamID);
        }
        Host.Run(0.5f);
    }

    /// <summary>One of a player's files in the save: Players/Player_&lt;id&gt;/<paramref name="file"/>.</summary>
    protected static string PlayerFile(SaveInfo save, ulong id, string file) =>
        Path.Combine(save.SavePath, "Players", "Player_" + id, file);

    public virtual void Dispose()
    {
        Host.Quit();
        StandIn.Game.Boot(Root);
        StandIn.Discord.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
