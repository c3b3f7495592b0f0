/*
 * Implements three techniques: Red, Hollow Purple and Dismantle. Red and Purple are charge
 * abilities registered with the player's FireCharge; on release, the owner calls the spawn RPC
 * locally and then on other clients, so every client flies its own orb. Only the owner's Red orb
 * decides when to burst, and it broadcasts RPCA_RedBurst, which removes that owner's orbs
 * everywhere and runs Burst. Burst damages enemies on the owner's client and sends launches that
 * only the launched player's client applies. Purple counts casts per round in a static registry,
 * plans map erasure at launch, then carves, erases bullets and damages enemies as it travels;
 * Dismantle attaches a slash trail to bullets.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // ---------------------------------------------------------------- red
    public class RedEffect : Technique, IChargeAbility
    {
        /// <summary>
        /// Shared by Red's orb core, Burst's ring and the red half of Purple's merge animation.
        /// </summary>
        internal static readonly Color RedColor = new Color(1f, 0.3f, 0.3f, 1f);
        /// <summary>
        /// Obtained and registered in Start, unregistered in OnDestroy.
        /// </summary>
        private FireCharge charge;
        /// <summary>
        /// Game time from which ChargeReady is true; it starts at zero, so the first charge is
        /// ready at once.
        /// </summary>
        private float readyAt;

        public float MinHold => 0.55f;
        public bool ChargeReady => Time.time >= readyAt;
        public Color ChargeColor => RedColor;

        private void Start()
        {
            charge = FireCharge.For(player);
            charge.Register(this);
        }

        private void OnDestroy()
        {
            if (charge != null) charge.Unregister(this);
        }

        public void ReleaseCharge(float held, Vector2 aim)
        {
            if (!Alive || Nullified) return;
            // The cooldown is scaled by AttackSpeedFactor: with a factor of 0.5, Red is ready
            // again 0.75 s after release.
            readyAt = Time.time + 1.5f * AttackSpeedFactor(Gun);
            var pos = (Vector2)transform.position;
            // A near-zero aim has no usable direction, so it falls back to right.
            Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            dir = AimAssist(pos, dir);

            // Aimed at a wall, the orb spawns just short of it.
            float full = Players.Radius(player) + 0.35f;
            // Example: with a body radius of 0.5, full is 0.85; a wall at 0.4 gives dist 0.35, and
            // a wall at 0.03 clamps dist to 0, spawning the orb at the player's centre.
            float toWall = CastTerrain(pos, dir, full, out _);
            float dist = Mathf.Max(0f, Mathf.Min(full, toWall - 0.05f));
            var origin = pos + dir * dist;

            // The local call spawns this client's orb; RPC_Others spawns a copy on each other
            // client, never a second one here.
            RPCA_Red(player.playerID, origin.x, origin.y, dir.x, dir.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(RedEffect), nameof(RPCA_Red), player.playerID, origin.x, origin.y, dir.x, dir.y);
        }

        /// <summary>Bends the aim toward the enemy closest to the aim line, within
        /// the assist angle, range and line of sight.</summary>
        private Vector2 AimAssist(Vector2 from, Vector2 aim)
        {
            // Without a player list there is nothing to snap to, so the raw aim is returned.
            if (PlayerManager.instance == null) return aim;
            float assist = Plugin.RedAimAssist.Value, reach = Plugin.RedRange.Value;
            // The target keeps the aim; if nobody in reach is lined up the
            // shot goes exactly where it was pointed, like any other.
            Vector2 best = aim;
            // angle starts as the assist cone and shrinks to each accepted candidate, so the
            // closest-to-line enemy wins. Example: cone 20°, A at 15° then B at 8° gives B; a
            // later C at 12° is rejected.
            float angle = assist;
            foreach (var other in PlayerManager.instance.players)
            {
                if (!IsEnemy(other)) continue;
                var offset = (Vector2)other.transform.position - from;
                float d = offset.magnitude;
                // Enemies almost on top of the caster (under 0.1) or beyond RedRange are ignored.
                if (d < 0.1f || d > reach) continue;
                float off = Vector2.Angle(aim, offset);
                if (off > angle) continue;
                // Enemies behind terrain are skipped, even if they are better lined up.
                if (Blocked(from, (Vector2)other.transform.position, transform.root, other.transform.root)) continue;
                angle = off;
                // The aim is replaced outright by the unit vector to the chosen enemy.
                best = offset / d;
            }
            return best;
        }

        [UnboundRPC]
        public static void RPCA_Red(int playerID, float ox, float oy, float dx, float dy)
        {
            // Unknown ids spawn nothing on this client.
            var player = Players.ById(playerID);
            if (player == null) return;
            var go = new GameObject("JJK_Red") { transform = { position = new Vector3(ox, oy, 0f) } };
            var orb = go.AddComponent<RedOrb>();
            orb.Owner = player;
            // The direction is normalised again on receipt, so each client's orb moves at the same
            // speed.
            orb.dir = new Vector2(dx, dy).normalized;
            Sfx.Play("charge", 0.35f, 1.6f);
        }

        /// <summary>The convergence point is decided by whoever's orb reached it
        /// first (wall or player), and broadcast, so there's exactly one burst.</summary>
        [UnboundRPC]
        public static void RPCA_RedBurst(int playerID, float x, float y, float dx, float dy, int directTargetID)
        {
            // If the id resolves to no player, owner is null; Burst then still plays effects and
            // deflects every bullet in range, but deals no damage.
            var owner = Players.ById(playerID);

            // A copy of All is iterated. Every orb of this owner is removed, including remote
            // copies still in flight, so no second burst follows.
            foreach (var obj in TechniqueObject.All.ToArray())
                if (obj is RedOrb orb && orb.Owner == owner) orb.Remove();

            Burst(owner, new Vector2(x, y), new Vector2(dx, dy), directTargetID);
        }

        /// <summary>Launches one player; applied only on the client that controls them.</summary>
        [UnboundRPC]
        public static void RPCA_RedLaunch(int playerID, float vx, float vy)
        {
            var player = Players.ById(playerID);
            // Launches apply only to a live player controlled by this client; others ignore the
            // RPC and leave it to that player's own client.
            if (player == null || player.data == null || player.data.dead || !Players.IsLocal(player.data)) return;
            // A blocking player shrugs off the launch entirely.
            if (player.data.block != null && player.data.block.IsBlocking()) return;
            try
            {
                if (Limitless.VelocityField != null && player.data.playerVel != null)
                {
                    // Velocity is read and written through a reflected field rather than a public
                    // property.
                    var cur = (Vector2)Limitless.VelocityField.GetValue(player.data.playerVel);
                    var launch = new Vector2(vx, vy);
                    // Existing speed along the launch direction is kept, never negative and capped
                    // at 10. Example: launch (0,20) with current (0,15) gives (0,30), and with
                    // current (3,-5) gives (0,20).
                    float along = Mathf.Max(0f, Vector2.Dot(cur, launch.normalized));
                    Limitless.VelocityField.SetValue(player.data.playerVel, launch + launch.normalized * Mathf.Min(along, 10f));
                }
                if (player.data.healthHandler != null)
                    player.data.healthHandler.flyingFor = Mathf.Max(player.data.healthHandler.flyingFor, 0.6f);
            }
            catch (System.Exception ex) { Plugin.Log?.LogWarning("Red launch failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs on every client through RPCA_RedBurst. Visuals and bullet deflection happen
        /// everywhere; damage and launches happen only on the owner's client.
        /// </summary>
        internal static void Burst(Player owner, Vector2 c, Vector2 travel, int directTargetID)
        {
            float radius = Plugin.RedRadius.Value;
            // A zero travel vector would not normalise, so it becomes up.
            if (travel.sqrMagnitude < 0.0001f) travel = Vector2.up;
            travel.Normalize();
            Sfx.Play("red", 1f, 1f);
            Fx.Flash(c, 3f, new Color(1f, 0.5f, 0.45f, 0.9f), 0.2f);
            Fx.Ring(c, 0.4f, radius * 2f, RedColor, 0.35f);
            GamefeelManager.GameFeel(travel * 1.5f);

            // Repulsion wave: shoves bullets radially away from the burst.
            Limitless.PushRigidbodies(c, radius, 25f, false, 0f);
            foreach (var e in Bullets.All())
            {
                if (e.Move == null) continue;
                // With a known owner only bullets hostile to them are turned; with a null owner,
                // every bullet is.
                if (owner != null && !Bullets.IsEnemyOf(e, owner)) continue;
                var d = (Vector2)e.Go.transform.position - c;
                // Bullets exactly at the centre have no outward direction and are left alone.
                if (d.magnitude > radius || d.sqrMagnitude < 0.0001f) continue;
                // The velocity is redirected straight away from the centre at its original speed.
                e.Move.velocity = (Vector3)(d.normalized * ((Vector2)e.Move.velocity).magnitude);
            }

            // From here the owner's client alone decides hits, so each enemy is damaged and
            // launched once.
            if (owner == null || !Players.IsLocal(owner.data)) return;
            var re = owner.GetComponent<RedEffect>();
            if (re != null && PlayerManager.instance != null)
            {
                foreach (var t in PlayerManager.instance.players)
                {
                    if (!re.IsEnemy(t)) continue;
                    var d = (Vector2)t.transform.position - c;
                    float dist = d.magnitude;
                    bool direct = t.playerID == directTargetID;
                    // A direct target always counts; others must overlap the radius plus their own
                    // body radius.
                    if (!direct && d.magnitude > radius + Players.Radius(t)) continue;
                    // Mathf.Lerp clamps its fraction. Example: with radius 4 and dist 2, falloff
                    // is 0.725; beyond the radius it stays at 0.45.
                    float falloff = direct ? 1f : Mathf.Lerp(1f, 0.45f, dist / radius);
                    var outward = dist > 0.01f ? d / dist : travel;
                    // A direct hit mostly carries the target along the orb's travel, with a
                    // quarter of the push outward from the centre.
                    var push = direct ? travel * 0.75f + outward * 0.25f : outward;
                    // The 0.35 upward bias gives every launch some lift: outward (1,0) becomes
                    // about (0.944, 0.330).
                    var dir = (push.normalized + Vector2.up * 0.35f).normalized;
                    // Direct hits deal 1.2× damage.
                    re.HitPlayer(t, dir, Plugin.RedDamage.Value * re.DamageScale(re.Gun) * (direct ? 1.2f : 1f), 0f, 0.6f);
                    // Direct hits launch 1.25× as fast.
                    float launchSpeed = Plugin.RedLaunchSpeed.Value * falloff * (direct ? 1.25f : 1f);
                    // Heavenly Restriction resists part of the launch.
                    if (HeavenlyRestrictionEffect.Has(t)) launchSpeed *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                    var launch = dir * launchSpeed;
                    // The local call only takes effect if the target is controlled here; the RPC
                    // reaches the client that controls them.
                    RPCA_RedLaunch(t.playerID, launch.x, launch.y);
                    if (Players.Networked)
                        NetworkingManager.RPC_Others(typeof(RedEffect), nameof(RPCA_RedLaunch), t.playerID, launch.x, launch.y);
                }
            }

            var playerOffset = (Vector2)owner.transform.position - c;
            // The caster is rocket-jumped only on a non-direct burst within 3 units of them.
            // Because Burst only gets here on the owner's client, the local call is enough.
            if (directTargetID < 0 && playerOffset.magnitude < 3f)
            {
                // The push goes away from the burst centre, or straight up if the caster stands on
                // it.
                Vector2 up = playerOffset.sqrMagnitude > 0.01f ? playerOffset.normalized : Vector2.up;
                RPCA_RedLaunch(owner.playerID, up.x * Plugin.RedRocketJump.Value, up.y * Plugin.RedRocketJump.Value);
            }
        }
    }

    /// <summary>Red's core flying to a convergence point: a glowing sphere that
    /// bursts when it reaches a wall, an enemy (direct hit) or expires.</summary>
    public class RedOrb : TechniqueObject
    {
        /// <summary>
        /// Set by RPCA_Red as a unit vector.
        /// </summary>
        internal Vector2 dir;
        private float travelled;
        /// <summary>
        /// Set once a burst is decided or the orb is removed. Destroy is deferred, so this stops
        /// later Update calls from bursting again.
        /// </summary>
        private bool burst;
        private SpriteRenderer core;

        /// <summary>
        /// The orb's hit radius, used against enemy bodies in Update.
        /// </summary>
        internal override float Radius => 0.7f;

        private void Start()
        {
            core = Fx.MakeSprite("JJK_RedCore", Visuals.GlowSprite, RedEffect.RedColor, 18, transform);
            core.transform.localScale = Vector3.one * 1.6f;
        }

        internal override void Cancel()
        {
            Fx.Flash(transform.position, 1.5f, new Color(1f, 0.6f, 0.6f, 0.7f), 0.2f);
            Remove();
        }

        internal void Remove()
        {
            burst = true;
            Destroy(gameObject);
        }

        private void Update()
        {
            // A decided or removed orb does nothing more.
            if (burst) return;
            float dt = TimeHandler.deltaTime;
            float step = Plugin.RedSpeed.Value * dt;
            var from = (Vector2)transform.position;
            var isOwner = Owner != null && Players.IsLocal(Owner.data);
            // A wall stops it where it sits - the burst happens there, rather
            // than at a convergence point the shot never reached.
            float toWall = Technique.CastTerrain(from, dir, step + 0.3f, out _);
            // Example: step 0.5 and a wall at 0.6 gives walled (0.6 < 0.8), and the orb moves only
            // min(0.5, 0.3) = 0.3, keeping 0.3 clear of the wall.
            bool walled = toWall < step + 0.3f;
            var pos = from + dir * Mathf.Min(step, Mathf.Max(0f, toWall - 0.3f));
            transform.position = new Vector3(pos.x, pos.y, 0f);
            // The full step counts even when a wall shortens the move, so range still runs out.
            travelled += step;
            core.transform.localScale = Vector3.one * (1.6f + 0.2f * Mathf.Sin(Time.time * 40f));
            // A trail flash is left every third frame at the previous position.
            if (Time.frameCount % 3 == 0) Fx.Flash(from, 0.9f, new Color(1f, 0.35f, 0.3f, 0.5f), 0.12f);
            if (!isOwner)
            {
                // Only the owner decides the burst; other copies just fly and
                // expire well past range.
                if (travelled > Plugin.RedRange.Value + 6f) Remove();
                return;
            }

            Player nearest = null;
            float nearestDist = float.MaxValue;
            if (PlayerManager.instance != null)
                foreach (var p in PlayerManager.instance.players)
                {
                    // Only living enemies on another team can be hit directly.
                    if (p == null || p == Owner || p.data == null || p.data.dead || p.teamID == Owner.teamID) continue;
                    // The distance is to the segment swept this frame, so a fast orb cannot skip
                    // past a body between frames; the nearest overlapping enemy wins.
                    float d = Bullets.DistanceToSegment((Vector2)p.transform.position, from, pos);
                    if (d > Radius + Players.Radius(p) || d >= nearestDist) continue;
                    nearestDist = d;
                    nearest = p;
                }
            // The orb keeps flying until it hits an enemy, meets a wall or passes RedRange.
            if (nearest == null && !walled && travelled < Plugin.RedRange.Value) return;
            burst = true;
            // A direct hit bursts on the near side of the target, pulled back 0.8 body radii.
            // Example: radius 0.5, moving right, target at (10,0) gives (9.6,0).
            var c = nearest != null ? (Vector2)nearest.transform.position - dir * (Players.Radius(nearest) * 0.8f) : pos;
            // -1 marks a burst with no direct target, which is also what lets Burst rocket-jump
            // the caster.
            int targetID = nearest != null ? nearest.playerID : -1;
            RedEffect.RPCA_RedBurst(Owner.playerID, c.x, c.y, dir.x, dir.y, targetID);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(RedEffect), nameof(RedEffect.RPCA_RedBurst), Owner.playerID, c.x, c.y, dir.x, dir.y, targetID);
        }
    }

    /// <summary>Hollow Purple: a charged shot with a limited number of casts
    /// per round.</summary>
    public class PurpleEffect : Technique, IChargeAbility
    {
        internal static readonly Color PurpleColor = new Color(0.72f, 0.35f, 1f, 1f);
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy, so RearmAll can reset
        /// them.
        /// </summary>
        private static readonly List<PurpleEffect> All = new List<PurpleEffect>();

        /// <summary>Set once this round's casts are spent.</summary>
        internal bool UsedThisRound;

        /// <summary>How many casts went out this round.</summary>
        internal int Casts;

        /// <summary>
        /// Resets round state on each registered instance, skipping null entries.
        /// </summary>
        internal static void RearmAll()
        {
            foreach (var p in All)
                if (p != null)
                {
                    p.UsedThisRound = false;
                    p.Casts = 0;
                }
        }

        protected override void Awake()
        {
            base.Awake();
            All.Add(this);
        }
        private FireCharge charge;

        /// <summary>1.4 seconds, scaled by the 200% marker.</summary>
        public float MinHold => 1.4f * Purple200Marker.ChargeScale(player);
        /// <summary>
        /// Readiness depends only on remaining casts; there is no time cooldown.
        /// </summary>
        public bool ChargeReady => !UsedThisRound;
        public Color ChargeColor => PurpleColor;

        private void Start()
        {
            charge = FireCharge.For(player);
            charge.Register(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (charge != null) charge.Unregister(this);
        }

        public void ReleaseCharge(float held, Vector2 aim)
        {
            if (!Alive || Nullified || UsedThisRound) return;
            // The orb starts ahead of the player by their body radius plus 1.2 along the aim.
            var origin = (Vector2)transform.position + aim * (Players.Radius(player) + 1.2f);
            RPCA_Purple(player.playerID, origin.x, origin.y, aim.x, aim.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(PurpleEffect), nameof(RPCA_Purple), player.playerID, origin.x, origin.y, aim.x, aim.y);
        }

        /// <summary>Every client spawns the same orb; only the owner's client
        /// deals damage with it.</summary>
        [UnboundRPC]
        public static void RPCA_Purple(int playerID, float ox, float oy, float dx, float dy)
        {
            var player = Players.ById(playerID);
            if (player == null) return;
            var fx = player.GetComponent<PurpleEffect>();
            if (fx != null)
            {
                // Counting happens in the RPC, so every client's copy of this component tracks the
                // same count. Example: with 2 casts per point, the first cast leaves UsedThisRound
                // false and the second sets it.
                fx.Casts++;
                fx.UsedThisRound = fx.Casts >= Purple200Marker.CastsPerPoint(player);
            }
            var go = new GameObject("JJK_HollowPurple") { transform = { position = new Vector3(ox, oy, 0f) } };
            var orb = go.AddComponent<PurpleOrb>();
            orb.Owner = player;
            // Launch must follow AddComponent before the first Update, because Update uses the
            // sprites and path that Launch creates.
            orb.Launch(new Vector2(ox, oy), new Vector2(dx, dy).normalized);
            if (Purple200Marker.Has(player)) Purple200Marker.Flourish(player, new Vector2(ox, oy));
        }
    }

    /// <summary>The convergence: reality erased, then released.</summary>
    public class PurpleOrb : TechniqueObject
    {
        /// <summary>
        /// Seconds spent on the blue-and-red merge before the orb starts to move.
        /// </summary>
        private const float MergeTime = 0.4f;
        /// <summary>
        /// Maximum travel. It is also the length of the planning cast and the cap on carved
        /// one-unit steps.
        /// </summary>
        private const float Range = 48f;

        private Vector2 origin, dir;
        private float age;
        private float travelled;

        // What the orb will meet on its way: the affected map piece, the
        // distance at which it arrives there, and whether that piece is a
        // networked object. Networked pieces are disabled at the moment of
        // contact rather than carved.
        private readonly List<Doomed> doomed = new List<Doomed>();
        /// <summary>
        /// Player ids already damaged, so each enemy is hit at most once per orb.
        /// </summary>
        private readonly HashSet<int> hitPlayers = new HashSet<int>();
        /// <summary>
        /// Number of one-unit path segments carved so far.
        /// </summary>
        private int carvedSteps;

        private SpriteRenderer core, halo, blue, red;
        private bool cancelled;
        /// <summary>
        /// Static, so the carve warning and the crater info are each logged once across all orbs.
        /// </summary>
        private static bool carveWarned;
        private static bool loggedCarve;

        /// <summary>
        /// Re-evaluated on every use, so it follows the owner's marker scaling.
        /// </summary>
        internal override float Radius => Plugin.PurpleRadius.Value * Purple200Marker.RadiusScale(Owner);

        internal void Launch(Vector2 from, Vector2 direction)
        {
            origin = from;
            dir = direction;
            core = Fx.MakeSprite("JJK_PurpleCore", Visuals.GlowSprite, PurpleEffect.PurpleColor, 19, transform);
            halo = Fx.MakeSprite("JJK_PurpleHalo", Fx.Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite, new Color(0.85f, 0.6f, 1f, 0.9f), 18, transform);
            // Blue and red are not parented to the orb; OnDisable destroys them if the orb goes
            // away early.
            blue = Fx.MakeSprite("JJK_PurpleBlue", Visuals.GlowSprite, new Color(0.35f, 0.6f, 1f, 1f), 20, null);
            red = Fx.MakeSprite("JJK_PurpleRed", Visuals.GlowSprite, RedEffect.RedColor, 20, null);
            // Core and halo stay invisible until the merge ends and Update sizes them.
            core.transform.localScale = Vector3.zero;
            halo.transform.localScale = Vector3.zero;
            Sfx.Play("purple", 1f, 1f);
            PlanErasure();
        }

        /// <summary>
        /// A single circle cast along the whole path at launch fixes which map pieces will be hit
        /// and at what distance; later map changes are not picked up.
        /// </summary>
        private void PlanErasure()
        {
            var map = Limitless.CurrentMap;
            if (map == null) return;
            var hits = Physics2D.CircleCastAll(origin, Radius, dir, Range);
            var done = new HashSet<int>();
            foreach (var hit in hits)
            {
                var col = hit.collider;
                // Triggers, non-map objects, player bodies and projectiles are not map pieces to
                // erase.
                if (col == null || col.isTrigger) continue;
                if (!col.transform.IsChildOf(map.transform)) continue;
                if (col.GetComponentInParent<Player>() != null) continue;   // bodies are handled live
                if (col.GetComponentInParent<ProjectileHit>() != null) continue;

                var go = col.gameObject;
                var parent = go.transform.parent;
                // Hits on a carve child, or on a renderer-less child of a rendered non-root
                // parent, are credited to the parent.
                if (go.name == "dalvovik-carve" && parent != null) go = parent.gameObject;
                else if (go.GetComponent<Renderer>() == null && parent != null && parent != map.transform && parent.GetComponent<Renderer>() != null)
                    go = parent.gameObject;
                // Each piece is planned once, and the map root itself is never erased.
                if (go == map.gameObject || !done.Add(go.GetInstanceID())) continue;
                doomed.Add(new Doomed { Go = go, At = hit.distance, Networked = go.GetComponentInParent<PhotonView>() != null });
            }
        }

        internal override void Cancel()
        {
            // Guards against a second flash and Destroy.
            if (cancelled) return;
            cancelled = true;
            Fx.Flash(transform.position, 4f, new Color(0.9f, 0.7f, 1f, 0.9f), 0.3f);
            Destroy(gameObject);
        }

        private void Update()
        {
            float dt = TimeHandler.deltaTime;
            age += dt;

            if (age < MergeTime) // blue and red spheres converging
            {
                // Example: at age 0.2, f is 0.5, so each sphere sits 0.8 off the path at scale
                // 1.1.
                float f = age / MergeTime;
                var off = new Vector2(-dir.y, dir.x) * (1.6f * (1f - f));
                blue.transform.position = origin + off;
                red.transform.position = origin - off;
                float pinch = 0.8f + 0.6f * f;
                blue.transform.localScale = red.transform.localScale = new Vector3(pinch, pinch, 1f);
                return;
            }
            // The first frame after the merge destroys both spheres; the red check makes the flash
            // and shake happen once.
            if (blue != null) { Destroy(blue.gameObject); blue = null; }
            if (red != null)
            {
                Destroy(red.gameObject);
                red = null;
                Fx.Flash(origin, 5f, Color.white, 0.25f);
                GamefeelManager.GameFeel(dir * 2f);
            }

            float step = Plugin.PurpleSpeed.Value * dt;
            travelled += step;
            // Position is recomputed from origin and total distance, not accumulated, so it stays
            // on the planned line.
            var pos = origin + dir * travelled;
            transform.position = new Vector3(pos.x, pos.y, 0f);

            float size = Radius * 2f;
            core.transform.localScale = new Vector3(size, size, 1f) * (1f + 0.06f * Mathf.Sin(age * 50f));
            halo.transform.localScale = new Vector3(size * 1.25f, size * 1.25f, 1f);
            halo.transform.rotation = Quaternion.Euler(0f, 0f, age * 200f);

            // Map pieces the orb has reached are carved, or removed outright
            // when they are networked or carving is turned off.
            for (int i = doomed.Count - 1; i >= 0; i--)
            {
                var piece = doomed[i];
                // A piece is reached once the orb's front, travelled plus Radius, passes the
                // planned cast distance.
                if (travelled + Radius < piece.At) continue;      // still short of it
                // Pieces already destroyed or inactive are dropped with no effect.
                if (piece.Go != null && piece.Go.activeInHierarchy)
                {
                    // A burst on contact.
                    var contact = origin + dir * (piece.At + Radius);
                    Fx.Flash(contact, 3f, new Color(0.8f, 0.5f, 1f, 0.8f), 0.3f);
                    if (piece.Networked || !Plugin.PurpleCarves.Value) Erase(piece.Go);
                    else
                    {
                        // The crater scales with the orb's radius.
                        int n = Carve(() => Terrain.TerrainCarve.CarveCircle(
                            contact, Radius * Plugin.PurpleCraterScale.Value, Terrain.CarveFilter.All, 1.3f));
                        if (!loggedCarve) { loggedCarve = true; Plugin.Log?.LogInfo(
                            "Hollow Purple crater on '" + piece.Go.name + "': " + n + " piece(s) carved."); }
                        // Nothing left to carve here - clear it outright.
                        if (n <= 0 && piece.Go.GetComponent<Terrain.DalvovikCarvedPiece>() == null) Erase(piece.Go);
                    }
                }
                // Every reached piece leaves the list, so it is handled only once.
                doomed.RemoveAt(i);
            }

            // Carve the path the orb has covered, a unit at a time.
            if (Plugin.PurpleCarves.Value)
            {
                // One capsule per whole unit travelled, at most Range of them. Example: travelled
                // 3.7 from zero carves 0–1, 1–2 and 2–3, then waits.
                while (carvedSteps + 1 <= travelled && carvedSteps < Range)
                {
                    // a and b are declared inside the loop, so each lambda captures its own
                    // segment.
                    var a = origin + dir * carvedSteps;
                    var b = origin + dir * (carvedSteps + 1);
                    carvedSteps++;
                    Carve(() => Terrain.TerrainCarve.CarveCapsule(
                        a, b, Radius, Terrain.CarveFilter.All, 1.3f));
                }
            }
            Bullets.EraseInCircle(pos, Radius, null);

            // Only the owner's client deals Purple damage.
            var pe = Owner != null && Players.IsLocal(Owner.data) && PlayerManager.instance != null ? Owner.GetComponent<PurpleEffect>() : null;
            if (pe != null)
                foreach (var p in PlayerManager.instance.players)
                {
                    if (!pe.IsEnemy(p)) continue;
                    if (((Vector2)p.transform.position - pos).magnitude <= Radius + Players.Radius(p))
                    {
                        if (!hitPlayers.Contains(p.playerID))
                        {
                            hitPlayers.Add(p.playerID);
                            pe.HitPlayer(p, dir, Plugin.PurpleDamage.Value * Purple200Marker.DamageScale(Owner), 2500f, 0.5f);
                        }
                    }
                }

            // The orb ends once it has covered Range.
            if (travelled >= Range) Destroy(gameObject);
        }

        /// <summary>Runs a carve, logging the first failure instead of letting
        /// the exception escape.</summary>
        private static int Carve(System.Func<int> op)
        {
            try { return op(); }
            catch (System.Exception e)
            {
                if (!carveWarned)
                {
                    carveWarned = true;
                    Plugin.Log?.LogWarning("Hollow Purple carve failed: " + e);
                }
                return 0;
            }
        }

        /// <summary>Removes a doomed map/prop piece. Pieces with no photon view
        /// are deactivated; networked ones have every collider and renderer
        /// turned off and their body simulation stopped - gone from play and
        /// from view, and consistent for everyone since each client runs the
        /// same effect.</summary>
        private static void Erase(GameObject go)
        {
            // Pieces with no PhotonView above them are deactivated; the other branches also reach
            // inactive children.
            if (go.GetComponentInParent<PhotonView>() == null) { go.SetActive(false); return; }
            foreach (var col in go.GetComponentsInChildren<Collider2D>(true)) col.enabled = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody2D>(true)) rb.simulated = false;
        }

        /// <summary>
        /// Blue and red are unparented, so they must be destroyed here if the orb is disabled
        /// mid-merge.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (blue != null) Destroy(blue.gameObject);
            if (red != null) Destroy(red.gameObject);
        }

        private sealed class Doomed { public GameObject Go; public float At; public bool Networked; }
    }

    /// <summary>Gives each Dismantle bullet a slashing trail.</summary>
    public class DismantleEffect : Technique, IBulletSetup
    {
        /// <summary>
        /// The trail is added only if absent, so repeated setup never stacks trails; the info line
        /// is logged once, for the owner's copy.
        /// </summary>
        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            if (bullet.GetComponent<DismantleTrail>() == null) bullet.AddComponent<DismantleTrail>();
            if (ownerCopy && Once.First("dismantle")) Plugin.Log?.LogInfo("Dismantle: first wall-cutting bullet.");
        }
    }

    /// <summary>The gouge a Dismantle bullet draws as it cuts.</summary>
    public class DismantleTrail : MonoBehaviour
    {
        private float timer;
        private Vector3 last;
        private void Start() { last = transform.position; }
        private void Update()
        {
            // timer starts at zero, so the first Update draws at once; slashes then come every
            // 0.05 s.
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = 0.05f;
            var d = (Vector2)(transform.position - last);
            last = transform.position;
            // A bullet that has not moved has no direction to slash along.
            if (d.sqrMagnitude < 0.0001f) return;
            // The slash follows the movement since the last sample, jittered by up to 25° either
            // way.
            Fx.Slash(transform.position, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + Random.Range(-25f, 25f),
                1.1f, new Color(1f, 0.9f, 0.9f, 0.7f), 0.14f, 14);
        }
    }
}
