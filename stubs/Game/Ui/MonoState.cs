// Stand-in for the game's ScheduleOne.State.MonoState: a state component that sits on the game's menu
// screens. The mod only finds it on a copied screen and hands it to its own MenuScreen. Not the real game.
#if IL2CPP
namespace Il2CppScheduleOne.State;
#else
namespace ScheduleOne.State;
#endif

/// <summary>A state component on a menu screen; it has nothing the mod calls.</summary>
public class MonoState : MonoBehaviour
{
}
