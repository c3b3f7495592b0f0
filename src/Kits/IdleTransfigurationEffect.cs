/*
 * Adds one soul stack for the shooter on the target for each bullet hit. Once the stack count
 * reaches a clamped threshold, it clears the stacks and deals a heavy hit along the shot. The
 * resulting mark is applied locally and then sent to the other clients. SoulWarpFx is a per-player
 * component that wobbles the player's "Art" child with a fading stretch. Showing it again extends
 * its life, and the original scale is put back when it goes away.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;
using UnboundLib;

namespace JJKCards.Kits
{
    /// <summary>Idle Transfiguration: each hit adds a soul stack on the target. When the stacks
    /// reach the threshold they clear and the soul detonates for heavy damage along the shot.
    /// The mark is networked.</summary>
    public class IdleTransfigurationEffect : Technique, IBulletHit
    {
        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            if (Nullified) return;

            // A configured value of 1 becomes 2 and 12 becomes 8, so a burst never happens on the
            // first touch.
            int threshold = Mathf.Clamp(Plugin.TransfigureStacks.Value, 2, 8);
            // The returned count is the stack total after this hit and is compared with the
            // threshold directly.
            int count = SoulStacks.Add(player, target, 1);
            bool burst = count >= threshold;
            // Only a burst carries daze, and a negative configured value becomes 0.
            float daze = burst ? Mathf.Max(0f, Plugin.TransfigureDaze.Value) : 0f;

            if (burst)
            {
                // Stacks are cleared before the damage, so the next hit counts from zero again.
                SoulStacks.Clear(player, target);
                // The N-th touch detonates the contained soul.
                float dmg = Mathf.Max(0f, Plugin.TransfigureDamage.Value)
                          + Mathf.Max(0f, Plugin.TransfigureDamagePerCopy.Value) * Copies.Extra(player, "Idle Transfiguration");
                // A shot moving slower than 0.1 units per second has no usable heading. It falls
                // back to the offset from this object to the target, which is passed without
                // normalising.
                Vector2 d = vel.sqrMagnitude > 0.01f ? vel.normalized : (Vector2)(target.transform.position - transform.position);
                HitPlayer(target, d, dmg, 700f, 0.30f);
                if (Once.First("transfigure")) Plugin.Log?.LogInfo($"Idle Transfiguration: first transfiguration (player {target.playerID}, {dmg:0.#} damage).");
            }
            // The local call comes first so the shooting client shows the mark too. On a burst the
            // count sent is the pre-clear total, for example 4 of 4.
            SoulStacks.RPCA_SoulMark(target.playerID, count, threshold, burst, daze);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(SoulStacks), nameof(SoulStacks.RPCA_SoulMark),
                target.playerID, count, threshold, burst, daze);
        }
    }

    /// <summary>Building soul mark: a wobbling stretch of the "Art" child.</summary>
    public class SoulWarpFx : MonoBehaviour
    {
        private Player target;
        private Transform art;
        private Vector3 baseScale;
        private float age;
        private float life;

        internal static void Show(Player p, float seconds)
        {
            if (p == null) return;
            SoulWarpFx existing = p.GetComponent<SoulWarpFx>();
            // An existing effect is never shortened, only extended to end at least seconds from
            // now: age 1, life 2, seconds 3 gives life 4.
            if (existing != null) { existing.life = Mathf.Max(existing.life, existing.age + seconds); return; }
            SoulWarpFx fx = p.gameObject.AddComponent<SoulWarpFx>();
            fx.target = p;
            fx.life = seconds;
            fx.art = p.transform.Find("Art");
            // The scale is captured once, at creation, so repeated Show calls don't capture an
            // already warped scale.
            if (fx.art != null) fx.baseScale = fx.art.localScale;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The component also removes itself once the target is gone or dead, so it cannot
            // outlive its owner.
            if (age >= life || target == null || target.data == null || target.data.dead)
            {
                Destroy(this);
                return;
            }
            if (art == null) return;
            // t runs from 0 to 1 over the lifetime, and the 0.01 floor avoids dividing by a zero
            // life.
            float t = age / Mathf.Max(0.01f, life);
            // An alternating warp that settles over the mark's lifetime.
            float wobble = Mathf.Sin(age * 28f) * 0.28f * (1f - t);
            // Width and height move in opposite directions at a 0.8 ratio. At full strength x
            // reaches 1.28 while y drops to 0.776 of the base.
            art.localScale = new Vector3(baseScale.x * (1f + wobble), baseScale.y * (1f - wobble * 0.8f), baseScale.z);
        }

        /// <summary>
        /// The art is restored on destroy and also on disable, so a deactivated player is not left
        /// stretched.
        /// </summary>
        private void OnDestroy() { if (art != null) art.localScale = baseScale; }
        private void OnDisable() { if (art != null) art.localScale = baseScale; }
    }
}
