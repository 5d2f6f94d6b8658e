using System;
using System.Collections;
using System.IO;
using BiggerLobbies.Utils;
using MelonLoader;
using MelonLoader.Utils;
#if IL2CPP
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
#else
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence;
using ScheduleOne.UI;
#endif
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    // This tour takes screenshots of the testing showcase by itself. On the main menu it
    // screenshots the menu and every Host settings tab, then loads the last save. Inside the
    // game it screenshots the world, the pause menu and every Host settings tab again. Images
    // go to UserData/BiggerLobbies/Tour at the window's size. The tour is off by default and
    // runs once per launch.
    public static class DebugTour
    {
        private static MelonPreferences_Entry<bool> _entry;

        /// <summary>
        /// Each flag is set before its coroutine starts, so each tour runs at most once per launch,
        /// even if the scene loads again.
        /// </summary>
        private static bool _menuDone;
        private static bool _gameDone;

        public static bool On => _entry?.Value ?? false;

        private static string Dir => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "Tour");

        public static void Init(MelonLoader.MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("DebugTour", false, "Debug: automatic menu tour",
                "Testing only. On the main menu, screenshots Host settings and loads your " +
                "last save; in the save, screenshots the lobby and every Host settings tab. " +
                "Saves to UserData/BiggerLobbies/Tour. Leave off.");
            if (On) MelonLogger.Warning("DebugTour is on: the game will load your last save by itself and take screenshots into " + Dir);
        }

        public static void OnSceneLoaded(string scene)
        {
            if (!On) return;
            if (scene == "Menu" && !_menuDone)
            {
                _menuDone = true;
                MelonCoroutines.Start(MenuTour());
            }
            else if (scene == "Main" && !_gameDone)
            {
                _gameDone = true;
                MelonCoroutines.Start(GameTour());
            }
        }

        private static IEnumerator Wait(float seconds)
        {
            // Counts real time, so waits still end while the time scale is zero.
            var until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until) yield return null;
        }

        // Saves a screenshot of the window into Dir.
        private static void Shot(string name)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, name + ".png");
                // Unity writes the file after the frame renders, not during this call. The waits
                // after each shot give it time. A file with the same name is overwritten.
                ScreenCapture.CaptureScreenshot(path);
                Log.Info("[tour] screenshot " + name);
            }
            catch (Exception e) { MelonLogger.Warning("[tour] screenshot " + name + " failed: " + e.Message); }
        }

        private static IEnumerator Tabs(bool inGame, string prefix)
        {
            if (!HostSettingsMenu.TourOpen(inGame))
            {
                MelonLogger.Warning("[tour] Host settings isn't ready");
                yield break;
            }
            yield return Wait(1.5f);// gives portraits and icons time to load
            for (var i = 0; i < HostSettingsMenu.TourTabCount; i++)
            {
                HostSettingsMenu.TourTab(inGame, i);
                yield return Wait(2f);// gives the tab's content time to fill in
                // For example, a tab named "Bans" at index 2 on the menu becomes "menu-3-bans".
                var name = prefix + "-" + (i + 1) + "-" + HostSettingsMenu.TourTabName(i).ToLowerInvariant();
                Shot(name);
                yield return Wait(0.5f);
                // The extra bottom shot is taken only when the tab can scroll there.
                if (HostSettingsMenu.TourScrollBottom(inGame))
                {
                    yield return Wait(1f);
                    Shot(name + "-bottom");
                    yield return Wait(0.5f);
                }
            }
            HostSettingsMenu.TourClose(inGame);
        }

        private static IEnumerator MenuTour()
        {
            yield return Wait(8f);// the title scene settles before anything else is asked of it
            Shot("menu-0-main");
            yield return Wait(0.5f);
            yield return Tabs(false, "menu");
            yield return Wait(1f);
            // The tour loads the last played save and never starts a new game.
            var last = LoadManager.LastPlayedGame;
            var lm = Singleton<LoadManager>.Instance;
            if (last == null || lm == null)
            {
                MelonLogger.Warning("[tour] no save to load; stopping");
                yield break;
            }
            Log.Info("[tour] loading the last save: " + last.SavePath);
            try { lm.StartGame(last, false, true); }
            catch (Exception e) { MelonLogger.Warning("[tour] couldn't load the save: " + e.Message); }
        }

        private static IEnumerator GameTour()
        {
            // The save loads by itself; wait until the game has really loaded it.
            var giveUpAt = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < giveUpAt)
            {
                var lm = Singleton<LoadManager>.Instance;
                if (lm != null && lm.IsGameLoaded && !lm.IsLoading) break;
                yield return null;
            }
            yield return Wait(20f);// the world, the lobby and its NPCs settle
            Shot("game-0-world");
            yield return Wait(0.5f);
            var pm = Singleton<PauseMenu>.Instance;
            // Pause is called only when the game isn't already paused.
            if (pm != null && !pm.IsPaused) pm.Pause();
            yield return Wait(2f);
            Shot("game-0-pause-lobby");
            yield return Wait(0.5f);
            yield return Tabs(true, "game");
            Log.Info("[tour] done; screenshots are in " + Dir);
        }
    }
}
