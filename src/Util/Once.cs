using System.Collections.Generic;

namespace JJKCards.Util
{
    // One-time gates, mostly for log lines that would otherwise repeat every hit.
    internal static class Once
    {
        /// <summary>
        /// Never cleared, so each key opens once per run. Null shares the empty-string key.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        /// <summary>True the first time a key is seen, false after.</summary>
        internal static bool First(string key) => Seen.Add(key ?? "");
    }
}
