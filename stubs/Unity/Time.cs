// Stand-in for UnityEngine's Time, Application and the wait yield instructions. Time only moves when
// the host runs a frame (StandIn.Frames.Step); Application.version is set by the host
// (StandIn.App.Version). Not the real Unity engine.
namespace UnityEngine;

/// <summary>Frame clock, advanced by StandIn.Frames.Step.</summary>
public static class Time
{
    // Kept in double so long runs of small steps don't drift.
    internal static double _time, _realtime;

    public static float time => (float)_time;
    public static float unscaledTime => (float)_time;
    public static float realtimeSinceStartup => (float)_realtime;
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }

    internal static void Advance(float dt)
    {
        // There is no time scale in the stand-in, so scaled and unscaled time are the same clock.
        _time += dt;
        _realtime += dt;
        deltaTime = dt;
        unscaledDeltaTime = dt;
        frameCount++;
    }

    // The clocks and the frame count run on across a reset, as they do in one process: a mod stays
    // loaded from one boot to the next, and the times its statics hold must not lie ahead.
    internal static void Reset()
    {
        deltaTime = unscaledDeltaTime = 0f;
    }
}

/// <summary>Facts about the running game.</summary>
public static class Application
{
    internal const string DefaultVersion = "0.4.0";

    /// <summary>The game's version string (the Steam branch key); the host sets it through StandIn.App.Version.</summary>
    public static string version { get; internal set; } = DefaultVersion;
}

/// <summary>Coroutine wait in game time.</summary>
public sealed class WaitForSeconds
{
    public WaitForSeconds(float seconds) { Seconds = seconds; }

    /// <summary>How long the coroutine runner waits.</summary>
    internal float Seconds { get; }
}

/// <summary>Coroutine wait in real time (runs on while the game is paused).</summary>
public sealed class WaitForSecondsRealtime
{
    public WaitForSecondsRealtime(float time) { Seconds = time; }

    /// <summary>How long the coroutine runner waits.</summary>
    internal float Seconds { get; }
}
