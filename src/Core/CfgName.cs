using System.Text;

namespace JJKCards.Core
{
    internal static class CfgName
    {
        // Strips the characters that break a config name, rather than escaping them; an empty name becomes "Misc".
        internal static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Misc";
            var sb = new StringBuilder(s.Length);
            string risk = "'\"[]=\\\n\r\t?:";
            foreach (char c in s)
                if (risk.IndexOf(c) < 0) sb.Append(c);
            // Trimming runs after stripping, so input made only of stripped characters and spaces
            // returns "" rather than "Misc".
            return sb.ToString().Trim();
        }
    }
}
