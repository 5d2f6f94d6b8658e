using System;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// One place naming ban lengths: the dialog's presets, the ban list's row buttons and the host's
    /// status lines.
    /// </summary>
    public static class BanLength
    {
        public static readonly (string Label, TimeSpan? Value)[] Options =
        {
            ("1 hour", TimeSpan.FromHours(1)),
            ("1 day", TimeSpan.FromDays(1)),
            ("1 week", TimeSpan.FromDays(7)),
            ("Permanent", null),
        };

        /// <summary>How a length reads on screen: a preset keeps its name, any other length shows in whole hours.</summary>
        public static string Label(TimeSpan? length)
        {
            // Nullable TimeSpan compares by value, and null matches the Permanent preset. A length
            // that isn't a preset, such as 30 hours, reads "30 h".
            foreach (var o in Options) if (o.Value == length) return o.Label;
            return length.HasValue ? string.Format("{0:0} h", length.Value.TotalHours) : "Permanent";
        }
    }
}
