/*
 * Counts Soul Marks per caster-target pair in a static table and plays their effects on clients.
 * Add resets a pair's count when more than the configured window has passed since its last stack,
 * then adds to it and returns the new total; Clear and ClearAll drop entries. RPCA_SoulMark draws
 * the growing mark ring or, with burst set, locks the target's input and plays the burst.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib.Networking;
using JJKCards.Util;
using JJKCards.Core;
using JJKCards.Shiki;

namespace JJKCards.Kits
{
    /// <summary>Uraume - Soul Transfiguration stacks. Soul Marks are counted per
    /// caster and target and reset when the target goes unhit for the configured
    /// window. Synced.</summary>
    internal static class SoulStacks
    {
        /// <summary>
        /// Packs two player IDs into one key, so caster 2 and target 5 give 133; keys stay distinct
        /// while target IDs are below 64.
        /// </summary>
        private static long Key(Player a, Player b) => a.playerID * 64L + b.playerID;
        private static readonly Dictionary<long, Entry> Stacks = new Dictionary<long, Entry>();
        private struct Entry { public int N; public float Last; }

        internal static int Add(Player caster, Player target, int n)
        {
            if (caster == null || target == null) return 0;
            long k = Key(caster, target);
            // A missing pair yields a default entry with N and Last both 0.
            Stacks.TryGetValue(k, out Entry e);
            // The window is floored at 0.5 seconds. With a window of 3, a last stack at time 10
            // and a new one at 14, the gap of 4 exceeds 3, so the count restarts from n.
            if (UnityEngine.Time.time - e.Last > Mathf.Max(0.5f, Plugin.TransfigureWindow.Value)) e.N = 0;
            e.N += n;
            e.Last = UnityEngine.Time.time;
            Stacks[k] = e;
            return e.N;
        }

        internal static void Clear(Player caster, Player target)
        {
            if (caster != null && target != null) Stacks.Remove(Key(caster, target));
        }

        internal static void ClearAll() => Stacks.Clear();
        [UnboundRPC]
        public static void RPCA_SoulMark(int targetID, int stacks, int needed, bool burst, float daze)
        {
            Player t = Players.ById(targetID);
            if (t == null || t.data == null || t.data.dead) return;
            if (burst)
            {
                // Lock time is scaled by HoldFactor and skipped for dazes of 0.02 or less.
                if (daze > 0.02f) InputLock.Set(t, "soul", daze * DomainCounters.HoldFactor(t));
                Sfx.Play("soul", 0.9f, 1f);
                SoulWarpFx.Show(t, Mathf.Max(0.3f, daze + 0.2f));
            }
            else Sfx.Play("soul", 0.35f, 1.5f);
            if (!BodyVisibility.Visible(t)) return;
            Vector2 pos = t.transform.position;
            float r = Players.Radius(t);
            Sprite stitch = Fx.Sprite("dm_stitch") ?? Fx.SlashSprite;
            Color teal = DomainEffect.SoulTeal;
            if (burst)
            {
                Fx.Flash(pos, 5f, new Color(teal.r, teal.g, teal.b, 0.9f), 0.3f);
                Fx.Ring(pos, 0.4f, r * 6f, new Color(0.9f, 1f, 0.95f, 0.9f), 0.35f);
                for (int i = 0; i < 5; i++)
                    Fx.Spawn(stitch, pos + UnityEngine.Random.insideUnitCircle * r,
                        UnityEngine.Random.Range(0f, 180f), r * 0.8f, r * 2.4f,
                        new Color(0.95f, 0.85f, 0.85f, 0.95f), 0.4f, 29);
                return;
            }
            // Soul Mark node: orbiting marks, one per stack.
            for (int i = 0; i < Mathf.Clamp(stacks, 1, 6); i++)
            {
                // Marks are spaced 360/needed degrees apart, so the ring closes when stacks reach
                // needed; at most 6 are drawn, and the ring turns 40 degrees per second.
                float a = (i * 360f / Mathf.Max(1, needed) + UnityEngine.Time.time * 40f) * Mathf.Deg2Rad;
                Vector2 at = pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 1.3f;
                Fx.Spawn(stitch, at, a * Mathf.Rad2Deg + 90f, r * 0.7f, r * 0.9f,
                    new Color(0.9f, 0.8f, 0.8f, 0.9f), 0.5f, 28);
            }
            Fx.Spawn(Visuals.GlowSprite, pos, 0, r * 1.5f, r * 3f,
                new Color(teal.r, teal.g, teal.b, 0.35f), 0.25f, 26);
        }
    }
}
