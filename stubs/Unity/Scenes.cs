// Stand-in for UnityEngine.SceneManagement: scenes by name, built in code by the builders the game
// stand-in registers with StandIn.Scenes.Register. LoadScene works at once: it destroys the current
// scene's root objects (not DontDestroyOnLoad ones), makes the new scene active, runs its builder and
// raises sceneLoaded. Not the real Unity engine.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement;

/// <summary>A loaded scene.</summary>
public struct Scene
{
    internal Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }

    public string name { get; }

    /// <summary>Position of the scene's builder among the registered ones (-1 before any load).</summary>
    public int buildIndex { get; }
}

/// <summary>Loads the stand-in game's scenes.</summary>
public static class SceneManager
{
    static Scene _active = new Scene("", -1);

    /// <summary>Raised after a scene is built (the stand-in's shape: no load mode, every load is single).</summary>
    public static event Action<Scene> sceneLoaded;

    public static Scene GetActiveScene() => _active;

    public static void LoadScene(string sceneName)
    {
        if (!StandIn.Scenes.TryGet(sceneName, out int index, out var build))
            throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded: no builder is registered for it.");
        foreach (var o in Object.Live.Values.ToArray())
            if (o is GameObject go && !go._destroyed && go.transform._parent is null && !go._dontDestroyOnLoad)
                Object.DestroyNow(go);
        _active = new Scene(sceneName, index);
        build();
        sceneLoaded?.Invoke(_active);
    }

    internal static void Reset() => _active = new Scene("", -1);
}
