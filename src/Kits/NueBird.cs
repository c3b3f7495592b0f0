/*
 * A flying summon that climbs to a point 3.2 units above its target, then dives and strikes when
 * its path this frame passes close to the target. Spawn takes speed from config, and damage and
 * lock time from config scaled by extra card copies unless explicit values are passed, then builds
 * an animated figure or a sprite fallback. Update steers velocity toward the current goal, moves,
 * draws, and only on the owner's local client calls Strike. Strike deals damage unless the target
 * is blocking and sends an RPC carrying the lock time to the other clients.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Thunderbird raised by Ten Shadows: climbs above its mark, dives, and on contact damages and
    ///          briefly locks the mark, unless the mark is blocking.</summary>
    public class NueBird : JJKCards.Core.TechniqueObject
    {
        /// <summary>
        /// Fixed lifetime in seconds, not read from config.
        /// </summary>
        private const float Life = 3.5f;
        private const float DrawWidth = 1.6f;

        internal int CasterId;
        internal int Id;

        internal override float Radius => 0.8f;

        private Player target;
        private Vector2 pos, vel;
        private float age;
        private float speed;
        /// <summary>
        /// Countdown to the next trailing spark.
        /// </summary>
        private float sparkTimer;
        /// <summary>
        /// Once diving is set it is never cleared.
        /// </summary>
        private bool diving, done;
        private float damage;
        private float lockSeconds;

        private bool fallback;
        private SpriteRenderer sr;   // fallback arrowhead
        private JJKCards.Shiki.ShikiFigure fig;   // unified Nue art

        internal static NueBird Find(int casterID, int id)
        {
            foreach (var t in All)
                if (t is NueBird nue && nue.CasterId == casterID && nue.Id == id) return nue;
            return null;
        }

        /// <summary>
        /// Negative damage or lock means use config. Example: base 10, 5 per copy, 2 extra copies
        /// gives 20 damage; lock time is clamped to 0..3 s.
        /// </summary>
        internal static void Spawn(Player caster, int id, Player target, Vector2 at, float damage = -1f, float lockSeconds = -1f)
        {
            var go = new GameObject("JJK_Nue");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var nue = go.AddComponent<NueBird>();
            nue.Owner = caster;
            nue.CasterId = caster.playerID;
            nue.Id = id;
            nue.target = target;
            nue.pos = at;
            nue.speed = Mathf.Max(1f, Plugin.NueSpeed.Value);
            // Starts rising at half speed so the climb begins at once.
            nue.vel = Vector2.up * nue.speed * 0.5f;
            var extra = Copies.Extra(caster, "Nue");
            nue.damage = damage >= 0f ? damage : Mathf.Max(0f, Plugin.NueDamage.Value + Mathf.Max(0f, Plugin.NueDamagePerCopy.Value) * extra);
            nue.lockSeconds = Mathf.Clamp(lockSeconds >= 0f ? lockSeconds : Plugin.NueLock.Value + Mathf.Max(0f, Plugin.NueLockPerCopy.Value) * extra, 0f, 3f);

            nue.fig = JJKCards.Shiki.ShikiFigure.Create("nue", null, 20, go.transform);
            // Drawing with zero delta places the figure immediately without advancing it or
            // emitting sparks.
            if (nue.fig != null) { nue.fig.Play("appear", 0f, true); nue.Draw(0f); }
            else
            {
                var sprite = JJKCards.Core.Fx.Sprite("nue", 0.5f, 0.5f);
                nue.fallback = sprite == null;
                nue.sr = JJKCards.Core.Fx.MakeSprite("JJK_NueSprite", sprite ?? Visuals.GlowSprite,
                    nue.fallback ? new Color(0.25f, 0.35f, 0.60f, 0.95f) : Color.white, order: 20, parent: go.transform);
            }
            if (JJKCards.Core.BodyVisibility.Visible(caster))
                JJKCards.Core.Fx.Flash(at, DrawWidth, new Color(0.35f, 0.50f, 0.90f, 0.7f), 0.2f);
        }

        internal override void Cancel() => Vanish(puff: true);

        internal void Vanish(bool puff)
        {
            if (puff && !done) JJKCards.Core.Fx.Flash(pos, 1.4f, new Color(0.30f, 0.40f, 0.80f, 0.6f), 0.2f);
            if (fig != null) { fig.PlayOut(puff ? "vanish" : "strike", puff ? 0.2f : 0.28f, true); fig = null; }
            done = true;
            Destroy(gameObject);
        }

        /// <summary>
        /// The owner is excluded by the team comparison, as they share their own teamID.
        /// </summary>
        private bool Valid(Player p) =>
            p != null && Owner != null && p.data != null && !p.data.dead && p.gameObject.activeInHierarchy && p.teamID != Owner.teamID;

        private void Update()
        {
            if (done) return;
            var dt = TimeHandler.deltaTime;
            if (dt <= 0f) return;
            age += dt;
            // Unlike a retargeting chaser, this vanishes as soon as its target stops being valid.
            if (age >= Life || Owner == null || Owner.data == null || Owner.data.dead ||
                !Owner.gameObject.activeInHierarchy || !Valid(target))
            {
                Vanish(puff: true);
                return;
            }

            // Two stages: climb above the mark, then the dive.
            var aim = (Vector2)target.transform.position;
            var want = diving ? aim : aim + Vector2.up * 3.2f;
            var spd = diving ? speed * 1.5f : speed;
            var toward = want - pos;
            var dist = toward.magnitude;
            if (!diving)
            {
                // Dive once at altitude, or after a short climb.
                if (dist < 0.9f || age > 1.4f) diving = true;
            }
            var desired = dist > 0.001f ? toward / dist * spd : Vector2.zero;
            // Velocity turns gradually: speed 10 while diving gives spd 15, so at dt 0.02 it
            // changes by at most 1.8 per frame.
            vel = Vector2.MoveTowards(vel, desired, spd * 6f * dt);
            // The previous position lets the hit test cover the whole segment swept this frame, so
            // a fast dive cannot skip past the target.
            var prev = pos;
            pos += vel * dt;
            transform.position = new Vector3(pos.x, pos.y, 0f);
            Draw(dt);

            // Strike only on the dive, when this frame's path passes the mark.
            if (!diving || !Players.IsLocal(Owner.data)) return;
            if (Bullets.DistanceToSegment(aim, prev, pos) > Players.Radius(target) + 0.6f) return;
            Strike(aim);
        }

        private void Draw(float dt)
        {
            var flip = vel.x < 0f ? -1f : 1f;
            // Lean follows the dive angle, clamped between 70 degrees down and 20 up, and is
            // mirrored by flip.
            var lean = diving ? Mathf.Clamp(Mathf.Atan2(vel.y, Mathf.Abs(vel.x)) * Mathf.Rad2Deg, -70f, 20f) : 0f;
            if (fig != null)
            {
                if (fig.Playing != "appear" || fig.Done) fig.Play(diving ? "dive" : "fly", 0.1f, false);
                fig.Place(pos, flip, 1f, lean * flip);
                fig.Tick(dt);
            }
            else
            {
                if (sr == null) return;
                // Beak-forward, pulsing thunderbird.
                var pulse = 1f + 0.18f * Mathf.Sin(age * 26f);
                sr.transform.localRotation = Quaternion.Euler(0f, 0f, lean * flip);
                sr.transform.localScale = fallback
                    ? new Vector3(1.3f * flip, 0.7f * pulse, 1f)
                    : new Vector3(DrawWidth * flip, DrawWidth * pulse, 1f);
            }
            // Sparks come every 0.04 s while diving and every 0.1 s while climbing.
            if (dt <= 0f) return;
            sparkTimer -= dt;
            if (sparkTimer <= 0f)
            {
                sparkTimer = diving ? 0.04f : 0.1f;
                Fx.Spark(pos + Random.insideUnitCircle * 0.5f, Random.insideUnitCircle * 4f, 0.08f, TenShadowsEffect.NueBlue, 0.2f);
            }
        }

        private void Strike(Vector2 targetPos)
        {
            // Marked done first so later Updates stop moving it.
            done = true;
            var blocked = target.data.block != null && target.data.block.IsBlocking();
            var diff = targetPos - pos;
            // If the bird sits on the target's position, the hit direction defaults to down.
            var dir = diff.sqrMagnitude > 0.0001f ? diff.normalized : Vector2.down;
            var tech = TenShadowsEffect.TechOf(Owner);
            if (!blocked && tech != null)
                tech.HitPlayer(target, dir, damage, 600f, 0.3f);
            var lockTime = blocked ? 0f : lockSeconds;   // blocked Nue deals no damage and no stun
            if (Once.First("nue")) Plugin.Log?.LogInfo($"Nue: first dive strike (player {target.playerID}, blocked {blocked}).");
            TenShadowsEffect.RPCA_NueStrike(CasterId, Id, target.playerID, lockTime);
            if (Players.Networked)
                UnboundLib.NetworkingManager.RPC_Others(typeof(TenShadowsEffect), nameof(TenShadowsEffect.RPCA_NueStrike),
                    CasterId, Id, target.playerID, lockTime);
        }
    }
}
