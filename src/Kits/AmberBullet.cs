/*
 * Holds the homing behaviour for Kashimo's charged bullets and the spirit-and-beam kit that feeds
 * on landed hits. AmberBullet bends a bullet's velocity each frame toward a charge-marked enemy
 * ahead of it. SpiritManipulationEffect gains one held spirit per landed bullet and draws the held
 * spirits orbiting the player. On the owning client it also periodically spends one spirit to hit
 * the nearest enemy, and every count change goes through SetCount so all clients hold the same
 * count. UzumakiEffect spends the whole count on its empowered shot as a single line hit, and
 * UzumakiBeamFx draws that line on every client for 0.4 seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>Bullet follow-up: keeps stalking the charge-marked enemy inside a cone.</summary>
    public class AmberBullet : MonoBehaviour
    {
        /// <summary>
        /// Null until Setup runs; Update skips homing while it is null, so a bullet does not steer
        /// before Setup.
        /// </summary>
        private MoveTransform move;
        private Player owner;
        /// <summary>
        /// Set from Setup's transformed flag; it halves the trail interval, enlarges the trail
        /// puffs and adds random lightning sparks.
        /// </summary>
        private bool amber;
        /// <summary>
        /// age holds off homing for the first 0.04 seconds of flight; timer counts down to the next
        /// trail puff.
        /// </summary>
        private float age, timer;

        /// <summary>
        /// Call after adding the component: it fetches the MoveTransform on the same object, which
        /// Update reads and rewrites.
        /// </summary>
        internal void Setup(Player shooter, bool transformed)
        {
            owner = shooter;
            amber = transformed;
            move = GetComponent<MoveTransform>();
        }

        private void Update()
        {
            // age advances on TimeHandler's delta while the trail timer below uses Unity's
            // Time.deltaTime, so the two can run on different clocks.
            float dt = TimeHandler.deltaTime;
            age += dt;
            timer -= Time.deltaTime;
            // Wire trail.
            if (timer <= 0f)
            {
                // Amber bullets puff every 0.02 seconds, others every 0.04.
                timer = amber ? 0.02f : 0.04f;
                Fx.Spawn(Visuals.GlowSprite, transform.position, 0, amber ? 0.8f : 0.5f,
                    0.1f, new Color(KashimoEffect.Arc.r, KashimoEffect.Arc.g, KashimoEffect.Arc.b, 0.75f),
                    0.2f, 14);
                if (amber && Random.value < 0.4f)
                    Fx.Lightning(transform.position, (Vector2)transform.position + Random.insideUnitCircle * 0.8f,
                        2, 0.2f, 0.04f, KashimoEffect.AmberGold, Color.white, 0.06f);
            }

            // Homing stops here when Setup has not run, the bullet is younger than 0.04 seconds or
            // the owner is nullified; the trail above still draws.
            if (move == null || owner == null || age < 0.04f || Nullify.IsNullified(owner)
                || PlayerManager.instance == null)
                return;
            Vector2 vel = move.velocity;
            float speed = vel.magnitude;
            // A nearly stopped bullet has no usable direction to measure cone angles against.
            if (speed < 1f) return;
            Vector2 pos = transform.position;
            float range = Mathf.Max(1f, Plugin.AmberHomingRange.Value);
            // Vector2.Angle returns 0 to 180, so a cone of 180 accepts targets in any direction
            // and 5 is the narrowest allowed.
            float cone = Mathf.Clamp(Plugin.AmberCone.Value, 5f, 180f);
            // Pick the charge-marked enemy nearest to the bullet's flight direction.
            Player best = null;
            float bestScore = float.MaxValue;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == owner || p.data == null || p.data.dead
                    || p.teamID == owner.teamID || !Charged.Is(p)) continue;
                Vector2 to = (Vector2)p.transform.position - pos;
                float d = to.magnitude;
                // Skips targets beyond range and ones sitting almost exactly on the bullet.
                if (d > range || d < 0.05f) continue;
                float angle = Vector2.Angle(vel, to);
                if (angle > cone) continue;
                // Degrees and distance are summed as they are: an enemy 10 degrees off at distance
                // 4 scores 14, while one 2 degrees off at distance 9 scores 11 and wins.
                float score = angle + d; // prefer the one on-line
                if (score < bestScore) { bestScore = score; best = p; }
            }
            if (best == null) return;
            Vector2 want = ((Vector2)best.transform.position - pos).normalized * speed;
            // The velocity turns by at most AmberTurnRate degrees per second, so a rate of 180 at
            // dt 0.02 allows 3.6 degrees this frame; maxMagnitudeDelta 0 keeps the speed
            // unchanged.
            Vector3 curved = Vector3.RotateTowards(vel, want,
                Mathf.Max(0f, Plugin.AmberTurnRate.Value) * Mathf.Deg2Rad * dt, 0f);
            // Only x and y are replaced; the z of the current velocity is kept.
            move.velocity = new Vector3(curved.x, curved.y, move.velocity.z);
        }
    }

    /// <summary>Kashimo - Spirit Manipulation: every bullet you land gathers the
    /// target's spirit. Held spirits orbit you and arc out to curse the nearest
    /// enemy. Umbrella for Uzumaki Technique.</summary>
    public class SpiritManipulationEffect : Technique, IBulletHit, IPointReset
    {
        /// <summary>Held spirits (rotating figures) - synced.</summary>
        internal int Count;
        /// <summary>
        /// Seconds until the next release attempt; it starts at 1 and ResetPoint sets it back to 1.
        /// </summary>
        private float releaseTimer = 1f;
        /// <summary>
        /// Glow sprites used only after figure creation has failed; OnDestroy destroys their
        /// objects.
        /// </summary>
        private readonly List<SpriteRenderer> orbs = new List<SpriteRenderer>();
        /// <summary>One rotating curse figure per held spirit. Empty if the
        /// creature sprites are missing - orb fallback.</summary>
        private readonly List<Shiki.ShikiFigure> spirits = new List<Shiki.ShikiFigure>();
        /// <summary>
        /// Set once figure creation returns null; from then on only the orb fallback is drawn.
        /// </summary>
        private bool noFigures;
        internal static readonly Color Spirit = new Color(0.62f, 0.35f, 0.95f, 1f);
        /// <summary>
        /// Held spirits alternate between these kinds by index, and a released spirit picks one at
        /// random.
        /// </summary>
        private static readonly string[] Kinds = { "curse_fly", "curse_eye" };
        /// <summary>
        /// Config cap clamped to 1..10; SetCount clamps every new count to it.
        /// </summary>
        internal int Max => Mathf.Clamp(Plugin.SpiritMax.Value, 1, 10);

        protected override void Awake()
        {
            base.Awake();
            // Registers for ResetPoint; OnDestroy unregisters.
            PointReset.Add(this);
        }

        public void ResetPoint() { Count = 0; releaseTimer = 1f; }

        private void OnDestroy()
        {
            PointReset.Remove(this);
            foreach (SpriteRenderer r in orbs)
                if (r != null) Destroy(r.gameObject);
            foreach (Shiki.ShikiFigure f in spirits) f?.Destroy();
        }

        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            // A hit while nullified or already full is dropped, not queued.
            if (Nullified || Count >= Max) return;
            SetCount(Count + 1);
            if (Once.First("spirit"))
                Plugin.Log?.LogInfo($"Spirit Manipulation: first spirit captured (from player {target.playerID}).");
        }

        /// <summary>
        /// Each count change in this code comes through here: it applies the clamped count locally
        /// through RPCA_Spirits, then sends the same call to the other clients when networked.
        /// </summary>
        internal void SetCount(int n)
        {
            n = Mathf.Clamp(n, 0, Max);
            RPCA_Spirits(player.playerID, n);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SpiritManipulationEffect), nameof(RPCA_Spirits), player.playerID, n);
        }

        [UnboundRPC]
        public static void RPCA_Spirits(int ownerID, int count)
        {
            Player o = Players.ById(ownerID);
            var s = o != null ? o.GetComponent<SpiritManipulationEffect>() : null;
            if (s == null) return;
            // The pickup sound plays only when the count rises, so releases and resets are silent
            // here.
            if (count > s.Count) Sfx.Play("spirit", 0.3f, 1.4f);
            s.Count = count;
        }

        private void Update()
        {
            DrawOrbs();
            // Spirits draw on every client, but releases only happen on the owning client while
            // alive, not nullified and holding at least one spirit.
            if (!IsLocal || !Alive || Nullified || Count <= 0) return;
            releaseTimer -= TimeHandler.deltaTime;
            if (releaseTimer > 0f) return;
            Player target = TenShadowsEffect.NearestEnemy(player, transform.position,
                Mathf.Max(1f, Plugin.SpiritRange.Value), true, false, null);
            // With no enemy in range it retries in 0.25 seconds instead of waiting the full
            // interval.
            if (target == null) { releaseTimer = 0.25f; return; }
            // The release interval is floored at 0.3 seconds.
            releaseTimer = Mathf.Max(0.3f, Plugin.SpiritRelease.Value);
            Vector2 dir = (Vector2)(target.transform.position - transform.position);
            HitPlayer(target, dir, Mathf.Max(0f, Plugin.SpiritDamage.Value), 500f, 0.2f);
            SetCount(Count - 1);
            // The damage above is applied only from this client; the fly effect runs here and on
            // the other clients.
            RPCA_SpiritFly(player.playerID, target.playerID);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SpiritManipulationEffect), nameof(RPCA_SpiritFly), player.playerID, target.playerID);
            if (Once.First("spiritfly"))
                Plugin.Log?.LogInfo($"Spirit Manipulation: first spirit released at player {target.playerID}.");
        }

        [UnboundRPC]
        public static void RPCA_SpiritFly(int ownerID, int targetID)
        {
            Player o = Players.ById(ownerID);
            Player t = Players.ById(targetID);
            if (o == null || t == null) return;
            // The sound plays before the visibility check, so a hidden target is still heard.
            Sfx.Play("spirit", 0.7f, Random.Range(0.85f, 1f));
            if (!BodyVisibility.Visible(t)) return;
            Vector2 from = o.transform.position;
            Vector2 at = t.transform.position;
            Fx.Lightning(from, at, 7, 0.9f, 0.1f, new Color(0.5f, 0.25f, 0.9f, 0.7f),
                new Color(0.12f, 0.02f, 0.2f, 1f), 0.25f);
            // The released spirit flies home as a sprite figure.
            Shiki.ShikiFx.Dash(Kinds[Random.Range(0, Kinds.Length)], null, "dash", "dash", from, at, 0.16f, 0.08f, 0.8f, 27);
            Fx.Spawn(Visuals.GlowSprite, at, 0, 1.2f, 3.4f, new Color(0.55f, 0.3f, 0.95f, 0.8f), 0.3f, 27);
            Fx.Sparks(at, at - from, 120f, 8, 3f, 9f, Spirit, 0.35f, 0.12f);
        }

        private void DrawOrbs()
        {
            // A dead or hidden owner shows nothing; want is how many spirits to show.
            int want = data != null && !data.dead && BodyVisibility.Visible(player) ? Count : 0;
            // Two separate checks rather than an else: if DrawSpirits sets noFigures this frame,
            // the orb fallback still draws in the same frame.
            if (!noFigures) DrawSpirits(want);
            if (noFigures) DrawOrbFallback(want);
        }

        /// <summary>One drifting curse figure per held spirit. Figures are
        /// created lazily.</summary>
        private void DrawSpirits(int want)
        {
            while (spirits.Count < want)
            {
                // Kinds alternate by slot: even slots use curse_fly, odd slots curse_eye.
                var f = Shiki.ShikiFigure.Create(Kinds[spirits.Count % Kinds.Length], null);
                if (f == null)
                {
                    // A single failed creation drops every figure and switches to orbs for good.
                    noFigures = true;
                    foreach (Shiki.ShikiFigure old in spirits) old?.Destroy();
                    spirits.Clear();
                    return;
                }
                f.Play("idle");
                // Each figure starts 0.37 seconds further into its idle animation so they do not
                // move in step.
                f.Seek(spirits.Count * 0.37f);
                spirits.Add(f);
            }
            float dt = Time.deltaTime;
            for (int i = 0; i < spirits.Count; i++)
            {
                Shiki.ShikiFigure f = spirits[i];
                // Figures are not destroyed when the count falls; extra ones are hidden and reused
                // later.
                bool on = i < want;
                f.SetShown(on);
                if (!on) continue;
                // Spirits are spaced evenly and spin at 2.2 radians per second; with 3 held they
                // sit 0, 120 and 240 degrees apart.
                float a = Time.time * 2.2f + i * Mathf.PI * 2f / Mathf.Max(1, want);
                // The orbit is an ellipse 0.6 times as tall as it is wide, 0.9 beyond the player's
                // radius.
                Vector2 pos = (Vector2)transform.position
                            + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f) * (Players.Radius(player) + 0.9f);
                // -sin(a) has the sign of the figure's horizontal motion along the orbit, so each
                // figure faces the way it is travelling.
                f.Place(pos, -Mathf.Sin(a) >= 0f ? 1f : -1f, 0.75f, 0f);
                f.Tick(dt);
            }
        }

        private void DrawOrbFallback(int want)
        {
            // Orbs are added lazily like figures and kept when the count falls.
            while (orbs.Count < want)
                orbs.Add(Fx.MakeSprite("JJK_Spirit", Visuals.GlowSprite, Spirit, 12));
            for (int i = 0; i < orbs.Count; i++)
            {
                SpriteRenderer r = orbs[i];
                // A destroyed orb keeps its slot but is skipped.
                if (r == null) continue;
                r.enabled = i < want;
                if (i >= want) continue;
                float a = Time.time * 2.2f + i * Mathf.PI * 2f / Mathf.Max(1, want);
                Vector2 pos = (Vector2)transform.position
                            + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f) * (Players.Radius(player) + 0.9f);
                r.transform.position = new Vector3(pos.x, pos.y, 0f);
                // Scale pulses 20 percent around 0.55, from 0.44 to 0.66, each orb offset by its
                // index.
                float pulse = 0.55f * (1f + 0.2f * Mathf.Sin(Time.time * 9f + i));
                r.transform.localScale = new Vector3(pulse, pulse, 1f);
                // Even and odd orbs alternate between the spirit violet and a darker purple.
                r.color = i % 2 == 0 ? Spirit : new Color(0.25f, 0.08f, 0.4f, 0.95f);
            }
        }
    }

    /// <summary>Kashimo - Uzumaki Technique: first bullet unloads all spirits in one beam + AoE.</summary>
    public class UzumakiEffect : EmpoweredShot
    {
        protected override float Recharge => Plugin.UzumakiRecharge.Value;
        protected override Color GlowColor => SpiritManipulationEffect.Spirit;
        protected override int ShotKind => (int)EmpoweredShot.Kind.Uzumaki;
        protected override bool CanFire
        {
            // The empowered shot is available only while at least one spirit is held.
            get { var s = GetComponent<SpiritManipulationEffect>(); return s != null && s.Count > 0; }
        }

        protected override void OnFired(GameObject bullet)
        {
            var s = GetComponent<SpiritManipulationEffect>();
            int n = s != null ? s.Count : 0;
            if (n <= 0) return;
            // Spirits are spent first; the damage below uses n captured above.
            s.SetCount(0);
            Vector2 dir = AimOwner();
            Vector2 from = transform.position;
            float clearance = Players.Radius(player) + 0.3f;
            // Clearance is added to the cast length so the configured range counts from the body's
            // edge; the returned distance sets the end point.
            float range = CastTerrain(from, dir, Mathf.Max(1f, Plugin.UzumakiRange.Value) + clearance, out var tp);
            // The beam starts outside the body but never past half the cast distance: with
            // clearance 1.3 and a wall 2 away, it runs from 1.0 to 2.
            Vector2 a = from + dir * Mathf.Min(clearance, range * 0.5f);
            Vector2 b = from + dir * range;
            float width = Mathf.Max(0.1f, Plugin.UzumakiWidth.Value);
            // For example, base 20 and 5 per spirit with 4 spirits gives 40.
            float dmg = Mathf.Max(0f, Plugin.UzumakiBase.Value) + Mathf.Max(0f, Plugin.UzumakiPerSpirit.Value) * n;
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!IsEnemy(p) || !p.gameObject.activeInHierarchy) continue;
                    // A player is hit when the distance from their center to the segment is within
                    // half the width plus 35 percent of their radius.
                    if (Bullets.DistanceToSegment((Vector2)p.transform.position, a, b) > width * 0.5f + Players.Radius(p) * 0.35f) continue;
                    HitPlayer(p, dir, dmg, 900f, 0.3f);
                }
            // The beam effect runs locally first, then on the other clients when networked.
            RPCA_Uzumaki(player.playerID, a.x, a.y, b.x, b.y, width, n);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(UzumakiEffect), nameof(RPCA_Uzumaki),
                    player.playerID, a.x, a.y, b.x, b.y, width, n);
            if (Once.First("uzumaki"))
                Plugin.Log?.LogInfo($"Maximum: Uzumaki: first beam ({n} spirits, {dmg:0.#} damage).");
        }

        /// <summary>
        /// Left empty: the beam in OnFired deals the damage, and the empowered bullet's own hit
        /// adds nothing.
        /// </summary>
        internal override void OnEmpoweredHit(Player target, Vector2 point, Vector2 vel) { }

        [UnboundRPC]
        public static void RPCA_Uzumaki(int ownerID, float ax, float ay, float bx, float by, float width, int spirits)
        {
            Sfx.Play("uzumaki", 0.9f, 1f);
            UzumakiBeamFx.Spawn(new Vector2(ax, ay), new Vector2(bx, by), width, spirits);
        }
    }

    /// <summary>The grand Uzumaki beam: thick violet fading tube along the cast line
    /// with spinning spiral rings layered overhead.</summary>
    public class UzumakiBeamFx : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the object destroys itself.
        /// </summary>
        private const float Life = 0.4f;
        private SpriteRenderer core, glow;
        private readonly List<SpriteRenderer> rings = new List<SpriteRenderer>();
        private Vector2 a, b;
        private float width, age;

        internal static void Spawn(Vector2 a, Vector2 b, float width, int spirits)
        {
            var go = new GameObject("JJK_Uzumaki");
            var fx = go.AddComponent<UzumakiBeamFx>();
            fx.a = a; fx.b = b; fx.width = width;
            fx.glow = Fx.MakeSprite("JJK_UzumakiGlow", Fx.BeamSprite, new Color(0.55f, 0.3f, 0.95f, 0.6f), 15, go.transform);
            fx.core = Fx.MakeSprite("JJK_UzumakiCore", Fx.SolidBeamSprite, new Color(0.2f, 0.05f, 0.3f, 1f), 16, go.transform);
            // One ring per 1.4 units of beam, clamped to 2..30, so a 10-unit beam gets 7 rings.
            int seg = Mathf.Clamp(Mathf.RoundToInt((b - a).magnitude / 1.4f), 2, 30);
            // Falls back from the spiral sprite to the ring sprite, then to the glow sprite.
            Sprite swirl = Fx.Sprite("spiral") ?? Fx.Sprite("ring") ?? Visuals.GlowSprite;
            for (int i = 0; i < seg; i++)
                fx.rings.Add(Fx.MakeSprite("JJK_UzumakiRing", swirl, SpiritManipulationEffect.Spirit, 17, go.transform));
            Fx.Flash(a, 3f, SpiritManipulationEffect.Spirit, 0.2f);
            GamefeelManager.GameFeel((b - a).normalized * 1.5f);
            // Positions everything before the first frame renders.
            fx.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float t = age / Life;
            // Fade is quadratic: full at the start, 0.75 at half life and 0 at the end.
            float fade = 1f - t * t;
            Fx.Stretch(core, a, b, width);
            core.color = new Color(0.2f, 0.05f, 0.3f, fade);
            Fx.Stretch(glow, a, b, width * 2.6f);
            glow.color = new Color(0.55f, 0.3f, 0.95f, 0.55f * fade);
            Vector2 d = b - a;
            for (int i = 0; i < rings.Count; i++)
            {
                SpriteRenderer r = rings[i];
                // Rings sit at the centers of equal slices of the line, so none lands on an
                // endpoint.
                float f = (i + 0.5f) / rings.Count;
                r.transform.position = a + d * f;
                // Each ring spins at 720 degrees per second, offset 40 degrees from the ring
                // before it.
                r.transform.rotation = Quaternion.Euler(0, 0, age * 720f + i * 40f);
                // Ring size is 2.4 beam widths, pulsing 30 percent either way.
                float s = width * 2.4f * (1f + 0.3f * Mathf.Sin(age * 30f + i));
                r.transform.localScale = new Vector3(s, s, 1f);
                r.color = new Color(0.75f, 0.5f, 1f, 0.8f * fade);
            }
        }
    }
}
