using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
#if IL2CPP
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
#else
using Steamworks;
#endif
using UnityEngine;

namespace BiggerLobbies.Utils
{
    /// <summary>
    /// Small helpers that keep one source tree building for both the IL2CPP and the Mono copy of the mod.
    /// </summary>
    internal static class Shim
    {
        /// <summary>Reference-or-null test for a generic T.</summary>
        public static bool IsNull<T>(this T v) => v == null;

        /// <summary>Moves src to dest, replacing dest when it already exists.</summary>
        public static void MoveOverwrite(string src, string dest)
        {
            if (File.Exists(dest))
            {
                // File.Move throws when dest exists, so an existing file goes through File.Replace
                // instead. The null backup name keeps no copy of the old dest.
                File.Replace(src, dest, null);
            }
            else
            {
                File.Move(src, dest);
            }
        }

#if IL2CPP
        /// <summary>Array factories for typed arrays.</summary>
        public static Il2CppStructArray<byte> Bytes(int n) => new Il2CppStructArray<byte>(n);

        public static Il2CppStructArray<uint> UInts(int n) => new Il2CppStructArray<uint>(n);

        public static Il2CppStructArray<CSteamID> SteamIds(int n) => new Il2CppStructArray<CSteamID>(n);

        public static Il2CppReferenceArray<RectTransform> Rects(int n) => new Il2CppReferenceArray<RectTransform>(n);

        /// <summary>An Il2Cpp cast that yields null on mismatch: a C# cast between interop wrappers fails.</summary>
        public static T As<T>(this object o) where T : Il2CppObjectBase => (o as Il2CppObjectBase)?.TryCast<T>();
#else
        extension(UnityEngine.Object o)
        {
            /// <summary>Unity lifetime check: true when the object is gone.</summary>
            public bool WasCollected => o == null;
        }

        /// <summary>Array factories for typed arrays.</summary>
        public static byte[] Bytes(int n) => new byte[n];

        public static uint[] UInts(int n) => new uint[n];

        public static CSteamID[] SteamIds(int n) => new CSteamID[n];

        public static RectTransform[] Rects(int n) => new RectTransform[n];

        /// <summary>
        /// Stands in for an Il2Cpp-style As on Mono: a plain reference cast that yields null on mismatch.
        /// </summary>
        public static T As<T>(this object o) where T : class => o as T;
#endif

        /// <summary>The namespace (empty when none) and name of the object's runtime type.</summary>
        public static (string ns, string Name) TypeOf(object o)
        {
            // o must not be null; GetType on null throws NullReferenceException.
#if IL2CPP
            // The wrapper's managed type can be a base class (MonoBehaviour); the Il2Cpp type is the script's own.
            Il2CppSystem.Type t = ((Il2CppSystem.Object)o).GetIl2CppType();
#else
            Type t = o.GetType();
#endif
            return (t.Namespace ?? "", t.Name);
        }

        /// <summary>An identity tag for the object, from its identity hash code in hex; "null" for null.</summary>
#if IL2CPP
        // Each property read returns a new wrapper, so the native pointer is the stable identity.
        public static string Id(object o) => o == null ? "null" : ((Il2CppObjectBase)o).Pointer.ToString("X");
#else
        public static string Id(object o) => o == null ? "null" : RuntimeHelpers.GetHashCode(o).ToString("X");
#endif
    }

    /// <summary>
    /// A small dependency-free JSON reader and writer. Duplicate-key objects keep the LAST value, and
    /// the canonical writer orders object keys by ordinal comparison, so the same content always
    /// produces identical text no matter how it was written or read.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Parses JSON text into Dictionary (string key) / List / string / double / bool / null.</summary>
        public static object Parse(string s)
        {
            // Only whitespace may follow the top-level value, so "1 2" throws. Empty or
            // all-whitespace text throws "unexpected end".
            int i = 0; object v = Value(s, ref i); Ws(s, ref i);
            if (i != s.Length) throw new FormatException($"unexpected text at {i}");
            return v;
        }

        private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static object Value(string s, ref int i)
        {
            Ws(s, ref i); if (i >= s.Length) throw new FormatException("unexpected end");
            switch (s[i])
            {
                case '{': return Obj(s, ref i);
                case '[': return Arr(s, ref i);
                case '"': return Str(s, ref i);
                default:
                    // Literals are matched by prefix only. "truex" consumes "true", and the
                    // leftover "x" then fails at the caller's separator or end check.
                    if (Word(s, ref i, "true")) return true;
                    if (Word(s, ref i, "false")) return false;
                    if (Word(s, ref i, "null")) return null;
                    // Anything that is not an object, array, string or literal must be a number,
                    // or Num throws.
                    return Num(s, ref i);
            }
        }

