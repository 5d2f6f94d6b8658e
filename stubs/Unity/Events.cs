// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent / UnityEvent<T0> keeping
// listeners and calling them on Invoke. Not the real Unity engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

#if IL2CPP
/// <summary>A listener with no argument, as interop shows it: a class that an Action converts into.</summary>
public sealed class UnityAction : Il2CppSystem.Object
{
    internal readonly Action Call;
    UnityAction(Action call) { Call = call; }
    public static implicit operator UnityAction(Action call) => call == null ? null : new UnityAction(call);
}

/// <summary>A listener with one argument, as interop shows it.</summary>
public sealed class UnityAction<T0> : Il2CppSystem.Object
{
    internal readonly Action<T0> Call;
    UnityAction(Action<T0> call) { Call = call; }
    public static implicit operator UnityAction<T0>(Action<T0> call) => call == null ? null : new UnityAction<T0>(call);
}
#else
/// <summary>A listener with no argument.</summary>
public delegate void UnityAction();

/// <summary>A listener with one argument.</summary>
public delegate void UnityAction<T0>(T0 arg0);
#endif

/// <summary>Listener list shared by the UnityEvent kinds.</summary>
public abstract class UnityEventBase
{
    internal readonly List<Delegate> _calls = new List<Delegate>();

    public void RemoveAllListeners() => _calls.Clear();

    /// <summary>A copy for Instantiate: the same listeners, re-bound to copied targets where remap gives one.</summary>
    internal UnityEventBase CopyFor(Func<Object, Object> remap)
    {
        var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
        foreach (var d in _calls)
        {
            var target = d.Target is Object o ? remap(o) : null;
            copy._calls.Add(target is object && !ReferenceEquals(target, d.Target) ? Delegate.CreateDelegate(d.GetType(), target, d.Method) : d);
        }
        return copy;
    }
}

/// <summary>An event without arguments (Button.onClick).</summary>
public class UnityEvent : UnityEventBase
{
#if IL2CPP
    public void AddListener(UnityAction call) => _calls.Add(call.Call);

    // The stand-ins' own code adds plain lambdas.
    internal void AddListener(Action call) => _calls.Add(call);

    public void Invoke()
    {
        foreach (var d in _calls.ToArray()) ((Action)d)();
    }
#else
    public void AddListener(UnityAction call) => _calls.Add(call);

    public void Invoke()
    {
        foreach (var d in _calls.ToArray()) ((UnityAction)d)();
    }
#endif
}

/// <summary>An event with one argument (Toggle, Slider and input field changes).</summary>
public class UnityEvent<T0> : UnityEventBase
{
#if IL2CPP
    public void AddListener(UnityAction<T0> call) => _calls.Add(call.Call);

    internal void AddListener(Action<T0> call) => _calls.Add(call);

    public void Invoke(T0 arg0)
    {
        foreach (var d in _calls.ToArray()) ((Action<T0>)d)(arg0);
    }
#else
    public void AddListener(UnityAction<T0> call) => _calls.Add(call);

    public void Invoke(T0 arg0)
    {
        foreach (var d in _calls.ToArray()) ((UnityAction<T0>)d)(arg0);
    }
#endif
}
