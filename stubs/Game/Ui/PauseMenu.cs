// Stand-in for the game's ScheduleOne.UI.PauseMenu: the in-game pause menu. Pausing opens the "Menu"
// screen inside Container; resuming closes every screen in it. Not the real game.
#if IL2CPP
namespace Il2CppScheduleOne.UI;
#else
namespace ScheduleOne.UI;
#endif

/// <summary>The in-game pause menu; its screens ("Menu", "SettingsScreen_Ingame") sit under Container.</summary>
public class PauseMenu : Singleton<PauseMenu>
{
    public Transform Container;

    [System.NonSerialized] bool _paused;

    public bool IsPaused => _paused;

    public void Pause()
    {
        if (_paused) return;
        _paused = true;
        var menu = Container != null ? Container.Find("Menu") : null;
        if (menu != null) menu.GetComponent<MenuScreen>()?.Open();
    }

    public void Resume()
    {
        if (!_paused) return;
        _paused = false;
        // Every screen goes, including ones opened on top of Menu (Settings, the mod's copies).
        if (Container != null)
            foreach (var screen in Container.GetComponentsInChildren<MenuScreen>(true)) screen.Hide();
    }
}
