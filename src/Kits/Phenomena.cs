/*
 * Turns a player's shots into steering birds and gives them a blood-orb burst technique, with the
 * visuals for both. BlackBirdEffect binds to the owner's current gun and records itself in a
 * static gun-to-effect table. It subscribes to the gun's projectile event to flap and caw, hides
 * the gun's spring parts and draws a perched crow. MakeBird reshapes a bullet and attaches
 * BirdBullet, which bends the bullet's velocity toward the lowest-cost enemy in its cone each
 * frame. SupernovaEffect gains orbs on the local owner's shots and syncs the count by RPC. When
 * the count is full and an enemy is in range, it damages enemies along each shard line locally,
 * then sends RPCA_Supernova so every client draws ShardBeamFx beams and clears the count.
 */
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Black Bird: the bullet becomes a bird that turns at a limited rate toward enemies inside a
    /// cone and range. A bird perches above the gun while its owner is visible, flaps after each
    /// shot in <see cref="OnShot"/>, and caws at most every 0.18 s. The gun's spring parts are hidden while bound.
    /// </summary>
    public class BlackBirdEffect : Core.Technique
    {
        /// <summary>
        /// BindGun writes the entry. UnbindGun removes it only if it still points at this instance,
        /// so another effect that has since bound the same gun keeps its entry.
        /// </summary>
        internal static readonly Dictionary<Gun, BlackBirdEffect> ByGun = new Dictionary<Gun, BlackBirdEffect>();
        /// <summary>
        /// Holds only the renderers this instance switched off. UnbindGun turns these back on and
        /// leaves parts alone that were already disabled.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Behaviour> hiddenShadows = new List<Behaviour>();
        private Gun gun;
        /// <summary>
        /// Stored once so that the += in BindGun and the -= in UnbindGun use the same delegate.
        /// </summary>
        private System.Action<GameObject> shotHandler;
        private SpriteRenderer perch;                 // small bird above the gun (fallback when Shiki art is absent)
        private Shiki.ShikiFigure perchFig;           // the trained crow model, when Shiki is installed
        private float flap;                           // 1 just after a shot, decays to 0
        private float lastCaw;

        /// <summary>
        /// Checked every frame and in each MakeBird call, so adding or removing the marker takes
        /// effect without rebinding.
        /// </summary>
        internal bool HasVow => GetComponent<BirdStrikeMarker>() != null;

        protected override void Awake()
        {
            base.Awake();
            // Must be set before Start, because Start's BindGun subscribes this handler.
            shotHandler = OnShot;
        }

        private void Start() => BindGun();
        private void OnDestroy() => UnbindGun();

        private void Update()
        {
            // Rebinds when the weapon handler swaps guns. BindGun first unbinds the old gun, which
            // restores its hidden parts.
            if (data != null && data.weaponHandler != null && data.weaponHandler.gun != gun) BindGun();
            if (gun == null || (perch == null && perchFig == null)) return;
            // The perch is hidden while the owner is dead, the gun object is inactive, or the body
            // is not visible.
            bool visible = !data.dead && gun.gameObject.activeInHierarchy && Core.BodyVisibility.Visible(player);
            if (perchFig != null) perchFig.SetShown(visible);
            else perch.enabled = visible;
            if (!visible) return;
            // Flap decays at 4 per second, so it falls from 1 to 0 in 0.25 s.
            flap = Mathf.MoveTowards(flap, 0f, Time.deltaTime * 4f);
            Vector2 dir = gun.shootPosition != null ? (Vector2)gun.shootPosition.forward : Vector2.right;
            // Aiming left mirrors the bird. The tilt is 35% of the aim angle times flip: aiming
            // up-left at 135° gives 47.25 × -1 = -47.25°.
            float flip = dir.x < 0f ? -1f : 1f;
            if (perchFig != null)
            {
                // Goes back to the perch loop once a caw has finished, or whenever anything other
                // than a caw is playing.
                if (perchFig.Playing != "caw" || perchFig.Done) perchFig.Play("perch", 0.1f, false);
                // Scale is 0.95 with the Vow and 0.76 without, and the bird sits 0.1 + 0.14 ×
                // scale above the gun.
                float scale = (HasVow ? 1f : 0.8f) * 0.95f;
                perchFig.Place((Vector2)(gun.transform.position + Vector3.up * (0.1f + 0.14f * scale)), flip, scale,
                    Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg * 0.35f * flip);
                perchFig.Tick(Time.deltaTime);
                return;
            }
            perch.transform.position = gun.transform.position + Vector3.up * 0.1f;
            perch.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg * 0.35f * flip);
            // Without the Vow the sprite grows from 0.8 to 0.8 × 1.35 = 1.08 right after a shot,
            // then shrinks back as flap decays.
            float s = (HasVow ? 1f : 0.8f) * (1f + flap * 0.35f);
            perch.transform.localScale = new Vector3(s * flip, s, 1f);
            // FrameB shows while flap > 0.3, which is the first 0.175 s after a shot. It also
            // shows as an idle blink of 0.08 / 1.3 ≈ 0.06 s in every ~0.77 s cycle.
            perch.sprite = (flap > 0.3f || Mathf.Repeat(Time.time * 1.3f, 1f) < 0.08f) ? BirdBullet.FrameB : BirdBullet.FrameA;
        }

        private void OnShot(GameObject bullet)
        {
            flap = 1f;
            perchFig?.Play("caw", 0.03f, true);
            // The caw animation restarts on every shot, but the sound plays at most once per 0.18
            // s.
            if (Time.time - lastCaw > 0.18f)
            {
                lastCaw = Time.time;
                Util.Sfx.Play("caw", 0.35f, UnityEngine.Random.Range(0.85f, 1.2f));
            }
        }

        internal void MakeBird(GameObject bullet)
        {
            var mt = bullet.GetComponent<MoveTransform>();
            // Speed is scaled by config, and gravity and world force are zeroed, so the bird flies
            // straight unless BirdBullet steers it.
            if (mt != null) { mt.localForce *= Plugin.BirdSpeed.Value; mt.gravity = 0f; mt.worldForce = Vector3.zero; }
            // the trail grows with the Vow
            var trail = bullet.GetComponent<RayCastTrail>();
            if (trail != null && HasVow) trail.extraSize += 0.12f;
            var hit = bullet.GetComponent<ProjectileHit>();
            // A negative damage setting is clamped to 0 instead of making damage negative.
            if (hit != null) hit.damage *= Mathf.Max(0f, Plugin.BirdDamage.Value);
            // Reuses an existing BirdBullet, so a second call reconfigures it instead of adding
            // another component.
            var homing = bullet.GetComponent<BirdBullet>() ?? bullet.AddComponent<BirdBullet>();
            // For example, a 180°/s setting becomes 270°/s with the Vow.
            float turn = Plugin.BirdTurnRate.Value * (HasVow ? 1.5f : 1f);   // Vow: +50% turn rate
            float cone = Plugin.BirdCone.Value;
            // The last argument is the bird's render scale: 1.3 with the Vow, 0.95 without.
            homing.Setup(player, turn, cone, Plugin.BirdRange.Value, HasVow ? 1.3f : 0.95f);
        }

        private void BindGun()
        {
            // Unbinding first restores the previous gun's parts and destroys the old perch, so
            // repeated binds never stack perches or leave parts hidden.
            UnbindGun();
            gun = data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun == null) return;
            ByGun[gun] = this;
            gun.ShootPojectileAction += shotHandler;
            // hide the spring's Handle and Barrel while bound
            var spring = gun.transform.Find("Spring");
            if (spring != null)
            {
                foreach (var name in new[] { "Handle", "Barrel" })
                {
                    var piece = spring.Find(name);
                    if (piece == null) continue;
                    // The true argument includes inactive children, but only renderers that are
                    // currently enabled are switched off and recorded.
                    foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) { r.enabled = false; hidden.Add(r); }
                    foreach (var sf in piece.GetComponentsInChildren<SFPolygon>(true))
                        if (sf.enabled) { sf.enabled = false; hiddenShadows.Add(sf); }
                }
            }
            // Create may return null. In that case a plain sprite perch using FrameA is made
            // instead.
            perchFig = Shiki.ShikiFigure.Create("crow", null, 12, transform);
            if (perchFig != null) perchFig.Play("perch", 0f, true);
            else perch = Core.Fx.MakeSprite("JJK_Perch", BirdBullet.FrameA, Color.white, 12, transform);
        }

        private void UnbindGun()
        {
            if (gun != null)
            {
                gun.ShootPojectileAction -= shotHandler;
                // Removes the table entry only when it still belongs to this instance.
                if (ByGun.TryGetValue(gun, out var owner) && owner == this) ByGun.Remove(gun);
            }
            foreach (var r in hidden) if (r != null) r.enabled = true;
            foreach (var b in hiddenShadows) if (b != null) b.enabled = true;
            hidden.Clear();
            hiddenShadows.Clear();
            // Both perch forms are torn down, so the next BindGun starts from neither.
            if (perch != null) Object.Destroy(perch.gameObject);
            perch = null;
            perchFig?.Destroy();
            perchFig = null;
            gun = null;
        }
    }

    // ---------------- Black Bird bullet (JJK_Bullet) ----------------

    /// <summary>
    /// The carrier bird on a Black Bird bullet: its own render and wing frames, and a limited-rate
    /// heading bias toward the nearest enemy inside a cone and range cap.
    /// </summary>
    public class BirdBullet : MonoBehaviour
    {
        private static Sprite frameA, frameB;
        /// <summary>
        /// Each frame sprite is loaded on first use and cached in a static field for all birds.
        /// </summary>
        internal static Sprite FrameA => frameA ?? (frameA = Core.Fx.Sprite("bird_a"));
        internal static Sprite FrameB => frameB ?? (frameB = Core.Fx.Sprite("bird_b"));

        private MoveTransform move;
        private Player owner;
        private float turn;    // deg/sec
        private float cone;    // deg half-angle
        private float range;   // metres
        private float size;    // render scale
        /// <summary>
        /// Seconds since Setup. Steering waits until this passes 0.08.
        /// </summary>
        private float age;     // skip tracking the bird's own launch frames
        private float phase;

        private SpriteRenderer sr;     // fallback flapping (A/B) frames while the Shiki crow is absent
        private Shiki.ShikiFigure fig; // the trained crow model, when installed

        /// <summary>Called from <see cref="BlackBirdEffect.MakeBird"/>.</summary>
        internal void Setup(Player shooter, float turnRate, float coneDeg, float maxRange, float scale)
        {
            owner = shooter;
            turn = turnRate;
            cone = coneDeg;
            range = maxRange;
            size = scale;
            // A random phase keeps birds out of step: it seeks the crow animation and offsets the
            // sprite flap cycle.
            phase = UnityEngine.Random.value;
            move = GetComponent<MoveTransform>();
            // Guarded so that calling Setup again does not create a second visual.
            if (sr == null && fig == null)
            {
                // The visual has no parent, so it does not follow the bullet by itself. LateUpdate
                // places it, and OnDisable and OnDestroy hide and destroy it.
                fig = Shiki.ShikiFigure.Create("crow", null, 14, null);
                if (fig != null) { fig.Play("fly", 0f, true); fig.Seek(phase * 0.28f); }
                else sr = Core.Fx.MakeSprite("JJK_Bird", FrameA, Color.white, 14, null);
            }
        }

        private void Update()
        {
            if (move == null) return;
            float dt = TimeHandler.deltaTime;
            age += dt;
            Vector2 vel = move.velocity;
            float speed = vel.magnitude;
            // Steering needs the bird past its first 0.08 s, moving faster than 1, and an owner
            // who is not nullified.
            if (age > 0.08f && speed > 1f && owner != null && !Core.Nullify.IsNullified(owner) && PlayerManager.instance != null)
            {
                Vector2 pos = transform.position;
                Player best = null;
                float bestCost = float.MaxValue;
                foreach (var p in PlayerManager.instance.players)
                {
                    // Skips the owner, dead players and anyone on the owner's team.
                    if (p == null || p == owner || p.data == null || p.data.dead || p.teamID == owner.teamID) continue;
                    var toP = (Vector2)p.transform.position - pos;
                    float dist = toP.magnitude;
                    // Targets beyond range, or closer than 0.05, are ignored; a near-zero vector
                    // gives no usable direction.
                    if (dist > range || dist < 0.05f) continue;
                    float off = Vector2.Angle(vel, toP);
                    if (off > cone) continue;
                    // Adds degrees to metres. An enemy 10° off at 8 m (cost 18) beats one 2° off
                    // at 20 m (cost 22).
                    float cost = off + dist; // prefers the enemy the bird is already pointed at
                    if (cost < bestCost) { bestCost = cost; best = p; }
                }
                if (best != null)
                {
                    // The desired velocity keeps the current speed and only changes direction.
                    var desired = ((Vector2)best.transform.position - pos).normalized * speed;
                    // RotateTowards turns by at most turn × dt radians, and a magnitude delta of 0
                    // keeps the speed. At 180°/s and dt 0.02, that is 3.6° per frame.
                    var heading = Vector3.RotateTowards(vel, desired, turn * Mathf.Deg2Rad * dt, 0f);
                    // Keeps the original z component of the velocity.
                    move.velocity = new Vector3(heading.x, heading.y, move.velocity.z);
                    vel = heading;
                }
            }
        }

        private void LateUpdate()
        {
            if (sr == null && fig == null) return;
            Vector2 vel = move != null ? (Vector2)move.velocity : Vector2.right;
            // Near-zero velocity falls back to facing right, so the angle stays defined.
            if (vel.sqrMagnitude < 0.01f) vel = Vector2.right;
            float flip = vel.x < 0f ? -1f : 1f;

            if (fig != null)
            {
                // Adding 180° when mirrored keeps the flipped bird upright. Moving left, atan2
                // gives 180°, plus 180° is 360°, and the x-scale of -1 makes it face left.
                fig.Place(transform.position, flip, size, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg + (flip < 0f ? 180f : 0f));
                fig.Tick(Time.deltaTime);
                return;
            }

            sr.transform.position = transform.position;
            sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg + (flip < 0f ? 180f : 0f));
            sr.transform.localScale = new Vector3(size * flip, size, 1f);
            // The sprite flaps at 7 cycles per second, spending half of each cycle on each frame.
            sr.sprite = Mathf.Repeat(Time.time * 7f + phase, 1f) < 0.5f ? FrameA : FrameB;
        }

        /// <summary>
        /// The visual is not a child of the bullet, so it must be hidden here explicitly.
        /// </summary>
        private void OnDisable() { if (sr != null) sr.enabled = false; fig?.SetShown(false); }
        private void OnDestroy() { if (sr != null) Object.Destroy(sr.gameObject); fig?.Destroy(); }
    }

    // ---------------- Black Bird vow (BirdStrike) ----------------

    /// <summary>
    /// Vow marker: its presence strengthens the Black Bird. Presence only.
    /// </summary>
    public class BirdStrikeMarker : MonoBehaviour { }

    // ---------------- Supernova ----------------

    /// <summary>
    /// Blood Supernova: while the owner fires, blood orbs gather around them, one per interval up to
    /// the cap. When the count is full and an enemy is in range, each orb fires a blood shard toward
    /// it, spread around the line to the target, and the count is cleared on every machine.
    /// </summary>
    public class SupernovaEffect : Core.Technique, Core.IPointReset
    {
        /// <summary>
        /// Changed only through the RPC handlers and ResetPoint, so all clients see the same count.
        /// </summary>
        internal int Orbs;
        /// <summary>
        /// nextOrbAt limits how often orbs are gained, nextTry delays the next target search, and
        /// spin is the ring angle in radians.
        /// </summary>
        private float nextOrbAt, nextTry, spin;
        private Gun boundGun;
        private System.Action<GameObject> handler;
        private readonly List<SpriteRenderer> drops = new List<SpriteRenderer>();

        /// <summary>
        /// Whatever the config says, the cap stays between 3 and 10.
        /// </summary>
        internal int Max => Mathf.Clamp(Plugin.SupernovaOrbs.Value, 3, 10);
        /// <summary>
        /// The base damage plus a per-copy bonus for each extra copy; negative settings count as 0.
        /// </summary>
        internal float Damage
            => Mathf.Max(0f, Plugin.SupernovaDamage.Value)
            + Mathf.Max(0f, Plugin.SupernovaDamagePerCopy.Value) * Core.Copies.Extra(player, "Blood Supernova");

        protected override void Awake()
        {
            base.Awake();
            handler = OnShot;
            // Registered here and removed in OnDestroy.
            Core.PointReset.Add(this);
        }

        private void Start() => Bind();
        /// <summary>
        /// Clears state on this machine only; no RPC is sent.
        /// </summary>
        public void ResetPoint() { Orbs = 0; nextOrbAt = nextTry = 0f; }

        private void Bind()
        {
            // Update calls this every 30 frames; it does nothing while the gun is unchanged.
            var g = Gun; // re-bind if the handler swaps guns
            if (g == boundGun) return;
            Unbind();
            boundGun = g;
            if (boundGun != null) boundGun.ShootPojectileAction += handler;
        }

        private void Unbind()
        {
            if (boundGun != null) boundGun.ShootPojectileAction -= handler;
            boundGun = null;
        }

        private void OnDestroy()
        {
            Unbind();
            Core.PointReset.Remove(this);
            foreach (var d in drops) if (d != null) Object.Destroy(d.gameObject);
        }

        private void OnDisable() { foreach (var d in drops) if (d != null) d.enabled = false; }

        private void OnShot(GameObject bullet)
        {
            try
            {
                // Only the local owner gains orbs, and at most one per interval. The interval is
                // never shorter than 0.02 s.
                if (!IsLocal || !Alive || Nullified || Orbs >= Max || Time.time < nextOrbAt) return;
                nextOrbAt = Time.time + Mathf.Max(0.02f, Plugin.SupernovaOrbInterval.Value);
                SetOrbs(Orbs + 1);
                // Logs only the first orb gained.
                if (Util.Once.First("supernovaorb")) Plugin.Log?.LogInfo("Blood Supernova: first blood orb.");
            }
            catch (System.Exception e)
            {
                // Exceptions stop here instead of escaping into the gun's shot event, and only the
                // first one is logged.
                if (Util.Once.First("supernovawarn")) Plugin.Log?.LogWarning("Blood Supernova: " + e.Message);
            }
        }

        private void SetOrbs(int n)
        {
            // Clamping keeps the count within 0 to Max before it is sent.
            n = Mathf.Clamp(n, 0, Max);
            // The count is applied on this machine first, then on the other clients.
            RPCA_SupernovaOrbs(player.playerID, n); // apply locally, then on the other clients
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(SupernovaEffect), nameof(RPCA_SupernovaOrbs), player.playerID, n);
        }

        // every client shows this player's orb count
        [UnboundRPC]
        public static void RPCA_SupernovaOrbs(int ownerID, int count)
        {
            Player player = Util.Players.ById(ownerID);
            var eff = player != null ? player.GetComponent<SupernovaEffect>() : null;
            if (eff == null) return;
            // The splash sound plays only when the count rises. Its pitch climbs 0.05 per orb, so
            // the 5th orb plays at 1.85.
            if (count > eff.Orbs) Util.Sfx.Play("splash", 0.2f, 1.6f + 0.05f * count);
            eff.Orbs = count;
        }

        private void Update()
        {
            if (Time.frameCount % 30 == 0) Bind();
            // The ring turns at 2.4 rad/s.
            spin += Time.deltaTime * 2.4f; // orbs circle the body
            DrawOrbs();
            // A burst is tried only on the local owner, with the ring full and the retry delay
            // passed.
            if (!IsLocal || !Alive || Nullified || Orbs < Max || Time.time < nextTry) return;
            float range = Mathf.Max(2f, Plugin.SupernovaRange.Value);
            Player target = TenShadowsEffect.NearestEnemy(player, transform.position, range, true, false, null);
            // With no enemy in range, the search waits 0.2 s before trying again.
            if (target == null) { nextTry = Time.time + 0.2f; return; } // look again soon, nothing alive in range
            Burst(target, range);
        }

        /// <summary>
        /// Spaces n orbs evenly around an ellipse of radius + 0.9, with the vertical axis squashed
        /// to 0.6. With radius 0.5, n 4 and phase 0, orb 1 sits at (0, 0.84) from center.
        /// </summary>
        private static Vector2 OrbAt(Vector2 center, float radius, float phase, int i, int n)
            => center + new Vector2(Mathf.Cos(phase + i * Mathf.PI * 2f / n), Mathf.Sin(phase + i * Mathf.PI * 2f / n) * 0.6f) * (radius + 0.9f);

        private static Vector2 ShardDir(Vector2 from, Vector2 target, float spread, int i, int n)
        {
            var v = target - from;
            float a = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            // Fans shards evenly from -spread/2 to +spread/2 around the line to the target. Spread
            // 30 with n 4 gives offsets -15, -5, 5 and 15. A single shard aims straight at the
            // target.
            float off = n > 1 ? -spread * 0.5f + spread * i / (n - 1) : 0f;
            float r = (a + off) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        private void Burst(Player target, float range)
        {
            // Burst runs only when Orbs has reached Max, so n equals Max and matches the slots
            // drawn by DrawOrbs.
            int n = Orbs;
            var center = (Vector2)transform.position;
            var targetPos = (Vector2)target.transform.position;
            float radius = Util.Players.Radius(player);
            float width = Mathf.Clamp(Plugin.SupernovaWidth.Value, 0.05f, 1.5f);
            float spread = Mathf.Clamp(Plugin.SupernovaSpread.Value, 0f, 120f);
            float dmg = Damage;
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                var o = OrbAt(center, radius, spin, i, n);
                // If terrain lies between the body and an orb, that shard starts at the body
                // center instead.
                if (Core.Technique.Blocked(center, o, transform.root, null)) o = center; // behind a map tile the orb cancels into the body
                var dir = ShardDir(o, targetPos, spread, i, n);
                // Each shard ends at the first terrain hit, or at range if nothing is hit.
                var end = o + dir * Core.Technique.CastTerrain(o, dir, range, out _);
                if (PlayerManager.instance == null) continue;
                foreach (var victim in PlayerManager.instance.players)
                {
                    // Every active enemy on a shard line is hit. An enemy crossed by several
                    // shards is hit once per shard, and each hit adds to hits.
                    if (!IsEnemy(victim) || !victim.gameObject.activeInHierarchy) continue;
                    if (!MangaHit.OnLine(victim, o, end, width)) continue;
                    HitPlayer(victim, dir, dmg, 150f, 0.1f);
                    hits++;
                }
            }
            // Damage is dealt only here on the owner. The center, target, count, spin and range
            // are sent so each client can rebuild the same shard lines for display.
            RPCA_Supernova(player.playerID, center.x, center.y, targetPos.x, targetPos.y, n, spin, range); // apply locally, then on the other clients
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(SupernovaEffect), nameof(RPCA_Supernova), player.playerID, center.x, center.y, targetPos.x, targetPos.y, n, spin, range);
            if (Util.Once.First("supernova"))
                Plugin.Log?.LogInfo($"Blood Supernova: first burst at player {target.playerID} ({n} shards, {hits} hits, {dmg:0.#} each).");
        }

        // Shows the burst on every client and clears the orb count.
        [UnboundRPC]
        public static void RPCA_Supernova(int ownerID, float cx, float cy, float tx, float ty, int count, float phase, float range)
        {
            Player player = Util.Players.ById(ownerID);
            var eff = player != null ? player.GetComponent<SupernovaEffect>() : null;
            // Clears the count on every client, including the sender through the local call.
            if (eff != null) eff.Orbs = 0;
            Util.Sfx.Play("supernova", 1.0f, UnityEngine.Random.Range(0.95f, 1.05f));
            var c = new Vector2(cx, cy);
            var tgt = new Vector2(tx, ty);
            // Uses a radius of 0.5 when the owner cannot be found.
            float radius = player != null ? Util.Players.Radius(player) : 0.5f;
            float width = Mathf.Clamp(Plugin.SupernovaWidth.Value, 0.05f, 1.5f);
            float spread = Mathf.Clamp(Plugin.SupernovaSpread.Value, 0f, 120f);
            Core.Fx.Flash(c, 4.5f, new Color(1f, 0.25f, 0.3f, 0.9f), 0.2f);
            Core.Fx.Ring(c, 0.4f, 4f, PiercingBloodEffect.Blood, 0.3f);
            for (int i = 0; i < count; i++)
            {
                // Max(1, count) avoids dividing by zero when count is 0.
                var o = OrbAt(c, radius, phase, i, Mathf.Max(1, count));
                if (Core.Technique.Blocked(c, o, player != null ? player.transform.root : null, null)) o = c;
                var dir = ShardDir(o, tgt, spread, i, count);
                var end = o + dir * Core.Technique.CastTerrain(o, dir, Mathf.Max(2f, range), out _);
                ShardBeamFx.Spawn(o, end, width);
                Core.Fx.Sparks(end, -dir, 100f, 4, 3f, 8f, PiercingBloodEffect.Blood, 0.3f, 0.12f);
            }
            var away = tgt - c;
            // The game-feel push points from the owner toward the target.
            GamefeelManager.GameFeel(away.normalized * 1.2f);
        }

        private void DrawOrbs()
        {
            // Shows no orbs while the owner is dead or hidden.
            int shown = data != null && !data.dead && Core.BodyVisibility.Visible(player) ? Orbs : 0;
            var orb = Core.Fx.Sprite("mg_blood_orb");
            while (drops.Count < shown) drops.Add(Core.Fx.MakeSprite("JJK_BloodOrbSn", orb ?? Util.Visuals.DotSprite, orb != null ? Color.white : PiercingBloodEffect.Blood, 26));
            float radius = Util.Players.Radius(player);
            for (int i = 0; i < drops.Count; i++)
            {
                var r = drops[i];
                if (r == null) continue;
                r.enabled = i < shown;
                if (i >= shown) continue;
                // Orbs are spaced by Max, not the current count, so each orb keeps its slot as the
                // ring fills.
                var o = OrbAt(transform.position, radius, spin, i, Mathf.Max(1, Max));
                r.transform.position = new Vector3(o.x, o.y, 0f);
                // A full ring is drawn at 0.42 instead of 0.32, and each orb pulses ±15% with its
                // own offset.
                float s = (Orbs >= Max ? 0.42f : 0.32f) * (1f + 0.15f * Mathf.Sin(Time.time * 10f + i));
                r.transform.localScale = new Vector3(s, s, 1f);
            }
        }
    }

    /// <summary>
    /// A short-lived Supernova shard beam: a red body over a bright core, both fading out over its life.
    /// </summary>
    public class ShardBeamFx : MonoBehaviour
    {
        private SpriteRenderer body, core;
        private Color bodyColor, coreColor;
        private float age, life;

        internal static void Spawn(Vector2 a, Vector2 b, float width)
        {
            // Default beam: blood-colored body, light pink core, 0.2 s life.
            Spawn(a, b, width, PiercingBloodEffect.Blood, new Color(1f, 0.7f, 0.7f, 1f), 0.2f);
        }

        internal static void Spawn(Vector2 a, Vector2 b, float width, Color bodyColor, Color coreColor, float life)
        {
            var pivot = new GameObject("JJK_SolidFlash");
            var fx = pivot.AddComponent<ShardBeamFx>();
            fx.bodyColor = bodyColor;
            fx.coreColor = coreColor;
            // Life is at least 0.05, so the fade in Update never divides by zero.
            fx.life = Mathf.Max(0.05f, life);
            fx.body = Core.Fx.MakeSprite("JJK_SolidFlashBody", Core.Fx.SolidBeamSprite, bodyColor, 18, pivot.transform);
            fx.core = Core.Fx.MakeSprite("JJK_SolidFlashCore", Core.Fx.SolidBeamSprite, coreColor, 19, pivot.transform);
            Core.Fx.Stretch(fx.body, a, b, width);
            // The core is 35% as wide as the body and sits one sort layer above it.
            Core.Fx.Stretch(fx.core, a, b, width * 0.35f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            // Alpha fades linearly: halfway through a 0.2 s life, both sprites are at half their
            // alpha.
            float t = 1f - age / life;
            body.color = new Color(bodyColor.r, bodyColor.g, bodyColor.b, bodyColor.a * t);
            core.color = new Color(coreColor.r, coreColor.g, coreColor.b, coreColor.a * t);
        }
    }
}