        /// <summary>
        /// Advances i only on a full ordinal match. Input shorter than w compares unequal.
        /// </summary>
        private static bool Word(string s, ref int i, string w)
        { if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false; i += w.Length; return true; }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            i++; Ws(s, ref i);
            // Accepts "{}". A trailing comma, as in {"a":1,}, reaches the key check on '}' and
            // throws.
            if (i < s.Length && s[i] == '}') { i++; return o; }
            while (true)
            {
                Ws(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException($"expected a key at {i}");
                string k = Str(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException($"expected ':' at {i}"); i++;
                // A repeated key overwrites the earlier entry, so {"a":1,"a":2} yields a = 2.
                o[k] = Value(s, ref i);
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return o; }
                throw new FormatException($"expected ',' or '}}' at {i}");
            }
        }

        private static List<object> Arr(string s, ref int i)
        {
            List<object> a = new List<object>();
            i++; Ws(s, ref i);
            // Accepts "[]". A trailing comma, as in [1,], sends ']' to Num, which throws.
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Value(s, ref i));
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return a; }
                throw new FormatException($"expected ',' or ']' at {i}");
            }
        }

        private static string Str(string s, ref int i)
        {
            // Skips the opening quote; callers only come here when s[i] is '"'.
            StringBuilder sb = new StringBuilder(); i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character ends the loop and reports an unterminated
                // string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int h))
                            throw new FormatException($"bad \\u escape at {i}");
                        sb.Append((char)h); i += 4; break;
                    // Any other escaped character stands for itself, which covers \" \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        private static double Num(string s, ref int i)
        {
            // Scans greedily over sign, digit, dot and exponent chars, then lets TryParse judge
            // the run. "-1.5e3" gives -1500, while "1-2" is scanned whole and rejected.
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            // The invariant culture keeps '.' as the decimal point whatever the machine's locale.
            if (i == st || !double.TryParse(s.Substring(st, i - st), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d))
                throw new FormatException($"bad value at {st}"); return d;
        }

        /// <summary>A JSON string literal for v, escaped.</summary>
        public static string Quote(string v)
        {
            var a = new StringBuilder("\"");
            // Null is written as the empty string literal "".
            foreach (char c in v ?? "")
            {
                switch (c)
                {
                    case '"': a.Append("\\\""); break;
                    case '\\': a.Append("\\\\"); break;
                    case '\n': a.Append("\\n"); break;
                    case '\r': a.Append("\\r"); break;
                    case '\t': a.Append("\\t"); break;
                    default:
                        if (c < 0x20) a.Append("\\u").Append(((int)c).ToString("x4"));
                        else a.Append(c);
                        break;
                }
            }
            return a.Append('"').ToString();
        }

        /// <summary>A JSON number literal for v, in round-trip form with the invariant culture.</summary>
        public static string Number(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Canonical JSON text for v (the Parse model), with ordinal-sorted object keys.</summary>
        public static string Canonical(object v)
        {
            switch (v)
            {
                case null: return "null";
                case bool b: return b ? "true" : "false";
                // Only a boxed double is written as a number. An int or float reaches the default
                // case and is written as a quoted string.
                case double d: return Number(d);
                case string s: return Quote(s);
                case Dictionary<string, object> o:
                    var parts = new List<string>();
                    // Ordinal order does not depend on culture or insertion order. Keys "b", "B"
                    // and "a" are written as "B", "a", "b".
                    foreach (string k in o.Keys.OrderBy(key => key, StringComparer.Ordinal))
                        parts.Add(Quote(k) + ":" + Canonical(o[k]));
                    return "{" + string.Join(",", parts) + "}";
                // Only List<object> is written as an array; other collection types reach the
                // default case.
                case List<object> l:
                    var items = new List<string>();
                    foreach (object x in l) items.Add(Canonical(x));
                    return "[" + string.Join(",", items) + "]";
                default: return Quote(v.ToString());
            }
        }

        /// <summary>o[key] when it is a string, else the empty string.</summary>
        public static string Str(Dictionary<string, object> o, string key)
            => o.TryGetValue(key, out object v) && v is string s ? s : "";

        /// <summary>o[key] when it is a number, else zero.</summary>
        public static double Num(Dictionary<string, object> o, string key)
            => o.TryGetValue(key, out object v) && v is double d ? d : 0;
    }
}
