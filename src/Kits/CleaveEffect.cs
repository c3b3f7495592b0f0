using System.Collections.Generic;
using JJKCards.Core;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Cleave: each bullet hit cuts the struck enemy for a share of their max health (never less
    /// than a configured minimum), on a per-target cooldown so rapid hits don't compound. The
    /// owner deals the damage; every client draws the slashes.
    /// </summary>
    public class CleaveEffect : Core.Technique
    {
        /// <summary>
        /// Per-target cooldown, keyed by playerID. Each entry holds the Time.time at which that
        /// target may be cleaved again.
        /// </summary>
        private readonly Dictionary<int, float> nextAllowed = new Dictionary<int, float>();

        // Owner only: called for each bullet hit.
        internal void OnBulletHit(Player target, Vector2 vel)
        {
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || !target.gameObject.activeInHierarchy) return;
            float now = Time.time;
            if (nextAllowed.TryGetValue(target.playerID, out float ready) && now < ready) return;
            // The cooldown is stamped before damage is worked out, so a hit that ends up dealing
            // nothing still starts the wait. A negative interval counts as 0, which lets every hit
            // cleave.
            nextAllowed[target.playerID] = now + Mathf.Max(0f, Plugin.CleaveInterval.Value);

            float frac = Plugin.CleavePercent.Value + Mathf.Max(0f, Plugin.CleavePercentPerCopy.Value) * Core.Copies.Extra(player, "Cleave");
            // Clamp01 caps the cut at full max health. Example: frac 0.08 on 250 max health gives
            // 20, and a minimum of 25 raises it to 25.
            float damage = Mathf.Max(Plugin.CleaveMin.Value, target.data.maxHealth * Mathf.Clamp01(frac));
            if (damage <= 0f) return;

            // A near-zero velocity has no usable direction, so the cut falls back to pointing up.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : Vector2.up;
            HitPlayer(target, dir, damage);
            if (Util.Once.First("cleave")) Plugin.Log?.LogInfo($"Cleave: first cleave ({damage:0.#} damage on player {target.playerID}).");

            // Roughly perpendicular to the bullet's path, with ±35° jitter. It is rolled once here
            // and sent, so every client draws the same angle.
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + Random.Range(-35f, 35f) + 90f;
            RPCA_Cleave(target.playerID, angle);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(CleaveEffect), nameof(RPCA_Cleave), target.playerID, angle);
        }

        [UnboundRPC]
        public static void RPCA_Cleave(int targetID, float angle)
        {
            Player target = Util.Players.ById(targetID);
            // The sound plays even when the target is missing or hidden.
            Util.Sfx.Play("slash", 0.5f, Random.Range(1.2f, 1.4f));
            if (target == null || !BodyVisibility.Visible(target)) return;
            Vector2 at = target.transform.position;
            float radius = Util.Players.Radius(target);
            Fx.Slash(at, angle, radius * 3.6f, new Color(1f, 0.95f, 0.95f, 0.95f), 0.16f, 29);
            Fx.Slash(at, angle + 8f, radius * 3.2f, new Color(0.95f, 0.15f, 0.15f, 0.9f), 0.2f, 28);
        }
    }
}
