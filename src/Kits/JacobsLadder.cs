/*
 * JacobsLadderEffect listens to its player's block. On a block on the owning client, it queues a
 * Column at each enemy within range and broadcasts RPCA_Ladder, so every client shows a LadderFx
 * warning that lasts for the delay. Update on the owning client strikes each column once its time
 * arrives. A strike damages enemies inside a fixed box, nullifies those with an active technique,
 * and broadcasts RPCA_LadderStrike for the beam and bullet erasure. ResetPoint, OnDisable and the
 * cooldown keep columns from carrying over between points.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>On each block, every enemy within range is marked by a descending light column that lands after a delay: unblockable damage, plus a nullify on targets whose technique is active. Cooldown only starts when at least one enemy was marked.</summary>
    public class JacobsLadderEffect : Technique, IPointReset
    {
        private Block block;
        /// <summary>
        /// The Time.time before which blocks do nothing.
        /// </summary>
        private float readyAt;
        private readonly List<Column> pending = new List<Column>();
        internal static readonly Color Light = new Color(1f, 0.96f, 0.78f, 1f);
        /// <summary>
        /// A column spans 14 units above and 9 units below its marked point. LadderFx draws with
        /// the same 14 and 9.
        /// </summary>
        private const float ColumnUp = 14f, ColumnDown = 9f;

        private sealed class Column
        {
            /// <summary>
            /// The enemy's position when marked; the column does not follow the enemy. At is the
            /// time the column strikes.
            /// </summary>
            public float X, Y, At;
        }

        protected override void Awake()
        {
            base.Awake();
            // Read after base.Awake, which provides data. The event subscription itself waits for
            // Start.
            block = data != null ? data.block : null;
            PointReset.Add(this);
        }

        private void Start()
        {
            if (block != null) block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            PointReset.Remove(this);
            if (block != null) block.BlockAction -= OnBlock;
        }

        /// <summary>
        /// Queued columns are dropped, so they never strike after the component is re-enabled.
        /// </summary>
        private void OnDisable() { pending.Clear(); }

        public void ResetPoint() { readyAt = 0f; pending.Clear(); }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owning client acts, and only while alive, not nullified and off cooldown.
            if (!IsLocal || !Alive || Nullified || Time.time < readyAt || PlayerManager.instance == null) return;
            float range = Mathf.Max(1f, Plugin.LadderRange.Value);
            // The delay is clamped to 0.1–1.5 s, and the range is at least 1.
            float delay = Mathf.Clamp(Plugin.LadderDelay.Value, 0.1f, 1.5f);
            int marked = 0;
            foreach (Player enemy in PlayerManager.instance.players)
            {
                if (!IsEnemy(enemy) || !enemy.gameObject.activeInHierarchy) continue;
                Vector2 at = enemy.transform.position;
                // Compares squared distances: a range of 10 admits enemies within 100 squared
                // units.
                if ((at - (Vector2)transform.position).sqrMagnitude > range * range) continue;
                pending.Add(new Column { X = at.x, Y = at.y, At = Time.time + delay });
                RPCA_Ladder(player.playerID, at.x, at.y, delay);
                if (Players.Networked) NetworkingManager.RPC_Others(typeof(JacobsLadderEffect), nameof(RPCA_Ladder), player.playerID, at.x, at.y, delay);
                marked++;
            }
            // A block that marks nobody leaves the cooldown untouched. Otherwise the cooldown is
            // clamped to 1–10 s.
            if (marked == 0) return;
            readyAt = Time.time + Mathf.Clamp(Plugin.LadderCooldown.Value, 1f, 10f);
            if (Once.First("ladder")) Plugin.Log?.LogInfo($"Jacob's Ladder: first ladder ({marked} enemies marked).");
        }

        private void Update()
        {
            if (pending.Count == 0 || !IsLocal) return;
            // Iterates backwards so RemoveAt does not skip the next column.
            for (int k = pending.Count - 1; k >= 0; k--)
            {
                Column col = pending[k];
                if (Time.time < col.At) continue;
                pending.RemoveAt(k);
                // The column is consumed even if the owner has died, but it only strikes while the
                // owner is alive.
                if (Alive) Strike(col);
            }
        }

        private void Strike(Column c)
        {
            float half = Mathf.Max(0.3f, Plugin.LadderHalfWidth.Value);
            int hit = 0;
            if (PlayerManager.instance != null)
            {
                foreach (Player target in PlayerManager.instance.players)
                {
                    if (!IsEnemy(target) || !target.gameObject.activeInHierarchy) continue;
                    Vector2 at = target.transform.position;
                    // Horizontal reach is the half-width plus half the target's radius. A
                    // half-width of 1 and a radius of 0.8 reach 1.4 units.
                    if (Mathf.Abs(at.x - c.X) > half + Players.Radius(target) * 0.5f) continue;
                    if (at.y > c.Y + ColumnUp || at.y < c.Y - ColumnDown) continue;
                    MangaHit.Unblockable(this, target, Vector2.down, Mathf.Max(0f, Plugin.LadderDamage.Value), 0f);
                    // Damage lands on every enemy in the box. The nullify only affects targets
                    // whose TechniqueScale is above zero.
                    if (DomainCounters.TechniqueScale(target) > 0f)
                        Nullify.ApplyNetworked(target, Mathf.Max(0f, Plugin.LadderNullify.Value));
                    hit++;
                }
            }
            // The strike visual is broadcast even when nothing was hit.
            RPCA_LadderStrike(player.playerID, c.X, c.Y, half);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(JacobsLadderEffect), nameof(RPCA_LadderStrike), player.playerID, c.X, c.Y, half);
            if (hit > 0 && Once.First("ladderhit")) Plugin.Log?.LogInfo($"Jacob's Ladder: first light landed ({hit} enemies nullified).");
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_Ladder(int ownerID, float x, float y, float delay)
        {
            Sfx.Play("jacob", 0.6f, 1.15f);
            // Each client takes the half-width from its own config for the warning.
            LadderFx.Spawn(new Vector2(x, y), Mathf.Max(0.3f, Plugin.LadderHalfWidth.Value), delay);
        }

        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_LadderStrike(int ownerID, float x, float y, float half)
        {
            Player owner = Players.ById(ownerID);
            Sfx.Play("jacob", 1f, 0.9f);
            Vector2 top = new Vector2(x, y + ColumnUp), bottom = new Vector2(x, y - ColumnDown);
            // Bullets inside the column are erased on each client that can resolve the owner.
            if (owner != null) Bullets.EraseInCapsule(top, bottom, half, owner);
            ShardBeamFx.Spawn(top, bottom, half * 2f, new Color(Light.r, Light.g, Light.b, 0.55f), new Color(1f, 1f, 1f, 0.9f), 0.35f);
            Fx.Beam(top, bottom, half * 3f, new Color(Light.r, Light.g, Light.b, 0.35f), 0.4f, 17);
            Fx.Flash(new Vector2(x, y), 5f, new Color(1f, 0.98f, 0.85f, 0.95f), 0.25f);
            for (int k = 0; k < 6; k++) Fx.Star(new Vector2(x + UnityEngine.Random.Range(-half, half), y + UnityEngine.Random.Range(-2f, 4f)), 0.7f, Color.white, 0.4f);
            GamefeelManager.GameFeel(Vector2.down * 1.5f);
        }
    }

    /// <summary>The warning visual: twin rails descend from above with rungs scrolling down between them, the glow brightening until the strike.</summary>
    public class LadderFx : MonoBehaviour
    {
        private SpriteRenderer railL, railR, glow;
        private readonly List<SpriteRenderer> rungs = new List<SpriteRenderer>();
        private Vector2 at;
        private float half, life, age;
        private const int Rungs = 9;

        /// <summary>
        /// Every sprite is parented to the root, so destroying the root removes them all. Apply
        /// runs at once so the first frame is already placed.
        /// </summary>
        internal static void Spawn(Vector2 at, float half, float delay)
        {
            GameObject root = new GameObject("JJK_JacobsLadder");
            LadderFx fx = root.AddComponent<LadderFx>();
            fx.at = at;
            fx.half = half;
            // Lifetime equals the strike delay, at least 0.1 s, so the warning vanishes as the
            // strike lands.
            fx.life = Mathf.Max(0.1f, delay);
            fx.glow = Fx.MakeSprite("JJK_LadderGlow", Fx.SolidBeamSprite, new Color(1f, 0.96f, 0.8f, 0.12f), 22, root.transform);
            fx.railL = Fx.MakeSprite("JJK_LadderRail", Fx.SolidBeamSprite, JacobsLadderEffect.Light, 23, root.transform);
            fx.railR = Fx.MakeSprite("JJK_LadderRail", Fx.SolidBeamSprite, JacobsLadderEffect.Light, 23, root.transform);
            for (int k = 0; k < Rungs; k++) fx.rungs.Add(Fx.MakeSprite("JJK_LadderRung", Fx.SolidBeamSprite, JacobsLadderEffect.Light, 23, root.transform));
            fx.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            float t = Mathf.Clamp01(age / life);
            float top = at.y + 14f;
            // The rails reach full length at 62.5% of the lifetime: with a 0.8 s delay, after 0.5
            // s.
            float bottom = Mathf.Lerp(top, at.y - 9f, Mathf.Clamp01(t * 1.6f));
            Vector2 a = new Vector2(at.x, top), b = new Vector2(at.x, bottom);
            Fx.Stretch(glow, a, b, half * 2f);
            glow.color = new Color(1f, 0.96f, 0.8f, 0.08f + 0.3f * t);
            Fx.Stretch(railL, a + Vector2.left * half, b + Vector2.left * half, 0.07f);
            Fx.Stretch(railR, a + Vector2.right * half, b + Vector2.right * half, 0.07f);
            railL.color = railR.color = new Color(1f, 0.96f, 0.8f, 0.4f + 0.5f * t);
            for (int k = 0; k < rungs.Count; k++)
            {
                // Rungs are spaced 2.6 units apart and slide down at 9 units per second, wrapping
                // within the 23-unit span from 9 below to 14 above the mark.
                float y = Mathf.Repeat(top - k * 2.6f - age * 9f - at.y + 9f, 14f + 9f) + at.y - 9f;
                // A rung shows only between the rails' current ends.
                bool on = y <= top && y >= bottom;
                rungs[k].enabled = on;
                if (!on) continue;
                Fx.Stretch(rungs[k], new Vector2(at.x - half, y), new Vector2(at.x + half, y), 0.06f);
                rungs[k].color = new Color(1f, 0.96f, 0.8f, 0.35f + 0.5f * t);
            }
        }
    }
}
