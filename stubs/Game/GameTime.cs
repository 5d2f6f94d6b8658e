// Stand-in for the game's ScheduleOne.GameTime: the host's clock (one game minute per real second)
// and sleeping, which skips the night and saves. Not the real game.
using System.Linq;

#if IL2CPP
namespace Il2CppScheduleOne.GameTime;
#else
namespace ScheduleOne.GameTime;
#endif

/// <summary>Everyone going to bed: while it is in progress the clock stands; waking skips the night and saves.</summary>
public class SleepController : NetworkSingleton<SleepController>
{
    internal const int NightMinutes = 8 * 60;

    public bool IsSleepInProgress { get; private set; }

    internal void StartSleep() => IsSleepInProgress = true;

    /// <summary>Everyone wakes: the night's minutes are skipped at once, then the game saves.</summary>
    internal void EndSleep()
    {
        if (!IsSleepInProgress) return;
        IsSleepInProgress = false;
        TimeManager.Skip(NightMinutes);
        Singleton<SaveManager>.Instance?.Save();
    }
}

/// <summary>The host's game clock: a minute passes each real second and every pot ticks.</summary>
internal class TimeManager : MonoBehaviour
{
    float _seconds;

    void Update()
    {
        if (!InstanceFinder.IsServer) return;
        var sleep = NetworkSingleton<SleepController>.Instance;
        if (sleep != null && sleep.IsSleepInProgress) return;
        _seconds += Time.deltaTime;
        int minutes = (int)_seconds;
        _seconds -= minutes;
        PassMinutes(minutes);
    }

    /// <summary>Minutes pass one by one: each pot's OnMinPass runs once per minute.</summary>
    internal static void PassMinutes(int minutes)
    {
        for (int i = 0; i < minutes; i++)
            foreach (var pot in UnityEngine.Object.FindObjectsOfType<Pot>(false).ToArray())
                if (pot != null) pot.OnMinPass();
    }

    /// <summary>A jump in time: every container hears how many minutes were skipped.</summary>
    internal static void Skip(int minutes)
    {
        foreach (var c in UnityEngine.Object.FindObjectsOfType<GrowContainer>(false))
            if (c != null) c.OnTimeSkipped(minutes);
    }
}
