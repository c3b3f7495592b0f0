/*
 * Keeps a running total of damage per ordered pair of players, stored in a static dictionary under
 * a key packed from both player IDs. Add ignores missing players, self-damage and amounts of zero
 * or less, and Against returns 0 when a pair has no record.
 */
using System.Collections.Generic;

namespace JJKCards.Kits
{
    /// <summary>Tally of damage each player has dealt to each other player —
    ///      Deadly Sentencing reads it when pronouncing verdicts.</summary>
    internal static class Evidence
    {
        private static readonly Dictionary<long, float> Dealt = new Dictionary<long, float>();

        private static long Key(int victim, int dealer)
        {
            // Packs the pair into one number, for example victim 2 and dealer 5 give 2 * 64 + 5 =
            // 133.
            return victim * 64L + dealer;
        }

        internal static void Add(Player victim, Player dealer, float amount)
        {
            if (victim == null || dealer == null || victim == dealer || amount <= 0f)
            {
                return;
            }
            long k = Key(victim.playerID, dealer.playerID);
            float cur;
            Dealt.TryGetValue(k, out cur);
            Dealt[k] = cur + amount;
        }

        internal static float Against(Player victim, Player dealer)
        {
            float cur;
            return victim != null && dealer != null && Dealt.TryGetValue(Key(victim.playerID, dealer.playerID), out cur)
                ? cur
                : 0f;
        }

        internal static void ClearAll()
        {
            Dealt.Clear();
        }
    }
}
