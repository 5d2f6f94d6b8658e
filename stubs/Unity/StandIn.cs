// Host-facing controls of the Unity stand-in (not part of Unity): the frame loop, scene builders,
// key and mouse presses, the game's version and screen size. The host program and the tests act as
// "the world" through these.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIn;

/// <summary>The frame loop: one Step is one Unity frame.</summary>
public static class Frames
{
    /// <summary>Hook orders: below zero runs before the scripts' Start/Update, zero and above after.</summary>
    public static class Order
    {
        public const int SteamCallbacks = -100;
        public const int Melons = 100;
        public const int Coroutines = 200;
    }

    static readonly List<(int order, int seq, Action hook)> _hooks = new List<(int, int, Action)>();
    static int _seq;
    static bool _inStep;

    /// <summary>Exceptions thrown by script messages (Awake, Update...) and frame hooks; Unity logs them and goes on, and so does the stand-in.</summary>
    public static readonly List<Exception> Errors = new List<Exception>();

    /// <summary>
    /// Runs <paramref name="hook"/> every frame at <paramref name="order"/> (see <see cref="Order"/>;
    /// equal orders run in the order added). Adding an equal delegate again does nothing, so a static
    /// method can be added on every boot. Hooks stay across <see cref="Reset"/>.
    /// </summary>
    public static void EachFrame(int order, Action hook)
    {
        if (_hooks.Any(h => h.hook.Equals(hook))) return;
        _hooks.Add((order, _seq++, hook));
        _hooks.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq));
    }

    /// <summary>
    /// One frame: time advances by <paramref name="dt"/> seconds and queued key presses land; hooks
    /// below zero (Steam callbacks); Start then Update on active, enabled scripts; hooks from zero up
    /// (melons' OnUpdate, coroutines); then the frame's Destroy calls and screenshots are carried out.
    /// </summary>
    public static void Step(float dt)
    {
        if (_inStep) throw new InvalidOperationException("Frames.Step was called from inside a frame.");
        _inStep = true;
        try
        {
            UnityEngine.Time.Advance(dt);
            Keys.ApplyQueued();
            foreach (var h in _hooks.ToArray()) if (h.order < 0) Run(h.hook);
            RunScripts();
            foreach (var h in _hooks.ToArray()) if (h.order >= 0) Run(h.hook);
            UnityEngine.Object.FlushPendingDestroys();
            UnityEngine.ScreenCapture.WritePending();
        }
        finally { _inStep = false; }
    }

    static void Run(Action hook)
    {
        try { hook(); }
        catch (Exception e) { UnityEngine.Object.Report(e, "a frame hook"); }
    }

    static void RunScripts()
    {
        var scripts = UnityEngine.Object.Live.Values.OfType<UnityEngine.MonoBehaviour>().ToArray();
        foreach (var s in scripts)
        {
            if (s._started || !s.isActiveAndEnabled) continue;
            s._started = true;
            s.Send(UnityEngine.MonoBehaviour.Message.Start);
        }
        foreach (var s in scripts)
            if (s._started && s.isActiveAndEnabled) s.Send(UnityEngine.MonoBehaviour.Message.Update);
    }

    /// <summary>
    /// World reset: every Unity object is gone (no callbacks), time runs on, no scene is active, keys
    /// are up, the version and screen size are back to their defaults. Hooks and scene builders stay.
    /// </summary>
    public static void Reset()
    {
        UnityEngine.Object.DestroyAllSilently();
        UnityEngine.Time.Reset();
        SceneManager.Reset();
        UnityEngine.ScreenCapture.Reset();
        Keys.Reset();
        App.Reset();
        Errors.Clear();
    }
}

/// <summary>Scene builders: what SceneManager.LoadScene(name) builds.</summary>
public static class Scenes
{
    static readonly List<(string name, Action build)> _builders = new List<(string, Action)>();

    /// <summary>
    /// Registers the code that builds scene <paramref name="name"/>; registering a name again replaces
    /// its builder. The build index is the order of first registration.
    /// </summary>
    public static void Register(string name, Action build)
    {
        int i = _builders.FindIndex(b => b.name == name);
        if (i >= 0) _builders[i] = (name, build);
        else _builders.Add((name, build));
    }

    internal static bool TryGet(string name, out int index, out Action build)
    {
        index = _builders.FindIndex(b => b.name == name);
        build = index >= 0 ? _builders[index].build : null;
        return index >= 0;
    }
}

/// <summary>The user's hands: key and mouse presses, seen by the game on the next frame.</summary>
public static class Keys
{
    static readonly List<(ButtonControl control, bool down)> _queue = new List<(ButtonControl, bool)>();

    /// <summary>Holds the key down from the next frame on (wasPressedThisFrame true in that frame).</summary>
    public static void Press(Key key) => _queue.Add((Keyboard.current[key], true));

    /// <summary>Lets the key go on the next frame (wasReleasedThisFrame true in that frame).</summary>
    public static void Release(Key key) => _queue.Add((Keyboard.current[key], false));

    /// <summary>Press and release within the next frame: wasPressedThisFrame is true in that frame only.</summary>
    public static void Tap(Key key) { Press(key); Release(key); }

    public static void PressMouse() => _queue.Add((Mouse.current.leftButton, true));
    public static void ReleaseMouse() => _queue.Add((Mouse.current.leftButton, false));

    internal static void ApplyQueued()
    {
        foreach (var (control, down) in _queue)
        {
            // A press and release in one frame still counts as a press in that frame.
            control.Apply(down);
        }
        _queue.Clear();
    }

    public static void Reset()
    {
        _queue.Clear();
        Keyboard.current._keys.Clear();
        Mouse.current.leftButton = new ButtonControl();
    }
}

/// <summary>The game's build facts the host decides.</summary>
public static class App
{
    /// <summary>Application.version (default "0.4.0"; the other Steam branch is "0.4.0 Alternate").</summary>
    public static string Version
    {
        get => UnityEngine.Application.version;
        set => UnityEngine.Application.version = value;
    }

    /// <summary>Screen size in pixels: root RectTransforms and screenshots use it.</summary>
    public static int ScreenWidth = 1920, ScreenHeight = 1080;

    internal static void Reset()
    {
        UnityEngine.Application.version = UnityEngine.Application.DefaultVersion;
        ScreenWidth = 1920;
        ScreenHeight = 1080;
    }
}
