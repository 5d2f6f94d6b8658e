// Stand-in for the game's own .NET classes as an IL2CPP game exposes them (Il2CppSystem): the object
// base with its Il2Cpp type, and the Dictionary the game's fields hold. It is not the
// managed one: no LINQ over it, only what the mod calls. Not the real Il2CppInterop.
#if IL2CPP
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>Base of every Il2Cpp class.</summary>
    public class Object : Il2CppObjectBase
    {
        /// <summary>The object's own Il2Cpp class, whatever wrapper type it is seen through.</summary>
        public Type GetIl2CppType() => new Type(GetType());
    }

    /// <summary>An Il2Cpp class: its name as the game's code declares it, without the interop prefix.</summary>
    public sealed class Type : Object
    {
        private readonly System.Type _type;

        internal Type(System.Type type) => _type = type;

        public string Name => _type.Name;

        public string Namespace => _type.Namespace != null && _type.Namespace.StartsWith("Il2Cpp")
            ? _type.Namespace.Substring("Il2Cpp".Length)
            : _type.Namespace;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>An Il2Cpp dictionary.</summary>
    public class Dictionary<TKey, TValue> : Object
    {
        internal readonly System.Collections.Generic.Dictionary<TKey, TValue> Items = new System.Collections.Generic.Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get => Items[key];
            set => Items[key] = value;
        }

        public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => Items.Values;

        public bool TryGetValue(TKey key, out TValue value) => Items.TryGetValue(key, out value);
        public bool ContainsKey(TKey key) => Items.ContainsKey(key);
        public bool Remove(TKey key) => Items.Remove(key);
        public void Clear() => Items.Clear();
    }
}
#endif
