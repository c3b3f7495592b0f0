/*
 * Implements Divergent Fist and Black Flash for one player. Each enemy hit passed to OnBulletHit
 * may trigger a Black Flash, a bonus hit scaled from that hit whose chance grows with a streak. It
 * also queues an Echo, a delayed second impact worth a fraction of the hit. Update fires echoes
 * that are due through Impact, which rechecks the caster and target and cancels the echo if the
 * target is blocking. Damage is applied only on the owning client; the RPCA_ methods carry sound,
 * screen shake and effects, first locally and then on the other clients. A static registry lets
 * ResetAll clear every instance's queue and streak.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using TMPro;

namespace JJKCards.Kits
{
    public class DivergentEffect : Core.Technique
    {
        /// <summary>
        /// Awake adds each instance and OnDestroy removes it, so ResetAll can reach every live one;
        /// the loop skips entries that compare equal to null.
        /// </summary>
        private static readonly List<DivergentEffect> All = new List<DivergentEffect>();
        private readonly List<Echo> pending = new List<Echo>(16);

        protected override void Awake() { base.Awake(); All.Add(this); }
        private void OnDestroy() { All.Remove(this); }
        /// <summary>
        /// Disabling drops queued echoes so they don't land after the component is re-enabled.
        /// </summary>
        private void OnDisable() { pending.Clear(); }
        internal static void ResetAll()
        {
            foreach (var d in All)
            {
                if (d == null) continue;
                d.pending.Clear();
                d.flashBonus = 0f;
            }
        }

        // Black Flash
        internal bool HasBlackFlash => GetComponent<BlackFlashMarker>() != null;
        /// <summary>
        /// Streak bonus added on top of the base chance. It rises with each flash and with
        /// AddFlashStreak, is capped at 1, and is zeroed only by ResetAll.
        /// </summary>
        private float flashBonus;
        /// <summary>
        /// The chance is min(cap, clamp01(base) + streak). Both base and cap grow with extra Black
        /// Flash copies, and base gains RFChanceBonus when a ResonantFlashEffect is present. For
        /// example, base 0.1 with streak 0.3 and cap 0.25 gives 0.25.
        /// </summary>
        internal float FlashChance
        {
            get
            {
                int n = Core.Copies.Extra(player, "Black Flash");
                float max = Mathf.Clamp01(Plugin.BlackFlashMaxChance.Value + Mathf.Max(0f, Plugin.BlackFlashMaxPerCopy.Value) * n);
                float baseChance = Plugin.BlackFlashChance.Value + Mathf.Max(0f, Plugin.BlackFlashChancePerCopy.Value) * n + (GetComponent<ResonantFlashEffect>() != null ? Mathf.Max(0f, Plugin.RFChanceBonus.Value) : 0f);
                return Mathf.Min(max, Mathf.Clamp01(baseChance) + flashBonus);
            }
        }

        /// <summary>
        /// Only the owning client rolls and queues, and a flash does not stop an echo from also
        /// being queued for the same hit.
        /// </summary>
        internal void OnBulletHit(Player target, float hitDamage, Vector2 dir)
        {
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || hitDamage <= 0f) return;
            // Black Flash decides per hit whether this one lands as the brutal clap
            if (HasBlackFlash && UnityEngine.Random.value < FlashChance)
                BlackFlash(target, hitDamage, dir);
            // At most 64 echoes wait at once; a hit while the queue is full gets no echo, though
            // its Black Flash roll has already happened.
            if (pending.Count >= 64) return;
            // Echo damage is hitDamage × (DivergentFraction + per-copy fraction × extra Divergent
            // Fist copies), due DivergentDelay seconds later. For example, 20 damage with fraction
            // 0.3 and one extra copy at 0.1 gives 8.
            pending.Add(new Echo { Target = target, At = Time.time + Mathf.Max(0f, Plugin.DivergentDelay.Value), Damage = hitDamage * Mathf.Max(0f, Plugin.DivergentFraction.Value + Mathf.Max(0f, Plugin.DivergentFractionPerCopy.Value) * Core.Copies.Extra(player, "Divergent Fist")) });
        }

        // Raise the streak toward the next Black Flash
        internal void AddFlashStreak()
        {
            // Uses the same step a flash adds, and does nothing without the Black Flash marker.
            if (HasBlackFlash) flashBonus = Mathf.Min(1f, flashBonus + Mathf.Max(0f, Plugin.BlackFlashStep.Value));
        }

        private void Update()
        {
            if (pending.Count == 0) return;
            float now = Time.time;
            // Walks backwards so RemoveAt doesn't shift entries that haven't been visited yet.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var e = pending[i];
                if (now < e.At) continue;
                // The echo is removed before Impact, so it is consumed even when Impact returns
                // early.
                pending.RemoveAt(i);
                Impact(e.Target, e.Damage);
            }
        }

        private void Impact(Player target, float damage)
        {
            // Everything is rechecked at fire time, because the caster or target may have changed
            // state since the hit was queued.
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || !target.gameObject.activeInHierarchy || damage <= 0f) return;
            // A blocking target cancels the echo outright; it is not retried.
            if (target.data.block != null && target.data.block.IsBlocking()) return;
            Vector2 d = (Vector2)target.transform.position - (Vector2)transform.position;
            // Overlapping players fall back to straight up, and the knockback is then tilted
            // upward by 0.35 before normalizing.
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector2.up;
            Vector2 kb = (d + Vector2.up * 0.35f).normalized;
            HitPlayer(target, kb, damage, Mathf.Max(0f, Plugin.DivergentKnockback.Value), 0.3f);
            if (JJKCards.Util.Once.First("divergent"))
                Plugin.Log?.LogInfo($"Divergent Fist: first delayed impact ({damage:0.#} damage on player {target.playerID}).");
            // Play the hit locally too (RPC_Others skips the sender)
            RPCA_Divergent(target.playerID, kb.x, kb.y);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(DivergentEffect), nameof(RPCA_Divergent), target.playerID, kb.x, kb.y);
        }

        // The Black Flash itself: a brutal second clap layered on the hit,
        // a screen-shaking blood-red + black pulse, and a streak step.
        private void BlackFlash(Player target, float hitDamage, Vector2 dir)
        {
            // A near-zero bullet direction falls back to the caster-to-target line, and if that is
            // also near zero, to straight up.
            if (dir.sqrMagnitude < 0.01f) dir = (Vector2)target.transform.position - (Vector2)transform.position;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.up;
            // The bonus is a multiple of the triggering hit and is dealt in addition to it.
            float dmg = hitDamage * Mathf.Max(0f, Plugin.BlackFlashBonus.Value);
            HitPlayer(target, dir, dmg, Mathf.Max(0f, Plugin.BlackFlashKnockback.Value), 0.35f);
            // Each flash raises the streak, so the next flash becomes likelier until the cap is
            // reached.
            flashBonus = Mathf.Min(1f, flashBonus + Mathf.Max(0f, Plugin.BlackFlashStep.Value));
            if (JJKCards.Util.Once.First("blackflash"))
                Plugin.Log?.LogInfo($"Black Flash: first flash (+{dmg:0.#} damage, chance now {FlashChance * 100f:0}%).");
            // Resonant Flash reacts to the flash along this impact line
            var rf = GetComponent<ResonantFlashEffect>();
            if (rf != null) rf.OnBlackFlash(target, dir);
            Vector2 p = (Vector2)target.transform.position;
            // The hit point is also sent so that receivers which can't resolve the target still
            // draw at the impact.
            RPCA_BlackFlash(target.playerID, p.x, p.y, dir.x, dir.y);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(DivergentEffect), nameof(RPCA_BlackFlash), target.playerID, p.x, p.y, dir.x, dir.y);
        }

        [UnboundRPC]
        public static void RPCA_Divergent(int targetID, float dx, float dy)
        {
            var t = Util.Players.ById(targetID);
            // The sound plays before the target check, so hidden hits are still heard.
            Util.Sfx.Play("divergent", 0.8f, UnityEngine.Random.Range(0.95f, 1.08f));
            if (t == null || !Core.BodyVisibility.Visible(t)) return;
            Vector2 p = t.transform.position;
            Vector2 d = new Vector2(dx, dy);
            float r = Util.Players.Radius(t);
            Core.Fx.Flash(p, r * 3.2f, new Color(0.55f, 0.75f, 1f, 0.85f), 0.16f);
            Core.Fx.Ring(p, r * 0.6f, r * 4.2f, CursedBlue, 0.3f);
            Core.Fx.Ring(p, r * 1.8f, r * 0.4f, new Color(0.8f, 0.9f, 1f, 0.8f), 0.18f);
            Core.Fx.Sparks(p, d, 70f, 7, 5f, 12f, CursedBlue, 0.3f, 0.12f);
            GamefeelManager.GameFeel(d * 0.6f);
        }

        [UnboundRPC]
        public static void RPCA_BlackFlash(int targetID, float x, float y, float dx, float dy)
        {
            Util.Sfx.Play("blackflash", 1f, UnityEngine.Random.Range(0.95f, 1.05f));
            Vector2 d = new Vector2(dx, dy);
            GamefeelManager.GameFeel(d * 3f); // everyone feels the slam, seen or not
            // An unseen victim gets no visual; a seen one draws at their current position (or the sent point if unknown).
            var target = Util.Players.ById(targetID);
            if (target != null && !Core.BodyVisibility.Visible(target)) return;
            Vector2 p = target != null ? (Vector2)target.transform.position : new Vector2(x, y);
            var red = new Color(FlashRed.r, FlashRed.g, FlashRed.b, 0.9f);
            var black = new Color(0.02f, 0f, 0.01f, 1f);
            Core.Fx.Flash(p, 5.5f, new Color(1f, 0.15f, 0.15f, 0.8f), 0.2f);
            Core.Fx.Flash(p, 2.4f, new Color(0f, 0f, 0f, 0.9f), 0.25f);
            Core.Fx.Ring(p, 0.5f, 6f, red, 0.3f);
            float ang = Mathf.Atan2(d.y, d.x);
            // Six bolts fan around the hit direction at offsets of (i − 2.5) × 0.55 rad, from
            // −1.375 to +1.375, each with ±0.2 jitter.
            for (int i = 0; i < 6; i++)
            {
                float a = ang + (i - 2.5f) * 0.55f + UnityEngine.Random.Range(-0.2f, 0.2f);
                float len = UnityEngine.Random.Range(2.5f, 5f);
                var to = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len;
                Core.Fx.Lightning(p, to, 6, 0.55f, 0.13f, red, black, 0.28f);
            }
            Core.Fx.Sparks(p, d, 140f, 10, 6f, 16f, red, 0.35f, 0.14f);
            // Black sparks are thrown opposite the impact direction.
            Core.Fx.Sparks(p, -d, 120f, 6, 3f, 9f, black, 0.35f, 0.16f);
        }

        internal static readonly Color CursedBlue = new Color(0.35f, 0.6f, 1f, 1f);
        internal static readonly Color FlashRed = new Color(0.95f, 0.07f, 0.1f, 1f);

        /// <summary>
        /// A queued delayed hit: its target, the Time.time at which it is due, and its damage.
        /// </summary>
        private struct Echo { public Player Target; public float At, Damage; }
    }

    // Black Flash marker: an identity tag; the system itself lives in DivergentEffect.
    public class BlackFlashMarker : MonoBehaviour { }
}
