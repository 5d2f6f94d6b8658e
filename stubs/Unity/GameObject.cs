// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: components on
// objects in a hierarchy, active state, and the script lifecycle (Awake and OnEnable when the object
// is first active, OnDisable, OnDestroy; Start and Update come from the frame loop, StandIn.Frames).
// Messages are found by reflection like Unity does. Not the real Unity engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>An object in the scene: a name, an active flag, a Transform and components.</summary>
public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> _components = new List<Component>();
    [NonSerialized] internal bool _activeSelf = true;
    [NonSerialized] internal bool _dontDestroyOnLoad;

    public GameObject(string name) : this(name, typeof(Transform)) { }

    internal GameObject(string name, Type transformType)
    {
        SetName(name);
        Attach(transformType);
    }

    public Transform transform => (Transform)_components[0];

    public int layer { get; set; }

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (var t = transform; t is object; t = t._parent)
                if (!t.gameObject._activeSelf) return false;
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (_activeSelf == value || _destroyed) return;
        var wasActive = Walk(this, false);
        _activeSelf = value;
        if (value && activeInHierarchy) Activate(this);
        else if (!value) SendDisable(wasActive);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal Component AddComponent(Type type)
    {
        if (_destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
        if (type.IsAbstract) throw new ArgumentException($"Can't add abstract component {type.Name}.");
        if (typeof(Transform).IsAssignableFrom(type))
        {
            // A Transform is always there; asking for a RectTransform turns it into one, as UI does.
            if (type == typeof(RectTransform) && !(transform is RectTransform)) return ToRectTransform();
            return transform;
        }
        // UI components live on a RectTransform; Unity adds it for them (RequireComponent).
        if ((typeof(UIBehaviour).IsAssignableFrom(type) || type == typeof(Canvas)) && !(transform is RectTransform)) ToRectTransform();
        var c = Attach(type);
        if (activeInHierarchy && c is MonoBehaviour mb) mb.Wake();
        return c;
    }

    /// <summary>Creates and attaches a component without lifecycle calls (AddComponent and Instantiate add those).</summary>
    internal Component Attach(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c._gameObject = this;
        _components.Add(c);
        return c;
    }

    RectTransform ToRectTransform()
    {
        var old = transform;
        var rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
        rt._gameObject = this;
        rt.TakeOver(old);
        _components[0] = rt;
        old.MarkDestroyed();
        return rt;
    }

    public T GetComponent<T>()
    {
        foreach (var c in _components) if (c is T t && !c._destroyed) return t;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (var go in Walk(this, includeInactive))
        {
            var c = go.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        foreach (var go in Walk(this, includeInactive))
            foreach (var c in go._components)
                if (c is T t && !c._destroyed) found.Add(t);
        return found.ToArray();
    }

    internal T GetComponentInParent<T>()
    {
        // Without includeInactive, Unity searches active objects only.
        for (var t = transform; t is object; t = t._parent)
        {
            if (!t.gameObject.activeInHierarchy) continue;
            var c = t.gameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }

    /// <summary>The object and its descendants, parents before children (pre-order).</summary>
    internal static List<GameObject> Walk(GameObject root, bool includeInactive)
    {
        var list = new List<GameObject>();
        if (!includeInactive && !root.activeInHierarchy) return list;
        void Visit(GameObject go)
        {
            list.Add(go);
            foreach (var child in go.transform._children)
                if (includeInactive || child.gameObject._activeSelf) Visit(child.gameObject);
        }
        Visit(root);
        return list;
    }

    /// <summary>Lifecycle for an object that became active in the hierarchy: Awake (first time) and OnEnable.</summary>
    internal static void Activate(GameObject root)
    {
        foreach (var go in Walk(root, false))
            foreach (var c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c._destroyed || !go.activeInHierarchy) continue;
                mb.Wake();
            }
    }

    /// <summary>OnDisable for the enabled scripts on objects that were active (taken before the change).</summary>
    internal static void SendDisable(List<GameObject> wasActive)
    {
        foreach (var go in wasActive)
            foreach (var c in go._components.ToArray())
                if (c is MonoBehaviour mb && !c._destroyed && mb._awoken && mb._enabled) mb.Send(MonoBehaviour.Message.OnDisable);
    }

    internal void RemoveComponent(Component c)
    {
        if (c is MonoBehaviour mb && mb._awoken)
        {
            if (mb._enabled && activeInHierarchy) mb.Send(MonoBehaviour.Message.OnDisable);
            mb.Send(MonoBehaviour.Message.OnDestroy);
        }
        _components.Remove(c);
        c.MarkDestroyed();
    }

    internal void DestroyHierarchy()
    {
        var all = Walk(this, true);
        SendDisable(Walk(this, false));
        foreach (var go in all)
            foreach (var c in go._components.ToArray())
                if (c is MonoBehaviour mb && mb._awoken && !c._destroyed) mb.Send(MonoBehaviour.Message.OnDestroy);
        transform.Unlink();
        foreach (var go in all)
        {
            foreach (var c in go._components) c.MarkDestroyed();
            go.MarkDestroyed();
        }
    }
}

/// <summary>Something attached to a GameObject.</summary>
public class Component : Object
{
    [NonSerialized] internal GameObject _gameObject;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;

    internal override string GetName() => _gameObject is object ? _gameObject.name : base.GetName();
    internal override void SetName(string value)
    {
        if (_gameObject is object) _gameObject.name = value;
        else base.SetName(value);
    }

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
}

/// <summary>A component that can be switched on and off.</summary>
public class Behaviour : Component
{
    internal bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour mb && mb._awoken && _gameObject is object && _gameObject.activeInHierarchy)
                mb.Send(value ? MonoBehaviour.Message.OnEnable : MonoBehaviour.Message.OnDisable);
        }
    }

    internal bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject is object && _gameObject.activeInHierarchy;
}

/// <summary>A script: gets Awake, OnEnable, Start, Update, OnDisable and OnDestroy when it declares them.</summary>
public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool _awoken;
    [NonSerialized] internal bool _started;

    internal enum Message { Awake, OnEnable, OnDisable, Start, Update, OnDestroy }

    static readonly Dictionary<Type, MethodInfo[]> _messages = new Dictionary<Type, MethodInfo[]>();

    // Unity finds these by name, at any visibility, declared on the script's type or a base.
    static MethodInfo[] Messages(Type type)
    {
        if (_messages.TryGetValue(type, out var m)) return m;
        var names = Enum.GetNames(typeof(Message));
        m = new MethodInfo[names.Length];
        for (int i = 0; i < names.Length; i++)
            for (var k = type; k != null && k != typeof(MonoBehaviour) && m[i] == null; k = k.BaseType)
                m[i] = k.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return _messages[type] = m;
    }

    internal bool Has(Message msg) => Messages(GetType())[(int)msg] != null;

    internal void Send(Message msg)
    {
        var m = Messages(GetType())[(int)msg];
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (Exception e) { Report(e, $"{GetType().Name}.{msg}"); }
    }

    /// <summary>Awake once, then OnEnable when enabled (the object just became active).</summary>
    internal void Wake()
    {
        if (!_awoken)
        {
            _awoken = true;
            Send(Message.Awake);
        }
        if (_enabled && isActiveAndEnabled) Send(Message.OnEnable);
    }
}
