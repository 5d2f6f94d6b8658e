// Stand-in for the game's ScheduleOne.NPCs.Behaviour: what an employee does to a pot. Only the
// botanist's watering is here. Not the real game.
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.NPCs.Behaviour;
#else
namespace ScheduleOne.NPCs.Behaviour;
#endif

/// <summary>A botanist watering a pot.</summary>
public class WaterPotBehaviour : MonoBehaviour
{
    /// <summary>The pot being watered.</summary>
    public GrowContainer _growContainer;

    /// <summary>
    /// The watering is done: the pot is full. This happens on the host only; the game sends clients
    /// nothing here, so they keep the level they last got.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActionSuccess()
    {
        if (_growContainer == null) return;
        _growContainer._currentMoistureAmount = 1f;
    }
}
