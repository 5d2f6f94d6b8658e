// The stand-in host: what MelonLoader and the game do around the mod, and no more. It boots the
// stand-in game, loads the build's assembly from this folder as MelonLoader loads Mods, opens the
// main menu, runs frames, loads a save as the host, and quits. The mod's log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine.SceneManagement;
#if IL2CPP
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
#else
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence;
#endif

namespace BiggerLobbies.Example;

/// <summary>Starts the game with the mod and plays it frame by frame.</summary>
public static class Host
{
    /// <summary>One frame's length: the game runs at 30 frames a second.</summary>
    public const float FrameSeconds = 1f / 30f;

    /// <summary>
    /// Boots the stand-in game with its data under <paramref name="root"/>, loads the mod (its
    /// OnInitializeMelon runs) and opens the main menu. <paramref name="gameIsIl2Cpp"/> picks the
    /// game's runtime; by default the one this build is for.
    /// </summary>
    public static MelonMod Start(string root, bool? gameIsIl2Cpp = null)
    {
        StandIn.Game.Boot(root);
        StandIn.Melon.Reset(Path.Combine(root, "UserData"));
        if (gameIsIl2Cpp.HasValue) StandIn.Melon.GameIsIl2Cpp = gameIsIl2Cpp.Value;
        MelonMod mod = StandIn.Melon.Load(ModAssembly());
        SceneManager.LoadScene("Menu");
        Run(FrameSeconds);
        return mod;
    }

    /// <summary>Runs frames for <paramref name="seconds"/> of game time.</summary>
    public static void Run(float seconds)
    {
        for (int i = (int)Math.Ceiling(seconds / FrameSeconds - 1e-3); i > 0; i--) StandIn.Frames.Step(FrameSeconds);
    }

    /// <summary>Makes a new save and loads it as the host, as "Continue" on the main menu does.</summary>
    public static SaveInfo LoadSave(string folder, string organisation)
    {
        SaveInfo info = StandIn.Game.NewSave(folder, organisation);
        Singleton<LoadManager>.Instance.StartGame(info, false, true);
        Run(FrameSeconds);
        return info;
    }

    /// <summary>The game closes.</summary>
    public static void Quit() => StandIn.Melon.Quit();

    // MelonLoader loads every assembly in Mods that names a melon; this host's Mods is its own folder.
    private static Assembly ModAssembly() => Directory.GetFiles(AppContext.BaseDirectory, "BiggerLobbies*.dll")
        .Select(Assembly.LoadFrom)
        .First(a => a.GetCustomAttribute<MelonInfoAttribute>() != null);

    public static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "BiggerLobbies-example");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        // The user turned the mod's diagnostic log on, so its work shows in the console.
        Directory.CreateDirectory(Path.Combine(root, "UserData"));
        File.WriteAllText(Path.Combine(root, "UserData", "MelonPreferences.cfg"), "[BiggerLobbies]\nDiagnosticLog = true\n");
        Start(root);
        Run(3f);
        LoadSave("SaveGame_1", "Example Growers");
        Run(15f);
        Quit();
        Console.WriteLine($"Game data and the mod's files: {root}");
        return 0;
    }
}
