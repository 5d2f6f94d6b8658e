// Stand-in for Il2CppInterop's runtime types, as an IL2CPP game's managed wrappers show them: the
// wrapper base with its native pointer, lifetime and casts, and the interop arrays. Not the real
// Il2CppInterop. Only the IL2CPP build of the stand-ins has them.
#if IL2CPP
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed wrapper around a native Il2Cpp object.</summary>
    public abstract class Il2CppObjectBase
    {
        private static long _next;

        // The stand-in's objects are their own wrappers, so a counter gives each a native address.
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _next) * 16);

        /// <summary>True once the native object is gone.</summary>
        public virtual bool WasCollected => false;

        /// <summary>The same native object seen as T, or null when it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native Il2Cpp array: a copy made from a managed one is a separate array.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(long size) => _items = new T[size];

        protected Il2CppArrayBase(T[] items) => _items = (T[])items.Clone();

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A native array of values.</summary>
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    /// <summary>A native array of objects.</summary>
    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}
#endif
