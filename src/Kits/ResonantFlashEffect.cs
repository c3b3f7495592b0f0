/*
 * A Black Flash from the owner's live, un-nullified client against an active enemy drives up to
 * six extra nails through the owner's StrawDollEffect. It then counts all of that owner's nails in
 * the victim. The count scales damage and knockback, both reduced for a Heavenly Restriction
 * victim, and the result goes to every client as StrawDollEffect.RPCA_NailBlast.
 * RPCA_ResonantFlash then runs on every client to detonate those nails, drawing rings and
 * lightning where the victim is visible.
 */
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Resonant Flash: a Black Flash drives a few extra nails into the struck enemy, then
    /// detonates every nail the owner has lodged in them. Damage and knockback scale with
    /// the number of nails; a Heavenly Restriction victim resists both.
    /// </summary>
    public class ResonantFlashEffect : Core.Technique
    {
        internal void OnBlackFlash(Player target, Vector2 dir)
        {
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || !target.gameObject.activeInHierarchy) return;
            StrawDollEffect strawDoll = GetComponent<StrawDollEffect>();
            // Nails are driven through StrawDollEffect, so without it there is nothing to add or
            // detonate and nothing happens.
            if (strawDoll == null) return;

            // A near-zero direction falls back to straight right, so the nails and the blast still
            // have a heading.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.right;
            int count = Mathf.Clamp(Plugin.RFNails.Value, 0, 6);

            Vector2 center = target.transform.position;
            float bodyR = Players.Radius(target);
            for (int i = 0; i < count; i++)
            {
                Vector2 source = center + UnityEngine.Random.insideUnitCircle * bodyR * 0.6f;
                strawDoll.OnBulletHit(target, source, dir * 20f);
            }

            int nails = NailHost.Count(target, player.playerID);
            if (nails <= 0) return;
            bool resonance = strawDoll.HasResonance;
            // Worked example: NailDamage 10, RFMultiplier 1.5 and 4 nails give 10 * 1.5 * 4 = 60
            // damage. Knockback is likewise HairpinKnockback times the nail count.
            float dealt = strawDoll.NailDamage(resonance) * Mathf.Max(0f, Plugin.RFMultiplier.Value) * nails;
            float knock = Mathf.Max(0f, Plugin.HairpinKnockback.Value) * nails;
            if (HeavenlyRestrictionEffect.Has(target))
            {
                dealt *= HeavenlyRestrictionEffect.TechniqueResistFactor(target);
                knock *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            }
            // Adding 0.4 of up before normalizing tilts the blast upward, and the hit and the
            // shove share that direction.
            Vector2 outDir = (dir + Vector2.up * 0.4f).normalized;
            Vector2 hit = outDir * dealt;
            Vector2 shove = outDir * knock;

            StrawDollEffect.RPCA_NailBlast(target.playerID, player.playerID, hit.x, hit.y, shove.x, shove.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(StrawDollEffect), nameof(StrawDollEffect.RPCA_NailBlast),
                    target.playerID, player.playerID, hit.x, hit.y, shove.x, shove.y);

            if (Util.Once.First("resonantflash"))
                Plugin.Log?.LogInfo($"Resonant Flash: first resonance ({nails} nail(s), {dealt:0.#} damage on player {target.playerID}).");

            RPCA_ResonantFlash(player.playerID, target.playerID, resonance);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(ResonantFlashEffect), nameof(RPCA_ResonantFlash),
                    player.playerID, target.playerID, resonance);
        }

        /// <summary>Every client detonates the shooter's nails in the victim and, if the
        /// victim is visible, shows the burst.</summary>
        [UnboundRPC]
        public static void RPCA_ResonantFlash(int shooterID, int targetID, bool resonance)
        {
            Player victim = Players.ById(targetID);
            Sfx.Play("hairpin", volume: 1f, pitch: 0.8f);   // slower and darker than Hairpin's own (1.2)

            // Detonation comes before the visibility check, so clients that can't see the victim
            // still detonate the shooter's nails.
            NailHost.DetonateShooterOn(victim, shooterID, true);

            if (victim == null || !Core.BodyVisibility.Visible(victim)) return;

            Vector2 c = victim.transform.position;
            float r = Players.Radius(victim);
            Color pink = StrawDollEffect.NailPink;
            Color red = DivergentEffect.FlashRed;
            Core.Fx.Ring(c, r, r * 6f, new Color(pink.r, pink.g, pink.b, 0.9f), 0.35f);
            Core.Fx.Ring(c, r * 5f, r * 0.6f, new Color(red.r, red.g, red.b, 0.85f), 0.3f);
            Core.Fx.Ring(c, r * 0.8f, r * 4f, new Color(0.03f, 0f, 0.02f, 0.9f), 0.3f);
            for (int i = 0; i < 5; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Core.Fx.Lightning(c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(1.5f, 3f),
                    4, 0.4f, 0.09f, new Color(pink.r, pink.g, pink.b, 0.9f), new Color(0.02f, 0f, 0.01f, 1f), 0.25f);
            }
        }
    }
}
