/*
 * Gives a player an empowered shot that cuts its target, and extra bullet damage against players
 * this same player has sentenced to death through DeathPenalty. Each path first applies damage
 * locally through HitPlayer. It then runs the cut visuals locally and sends the same RPC to every
 * other client, so each client plays the cut once.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Executioner's Sword: an empowered shot that cuts the target,
    ///      for double damage on a player its owner has sentenced to death.
    ///      While a Deadly Sentencing death penalty pends, gunfire cuts the
    ///      condemned for bullet damage x the penalty bonus.</summary>
    public class ExecutionerSwordEffect : EmpoweredShot, IBulletHit
    {
        protected override float Recharge { get { return Plugin.SwordRecharge.Value; } }

        protected override Color GlowColor { get { return new Color(0.9f, 0.92f, 1f, 1f); } }

        protected override int ShotKind { get { return 2; } }

        internal override void OnEmpoweredHit(Player target, Vector2 point, Vector2 vel)
        {
            if (target == null)
            {
                return;
            }
            // Damage is never negative, and it doubles only while DeathPenalty confirms this owner
            // as the judge and the sentence has not expired. For example, a SwordDamage of 30
            // becomes 60 on the condemned.
            float dmg = Mathf.Max(0f, Plugin.SwordDamage.Value)
                        * (DeathPenalty.Is(player, target) ? 2f : 1f);
            // If the shot has almost no velocity (speed of 0.1 or less), the hit pushes straight
            // down.
            Vector2 along = vel.sqrMagnitude > 0.01f ? vel.normalized : Vector2.down;
            HitPlayer(target, along, dmg, 1200f, 0.4f);
            RPCA_SwordCut(target.playerID);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(ExecutionerSwordEffect), nameof(RPCA_SwordCut), target.playerID);
            }
            // The info log is written only when Once.First reports the first use of the
            // "executioner" key.
            if (Once.First("executioner"))
            {
                Plugin.Log?.LogInfo("Executioner's Sword: first sword hit (" + dmg.ToString("0.#")
                                    + " damage on player " + target.playerID + ").");
            }
        }

        /// <summary>Gunfire on a condemned man is a clean cut: bullet
        ///      damage scaled by the penalty bonus, split visual.</summary>
        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            // Only bullets that actually dealt damage, fired at a player this owner has sentenced
            // and whose sentence is still running, get the bonus.
            if (!DeathPenalty.Is(player, target) || dealt <= 0f)
            {
                return;
            }
            // A separate hit of dealt times the bonus, never negative. For example, 20 bullet
            // damage with a bonus of 0.5 adds a 10-damage hit with lighter knockback than the
            // sword.
            HitPlayer(target, vel, dealt * Mathf.Max(0f, Plugin.TrialDeathBonus.Value), 300f, 0.2f);
            RPCA_SwordCut(target.playerID);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(ExecutionerSwordEffect), nameof(RPCA_SwordCut), target.playerID);
            }
        }

        [UnboundRPC]
        public static void RPCA_SwordCut(int targetID)
        {
            // Runs on every client that receives it, and skips targets that are unknown or already
            // dead.
            Player p = Players.ById(targetID);
            if (p == null || p.data == null || p.data.dead)
            {
                return;
            }
            // The slash sound plays even when the target's body is hidden, but the sprites only
            // spawn when it is visible.
            Sfx.Play("slash", 0.9f, 0.7f);
            if (!BodyVisibility.Visible(p))
            {
                return;
            }
            Vector2 point = p.transform.position;
            Fx.Spawn(Fx.Sprite("dm_sword", 0.5f, 0.1f) ?? Fx.SlashSprite, point + Vector2.up * 1.2f,
                160f, 2.6f, 3.2f, new Color(0.95f, 0.95f, 1f, 0.95f), 0.25f, 29);
            Fx.Slash(point, -60f, 5f, new Color(1f, 1f, 1f, 0.95f), 0.2f, 29);
            Fx.Sparks(point, Vector2.down, 120f, 10, 4f, 11f, new Color(1f, 0.9f, 0.6f, 0.9f), 0.35f, 0.12f);
        }
    }
}
