// Stand-in for MelonLoader's melon types: the mod base class, its info attribute, the list of
// registered melons and the runtime facts a mod reads. Not the real MelonLoader.
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace MelonLoader
{
    /// <summary>Names a melon's type, name, version and author; MelonLoader registers only assemblies that carry it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    /// <summary>What every melon has: its info and its own Harmony instance.</summary>
    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
    }

    /// <summary>Keeps the melons of one kind that the loader registered, in load order.</summary>
    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        internal static readonly List<T> Registered = new List<T>();
        public static IReadOnlyList<T> RegisteredMelons => Registered;
    }

    /// <summary>Base class of a mod.</summary>
    public abstract class MelonMod : MelonTypeBase<MelonMod> { }

    /// <summary>Facts about the game MelonLoader runs in.</summary>
    public static class MelonUtils
    {
#if IL2CPP
        internal static bool GameIsIl2Cpp = true;
#else
        internal static bool GameIsIl2Cpp = false;
#endif

        /// <summary>Whether the stand-in game runs on IL2CPP; StandIn.Melon can switch it.</summary>
        public static bool IsGameIl2Cpp() => GameIsIl2Cpp;
    }
}

namespace MelonLoader.Utils
{
    /// <summary>Where MelonLoader keeps user files.</summary>
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; }
    }
}
