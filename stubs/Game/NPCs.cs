// Stand-in for the game's ScheduleOne.NPCs: the town's characters, each with a name and a mugshot, and
// the registry of those alive. Not the real game.
using System.Collections.Generic;

#if IL2CPP
namespace Il2CppScheduleOne.NPCs;
#else
namespace ScheduleOne.NPCs;
#endif

/// <summary>A character of the town.</summary>
public class NPC : MonoBehaviour
{
    public string FirstName;
    public string LastName;
    public Sprite MugshotSprite;

    void Awake() => NPCManager.NPCRegistry.Add(this);

    void OnDestroy() => NPCManager.NPCRegistry.Remove(this);
}

/// <summary>Keeps track of the town's characters.</summary>
public class NPCManager : MonoBehaviour
{
    /// <summary>Every NPC alive in the loaded world.</summary>
    public static List<NPC> NPCRegistry = new List<NPC>();
}
