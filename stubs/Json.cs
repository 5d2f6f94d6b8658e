// Part of the stand-ins (not a real library): the few lines of JSON reading and writing the game's
// save files and the Discord stand-in's messages need. Values are kept as their raw JSON text, so an
// item read from a save and written back carries exactly the fields it had.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandIn;

/// <summary>A small JSON reader/writer for the stand-ins' files and messages.</summary>
internal static class Json
{
    /// <summary>The members of a JSON object, in order, each value as raw JSON text; null if the text is not an object.</summary>
    public static List<KeyValuePair<string, string>> Members(string json)
    {
        if (json == null) return null;
        int i = 0;
        SkipWs(json, ref i);
        if (i >= json.Length || json[i] != '{') return null;
        i++;
        var members = new List<KeyValuePair<string, string>>();
        SkipWs(json, ref i);
        if (i < json.Length && json[i] == '}') return members;
        while (i < json.Length)
        {
            SkipWs(json, ref i);
            int keyStart = i;
            SkipValue(json, ref i);
            string key = Str(json.Substring(keyStart, i - keyStart));
            SkipWs(json, ref i);
            if (key == null || i >= json.Length || json[i] != ':') return null;
            i++;
            SkipWs(json, ref i);
            int valueStart = i;
            SkipValue(json, ref i);
            members.Add(new KeyValuePair<string, string>(key, json.Substring(valueStart, i - valueStart)));
            SkipWs(json, ref i);
            if (i < json.Length && json[i] == ',') { i++; continue; }
            if (i < json.Length && json[i] == '}') return members;
            return null;
        }
        return null;
    }

    /// <summary>The raw value of one member, or null.</summary>
    public static string Get(List<KeyValuePair<string, string>> members, string key)
    {
        if (members == null) return null;
        foreach (var m in members) if (m.Key == key) return m.Value;
        return null;
    }

    /// <summary>The raw elements of a JSON array; empty if the text is not an array.</summary>
    public static List<string> Elements(string rawArray)
    {
        var list = new List<string>();
        if (rawArray == null) return list;
        int i = 0;
        SkipWs(rawArray, ref i);
        if (i >= rawArray.Length || rawArray[i] != '[') return list;
        i++;
        SkipWs(rawArray, ref i);
        if (i < rawArray.Length && rawArray[i] == ']') return list;
        while (i < rawArray.Length)
        {
            SkipWs(rawArray, ref i);
            int start = i;
            SkipValue(rawArray, ref i);
            list.Add(rawArray.Substring(start, i - start));
            SkipWs(rawArray, ref i);
            if (i < rawArray.Length && rawArray[i] == ',') { i++; continue; }
            break;
        }
        return list;
    }

    /// <summary>A raw JSON string unescaped; null if it is not a string.</summary>
    public static string Str(string raw)
    {
        if (raw == null || raw.Length < 2 || raw[0] != '"') return null;
        var b = new StringBuilder();
        for (int i = 1; i < raw.Length - 1; i++)
        {
            char c = raw[i];
            if (c != '\\') { b.Append(c); continue; }
            char e = raw[++i];
            switch (e)
            {
                case 'n': b.Append('\n'); break;
                case 't': b.Append('\t'); break;
                case 'r': b.Append('\r'); break;
                case 'b': b.Append('\b'); break;
                case 'f': b.Append('\f'); break;
                case 'u': b.Append((char)int.Parse(raw.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; break;
                default: b.Append(e); break;
            }
        }
        return b.ToString();
    }

    /// <summary>A raw JSON number; null if it is not one.</summary>
    public static double? Num(string raw) =>
        raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;

    /// <summary>A string as a JSON string literal.</summary>
    public static string Quote(string s)
    {
        var b = new StringBuilder("\"");
        foreach (char c in s ?? "")
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    /// <summary>A number as JSON, always with a decimal point (the game writes floats as 12.0).</summary>
    public static string Float(double d)
    {
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.IndexOf('.') < 0 && s.IndexOf('E') < 0 ? s + ".0" : s;
    }

    /// <summary>An object written with one member per line, values given as raw JSON.</summary>
    public static string Object(IEnumerable<KeyValuePair<string, string>> members)
    {
        var b = new StringBuilder("{\n");
        bool first = true;
        foreach (var m in members)
        {
            if (!first) b.Append(",\n");
            first = false;
            b.Append("    ").Append(Quote(m.Key)).Append(": ").Append(m.Value);
        }
        return b.Append("\n}").ToString();
    }

    /// <summary>A JSON array of raw values, one per line (indented for a member of an object).</summary>
    public static string Array(IEnumerable<string> raw)
    {
        var b = new StringBuilder("[");
        bool first = true;
        foreach (var v in raw)
        {
            b.Append(first ? "\n        " : ",\n        ").Append(v);
            first = false;
        }
        return b.Append(first ? "]" : "\n    ]").ToString();
    }

    static void SkipWs(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    // Past one value: a string (with escapes), a balanced object or array, or a literal/number.
    static void SkipValue(string s, ref int i)
    {
        if (i >= s.Length) throw new FormatException("unexpected end of JSON");
        char c = s[i];
        if (c == '"')
        {
            i++;
            while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
            if (i >= s.Length) throw new FormatException("unterminated JSON string");
            i++;
            return;
        }
        if (c == '{' || c == '[')
        {
            int depth = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == '"') { SkipValue(s, ref i); continue; }
                if (ch == '{' || ch == '[') depth++;
                else if (ch == '}' || ch == ']') depth--;
                i++;
                if (depth == 0) return;
            }
            throw new FormatException("unbalanced JSON");
        }
        int start = i;
        while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
        if (i == start) throw new FormatException($"bad JSON value at {start}");
    }
}
