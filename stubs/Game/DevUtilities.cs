// Stand-in for the game's ScheduleOne.DevUtilities singletons: one live instance per type, set in
// Awake and cleared in OnDestroy. Not the real game.
#if IL2CPP
namespace Il2CppScheduleOne.DevUtilities;
#else
namespace ScheduleOne.DevUtilities;
#endif

/// <summary>A script with one live instance: Instance is it, or null once it is destroyed.</summary>
public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    static T _instance;

    // Unity's == treats a destroyed object as null, so a destroyed instance reads as null.
    public static T Instance => _instance == null ? null : _instance;

    public virtual void Awake()
    {
        // A second copy of a live singleton removes itself, as the game's singletons do.
        if (_instance != null && !ReferenceEquals(_instance, this))
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        _instance = (T)(object)this;
    }

    public virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}

/// <summary>A singleton that lives on the network (one per game session); same rules as Singleton.</summary>
public abstract class NetworkSingleton<T> : Singleton<T> where T : MonoBehaviour { }

/// <summary>A script on every player whose Instance is the local player's copy.</summary>
public abstract class PlayerSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    static T _instance;

    public static T Instance => _instance == null ? null : _instance;

    public virtual void Awake()
    {
        // Only the local player's copy is the singleton; remote players carry their own.
        var player = GetComponent<Player>();
        if (player != null && player.IsLocalPlayer) _instance = (T)(object)this;
    }

    public virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}
