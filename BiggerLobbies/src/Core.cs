using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BiggerLobbies.Integrations;
using BiggerLobbies.Utils;
#if IL2CPP
using Il2CppFishySteamworks;
#else
using FishySteamworks;
#endif
using HarmonyLib;
using MelonLoader;
using UnityEngine;

// MelonLoader registers a mod only through this; ModHandshake tells the two builds apart by name.
#if IL2CPP
[assembly: MelonInfo(typeof(BiggerLobbies.Core), "BiggerLobbies", "2.2.0", "Veldenex")]
#else
[assembly: MelonInfo(typeof(BiggerLobbies.Core), "BiggerLobbies (Mono)", "2.2.0", "Veldenex")]
#endif

namespace BiggerLobbies
{
    /// <summary>
    /// The Mono build of the mod. It refuses to run on an IL2CPP game; otherwise it applies its
    /// Harmony patches, sets up every feature's preferences and drives their per-frame updates.
    /// </summary>
    public class Core : MelonMod
    {
        #pragma warning disable 1591

        /// <summary>
        /// Whether this copy was built for the IL2CPP game branch.
        /// </summary>
#if IL2CPP
        private const bool BuiltForIl2Cpp = true;
#else
        private const bool BuiltForIl2Cpp = false;
#endif

        /// <summary>
        /// Stays false on the wrong runtime, so every callback below does nothing and no patch is
        /// applied.
        /// </summary>
        private static bool _active;

        private static (string, Action)[] Updates = Array.Empty<(string, Action)>();

        /// <summary>
        /// Runs the moment MelonLoader loads this assembly.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // Refuse to run when the game's runtime is not the one this copy was built for.
            if (MelonUtils.IsGameIl2Cpp() != BuiltForIl2Cpp)
            {
                // Inside this branch built and game always name the two different runtimes.
                string built = BuiltForIl2Cpp ? "Il2Cpp (default)" : "Mono (alternate)";
                string game = MelonUtils.IsGameIl2Cpp() ? "Il2Cpp (default)" : "Mono (alternate)";
                MelonLogger.Warning($"This is the {built} build of BiggerLobbies, but the game is the {game} branch. It won't load. Use the other BiggerLobbies DLL.");
                return;
            }
            _active = true;
            // Patches go in before the preferences exist, so patched code that logs before
            // InitFeatures finishes sees Verbose as false.
            HarmonyInstance.PatchAll(typeof(Core).Assembly);
            InitFeatures();
        }

        /// <summary>
        /// Kept out of line so the JIT resolves the feature types only when this is first called,
        /// and that happens only after the runtime check passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitFeatures()
        {
            MelonPreferences_Category p = MelonPreferences.CreateCategory("BiggerLobbies");
            // Log comes first so the later Inits can write through it.
            Log.Init(p);
            Integrations.LobbySize.Init(p);
            Integrations.DebugDummies.Init(p);
            Integrations.LobbyPrivacy.Init(p);
            Integrations.BanList.Init(p);
            Integrations.Whitelist.Init(p);
            Integrations.Crews.Init(p);
            Integrations.ModHandshake.Init(p);
            Integrations.DiscordPresence.Init(p);
            Integrations.HostSettingsMenu.Init(p);
            Integrations.DepartedPlayers.InitLeftWith(p);
            Integrations.AutoSave.Init(p);
            Integrations.GrowSyncFix.Init(p);
            Integrations.LateJoinFix.Init(p);
            Integrations.AlwaysHostLobby.Init(p);
            Integrations.CrossBranchTest.Init(p);
            Integrations.CrossBranchLobby.Init(p);
            Integrations.Showcase.Init(p);
            Integrations.DebugTour.Init(p);
            // Runs after every Init, so no update is listed before its feature is set up.
            BuildUpdates();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BuildUpdates()
        {
            // This order is the per-frame run order.
            Updates = new[]
            {
                ("AutoSave", (Action)Integrations.AutoSave.Update),
                ("CrossBranchTest", (Action)Integrations.CrossBranchTest.Update),
                ("CrossBranchLobby", (Action)Integrations.CrossBranchLobby.Update),
                ("VersionLabel", (Action)Integrations.VersionLabel.Update),
                ("DebugDummies", (Action)Integrations.DebugDummies.Update),
                ("DepartedPlayers", (Action)Integrations.DepartedPlayers.Update),
                ("DepartedPlayers.LeftWith", (Action)Integrations.DepartedPlayers.UpdateLeftWith),
                ("HostSettingsMenu", (Action)Integrations.HostSettingsMenu.Update),
                ("DiscordPresence", (Action)Integrations.DiscordPresence.Update),
            };
        }

        /// <summary>
        /// Runs every feature's per-frame update; one feature failing never stops the others running.
        /// </summary>
        public override void OnUpdate()
        {
            if (_active)
            {
                RunUpdates();
            }
        }

        /// <summary>
        /// Fires each time a scene finishes loading.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (_active)
            {
                SceneLoaded(sceneName);
            }
        }

        private static readonly Dictionary<string, float> _lastError = new Dictionary<string, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunUpdates()
        {
            foreach ((string name, Action update) in Updates)
            {
                try
                {
                    update();
                }
                catch (Exception e)
                {
                    // throttle per feature, one error every ten seconds at most
                    float now = Time.realtimeSinceStartup;
                    // The window counts from the last logged error. Failures at 0 s, 4 s and 11 s
                    // log at 0 s and 11 s only.
                    if (_lastError.TryGetValue(name, out float last) && now - last < 10f)
                    {
                        // Skips only the log line; the remaining updates still run this frame.
                        continue;
                    }

                    _lastError[name] = now;
                    MelonLogger.Error($"{name} update failed: {e}");
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SceneLoaded(string sceneName)
        {
            Integrations.DebugDummies.OnSceneLoaded(sceneName);
            Integrations.HostSettingsMenu.OnSceneLoaded(sceneName);
            Integrations.DebugTour.OnSceneLoaded(sceneName);
        }

        /// <summary>
        /// Runs once when the game shuts down.
        /// </summary>
        public override void OnApplicationQuit()
        {
            if (_active)
            {
                Quit();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Quit() => Integrations.DiscordPresence.Shutdown();

        #pragma warning restore 1591
    }

}
