/*
 * Triggers a timed takeover on the owner's enemy hits and heals the owner for part of the damage
 * dealt while it lasts. On the owner's client, an enemy hit while the finger is ready calls
 * RPCA_Sukuna locally and on the other clients. That call sets each copy's activeUntil and readyAt
 * and attaches the aura once. Hits during the takeover add lifesteal to pendingHeal, and Update
 * sends it through HealNet at most every 0.2 s. Registration with PointReset lets ResetPoint clear
 * the timers at the start of each point.
 */
using System.Collections.Generic;
using JJKCards.Core;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Sukuna's Finger: when the owner damages an enemy and the finger is ready, it takes over
    /// the body for a while. While it is active, a portion of the damage dealt is healed back to
    /// the owner. Each takeover starts a cooldown before it can trigger again.
    /// </summary>
    public class SukunaFingerEffect : Core.Technique, Core.IPointReset
    {
        internal static readonly Color CurseRed = new Color(0.85f, 0.06f, 0.1f, 1f);

        private float readyAt;
        private float activeUntil;
        private float pendingHeal;
        private float nextHealSend;
        private SukunaAura aura;

        /// <summary>
        /// Depends on both time and life, so a dead owner is never active, whatever the timer says.
        /// </summary>
        internal bool Active => Time.time < activeUntil && data != null && !data.dead;
        internal float DamageMult => Mathf.Max(0f, Plugin.FingerDamage.Value + Mathf.Max(0f, Plugin.FingerDamagePerCopy.Value) * Core.Copies.Extra(player, "Sukuna's Finger"));
        internal static float TakeoverSeconds => Mathf.Clamp(Plugin.FingerSeconds.Value, 0.5f, 20f);
        /// <summary>
        /// The cooldown is at least the takeover plus 0.5 s and otherwise capped at 7. For example,
        /// a 5 s takeover with a configured 10 gives 7, and an 8 s takeover gives 8.5.
        /// </summary>
        internal static float CooldownSeconds => Mathf.Max(TakeoverSeconds + 0.5f, Mathf.Min(7f, Plugin.FingerCooldown.Value));

        protected override void Awake()
        {
            base.Awake();
            Core.PointReset.Add(this);
        }

        private void OnDestroy()
        {
            Core.PointReset.Remove(this);
            if (aura != null) Destroy(aura.gameObject);
        }

        // A fresh point starts clean.
        public void ResetPoint()
        {
            readyAt = 0f;
            activeUntil = 0f;
            pendingHeal = 0f;
        }

        // Owner only: called for every bullet hit on an enemy.
        internal void OnBulletHit(Player target, float dealt)
        {
            if (!IsLocal || !IsEnemy(target) || dealt <= 0f) return;

            // The RPC runs locally first, so Active below is already true and the triggering hit
            // itself heals.
            if (!Active && Alive && !Nullified && Time.time >= readyAt)
            {
                float seconds = TakeoverSeconds;
                RPCA_Sukuna(player.playerID, seconds);
                if (Util.Players.Networked)
                    NetworkingManager.RPC_Others(typeof(SukunaFingerEffect), nameof(RPCA_Sukuna), player.playerID, seconds);
            }

            if (Active)
                pendingHeal += dealt * Mathf.Clamp01(Plugin.FingerLifesteal.Value + Mathf.Max(0f, Plugin.FingerLifestealPerCopy.Value) * Core.Copies.Extra(player, "Sukuna's Finger"));
        }

        [UnboundRPC]
        public static void RPCA_Sukuna(int playerID, float seconds)
        {
            Player p = Util.Players.ById(playerID);
            SukunaFingerEffect effect = p != null ? p.GetComponent<SukunaFingerEffect>() : null;
            // A dead or missing player leaves the timers unchanged on that client.
            if (effect == null || p.data == null || p.data.dead) return;

            effect.activeUntil = Time.time + seconds;
            effect.readyAt = Time.time + Mathf.Max(seconds + 0.5f, CooldownSeconds);

            // The aura is created once and then reused. It follows the finger's state instead of
            // being destroyed.
            if (effect.aura == null) effect.aura = SukunaAura.Attach(p, effect);
            Util.Sfx.Play("sukuna");
            if (Util.Once.First("sukuna")) Plugin.Log?.LogInfo($"Sukuna's Finger: first takeover (player {playerID}, {seconds:0.#}s).");

            if (!BodyVisibility.Visible(p)) return;
            Vector2 at = p.transform.position;
            Fx.Flash(at, 5f, new Color(0.35f, 0f, 0.02f, 0.85f), 0.35f);
            Fx.Ring(at, 0.5f, 5f, CurseRed, 0.4f);
            for (int i = 0; i < 4; i++)
                Fx.Slash(at + UnityEngine.Random.insideUnitCircle * 1.5f, UnityEngine.Random.Range(0f, 180f), UnityEngine.Random.Range(2f, 3.5f),
                    new Color(1f, 0.85f, 0.85f, 0.8f), 0.18f, 28);
            GamefeelManager.GameFeel(Vector2.up * 1.5f);
        }

        private void Update()
        {
            if (data == null) return;
            // Nullification ends the takeover at once on every client that observes it.
            if (Active && Nullified)
                activeUntil = 0f; // a cancel uproots the finger too

            if (!IsLocal || pendingHeal <= 0f || Time.time < nextHealSend) return;
            // Heals are batched. Hits within 0.2 s add into one HealNet send, and a dead owner's
            // pending heal is dropped.
            nextHealSend = Time.time + 0.2f;
            float amount = pendingHeal;
            pendingHeal = 0f;
            if (Alive) Core.HealNet.Send(player, amount);
        }
    }
}
