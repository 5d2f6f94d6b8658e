using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>Whitelists saved with a name, so a crew that always plays together can be
    /// put back for the session in one click instead of re-adding everyone every time.</summary>
    public static class Crews
    {
        public sealed class Crew { public string Name = ""; public List<BanList.Entry> Members = new List<BanList.Entry>(); }

        /// <summary>
        /// The cap only stops new names. A crew can still be overwritten at the cap.
        /// </summary>
        public const int MaxCrews = 12;
        public static IReadOnlyList<Crew> All => _crews;

        private static readonly List<Crew> _crews = new List<Crew>();
        private static MelonPreferences_Entry<string> _entry;

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("SavedCrews", "",
                "Saved crews",
                "Named whitelists you can load in Host settings. Easiest to manage there.");
            Parse(_entry.Value);
        }

        // "Crew A=76561198000000001 (Name)|76561198000000002 (Name 2); Crew B=..."
        // Crew names can't carry ';', '=', '|' or ','; member names lose ';', '=', '|', '(' and ')' when saved.
        private static void Parse(string raw)
        {
            _crews.Clear();
            if (string.IsNullOrWhiteSpace(raw)) return;
            foreach (string piece in raw.Split(';'))
            {
                int eq = piece.IndexOf('=');
                // A piece with no '=', or with '=' first, has no name and is skipped.
                if (eq <= 0) continue;
                Crew crew = new Crew { Name = CleanName(piece.Substring(0, eq)) };
                if (crew.Name.Length == 0) continue;
                foreach (string m in piece.Substring(eq + 1).Split('|'))
                {
                    string e = m.Trim();
                    int n = 0;
                    while (n < e.Length && e[n] is >= '0' and <= '9') n++;
                    // A bad member is dropped without a warning. A crew left with no members is
                    // still kept.
                    if (n == 0 || !ulong.TryParse(e.Substring(0, n), out ulong id) || id == 0) continue;
                    string name = e.Substring(n).Trim().Trim('(', ')').Trim();
                    if (crew.Members.All(b => b.SteamId != id)) crew.Members.Add(new BanList.Entry(id, name));
                }
                // Names match ignoring case, and the first crew with a name wins.
                if (_crews.All(c => !c.Name.Equals(crew.Name, StringComparison.OrdinalIgnoreCase))) _crews.Add(crew);
            }
        }
        private static void Store()
        {
            if (_entry == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Crew crew in _crews)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(crew.Name).Append('=');
                // Every member is written in parentheses, even with an empty name; Parse trims
                // "()" back to "".
                sb.Append(string.Join("|", crew.Members.Select(m => $"{m.SteamId} ({CleanMember(m.Name)})")));
            }
            _entry.Value = sb.ToString();
            MelonPreferences.Save();
        }
        public static string CleanName(string s) => new string((s ?? "").Where(c => c is not (';' or '=' or '|' or ',') && !char.IsControl(c)).ToArray()).Trim();
        private static string CleanMember(string s) => new string((s ?? "").Where(c => c is not (';' or '=' or '|' or '(' or ')') && !char.IsControl(c)).ToArray()).Trim();
        #region Saved whitelists

        // Save the current whitelist under a name, replacing a crew of the same name.
        // Returns a message for the confirm overlay either way.
        public static string SaveCurrent(string name)
        {
            name = CleanName(name);
            if (name.Length == 0) return "Type a name for the crew first";
            // The crew gets its own copy, so later whitelist changes don't alter it.
            var members = Whitelist.Players.ToList();
            if (members.Count == 0) return "Add players to the whitelist first";
            // Matches ignoring case, so saving "crew a" over "Crew A" replaces it and takes the
            // new spelling.
            int existing = _crews.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing < 0 && _crews.Count >= MaxCrews)
                return $"You can keep up to {MaxCrews} crews. Delete one first";
            Crew crew = new Crew { Name = name, Members = members };
            if (existing >= 0) _crews[existing] = crew; else _crews.Add(crew);
            Store();
            return existing >= 0 ? $"Updated {name} ({members.Count})" : $"Saved {name} ({members.Count})";
        }

        // Put the saved list back in place for this session and turn the whitelist on.
        // Anyone banned since it was saved stays banned (Replace skips them).
        public static string Load(string name)
        {
            Crew crew = _crews.FirstOrDefault(c => c.Name == name);
            if (crew == null) return "That crew no longer exists";
            int added = Whitelist.Replace(crew.Members);
            Whitelist.SetEnabled(true, evict: false);
            // SetEnabled returns early when the whitelist is already on, so eviction is called
            // here to cover that case as well.
            Whitelist.EvictUnlisted();
            int skipped = crew.Members.Count - added;
            return skipped > 0 ? $"Loaded {name}: {added} on the whitelist, {skipped} banned and left off" : $"Loaded {name}: whitelist on with {added}";
        }

        public static void Delete(string name)
        {
            if (_crews.RemoveAll(c => c.Name == name) > 0) Store();
        }
        #endregion
    }
}
