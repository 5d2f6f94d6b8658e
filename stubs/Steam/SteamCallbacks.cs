// Stand-in for Steamworks.NET's callback plumbing: SteamAPI.RunCallbacks delivers what Steam queued
// to Callback<T> handlers and completes asynchronous calls for CallResult<T>. Not the real library.
using System;

#if IL2CPP
namespace Il2CppSteamworks;
#else
namespace Steamworks;
#endif

/// <summary>Steam's process-wide entry points.</summary>
public static class SteamAPI
{
    public static bool IsSteamRunning() => StandIn.Steam.Running;

    /// <summary>Delivers everything queued so far (one frame's worth; the host runs it each frame).</summary>
    public static void RunCallbacks() => StandIn.Steam.RunCallbacks();
}

/// <summary>A handler for one kind of Steam callback, live until disposed.</summary>
public sealed class Callback<T> : StandIn.Steam.ISink, IDisposable where T : struct
{
    public delegate void DispatchDelegate(T param);

    readonly DispatchDelegate _func;

    Callback(DispatchDelegate func) { _func = func; }

    public static Callback<T> Create(DispatchDelegate func)
    {
        var callback = new Callback<T>(func);
        StandIn.Steam.Sinks.Add(callback);
        return callback;
    }

    public void Dispose() => StandIn.Steam.Sinks.Remove(this);

    void StandIn.Steam.ISink.Deliver(object value)
    {
        if (value is T t) _func?.Invoke(t);
    }
}

/// <summary>Waits for one asynchronous call and hands its result to a handler once it completes.</summary>
public sealed class CallResult<T> : StandIn.Steam.IResultSink, IDisposable where T : struct
{
#if IL2CPP
    /// <summary>The handler as interop shows it: a class that an Action converts into.</summary>
    public sealed class APIDispatchDelegate
    {
        readonly Action<T, bool> _action;
        APIDispatchDelegate(Action<T, bool> action) { _action = action; }
        public static implicit operator APIDispatchDelegate(Action<T, bool> action) => action == null ? null : new APIDispatchDelegate(action);
        public void Invoke(T param, bool bIOFailure) => _action(param, bIOFailure);
    }
#else
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);
#endif

    APIDispatchDelegate _func;
    SteamAPICall_t _call = SteamAPICall_t.Invalid;

    CallResult(APIDispatchDelegate func) { _func = func; }

    public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

    /// <summary>Watches <paramref name="hAPICall"/> (replacing any earlier call); the handler runs during a later RunCallbacks.</summary>
    public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
    {
        if (func != null) _func = func;
        _call = hAPICall;
        if (!StandIn.Steam.ResultSinks.Contains(this)) StandIn.Steam.ResultSinks.Add(this);
    }

    public void Dispose()
    {
        StandIn.Steam.ResultSinks.Remove(this);
        _call = SteamAPICall_t.Invalid;
    }

    ulong StandIn.Steam.IResultSink.Handle => _call.m_SteamAPICall;

    void StandIn.Steam.IResultSink.Deliver(object result, bool ioFailure)
    {
        // A result of another kind than T is handed over as a failure, with an empty struct.
        if (result is T t) _func?.Invoke(t, ioFailure);
        else _func?.Invoke(default, true);
    }
}
