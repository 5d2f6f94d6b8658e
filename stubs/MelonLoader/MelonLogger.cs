// Stand-in for MelonLoader's logger: lines go to the console, to Latest.log beside UserData, and
// to a list the host can read. Not the real MelonLoader.
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    /// <summary>Writes the mod's log lines.</summary>
    public static class MelonLogger
    {
        internal static readonly List<string> Lines = new List<string>();

        public static void Msg(string s) => Write("", s);
        public static void Warning(string s) => Write("[WARNING] ", s);
        public static void Error(string s) => Write("[ERROR] ", s);

        private static void Write(string level, string s)
        {
            var melons = MelonMod.RegisteredMelons;
            string who = melons.Count > 0 ? $"[{melons[melons.Count - 1].Info.Name}] " : "";
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {level}{who}{s}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
            string dir = MelonEnvironment.UserDataDirectory;
            if (dir == null) return;
            // MelonLoader keeps its log folder beside UserData.
            string logs = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dir)) ?? dir, "MelonLoader");
            Directory.CreateDirectory(logs);
            File.AppendAllText(Path.Combine(logs, "Latest.log"), line + Environment.NewLine);
        }
    }
}
