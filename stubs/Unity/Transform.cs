// Stand-in for UnityEngine.Transform and RectTransform: the object hierarchy (parent, ordered
// children, Find by path, sibling order), a position and rotation (no scale), and a RectTransform's
// layout values. There is no layout engine: rect is worked out from anchors, sizeDelta and the parent's
// rect (the screen for a root). Not the real Unity engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>Place of a GameObject in the hierarchy and in the world.</summary>
public class Transform : Component
{
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;

    internal Transform() { }

    public Transform parent => _parent;

    public int childCount => _children.Count;

    public Transform GetChild(int index)
    {
        if (index < 0 || index >= _children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
        return _children[index];
    }

    /// <summary>A descendant by path of child names ("a/b/c"), inactive ones included; null when missing.</summary>
    public Transform Find(string n)
    {
        if (n == null) throw new ArgumentNullException(nameof(n));
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            var next = t._children.Find(c => c.name == part);
            if (next is null) return null;
            t = next;
        }
        return t;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p is object && p.IsChildOf(this)) throw new InvalidOperationException("A Transform can't be parented to itself or its own child.");
        if (ReferenceEquals(p, _parent)) return;
        var go = gameObject;
        var wasActive = GameObject.Walk(go, false);
        bool before = go.activeInHierarchy;
        var pos = position;
        var rot = rotation;
        Unlink();
        if (p is object) Link(p);
        if (worldPositionStays) SetPositionAndRotation(pos, rot);
        // Moving under an active or inactive parent switches the object on or off, as in Unity.
        bool after = go.activeInHierarchy;
        if (after && !before) GameObject.Activate(go);
        else if (before && !after) GameObject.SendDisable(wasActive);
    }

    public int GetSiblingIndex() => _parent is null ? 0 : _parent._children.IndexOf(this);

    public void SetSiblingIndex(int i)
    {
        if (_parent is null) return;
        var list = _parent._children;
        list.Remove(this);
        list.Insert(Math.Max(0, Math.Min(i, list.Count)), this);
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    /// <summary>True when this is t or below t.</summary>
    public bool IsChildOf(Transform t)
    {
        if (t is null) return false;
        for (var k = this; k is object; k = k._parent)
            if (ReferenceEquals(k, t)) return true;
        return false;
    }

    public Vector3 position => _parent is null ? _localPosition : _parent.position + _parent.rotation * _localPosition;

    internal Quaternion rotation => _parent is null ? _localRotation : _parent.rotation * _localRotation;

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        if (_parent is null) { _localPosition = p; _localRotation = r; return; }
        var inv = Quaternion.Inverse(_parent.rotation);
        _localPosition = inv * (p - _parent.position);
        _localRotation = inv * r;
    }

    internal void Link(Transform parent)
    {
        _parent = parent;
        parent._children.Add(this);
    }

    internal void Unlink()
    {
        _parent?._children.Remove(this);
        _parent = null;
    }

    /// <summary>Takes the place of another Transform on the same object (Transform to RectTransform).</summary>
    internal void TakeOver(Transform old)
    {
        _localPosition = old._localPosition;
        _localRotation = old._localRotation;
        _parent = old._parent;
        if (_parent is object) _parent._children[_parent._children.IndexOf(old)] = this;
        _children.AddRange(old._children);
        foreach (var c in _children) c._parent = this;
        old._children.Clear();
        old._parent = null;
    }
}

/// <summary>A UI element's rectangle: anchors, pivot, position and size relative to its parent.</summary>
public sealed class RectTransform : Transform
{
    internal Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
    internal Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
    internal Vector2 _anchoredPosition;
    internal Vector2 _sizeDelta = new Vector2(100f, 100f);
    internal Vector2 _pivot = new Vector2(0.5f, 0.5f);

    internal RectTransform() { }

    public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
    public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
    public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
    public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
    public Vector2 pivot { get => _pivot; set => _pivot = value; }

    /// <summary>Lower-left corner relative to the lower-left anchor; setting it keeps the upper-right corner.</summary>
    public Vector2 offsetMin
    {
        get => _anchoredPosition - Scale(_sizeDelta, _pivot);
        set
        {
            var max = offsetMax;
            _sizeDelta = max - value;
            _anchoredPosition = value + Scale(_sizeDelta, _pivot);
        }
    }

    /// <summary>Upper-right corner relative to the upper-right anchor; setting it keeps the lower-left corner.</summary>
    public Vector2 offsetMax
    {
        get => _anchoredPosition + Scale(_sizeDelta, Vector2.one - _pivot);
        set
        {
            var min = offsetMin;
            _sizeDelta = value - min;
            _anchoredPosition = min + Scale(_sizeDelta, _pivot);
        }
    }

    /// <summary>The rectangle in local space around the pivot: the anchors' share of the parent's size plus sizeDelta.</summary>
    public Rect rect
    {
        get
        {
            var parentSize = _parent is RectTransform p ? p.rect.size : new Vector2(StandIn.App.ScreenWidth, StandIn.App.ScreenHeight);
            var size = _sizeDelta + Scale(_anchorMax - _anchorMin, parentSize);
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }
    }

    static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
}
