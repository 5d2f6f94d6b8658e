// Stand-in for UnityEngine.Object: named objects with an instance id and a lifetime, Unity's ==
// (a destroyed object compares equal to null), Destroy (at the end of the frame), DestroyImmediate,
// DontDestroyOnLoad, Instantiate (deep copy of a GameObject hierarchy with its components) and the
// FindObjectsOfType searches over the live objects. Not the real Unity engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine;

/// <summary>Base of every Unity object: a name, an instance id and a lifetime.</summary>
#if IL2CPP
public class Object : Il2CppSystem.Object
#else
public class Object
#endif
{
    // Every live object by instance id; ids only grow, so iteration is creation order.
    internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
    internal static readonly List<Object> PendingDestroy = new List<Object>();
    static int _nextId = 1;

    [NonSerialized] internal readonly int _id;
    [NonSerialized] internal bool _destroyed;
    [NonSerialized] string _name = "";

    public Object()
    {
        _id = _nextId++;
        Live[_id] = this;
    }

    public string name
    {
        get => GetName();
        set => SetName(value);
    }

    // A component's name is its GameObject's name, as in Unity.
    internal virtual string GetName() => _name;
    internal virtual void SetName(string value) => _name = value ?? "";

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _id;

#if IL2CPP
    /// <summary>Destroyed objects are collected on the native side.</summary>
    public override bool WasCollected => _destroyed;
#endif

    // Destroyed counts as null, so "obj == null" is true once the object is gone.
    public static bool operator ==(Object x, Object y)
    {
        bool xNull = x is null || x._destroyed, yNull = y is null || y._destroyed;
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
    public override int GetHashCode() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    /// <summary>Destroys the object at the end of the current frame (a GameObject with its children).</summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj._destroyed) return;
        CheckNotTransform(obj);
        if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
    }

    /// <summary>Destroys the object now.</summary>
    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj._destroyed) return;
        CheckNotTransform(obj);
        DestroyNow(obj);
    }

    static void CheckNotTransform(Object obj)
    {
        // A GameObject always has its Transform; Unity refuses to remove it on its own.
        if (obj is Transform) throw new InvalidOperationException("Destroying the Transform component is not allowed; destroy its GameObject.");
    }

    /// <summary>Keeps a root GameObject (or the one a component is on) through scene loads.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is null) return;
        // Only roots survive a scene load; LoadScene looks at roots only, as Unity does.
        go._dontDestroyOnLoad = true;
    }

    public static T FindObjectOfType<T>() where T : Object
    {
        var all = FindObjectsOfType<T>(false);
        return all.Length > 0 ? all[0] : null;
    }

    /// <summary>Live scene objects of type T; inactive GameObjects and what is on them only when asked.</summary>
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
    {
        var found = new List<T>();
        foreach (var o in Live.Values)
        {
            if (!(o is T t)) continue;
            var go = o as GameObject ?? (o as Component)?._gameObject;
            if (o is Component && go is null) continue;   // made with new, never attached
            if (!includeInactive && go is object && !go.activeInHierarchy) continue;
            found.Add(t);
        }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    /// <summary>
    /// Copies a GameObject (or the GameObject a component is on) with its whole hierarchy and
    /// components, under <paramref name="parent"/>. Component fields (public and private) are copied
    /// by reflection; references into the copied hierarchy point to the copies, others stay. Arrays,
    /// List&lt;T&gt; and [Serializable] data classes are copied with the same rule. Fields marked
    /// [NonSerialized] are not copied. UnityEvents are copied with their listeners: this world is built
    /// in code, so every listener counts as a persistent (editor-wired) one, and a listener whose
    /// target is an object in the copied hierarchy is re-bound to the copy.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo is null) throw new NotSupportedException("The stand-in instantiates GameObjects and components only.");
        var copier = new Copier();
        var root = copier.CloneTree(srcGo, parent);
        root.SetName(srcGo.name + "(Clone)");
        copier.CopyComponentFields();
        if (root.activeInHierarchy) GameObject.Activate(root);
        return (T)copier.Map[original];
    }

    internal static void DestroyNow(Object obj)
    {
        switch (obj)
        {
            case GameObject go: go.DestroyHierarchy(); break;
            case Component c: c.gameObject?.RemoveComponent(c); break;
            default: obj.MarkDestroyed(); break;
        }
    }

    internal void MarkDestroyed()
    {
        _destroyed = true;
        Live.Remove(_id);
    }

    /// <summary>Runs the Destroy calls made this frame (the frame loop calls this at the end of a frame).</summary>
    internal static void FlushPendingDestroys()
    {
        while (PendingDestroy.Count > 0)
        {
            var batch = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var o in batch) if (!o._destroyed) DestroyNow(o);
        }
    }

    /// <summary>World reset: every object is gone, without callbacks.</summary>
    internal static void DestroyAllSilently()
    {
        foreach (var o in Live.Values.ToArray()) o._destroyed = true;
        Live.Clear();
        PendingDestroy.Clear();
    }

    // Unity logs an exception thrown by a script and carries on; so does the stand-in.
    internal static void Report(Exception e, string where)
    {
        if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
        StandIn.Frames.Errors.Add(e);
        Console.Error.WriteLine($"[Unity] Exception in {where}: {e}");
    }

    /// <summary>One Instantiate call: the map from originals to copies and the field copying.</summary>
    sealed class Copier
    {
        public readonly Dictionary<Object, Object> Map = new Dictionary<Object, Object>(RefEq.Instance);
        readonly List<(Component src, Component dst)> _pairs = new List<(Component, Component)>();
        readonly Dictionary<object, object> _data = new Dictionary<object, object>(RefEq.Instance);

        public GameObject CloneTree(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name, src.transform.GetType());
            go._activeSelf = src._activeSelf;
            go.layer = src.layer;
            Map[src] = go;
            Map[src.transform] = go.transform;
            _pairs.Add((src.transform, go.transform));
            if (parent is object) go.transform.Link(parent);
            foreach (var c in src._components.ToArray())
            {
                if (c is Transform) continue;
                var copy = go.Attach(c.GetType());
                Map[c] = copy;
                _pairs.Add((c, copy));
            }
            foreach (var child in src.transform._children.ToArray()) CloneTree(child.gameObject, go.transform);
            return go;
        }

        public void CopyComponentFields()
        {
            foreach (var (src, dst) in _pairs)
                foreach (var f in CopiedFields(src.GetType()))
                    f.SetValue(dst, Copy(f.GetValue(src)));
        }

        object Copy(object v)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return Map.TryGetValue(o, out var c) ? c : o;
                case UnityEventBase e: return e.CopyFor(Remap);
                case string _: case Delegate _: return v;
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (_data.TryGetValue(v, out var seen)) return seen;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                _data[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i)), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                _data[v] = list;
                foreach (var item in (IList)v) list.Add(Copy(item));
                return list;
            }
            // Unity copies [Serializable] data classes by value; library types (dictionaries...) stay shared.
            if (!t.IsSerializable || t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System")) return v;
            var obj = FormatterServices.GetUninitializedObject(t);
            _data[v] = obj;
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(obj, Copy(f.GetValue(v)));
            return obj;
        }

        Object Remap(Object o) => o is object && Map.TryGetValue(o, out var c) ? c : o;
    }

    static readonly Dictionary<Type, FieldInfo[]> _copied = new Dictionary<Type, FieldInfo[]>();

    // The fields a copy takes over: every instance field from the component's type down to Component.
    static FieldInfo[] CopiedFields(Type type)
    {
        if (_copied.TryGetValue(type, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var k = type; k != null && k != typeof(Component); k = k.BaseType)
            foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized) list.Add(f);
        return _copied[type] = list.ToArray();
    }

    sealed class RefEq : IEqualityComparer<object>, IEqualityComparer<Object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
    }
}

/// <summary>Object flags; only the one the mod sets.</summary>
[Flags]
public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
}
