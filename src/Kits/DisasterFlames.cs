using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // DISASTER FLAMES. Two faces of fire:
    //   * The carrier's own rounds drag fire: every round fired trails embers.
    //   * Every struck body burns: a damage tick every interval while the flames hold.
    // Maximum: Meteor's impact and the Coffin of the Iron Mountain domain both ignite
    // through this component when the carrier holds it.
    // Igniting is networked by player id: every client shows the same blaze on the same body.
    public class DisasterFlamesEffect : Technique, IBulletSetup, IBulletHit, IPointReset
    {
        // When each burning player's flames subside.
        private readonly Dictionary<int, float> burningUntil = new Dictionary<int, float>();
        /// <summary>
        /// Scratch copy of the keys: the tick loop removes entries from burningUntil, which cannot
        /// happen while enumerating the dictionary itself.
        /// </summary>
        private readonly List<int> ids = new List<int>();
        /// <summary>
        /// Countdown to the next damage tick. It starts at zero, so the first Update with a burning
        /// body bites at once.
        /// </summary>
        private float tick;

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        private void OnDestroy()
        {
            PointReset.Remove(this);
        }

        public void ResetPoint()
        {
            // A new point starts with nobody burning. Flames never carry over between points.
            burningUntil.Clear();
        }

        // One damage bite, carrier-tunable per copy held.
        internal float TickDamage =>
            Mathf.Max(0f, Plugin.FlamesTick.Value) +
            Mathf.Max(0f, Plugin.FlamesTickPerCopy.Value) * Copies.Extra(player, "Disaster Flames");

        // --- Every round out of the barrel trails ember. ---
        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            // Guard against a second trail on the same round if setup runs for it again.
            if (bullet.GetComponent<EmberTrail>() == null)
                bullet.AddComponent<EmberTrail>();
        }

        // --- Every struck body catches. ---
        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            if (Nullified)
                return;
            Ignite(target, Plugin.FlamesSeconds.Value);
        }

        // Light up a body (the owner path; networked by player id). Igniting an already
        // burning body restarts its clock.
        internal void Ignite(Player target, float seconds)
        {
            if (target == null || seconds <= 0f)
                return;
            // Only decides the first-ignite log line. The clock below is overwritten either way.
            bool fresh = !burningUntil.ContainsKey(target.playerID);
            burningUntil[target.playerID] = Time.time + seconds;
            if (fresh && Once.First("flames"))
                Plugin.Log?.LogInfo($"Disaster Flames: first ignite (player {target.playerID}).");
            // RPC_Others skips this client, so the local call is what shows the blaze here.
            RPCA_Ignite(target.playerID, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(DisasterFlamesEffect), nameof(RPCA_Ignite), target.playerID, seconds);
        }

        // --- Every burning body takes its tick. ---
        private void Update()
        {
            // Only the local carrier's copy deals the ticks. The other clients just show fire
            // through the RPC.
            if (!IsLocal || burningUntil.Count == 0)
                return;
            tick -= TimeHandler.deltaTime;
            if (tick > 0f)
                return;
            // Adding rather than assigning keeps the cadence when a frame overshoots: interval 0.5
            // and tick at -0.02 gives 0.48. The 0.05 floor stops a zero or negative interval from
            // ticking every frame.
            tick += Mathf.Max(0.05f, Plugin.FlamesInterval.Value);
            ids.Clear();
            ids.AddRange(burningUntil.Keys);
            // Read once, so every body in this pass takes the same bite.
            float tickDamage = TickDamage;
            foreach (int id in ids)
            {
                Player p = Players.ById(id);
                // Expiry is checked before damage, so a body whose time is up takes no last tick.
                // Once nullified, every entry is dropped.
                if (p == null || p.data == null || p.data.dead || Time.time >= burningUntil[id] || Nullified)
                {
                    burningUntil.Remove(id);
                    continue;
                }
                HitPlayer(p, Vector2.up, tickDamage, 0f, 0f);
            }
        }

        [UnboundRPC]
        public static void RPCA_Ignite(int targetID, float seconds)
        {
            Player target = Players.ById(targetID);
            if (target == null || target.data == null || target.data.dead)
                return;
            BurnFx.Show(target, seconds);
        }

        internal static readonly Color Flame = new Color(1f, 0.5f, 0.12f, 1f);
    }

    // The burn on a body: flame licking up from it and a sizzle.
    // Pure presentation — the damage is the ticks above, not this.
    public class BurnFx : MonoBehaviour
    {
        private Player target;
        private float until;
        private float timer;

        internal static void Show(Player p, float seconds)
        {
            // One BurnFx per body: repeated ignites refresh it instead of stacking flames.
            BurnFx fx = p.GetComponent<BurnFx>() ?? p.gameObject.AddComponent<BurnFx>();
            fx.target = p;
            // Max keeps the longer of the two ends. A shorter re-ignite never cuts the shown
            // flames short, even though it restarts the damage clock.
            fx.until = Mathf.Max(fx.until, Time.time + seconds);
            fx.enabled = true;
            Sfx.Play("burn", 0.45f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        private void Update()
        {
            if (target == null || target.data == null || target.data.dead || Time.time >= until)
            {
                // Removed, not disabled, so the next Show starts a component whose end time is
                // zero.
                Destroy(this);
                return;
            }
            timer -= Time.deltaTime;
            // While hidden, the timer stays at or below zero, so flames resume on the first
            // visible frame.
            if (timer > 0f || !BodyVisibility.Visible(target))
                return;
            timer = 0.06f;
            float r = Players.Radius(target);
            // Flames cluster low on the body: with r = 1, x spans -0.8..0.8 and y spans -1..0.4.
            Vector2 at = (Vector2)target.transform.position + new Vector2(Random.Range(-r, r) * 0.8f, Random.Range(-r, r * 0.4f));
            Fx.Spawn(Fx.Sprite("dm_flame", 0.5f, 0.1f) ?? Visuals.GlowSprite, at, Random.Range(-12f, 12f),
                     r * 0.9f, r * 0.3f, new Color(1f, Random.Range(0.4f, 0.75f), 0.12f, 0.9f), 0.32f, 27);
        }
    }
}
