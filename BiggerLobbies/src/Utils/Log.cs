using MelonLoader;

namespace BiggerLobbies.Utils
{
    /// <summary>
    /// One opt-in switch for the verbose logging. Off by default, so the console and log only carry
    /// errors and warnings. Turn "Diagnostic log" on in the BiggerLobbies preferences
    /// when you're chasing a problem.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Null until Init runs; Verbose treats that as switched off.
        /// </summary>
        private static MelonPreferences_Entry<bool> _diag;

        public static void Init(MelonPreferences_Category cat)
        {
            _diag = cat.CreateEntry("DiagnosticLog", false, "Diagnostic log",
                "Writes detailed info lines to the MelonLoader log (lobby events, kicks, bans, saves). " +
                "Leave off unless you're reporting a problem. Warnings and errors are always logged.");
        }

        /// <summary>True when the diagnostic log is switched on.</summary>
        public static bool Verbose => _diag?.Value ?? false;

        /// <summary>Write an info line, but only when diagnostics are switched on.</summary>
        public static void Info(string s)
        {
            // Before Init has run _diag is null, so Verbose reads false and nothing is written.
            if (Verbose)
                MelonLogger.Msg(s);
        }
    }
}
