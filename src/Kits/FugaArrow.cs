/*
 * Fires a straight-moving arrow that the owner's client detonates, and leaves a timed burning
 * patch behind. Each frame FugaArrow moves by a configured speed, clipped against terrain, and
 * then checks the segment it just covered for enemies. On the owner's client, the first enemy on
 * that segment, terrain contact or the range limit triggers FugaEffect.RPCA_FugaBurst, run locally
 * and sent to the other clients. FugaFire, created through Spawn, is animated and faded on every
 * client, but only the owner's instance deals burn damage, through the owner's FugaEffect.
 */
using System.Collections.Generic;
using JJKCards.Core;
using UnboundLib;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Fuga's arrow projectile: fast and straight, travelling until it first hits something.
    /// An enemy crossing its path, terrain, or reaching its maximum range detonates it into a
    /// burst. Only the owner's instance detonates; other clients just move it along.
    /// </summary>
    public class FugaArrow : TechniqueObject
    {
        /// <summary>
        /// Direction of travel. Start reads it to rotate the sprite, so it must be set before then,
        /// and its length scales every step, so a unit vector makes the speed equal to FugaSpeed.
        /// </summary>
        internal Vector2 Dir;
        /// <summary>
        /// Counts the full nominal step each frame, even when terrain shortened the actual move, so
        /// an arrow pinned against a wall still reaches its range.
        /// </summary>
        private float travelled;
        private float sparkTimer;
        /// <summary>
        /// Once set, Update does nothing. This stops a second detonation in the frames before the
        /// deferred Destroy removes the object.
        /// </summary>
        private bool burst;

        private SpriteRenderer body;
        private SpriteRenderer glow;

        /// <summary>
        /// Added to each player's own radius in the path test below.
        /// </summary>
        internal override float Radius => 0.55f;

        private void Start()
        {
            Sprite arrowSprite = Fx.Sprite("fuga_arrow");
            glow = Fx.MakeSprite("JJK_FugaGlow", Util.Visuals.GlowSprite, new Color(1f, 0.5f, 0.12f, 0.75f), 17, transform);
            glow.transform.localScale = Vector3.one * 1.8f;
            // If the arrow sprite is missing, an orange streak is used instead, with a taller
            // non-uniform scale.
            body = Fx.MakeSprite("JJK_FugaArrow", arrowSprite ?? Fx.StreakSprite,
                arrowSprite != null ? Color.white : new Color(1f, 0.75f, 0.3f, 1f), 18, transform);
            float ang = Mathf.Atan2(Dir.y, Dir.x) * Mathf.Rad2Deg;
            body.transform.localRotation = Quaternion.Euler(0f, 0f, ang);
            body.transform.localScale = arrowSprite != null ? Vector3.one * 2.4f : new Vector3(2.4f, 3f, 1f);
        }

        internal override void Cancel()
        {
            Fx.Flash(transform.position, 1.6f, new Color(1f, 0.6f, 0.3f, 0.7f), 0.2f);
            Remove();
        }

        internal void Remove()
        {
            burst = true;
            Destroy(gameObject);
        }

        private void Update()
        {
            if (burst) return;
            float dt = TimeHandler.deltaTime;
            if (dt <= 0f) return;

            // Speed is floored at 1 and range at 2. For example, speed 40 at dt 0.016 gives a step
            // of 0.64.
            float step = Mathf.Max(1f, Plugin.FugaSpeed.Value) * dt;
            float maxRange = Mathf.Max(2f, Plugin.FugaRange.Value);
            Vector2 from = transform.position;
            bool local = Owner != null && Owner.data != null && Util.Players.IsLocal(Owner.data);

            // Terrain ahead of the whole step (for the visual stop point) — only the owner's instance
            // can actually detonate, to avoid double-bursts across clients.
            float terrain = Core.Technique.CastTerrain(from, Dir, step + 0.3f, out _);
            // The cast reaches 0.3 past the step, so a returned distance below that length counts
            // as terrain contact.
            bool terrainHit = terrain < step + 0.3f;
            // The arrow stops 0.3 short of terrain and never moves backward. For example, with
            // step 0.64 and terrain at 0.5 it moves 0.2, and with terrain at 0.25 it does not
            // move.
            Vector2 to = from + Dir * Mathf.Min(step, Mathf.Max(0f, terrain - 0.3f));
            transform.position = new Vector3(to.x, to.y, 0f);
            travelled += step;

            if (glow != null)
                glow.transform.localScale = Vector3.one * (1.8f + 0.25f * Mathf.Sin(Time.time * 35f));
            sparkTimer -= dt;
            if (sparkTimer <= 0f)
            {
                sparkTimer = 0.02f;
                // At most one spark per frame, spawned at the start of the step and thrown
                // backward along the arrow's path.
                Fx.Spark(from + Random.insideUnitCircle * 0.2f, -Dir * Random.Range(3f, 7f) + Random.insideUnitCircle * 2f,
                    0.12f, Random.value < 0.5f ? new Color(1f, 0.55f, 0.15f, 0.9f) : new Color(1f, 0.9f, 0.5f, 0.9f), 0.25f);
            }

            if (!local)
            {
                // Remote copies never detonate. If they go more than 8 units past range, they
                // remove themselves.
                if (travelled > maxRange + 8f) Remove();
                return;
            }

            // Player crossing the path (anyone but the owner and their teammates).
            Player hit = null;
            float bestDist = float.MaxValue;
            if (PlayerManager.instance != null)
            {
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p == null || p == Owner || p.data == null || p.data.dead || p.teamID == Owner.teamID) continue;
                    if (!p.gameObject.activeInHierarchy) continue;
                    // The test uses distance to the swept segment rather than to the new position,
                    // so a fast step cannot pass through a player unseen.
                    float perp = Core.Bullets.DistanceToSegment(p.transform.position, from, to);
                    if (perp > Radius + Util.Players.Radius(p)) continue;
                    // When several players overlap the path, the one closest to it is hit.
                    if (perp < bestDist) { bestDist = perp; hit = p; }
                }
            }

            if (hit != null || terrainHit || travelled >= maxRange)
            {
                burst = true;
                // On a player hit, the burst is pulled back toward the arrow by 60% of that
                // player's radius. Otherwise it happens where the arrow now is.
                Vector2 burstAt = hit != null ? (Vector2)hit.transform.position - Dir * (Util.Players.Radius(hit) * 0.6f) : to;
                // -1 marks a burst with no struck player.
                int hitID = hit != null ? hit.playerID : -1;
                // The owner runs the same RPC locally that the others receive, so every client
                // handles the burst the same way.
                FugaEffect.RPCA_FugaBurst(Owner.playerID, burstAt.x, burstAt.y, hitID);
                if (Util.Players.Networked)
                    NetworkingManager.RPC_Others(typeof(FugaEffect), nameof(FugaEffect.RPCA_FugaBurst), Owner.playerID, burstAt.x, burstAt.y, hitID);
            }
        }
    }

    /// <summary>
    /// The burning patch left where Fuga's arrow detonates — a row of tongues that grow and shrink
    /// with the flames' individual phases, glowing orange-red and throwing embers upward. Lasts a
    /// brief window, then fades out.
    /// Burns are driven only by the owner's client, so a hit can't tick twice from two clients.
    /// </summary>
    public class FugaFire : TechniqueObject
    {
        /// <summary>
        /// The flame sprites are spread evenly across the patch width.
        /// </summary>
        private const int Tongues = 9;
        private Vector2 center;
        private float radius;
        private float age;
        private float life;
        private float nextTick;
        private float emberTimer;
        private readonly List<SpriteRenderer> flames = new List<SpriteRenderer>();
        private readonly List<float> phase = new List<float>();

        internal override float Radius => radius;

        internal static void Spawn(Player owner, Vector2 at, float radius)
        {
            GameObject go = new GameObject("JJK_FugaFire");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            FugaFire fire = go.AddComponent<FugaFire>();
            fire.Owner = owner;
            fire.center = at;
            fire.radius = Mathf.Max(0.5f, radius);
            // Lifetime is clamped to 0.1–8 s. The first burn comes one interval in, never sooner
            // than 0.05 s.
            fire.life = Mathf.Clamp(Plugin.FugaBurnSeconds.Value, 0.1f, 8f);
            fire.nextTick = Mathf.Max(0.05f, Plugin.FugaBurnInterval.Value);
            for (int i = 0; i < Tongues; i++)
            {
                SpriteRenderer tongue = Fx.MakeSprite("JJK_FugaFlame", Util.Visuals.GlowSprite, new Color(1f, 0.5f, 0.1f, 0.7f), 12, go.transform);
                // Maps i from 0..8 onto -1..1, then scales by 0.9 of the radius. For example, with
                // radius 2, i=0 gives -1.8, i=4 gives 0 and i=8 gives 1.8.
                float dx = ((i - (Tongues - 1) / 2f) / ((Tongues - 1) / 2f)) * fire.radius * 0.9f;
                tongue.transform.localPosition = new Vector3(dx, 0f, 0f);
                fire.flames.Add(tongue);
                // A random phase per tongue keeps the flames from flickering in unison.
                fire.phase.Add(Random.Range(0f, 10f));
            }
        }

        internal override void Cancel()
        {
            Destroy(gameObject);
        }

        private void Update()
        {
            float dt = TimeHandler.deltaTime;
            age += dt;
            // Also ends the fire when its owner is gone, which keeps the Owner.data use below from
            // running on null.
            if (age >= life || Owner == null) { Destroy(gameObject); return; }

            // Ramps in over the first 0.1 s and out over the last 0.4 s. For example, with life 3
            // and age 2.8, fade is 0.5.
            float fade = Mathf.Clamp01((life - age) / 0.4f) * Mathf.Clamp01(age / 0.1f);

            for (int i = 0; i < flames.Count; i++)
            {
                SpriteRenderer r = flames[i];
                // Along is 1 at the centre and about 0.1 at the outermost tongue, so the middle
                // flames stand tallest and yellowest.
                float along = 1f - Mathf.Abs(r.transform.localPosition.x) / (radius + 0.01f);
                float height = (0.7f + 0.9f * along) * (0.8f + 0.25f * Mathf.Sin(Time.time * 17f + phase[i]));
                r.transform.localScale = new Vector3(0.9f, height * 1.6f, 1f);
                // Lifts each tongue by 45% of its height so its base stays near the ground as it
                // stretches.
                r.transform.localPosition = new Vector3(r.transform.localPosition.x, height * 0.45f - 0.3f, 0f);
                r.color = new Color(1f, 0.45f + 0.25f * along, 0.1f, 0.7f * fade);
            }

            emberTimer -= dt;
            if (emberTimer <= 0f)
            {
                emberTimer = 0.05f;
                Fx.Spark(center + new Vector2(Random.Range(-radius, radius) * 0.9f, Random.Range(-0.2f, 0.4f)),
                    new Vector2(Random.Range(-1f, 1f), Random.Range(3f, 7f)), 0.1f,
                    new Color(1f, 0.7f, 0.25f, 0.9f * fade), 0.45f);
            }

            if (Owner.data != null && Util.Players.IsLocal(Owner.data))
            {
                // A loop rather than an if, so a long frame still applies every tick it covered.
                // Ticks advance even when Burn deals nothing.
                while (age >= nextTick)
                {
                    nextTick += Mathf.Max(0.05f, Plugin.FugaBurnInterval.Value);
                    Burn();
                }
            }
        }

        private void Burn()
        {
            FugaEffect effect = Owner.GetComponent<FugaEffect>();
            // A missing effect or a nullified owner skips the damage for that tick only.
            if (effect == null || PlayerManager.instance == null || Core.Nullify.IsNullified(Owner)) return;

            float damage = Mathf.Max(0f, Plugin.FugaBurnDamage.Value);
            if (damage <= 0f) return;

            foreach (Player p in PlayerManager.instance.players)
            {
                if (!effect.IsEnemy(p) || !p.gameObject.activeInHierarchy) continue;
                Vector2 d = (Vector2)p.transform.position - center;
                // A box test: horizontally within the patch radius plus the player's radius, and
                // vertically from 1.2 below to 2.2 above the centre.
                if (Mathf.Abs(d.x) > radius + Util.Players.Radius(p) || d.y < -1.2f || d.y > 2.2f) continue;
                effect.HitPlayer(p, Vector2.up, damage);
                if (Util.Once.First("fugaburn")) Plugin.Log?.LogInfo($"Fuga: first burn tick (player {p.playerID}).");
            }
        }
    }
}
