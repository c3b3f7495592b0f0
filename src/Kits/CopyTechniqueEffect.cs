/*
 * Counts bullet hits on each target and, on every CopyEvery-th hit, casts a Cursed Speech that
 * alternates between a blast and a "don't move" input lock. A blast applies damage plus an
 * upward-tilted launch. The hitting client applies these itself, then runs RPCA_Speech locally
 * and, when networked, on the other clients, so every machine applies the lock, sound and visuals.
 * The per-target counters and the alternation flag live on this component instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace JJKCards.Kits
{
    public class CopyTechniqueEffect : Core.Technique, IBulletHit
    {
        /// <summary>
        /// Keyed by playerID, this counts hits since the last speech on that target; entries are
        /// only reset to 0, never removed.
        /// </summary>
        private readonly Dictionary<int, int> hits = new Dictionary<int, int>();
        private bool blastNext;

        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            if (Nullified) return;
            hits.TryGetValue(target.playerID, out int n);
            n++;
            // With CopyEvery at 3, hits 1 and 2 only store the count and hit 3 casts; settings
            // below 2 or above 8 are clamped into that range.
            if (n < Mathf.Clamp(Plugin.CopyEvery.Value, 2, 8)) { hits[target.playerID] = n; return; }
            hits[target.playerID] = 0;
            // One flag serves all targets, so the alternation belongs to the caster, not the
            // victim; the first cast is "don't move" because the flag starts false.
            bool blast = blastNext; blastNext = !blastNext;

            // When the bullet velocity is near zero (squared length 0.01 or less), this falls back
            // to the caster-to-target line.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : (Vector2)(target.transform.position - transform.position).normalized;
            if (blast)
            {
                HitPlayer(target, dir, Mathf.Max(0f, Plugin.CopyBlastDamage.Value), 0f, 0.25f);
                Core.Launch.Send(target, (dir + Vector2.up * 0.4f).normalized * Plugin.CopyBlastSpeed.Value, inputLock: 0.5f);
            }
            // A blast sends no lock here because Launch.Send already applies its own input lock.
            float lockSeconds = blast ? 0f : Mathf.Max(0f, Plugin.CopyLock.Value);
            RPCA_Speech(target.playerID, blast, lockSeconds);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(CopyTechniqueEffect), nameof(RPCA_Speech), target.playerID, blast, lockSeconds);
            if (JJKCards.Util.Once.First("copy"))
                Plugin.Log?.LogInfo($"Copy Technique: first Cursed Speech ({(blast ? "Blast away" : "Don't move")} on player {target.playerID}).");
        }

        [UnboundRPC]
        public static void RPCA_Speech(int targetID, bool blast, float lockSeconds)
        {
            var p = Util.Players.ById(targetID);
            if (p == null || p.data == null || p.data.dead) return;
            // Locks of 0.02 s or less are skipped.
            if (lockSeconds > 0.02f) Core.InputLock.Set(p, "speech", lockSeconds);
            Util.Sfx.Play("speech", 0.8f, blast ? 0.85f : 1f);
            // The sound has already played, so only the popup and rings depend on the target being
            // visible.
            if (!Core.BodyVisibility.Visible(p)) return;
            Vector2 pos = p.transform.position;
            Core.FxPopup.Show(pos + Vector2.up * 1.9f, blast ? "txt_blastaway" : "txt_dontmove", 4.2f, new Color(0.85f, 0.75f, 1f, 1f), 1.1f, 0.7f);
            Core.Fx.Ring(pos, 0.4f, 4.5f, new Color(0.75f, 0.6f, 1f, 0.9f), 0.3f);
            Core.Fx.Ring(pos, 0.4f, 3f, new Color(0.95f, 0.9f, 1f, 0.9f), 0.22f);
        }
    }
}
