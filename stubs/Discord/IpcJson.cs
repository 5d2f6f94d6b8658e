// Stand-in for the Discord desktop client's local RPC endpoint, not Discord: the small JSON reader
// and writer its frames need (netstandard2.1 has no JSON library and the stubs take no package).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandIn;

/// <summary>
/// JSON as plain values: objects are <c>Dictionary&lt;string, object&gt;</c>, arrays
/// <c>List&lt;object&gt;</c>, numbers <c>double</c>, plus string, bool and null.
/// </summary>
internal static class IpcJson
{
    public static object Parse(string text)
    {
        int i = 0;
        object v = Value(text, ref i);
        Skip(text, ref i);
        if (i != text.Length) throw new FormatException("Trailing characters at " + i);
        return v;
    }

    /// <summary>The member <paramref name="key"/> of an object, or null when it is missing or not an object.</summary>
    public static object Get(object obj, string key) =>
        obj is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;

    public static string Write(object v)
    {
        var sb = new StringBuilder();
        Write(sb, v);
        return sb.ToString();
    }

    static void Write(StringBuilder sb, object v)
    {
        switch (v)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string s: Quote(sb, s); break;
            case double n: sb.Append(n.ToString("R", CultureInfo.InvariantCulture)); break;
            case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
            case Dictionary<string, object> d:
                sb.Append('{');
                bool first = true;
                foreach (var kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                break;
            case List<object> l:
                sb.Append('[');
                for (int k = 0; k < l.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    Write(sb, l[k]);
                }
                sb.Append(']');
                break;
            default: throw new ArgumentException("Not a JSON value: " + v.GetType().Name);
        }
    }

    static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    static void Skip(string t, ref int i)
    {
        while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
    }

    static object Value(string t, ref int i)
    {
        Skip(t, ref i);
        if (i >= t.Length) throw new FormatException("Unexpected end of JSON");
        char c = t[i];
        if (c == '{') return Obj(t, ref i);
        if (c == '[') return Arr(t, ref i);
        if (c == '"') return Str(t, ref i);
        if (Word(t, ref i, "true")) return true;
        if (Word(t, ref i, "false")) return false;
        if (Word(t, ref i, "null")) return null;
        int start = i;
        while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
        if (i == start) throw new FormatException("Unexpected '" + c + "' at " + i);
        return double.Parse(t.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static bool Word(string t, ref int i, string w)
    {
        if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
        i += w.Length;
        return true;
    }

    static Dictionary<string, object> Obj(string t, ref int i)
    {
        var d = new Dictionary<string, object>();
        i++; // '{'
        Skip(t, ref i);
        if (i < t.Length && t[i] == '}') { i++; return d; }
        while (true)
        {
            Skip(t, ref i);
            string key = Str(t, ref i);
            Skip(t, ref i);
            Expect(t, ref i, ':');
            d[key] = Value(t, ref i);
            Skip(t, ref i);
            if (i < t.Length && t[i] == ',') { i++; continue; }
            Expect(t, ref i, '}');
            return d;
        }
    }

    static List<object> Arr(string t, ref int i)
    {
        var l = new List<object>();
        i++; // '['
        Skip(t, ref i);
        if (i < t.Length && t[i] == ']') { i++; return l; }
        while (true)
        {
            l.Add(Value(t, ref i));
            Skip(t, ref i);
            if (i < t.Length && t[i] == ',') { i++; continue; }
            Expect(t, ref i, ']');
            return l;
        }
    }

    static string Str(string t, ref int i)
    {
        Expect(t, ref i, '"');
        var sb = new StringBuilder();
        while (true)
        {
            if (i >= t.Length) throw new FormatException("Unterminated string");
            char c = t[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= t.Length) throw new FormatException("Unterminated escape");
            char e = t[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (i + 4 > t.Length) throw new FormatException("Short \\u escape");
                    sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default: sb.Append(e); break; // \" \\ \/
            }
        }
    }

    static void Expect(string t, ref int i, char c)
    {
        if (i >= t.Length || t[i] != c) throw new FormatException("Expected '" + c + "' at " + i);
        i++;
    }
}
