// Stand-in for the game's ScheduleOne.AvatarFramework: a character model as a component on its own
// child object, with a body and a head that render. Not the real game.
#if IL2CPP
namespace Il2CppScheduleOne.AvatarFramework;
#else
namespace ScheduleOne.AvatarFramework;
#endif

/// <summary>A character model: the "Avatar" object with its rendered parts.</summary>
public class Avatar : MonoBehaviour
{
    /// <summary>
    /// Builds a model under <paramref name="parent"/>: "Avatar" with "Body" and "Head" renderers. The
    /// local player's own model is on a layer its camera hides and only casts shadows, as games do.
    /// </summary>
    internal static Avatar Build(Transform parent, bool firstPerson)
    {
        var root = new GameObject("Avatar");
        root.transform.SetParent(parent, false);
        var avatar = root.AddComponent<Avatar>();
        foreach (var part in new[] { "Body", "Head" })
        {
            var go = new GameObject(part);
            go.transform.SetParent(root.transform, false);
            var renderer = go.AddComponent<Renderer>();
            if (!firstPerson) continue;
            go.layer = 9;
            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
        return avatar;
    }
}
