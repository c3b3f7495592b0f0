/*
 * Computes unblockable technique damage and knockback on the calling client, then applies the
 * result through an RPC handler, first locally and then on the other clients. Lock forwards a
 * timed input lock the same way. OnLine is a distance test of a player against a segment.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace JJKCards.Kits
{
    /// <summary>Shared unblockable technique damage. Heavenly Restriction resistance and the
    /// domain technique scaling apply; damage and knockback are then sent to every client with
    /// the owner credited as the dealer.</summary>
    internal static class MangaHit
    {
        /// <param name="by">The technique dealing the hit; its Owner is credited.</param>
        internal static void Unblockable(Technique by, Player target, Vector2 dir, float damage, float force)
        {
            if (by == null || target == null || target.data == null || target.data.dead) return;
            // A zero direction becomes straight up, so the normalised vectors below stay valid.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;

            // Heavenly Restriction resists technique damage and knockback.
            if (HeavenlyRestrictionEffect.Has(target))
            {
                damage *= HeavenlyRestrictionEffect.TechniqueResistFactor(target);
                // For example, a knockback resist of 0.4 leaves 60% of the force; values outside
                // 0..1 are clamped.
                force *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            }

            float scale = DomainCounters.TechniqueScale(target);
            // A scale of zero or less cancels the hit entirely, and nothing is sent.
            if (scale <= 0f) return;
            damage *= scale;
            // The damage travels as the length of the impact vector, which the receiver passes on
            // as a damage vector.
            Vector2 impact = dir.normalized * Mathf.Max(0f, damage);
            Vector2 knock = dir.normalized * Mathf.Max(0f, force);
            // Without an owner the dealer ID is -1.
            int dealerId = by.Owner != null ? by.Owner.playerID : -1;

            RPCA_MangaHit(target.playerID, dealerId, impact.x, impact.y, knock.x, knock.y);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MangaHit), nameof(RPCA_MangaHit),
                target.playerID, dealerId, impact.x, impact.y, knock.x, knock.y);
        }

        [UnboundRPC]
        public static void RPCA_MangaHit(int targetID, int dealerID, float dx, float dy, float fx, float fy)
        {
            Player target = Players.ById(targetID);
            if (target == null || target.data == null || target.data.dead) return;
            HealthHandler health = target.data.healthHandler;
            if (health == null) return;
            try
            {
                Vector2 impact = new Vector2(dx, dy);
                // Zero vectors are skipped, so a hit with only knockback or only damage applies
                // just that part.
                if (impact.sqrMagnitude > 0f)
                    ((Damagable)health).TakeDamage(impact, target.transform.position, null, Players.ById(dealerID), true, true);

                Vector2 knock = new Vector2(fx, fy);
                // Knockback is skipped if the damage just killed the target.
                if (knock.sqrMagnitude > 0f && !target.data.dead)
                    health.TakeForce(knock, ForceMode2D.Impulse, false, true, 0.30f);
            }
            catch (System.Exception ex)
            {
                // Failures are swallowed and warned about once, so a bad hit doesn't break the RPC
                // handler.
                if (Once.First("mangahitwarn")) Plugin.Log?.LogWarning($"Unblockable technique hit failed: {ex.Message}");
            }
        }

        /// <summary>Locks the target's input for a short, clamped time on every client.</summary>
        internal static void Lock(Player target, string reason, float seconds)
        {
            // Locks of 0.01 s or less are dropped here. The receiver clamps the rest to between
            // 0.02 and 3 seconds, and an empty reason becomes "manga".
            if (target == null || seconds <= 0.01f) return;
            RPCA_MangaLock(target.playerID, reason, seconds);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MangaHit), nameof(RPCA_MangaLock),
                target.playerID, reason, seconds);
        }

        [UnboundRPC]
        public static void RPCA_MangaLock(int targetID, string reason, float seconds)
        {
            Player target = Players.ById(targetID);
            if (target == null || target.data == null || target.data.dead) return;
            InputLock.Set(target, string.IsNullOrEmpty(reason) ? "manga" : reason, Mathf.Clamp(seconds, 0.02f, 3f));
        }

        internal static bool OnLine(Player p, Vector2 a, Vector2 b, float width)
        {
            // For example, a width of 1 and a radius of 0.66 give a threshold of 0.5 + 0.231 =
            // 0.731.
            return Bullets.DistanceToSegment(p.transform.position, a, b) <= width * 0.5f + Players.Radius(p) * 0.35f;
        }
    }
}
