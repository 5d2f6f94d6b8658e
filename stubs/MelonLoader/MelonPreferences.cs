// Stand-in for MelonLoader's preferences: categories of typed entries, saved to
// UserData/MelonPreferences.cfg in a TOML-like form and read back when an entry is created.
// Not the real MelonLoader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    /// <summary>Creates categories and saves every entry to the preferences file.</summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        // Values read from the file, by category and key, kept so entries nobody created survive a save.
        private static Dictionary<string, Dictionary<string, string>> _file;

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var found = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (found != null) return found;
            var cat = new MelonPreferences_Category(identifier);
            Categories.Add(cat);
            return cat;
        }

        public static void Save()
        {
            var file = Loaded();
            foreach (var cat in Categories)
            {
                if (!file.TryGetValue(cat.Identifier, out var keys)) file[cat.Identifier] = keys = new Dictionary<string, string>();
                foreach (var e in cat.Entries) keys[e.Identifier] = e.Write();
            }
            var sb = new StringBuilder();
            foreach (var cat in file)
            {
                sb.Append('[').Append(cat.Key).Append("]\n");
                foreach (var kv in cat.Value) sb.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>The raw text of a saved value, or null when the file doesn't hold it.</summary>
        internal static string Raw(string category, string key) =>
            Loaded().TryGetValue(category, out var keys) && keys.TryGetValue(key, out var v) ? v : null;

        private static Dictionary<string, Dictionary<string, string>> Loaded()
        {
            if (_file != null) return _file;
            _file = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return _file;
            Dictionary<string, string> keys = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    _file[line.Substring(1, line.Length - 2)] = keys = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && keys != null) keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return _file;
        }

        /// <summary>Forgets every category and the file read, as a new game start does.</summary>
        internal static void Reset()
        {
            Categories.Clear();
            _file = null;
        }
    }

    /// <summary>A named group of entries.</summary>
    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        /// <summary>
        /// display_name, description and is_hidden are ignored in this stub, while MelonLoader
        /// keeps them on the entry as its display name, description and hidden flag.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string raw = MelonPreferences.Raw(Identifier, identifier);
            if (raw != null && MelonPreferences_Entry<T>.TryRead(raw, out T saved)) entry.Value = saved;
            Entries.Add(entry);
            return entry;
        }
    }

    /// <summary>One saved setting, untyped.</summary>
    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;
        internal abstract string Write();
    }

    /// <summary>One saved setting of type T.</summary>
    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        internal override string Write() => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? "\"\"",
        };

        /// <summary>
        /// Only string, bool and int values are read back in this stub, so a saved float, enum or
        /// other type always keeps its default; MelonLoader reads back any type its TOML serializer
        /// handles.
        /// </summary>
        internal static bool TryRead(string raw, out T value)
        {
            value = default;
            object v;
            if (typeof(T) == typeof(string))
            {
                if (raw.Length < 2 || raw[0] != '"' || raw[raw.Length - 1] != '"') return false;
                var sb = new StringBuilder();
                for (int i = 1; i < raw.Length - 1; i++)
                {
                    char c = raw[i];
                    if (c == '\\' && i + 1 < raw.Length - 1) { c = raw[++i]; if (c == 'n') c = '\n'; }
                    sb.Append(c);
                }
                v = sb.ToString();
            }
            else if (typeof(T) == typeof(bool) && bool.TryParse(raw, out bool b)) v = b;
            else if (typeof(T) == typeof(int) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) v = n;
            else return false;
            value = (T)v;
            return true;
        }
    }
}
