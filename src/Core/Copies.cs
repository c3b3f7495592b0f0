using UnityEngine;

namespace JJKCards.Core
{
    // central stack math so a level change is one edit:
    //   Of()    = the raw stack count,
    //   Extra() = clamped k-1: 0 at one copy, rising to Cap-1 at the cap.
    internal static class Copies
    {
        /// <summary>
        /// Falls back to 3 while the config entry is unbound, and any set value is forced into
        /// 1..10, so Cap - 1 is never negative.
        /// </summary>
        internal static int Cap
        {
            get { return Mathf.Clamp(Plugin.StackCap != null ? Plugin.StackCap.Value : 3, 1, 10); }
        }

        internal static int Of(Player p, string title)
        {
            // A missing player, data or hand counts as zero copies.
            if (p == null || p.data == null || p.data.currentCards == null) return 0;
            int n = 0;
            foreach (var c in p.data.currentCards)
                if (c != null && c.cardName == title) n++;
            return n;
        }

        internal static int Extra(Player p, string title)
        {
            // With Cap 3, four copies give Clamp(3, 0, 2) = 2, and none gives 0.
            return Mathf.Clamp(Of(p, title) - 1, 0, Cap - 1);
        }
    }

    // Copy count per (player, card title), bumped by Add and lowered by
    // Remove. Starts at 0 and never goes negative.
    internal static class CardRefs
    {
        private static readonly System.Collections.Generic.Dictionary<string, int> Counts =
            new System.Collections.Generic.Dictionary<string, int>();

        private static string Key(Player p, string title)
        {
            // The instance ID keeps the same title separate for each player object.
            return p.GetInstanceID() + "|" + title;
        }

        internal static int Add(Player p, string title)
        {
            // A null player reports one copy and stores nothing.
            if (p == null) return 1;
            string k = Key(p, title);
            int n;
            Counts.TryGetValue(k, out n);
            Counts[k] = ++n;
            return n;
        }

        // Overwrites the count; 0 or less clears the entry.
        internal static void Set(Player p, string title, int n)
        {
            if (p == null) return;
            if (n <= 0) Counts.Remove(Key(p, title));
            else Counts[Key(p, title)] = n;
        }

        internal static int Remove(Player p, string title)
        {
            if (p == null) return 0;
            string k = Key(p, title);
            int n;
            Counts.TryGetValue(k, out n);
            // An unknown key reads as 0 and stays 0.
            n = Mathf.Max(0, n - 1);
            if (n == 0) Counts.Remove(k);
            else Counts[k] = n;
            return n;
        }
    }
}
