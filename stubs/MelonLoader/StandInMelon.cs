// Host-facing part of the MelonLoader stand-in (not part of MelonLoader): what the loader does when
// the game starts — registering the mod named by an assembly's MelonInfo, calling its callbacks on
// scene loads, frames and quit — and the switches the host sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine.SceneManagement;

namespace StandIn;

/// <summary>The mod loader.</summary>
public static class Melon
{
    /// <summary>Every line the mod logged since the last reset.</summary>
    public static IReadOnlyList<string> Log => MelonLogger.Lines;

    /// <summary>The stand-in game's runtime as MelonUtils.IsGameIl2Cpp reports it.</summary>
    public static bool GameIsIl2Cpp
    {
        get => MelonUtils.GameIsIl2Cpp;
        set => MelonUtils.GameIsIl2Cpp = value;
    }

    /// <summary>
    /// Forgets the loaded melons (their Harmony patches are removed), the preferences and coroutines,
    /// and points UserData at <paramref name="userData"/>.
    /// </summary>
    public static void Reset(string userData)
    {
        foreach (var m in MelonMod.Registered) m.HarmonyInstance.UnpatchAll(m.HarmonyInstance.Id);
        MelonMod.Registered.Clear();
        MelonPreferences.Reset();
        MelonCoroutines.Reset();
        lock (MelonLogger.Lines) MelonLogger.Lines.Clear();
        MelonEnvironment.UserDataDirectory = userData;
        Directory.CreateDirectory(userData);
#if IL2CPP
        MelonUtils.GameIsIl2Cpp = true;
#else
        MelonUtils.GameIsIl2Cpp = false;
#endif
        SceneManager.sceneLoaded -= SceneLoaded;
        SceneManager.sceneLoaded += SceneLoaded;
        Frames.EachFrame(Frames.Order.Melons, Update);
        Frames.EachFrame(Frames.Order.Coroutines, MelonCoroutines.Process);
    }

    /// <summary>
    /// Registers the mod that <paramref name="assembly"/>'s MelonInfo names, gives it a Harmony
    /// instance and calls OnInitializeMelon, as MelonLoader does for each file in Mods.
    /// </summary>
    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo attribute.");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
        MelonMod.Registered.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>Calls OnApplicationQuit on every melon and saves the preferences, as the game closing does.</summary>
    public static void Quit()
    {
        foreach (var m in MelonMod.Registered.ToArray()) m.OnApplicationQuit();
        MelonPreferences.Save();
    }

    private static void SceneLoaded(Scene scene)
    {
        foreach (var m in MelonMod.Registered.ToArray()) m.OnSceneWasInitialized(scene.buildIndex, scene.name);
    }

    private static void Update()
    {
        foreach (var m in MelonMod.Registered.ToArray()) m.OnUpdate();
    }
}
