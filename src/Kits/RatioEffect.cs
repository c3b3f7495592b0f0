/*
 * Counts the local player's damaging hits on each enemy. On every RatioEvery-th hit landed within
 * the time window of the previous one, it adds a bonus hit scaled from the damage of the
 * triggering hit. Counts and timestamps are keyed by playerID and cleared at each point through
 * PointReset. The bonus is applied here; its visuals and sound play through RPCA_Ratio, locally
 * and on the other clients when networked.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Ratio Technique: every Nth hit on the same target, landed within a short window of the last one,
    /// strikes them again for bonus damage and knockback as a 7:3 hit.
    /// </summary>
    public class RatioEffect : Technique, IPointReset
    {
        /// <summary>Hits so far toward the next 7:3, counted per target.</summary>
        private readonly Dictionary<int, int> count = new Dictionary<int, int>();
        /// <summary>
        /// Time of the last counted hit on each target id, used for the window check.
        /// </summary>
        private readonly Dictionary<int, float> lastHit = new Dictionary<int, float>();

        internal static readonly Color Tie = new Color(1f, 0.82f, 0.35f, 1f);

        protected override void Awake()
        {
            base.Awake();
            // Registers for point resets. OnDestroy removes the registration, so a destroyed
            // effect is not reset.
            PointReset.Add(this);
        }

        private void OnDestroy() => PointReset.Remove(this);

        public void ResetPoint()
        {
            count.Clear();
            lastHit.Clear();
        }

        internal void OnBulletHit(Player target, float dealt, Vector2 vel)
        {
            // Only the local owner counts hits, and only damaging hits on enemies while alive and
            // not nullified.
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || dealt <= 0f) return;
            int id = target.playerID;
            float now = Time.time;
            // A first hit, or a gap longer than the window (floored at 0.5 s), restarts that
            // target's count from 0.
            if (!lastHit.TryGetValue(id, out float last) || now - last > Mathf.Max(0.5f, Plugin.RatioWindow.Value)) count[id] = 0;
            lastHit[id] = now;
            count.TryGetValue(id, out int c);
            c++;
            // The threshold is clamped to 2..10. With RatioEvery 3, hits one and two are stored
            // and the third triggers, resetting the count.
            if (c < Mathf.Clamp(Plugin.RatioEvery.Value, 2, 10))
            {
                count[id] = c;
                return;
            }
            count[id] = 0;

            // The push direction is the bullet's velocity, else from shooter to target, else
            // straight up.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : (Vector2)(target.transform.position - transform.position);
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.up;
            // Bonus = dealt × (RatioBonus + RatioBonusPerCopy × extra copies), never below 0. With
            // dealt 20, bonus 0.5, 0.25 per copy and 2 extra copies, it is 20.
            float extra = dealt * Mathf.Max(0f, Plugin.RatioBonus.Value + Mathf.Max(0f, Plugin.RatioBonusPerCopy.Value) * Copies.Extra(player, "Ratio Technique"));
            HitPlayer(target, dir, extra, Mathf.Max(0f, Plugin.RatioKnockback.Value), 0.30f);
            if (JJKCards.Util.Once.First("ratio")) Plugin.Log?.LogInfo($"Ratio Technique: first 7:3 hit (+{extra:0.#} damage on player {id}).");
            RPCA_Ratio(id, dir.x, dir.y);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(RatioEffect), nameof(RPCA_Ratio), id, dir.x, dir.y);
        }

        [UnboundRPC]
        public static void RPCA_Ratio(int targetID, float dx, float dy)
        {
            Player target = Players.ById(targetID);
            // The sound plays even when the target is missing or hidden; only the visuals are
            // skipped.
            Sfx.Play("ratio", volume: 0.9f, pitch: UnityEngine.Random.Range(0.96f, 1.05f));
            if (target == null || !BodyVisibility.Visible(target)) return;

            float r = Players.Radius(target);
            Vector2 at = target.transform.position;
            Vector2 center = at + Vector2.up * (r * 0.4f);
            Fx.Slash(center, -8f, r * 5.5f, new Color(1f, 0.95f, 0.80f, 1f), 0.30f, 22);
            Fx.Slash(center, -8f, r * 7.0f, new Color(Tie.r, Tie.g, Tie.b, 0.70f), 0.35f, 21);
            Fx.Flash(center, r * 4f, new Color(1f, 0.85f, 0.45f, 0.75f), 0.15f);
            Fx.Sparks(center, new Vector2(dx, dy), 90f, 10, 5f, 13f, Tie, 0.30f, 0.13f);
            FxPopup.Show(at + Vector2.up * (r + 0.9f), "txt_ratio", 1.8f, new Color(1f, 0.88f, 0.5f, 1f), 0.9f, 0.7f);
            GamefeelManager.GameFeel(new Vector2(dx, dy) * 1.2f);
        }
    }
}
