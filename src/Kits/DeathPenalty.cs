using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Record of players sentenced to death by Deadly Sentencing
    ///      and until when: the judge's Executioner's Sword cuts them for
    ///      double damage, and the judge's gunfire deals them extra damage.</summary>
    internal static class DeathPenalty
    {
        private struct Entry
        {
            public int Judge;
            public float Until;
        }

        /// <summary>
        /// Keyed by convict ID, so a new sentence replaces any earlier one on that player, even one
        /// from a different judge.
        /// </summary>
        private static readonly Dictionary<int, Entry> Convicted = new Dictionary<int, Entry>();

        internal static void Sentence(Player judge, Player convict, float seconds)
        {
            if (judge == null || convict == null)
            {
                return;
            }
            // Negative seconds become zero. The entry then expires at once, because Is needs
            // Time.time to be below Until.
            Convicted[convict.playerID] = new Entry { Judge = judge.playerID, Until = Time.time + Mathf.Max(0f, seconds) };
        }

        internal static bool Is(Player judge, Player convict)
        {
            Entry e;
            // Expired entries are never removed here. They just fail the time check until
            // ClearAll.
            return judge != null && convict != null
                   && Convicted.TryGetValue(convict.playerID, out e)
                   && e.Judge == judge.playerID && Time.time < e.Until;
        }

        internal static void ClearAll()
        {
            Convicted.Clear();
        }
    }
}
