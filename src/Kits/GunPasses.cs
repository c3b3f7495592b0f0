/*
 * Static gun hooks for four card effects. Setup gives a newly fired bullet a CurveBullet when its
 * owner carries BlueEffect, the turn setting is positive and the owner is not nullified. Hit runs
 * three independent checks on each bullet hit, in order: Nue lightning, Inverted Spear nullify,
 * and the Lucky Streak bonus hit. Each effect resolves its gameplay on the calling client, then
 * calls its RPC method locally and, when networked, on the other clients, so all of them show the
 * same sound and visuals. SpearNext is the only shared state, and ClearAll empties it.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Shared gun-side hooks: owned bullets bending (Blue), lightning hits (Nue), nullifying bullets (Inverted Spear), lucky hits (Lucky Streak).</summary>
    internal static class GunPasses
    {
        /// <summary>
        /// Per shooter-target cooldown for the Spear nullify, keyed as ownerID * 64 + targetID,
        /// holding the Time.time when that pair may nullify again. For example, owner 2 and target
        /// 5 give key 133.
        /// </summary>
        private static readonly Dictionary<long, float> SpearNext = new Dictionary<long, float>();

        /// <summary>Owned bullets curve (Blue); the owner's copy logs the first curving bullet.</summary>
        internal static void Setup(Player owner, GameObject bullet, bool ownerCopy)
        {
            if (owner.GetComponent<BlueEffect>() != null && Plugin.BlueCurveTurn.Value > 0f && !Nullify.IsNullified(owner))
            {
                // Reuses a CurveBullet already on the bullet instead of adding a second one.
                CurveBullet curve = bullet.GetComponent<CurveBullet>() ?? bullet.AddComponent<CurveBullet>();
                curve.Setup(owner, Plugin.BlueCurveTurn.Value, Plugin.BlueCurveCone.Value, Plugin.BlueCurveRange.Value, false);
                // Only the owner's copy reaches the log, and only when Once.First returns true for
                // this key.
                if (ownerCopy && Once.First("bluecurve")) Plugin.Log?.LogInfo("Blue: first curving bullet.");
            }
        }

        /// <summary>On a bullet hit: a Nue shooter may strike the target with lightning that damages and locks input; Inverted Spear's bullets nullify (per-pair cooldown); a Lucky Streak shooter may land a bonus hit.</summary>
        internal static void Hit(Player owner, Player target, float dealt, Vector2 vel)
        {
            // The chance is clamped to 0..1, so a setting of 0.3 fires on about 30% of hits, and
            // values above 1 fire on every hit.
            if (owner.GetComponent<NueMarker>() != null && !Nullify.IsNullified(owner)
                && UnityEngine.Random.value < Mathf.Clamp01(Plugin.NueShockChance.Value))
            {
                Technique tech = TenShadowsEffect.TechOf(owner);
                if (tech != null)
                {
                    // Damage is floored at zero, so a negative setting deals nothing rather than a
                    // negative amount.
                    tech.HitPlayer(target, Vector2.down, Mathf.Max(0f, Plugin.NueShockDamage.Value), 0f, 0.25f);   // shock chip
                    float locked = Mathf.Max(0f, Plugin.NueShockLock.Value);
                    // Called directly for this client, then sent to the others, so every client
                    // applies the input lock and draws the bolt.
                    RPCA_NueBolt(target.playerID, locked);
                    if (Players.Networked) NetworkingManager.RPC_Others(typeof(GunPasses), nameof(RPCA_NueBolt), target.playerID, locked);
                    if (Once.First("nuebolt")) Plugin.Log?.LogInfo($"Nue: first lightning bullet (player {target.playerID}).");
                }
            }
            if (owner.GetComponent<SpearEffect>() != null)
            {
                long pair = owner.playerID * 64L + target.playerID;
                // A pair with no entry always passes. Otherwise it waits until the stored time:
                // with a 1.5 s setting and a hit at t = 10, the next nullify is allowed at t =
                // 11.5. The cooldown is never under 0.2 s.
                if (!SpearNext.TryGetValue(pair, out float ready) || Time.time >= ready)
                {
                    SpearNext[pair] = Time.time + Mathf.Max(0.2f, Plugin.SpearBulletCooldown.Value);
                    Nullify.ApplyNetworked(target, Mathf.Max(0f, Plugin.SpearBulletNullify.Value));
                    if (Once.First("spearbullet")) Plugin.Log?.LogInfo($"Inverted Spear: first nullifying bullet (player {target.playerID}).");
                }
            }
            // Requires positive dealt damage because the bonus is a multiple of it. For example,
            // 40 dealt with a bonus of 0.5 adds a 20-damage hit.
            if (owner.GetComponent<LuckyStreakMarker>() != null && dealt > 0f && UnityEngine.Random.value < Mathf.Clamp01(Plugin.LuckyHitChance.Value))
            {
                MiracleEffect miracle = owner.GetComponent<MiracleEffect>();
                if (miracle != null)
                {
                    miracle.HitPlayer(target, vel, dealt * Mathf.Max(0f, Plugin.LuckyHitBonus.Value), 300f, 0.2f);
                    RPCA_LuckyHit(target.playerID);
                    if (Players.Networked) NetworkingManager.RPC_Others(typeof(GunPasses), nameof(RPCA_LuckyHit), target.playerID);
                    if (Once.First("luckyhit")) Plugin.Log?.LogInfo($"Lucky Streak: first lucky hit (player {target.playerID}).");
                }
            }
        }

        /// <summary>
        /// Forgets every Spear cooldown, so each pair can nullify again on its next hit.
        /// </summary>
        internal static void ClearAll()
        {
            SpearNext.Clear();
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_NueBolt(int targetID, float lockSeconds)
        {
            Player target = Players.ById(targetID);
            if (target == null || target.data == null || target.data.dead) return;
            // Locks smaller than 0.02 s are skipped, so a zero lock setting still plays the sound
            // and bolt.
            if (lockSeconds > 0.02f) InputLock.Set(target, "nuebolt", lockSeconds);
            Sfx.Play("nue", 0.5f, 1.3f);
            // The sound plays even for a hidden body; only the drawn effects are skipped.
            if (!BodyVisibility.Visible(target)) return;
            Vector2 at = target.transform.position;
            // The bolt starts 7 units above the target, shifted up to 1.5 units sideways, and ends
            // on the target.
            Fx.Lightning(at + new Vector2(UnityEngine.Random.Range(-1.5f, 1.5f), 7f), at, 8, 0.8f, 0.09f, TenShadowsEffect.NueBlue, Color.white, 0.25f);
            Fx.Flash(at, 2.5f, new Color(0.8f, 0.9f, 1f, 0.9f), 0.15f);
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_LuckyHit(int targetID)
        {
            Player target = Players.ById(targetID);
            // Runs on each client. It stops for a missing or dead target, plays the sound, then
            // draws visuals only if the body is visible.
            if (target == null || target.data == null || target.data.dead) return;
            Sfx.Play("miracle", 0.5f, 1.4f);
            if (!BodyVisibility.Visible(target)) return;
            Vector2 at = target.transform.position;
            // Five gold stars are scattered within 1.2 units of the target, and the popup sits 1.6
            // units above it.
            for (int k = 0; k < 5; k++) Fx.Star(at + UnityEngine.Random.insideUnitCircle * 1.2f, 0.9f, new Color(1f, 0.85f, 0.35f, 1f), 0.4f);
            FxPopup.Show(at + Vector2.up * 1.6f, "txt_lucky", 2.6f, new Color(1f, 0.85f, 0.4f, 1f), 0.9f, 0.7f, 0f);
        }
    }
}
