/*
 * A summoned hound that walks terrain under its own gravity, chases a target player and bites
 * enemies on contact. Spawn creates the GameObject, copies clamped config values into it, and
 * calls Setup, which builds either an animated figure or a sprite fallback. Each Update ages the
 * dog, removes it when its life ends, it falls off the map or its owner is gone, picks a new
 * target if needed, then runs with Run, applies gravity with Fall and redraws with Place. Only the
 * owner's local client tests for bites; each bite deals damage through the owner's technique and
 * is sent by RPC so other clients can mirror it.
 */
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Shadow hound raised by Ten Shadows: pads along the ground, chases the nearest enemy,
    ///          hops onto short ledges, and bites on contact. Puffs out on death.</summary>
    public class DivineDog : JJKCards.Core.TechniqueObject
    {
        /// <summary>
        /// Downward acceleration in units per second squared, also used by TryHop to work out
        /// launch speed.
        /// </summary>
        private const float Gravity = 45f;
        /// <summary>
        /// Default half-width and body height for terrain casts; a Totality dog swaps in larger
        /// values through the instance fields halfW and bodyH.
        /// </summary>
        private const float HalfW = 0.5f;
        private const float BodyH = 0.7f;
        /// <summary>
        /// Reference width: Setup and Place divide the instance drawWidth by it to get a scale
        /// factor, e.g. 2.7 / 1.3 ≈ 2.08 for Totality.
        /// </summary>
        private const float DrawWidth = 1.3f;

        /// <summary>
        /// CasterId and Id together are the key Find matches on, so RPC handlers on each client can
        /// locate the same dog.
        /// </summary>
        internal int CasterId;
        internal int Id;

        /// <summary>Totality dog: larger, takes several bites before it is spent.</summary>
        internal bool Big;
        /// <summary>
        /// Only decremented on the Totality path; a normal dog ends on its first bite whatever this
        /// holds.
        /// </summary>
        private int bitesLeft = 1;

        internal override float Radius => Big ? 1.2f : 0.6f;

        private Player target;
        private float damage;
        private float age, life, speed, hop, vy;
        private float knockback;
        /// <summary>
        /// Age before which TryBite does nothing; only the Totality path sets it, giving 0.45 s
        /// between bites.
        /// </summary>
        private float biteReadyAt;
        private int facing = 1;
        private float frame;
        /// <summary>
        /// Height of the fallback sprite, used to lift it so its bottom edge sits at the feet.
        /// </summary>
        private float drawH;

        private Vector2 pos;
        private bool grounded;
        /// <summary>
        /// Set once the dog has spent its last bite or vanished; Update stops on it and Vanish
        /// skips the puff when it is already set.
        /// </summary>
        private bool done;

        /// <summary>
        /// True only when no dog frame sprite loaded, so a tinted glow sprite is drawn and squashed
        /// instead.
        /// </summary>
        private bool fallback;
        private bool moving;
        private SpriteRenderer sr;       // fallback sprite
        private SpriteRenderer aura;     // Totality halo (fallback only)
        private Sprite frameA, frameB;   // optional shadow_dog_a/_b frames

        /// <summary>Animated figure; hitbox 0.5/0.7 at 1.3 draw width, Totality 0.95/1.3 at 2.7.</summary>
        private JJKCards.Shiki.ShikiFigure fig;
        /// <summary>
        /// Delta of the last Update, kept for PlaceFigure; it is still zero when Setup calls Place,
        /// so the figure does not advance then.
        /// </summary>
        private float tickDt;

        internal static DivineDog Find(int casterID, int id)
        {
            foreach (var t in All)
                if (t is DivineDog dog && dog.CasterId == casterID && dog.Id == id) return dog;
            return null;
        }

        /// <summary>
        /// Negative damage becomes 0 and a facing of 0 counts as right. Config values are clamped,
        /// e.g. a DogLifetime of 20 gives 15 s.
        /// </summary>
        internal static void Spawn(Player caster, int id, Player target, Vector2 feet, float damage, int facing, bool big = false, int bites = 1)
        {
            var go = new GameObject("JJK_DivineDog");
            go.transform.position = new Vector3(feet.x, feet.y, 0f);
            var dog = go.AddComponent<DivineDog>();
            dog.Owner = caster;
            dog.CasterId = caster.playerID;
            dog.Id = id;
            dog.target = target;
            dog.pos = feet;
            dog.damage = Mathf.Max(0f, damage);
            dog.facing = facing >= 0 ? 1 : -1;
            dog.life = Mathf.Clamp(Plugin.DogLifetime.Value, 0.5f, 15f);
            dog.speed = Mathf.Max(0f, Plugin.DogSpeed.Value);
            dog.hop = Mathf.Clamp(Plugin.DogHop.Value, 0f, 6f);
            dog.knockback = Mathf.Max(0f, Plugin.DogKnockback.Value);
            if (big)
            {
                dog.Big = true;
                dog.life = Mathf.Clamp(Plugin.TotalityLife.Value, 0.5f, 10f);
                dog.speed = Mathf.Max(0f, Plugin.TotalitySpeed.Value);
                dog.hop = Mathf.Clamp(Plugin.TotalityHop.Value, 0f, 8f);
                dog.knockback = Mathf.Max(0f, Plugin.TotalityKnockback.Value);
                // A bites argument of 0 still yields one bite; 9 yields four.
                dog.bitesLeft = Mathf.Clamp(bites, 1, 4);
                // These overwrite the field initializers on halfW, bodyH and drawWidth before
                // Setup reads them.
                dog.halfW = 0.95f; dog.bodyH = 1.3f; dog.drawWidth = 2.7f;
            }
            dog.Setup();
        }
        private float halfW = HalfW, bodyH = BodyH, drawWidth = DrawWidth;

        private void Setup()
        {
            // A non-Totality dog with an even Id asks for the "white" variant; odd Ids and
            // Totality pass null.
            fig = JJKCards.Shiki.ShikiFigure.Create(Big ? "totality" : "divine_dog", Big || (Id & 1) != 0 ? null : "white", 19, transform);
            if (fig != null) { fig.Play("appear", 0f, true); }
            else
            {
                frameA = JJKCards.Core.Fx.Sprite("shadow_dog_a", 0.5f, 0.5f);
                // If the second frame is missing, frameA is reused so the frame swap in Place
                // stays harmless.
                frameB = JJKCards.Core.Fx.Sprite("shadow_dog_b", 0.5f, 0.5f) ?? frameA;
                fallback = frameA == null;
                sr = JJKCards.Core.Fx.MakeSprite("JJK_DogSprite", frameA ?? JJKCards.Util.Visuals.GlowSprite,
                    fallback ? TenShadowsEffect.ShadowColor : Color.white, order: 19, parent: transform);
                // Fallback height scales BodyH by the width factor (Totality: 0.7 × 2.08 ≈ 1.45);
                // otherwise the sprite's aspect ratio is kept, with Max guarding against a zero
                // width.
                drawH = fallback ? BodyH * (drawWidth / DrawWidth) : drawWidth * frameA.bounds.size.y / Mathf.Max(0.01f, frameA.bounds.size.x);
                if (Big)
                {
                    aura = JJKCards.Core.Fx.MakeSprite("JJK_TotalityAura", JJKCards.Util.Visuals.GlowSprite, new Color(0.85f, 0.85f, 1f, 0.35f), order: 18, parent: transform);
                }
            }
            Place();
            // Only the spawn flash and sparks depend on the owner's visibility; the figure or
            // sprite is already built.
            if (!JJKCards.Core.BodyVisibility.Visible(Owner)) return;
            var at = pos + Vector2.up * (Big ? 0.8f : 0.4f);
            JJKCards.Core.Fx.Flash(at, Big ? 3.6f : 1.8f, new Color(0.10f, 0.05f, 0.18f, 0.8f), 0.25f);
            JJKCards.Core.Fx.Sparks(at, Vector2.up, 120f, Big ? 10 : 5, 2f, Big ? 8f : 5f, new Color(0.25f, 0.15f, 0.4f, 0.9f), 0.35f, 0.14f);
            if (Big) JJKCards.Core.Fx.Ring(at, 0.5f, 4f, new Color(0.9f, 0.9f, 1f, 0.8f), 0.35f);
        }

        internal override void Cancel() => Vanish(puff: true);

        /// <summary>Optional puff, then remove.</summary>
        internal void Vanish(bool puff)
        {
            if (puff && !done)
                JJKCards.Core.Fx.Flash(pos + Vector2.up * (Big ? 0.8f : 0.4f), Big ? 2.8f : 1.4f, new Color(0.10f, 0.05f, 0.18f, 0.7f), 0.20f);
            // The figure is handed its exit clip and dropped, so nothing touches it after this
            // object is destroyed.
            if (fig != null) { fig.PlayOut(puff ? "sink" : "bite_out", puff ? 0.34f : (Big ? 0.6f : 0.46f), true); fig = null; }
            done = true;
            Destroy(gameObject);
        }
        internal void PlayBite() { if (fig != null) fig.Play("bite", 0.03f, true); }

        /// <summary>
        /// Targets must be alive, active and on another team than the owner.
        /// </summary>
        private bool Valid(Player p) =>
            p != null && Owner != null && p != Owner && p.data != null && !p.data.dead
            && p.gameObject.activeInHierarchy && p.teamID != Owner.teamID;

        private Player Nearest()
        {
            if (PlayerManager.instance == null) return null;
            Player best = null;
            var bestD = float.MaxValue;
            foreach (var p in PlayerManager.instance.players)
            {
                if (!Valid(p)) continue;
                // Squared distance orders players the same as distance without a square root; on a
                // tie the earlier player is kept.
                var d = ((Vector2)p.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        private void Update()
        {
            if (done) return;
            var dt = TimeHandler.deltaTime;
            // A zero delta, such as during a pause, skips the frame entirely, aging included.
            if (dt <= 0f) return;
            age += dt;

            if (age >= life || pos.y < -80f || Owner == null || Owner.data == null || Owner.data.dead || !Owner.gameObject.activeInHierarchy)
            {
                Vanish(puff: true);
                return;
            }
            // Retargets only when the current target is no longer valid; if none is found, Run
            // keeps walking in the facing direction.
            if (!Valid(target)) target = Nearest();

            // Run goes before Fall, so a hop velocity set by TryHop is applied by Fall in the same
            // frame.
            moving = Run(dt);
            Fall(dt);

            transform.position = new Vector3(pos.x, pos.y, 0f);
            // Animation clock runs at 12 per second while running on ground and 3 otherwise; Place
            // uses its integer parity to swap frames.
            frame += dt * (moving && grounded ? 12f : 3f);
            tickDt = dt;
            Place();

            // Bite detection runs only on the owner's machine; others learn of bites through the
            // RPCs in TryBite.
            if (Players.IsLocal(Owner.data)) TryBite();
        }

        // ---- motion: keep clear of static terrain, hop over short ledges ----

        private bool Run(float dt)
        {
            var dir = facing;
            if (target != null)
            {
                var dx = target.transform.position.x - pos.x;
                // Within 0.2 units horizontally of the target the dog stops, and Run reports it as
                // not moving.
                dir = Mathf.Abs(dx) > 0.2f ? (dx > 0f ? 1 : -1) : 0;
            }
            if (dir == 0) return false;
            facing = dir;

            var step = speed * dt;
            var dirV = new Vector2(dir, 0f);
            // halfW is added because the casts start at the body's centre, not at its front edge.
            var advance = step + halfW;
            // Casts at knee height and just under the body top; the shorter of the two distances
            // is the nearest obstruction.
            var low = JJKCards.Core.Technique.CastTerrain(pos + Vector2.up * 0.3f, dirV, advance, out _);
            var high = JJKCards.Core.Technique.CastTerrain(pos + Vector2.up * (bodyH - 0.05f), dirV, advance, out _);
            var clearAhead = Mathf.Min(low, high);

            if (clearAhead >= advance)
            {
                pos.x += dir * step;
                return true;
            }
            // Moves up to the wall leaving 0.02 clearance, e.g. clearAhead 0.6 with halfW 0.5
            // gives a 0.08 step.
            var gap = clearAhead - halfW - 0.02f;
            if (gap > 0f) pos.x += dir * gap;
            if (grounded) TryHop(dir);
            // Reports movement only if the dog actually advanced, which keeps the run animation
            // off when pressed against a wall.
            return gap > 0.001f;
        }

        private void TryHop(int dir)
        {
            if (hop <= 0.05f) return;
            // Probe point sits 0.3 past the front edge. Example: hop 2, bodyH 0.7 gives a downward
            // cast of 2.7 starting 2.7 above the feet.
            var aheadX = pos.x + dir * (halfW + 0.3f);
            var top = pos.y + hop + bodyH;
            var span = hop + bodyH;
            var landing = JJKCards.Core.Technique.CastTerrain(new Vector2(aheadX, top), Vector2.down, span, out _);  // cast down onto the ledge top
            if (landing >= span) return;                                                                             // no flat top within a hop
            // Continuing the example, a hit at 1.5 gives a rise of 1.2, within the hop of 2.
            var rise = top - landing - pos.y;
            if (rise <= 0.05f || rise > hop + 0.01f) return;                                                         // already level, or a ledge too tall to board
            // Headroom is measured from the knee-height origin, so it covers the rest of the body
            // plus the rise plus 0.1, e.g. 0.4 + 1.2 + 0.1 = 1.7.
            var needClear = bodyH - 0.3f + rise + 0.1f;
            if (JJKCards.Core.Technique.CastTerrain(pos + Vector2.up * 0.3f, Vector2.up, needClear, out _) < needClear) return;  // headroom for the jump
            // Launch speed from v² = 2gh with 0.35 of overshoot: for rise 1.2, sqrt(2 × 45 × 1.55)
            // ≈ 11.8.
            vy = Mathf.Sqrt(2f * Gravity * (rise + 0.35f));
            grounded = false;
        }

        private void Fall(float dt)
        {
            // Falling speed is capped at 40 units per second.
            vy = Mathf.Max(-40f, vy - Gravity * dt);
            if (vy <= 0f)
            {
                var step = -vy * dt;
                // The cast starts 0.3 above the feet so ground the feet have sunk into slightly is
                // still found.
                var hit = JJKCards.Core.Technique.CastTerrain(pos + Vector2.up * 0.3f, Vector2.down, 0.3f + step + 0.02f, out _);
                if (hit < 0.3f + step + 0.02f)
                {
                    // Snaps the feet onto the surface, e.g. a hit at 0.25 raises the dog by 0.05.
                    pos.y += 0.3f - hit;
                    vy = 0f;
                    grounded = true;
                }
                else
                {
                    pos.y -= step;
                    grounded = false;
                }
                return;
            }
            var up = vy * dt;
            // Upward motion casts from the top of the body; hitting a ceiling stops just short of
            // it and zeroes vy.
            var hitUp = JJKCards.Core.Technique.CastTerrain(pos + Vector2.up * bodyH, Vector2.up, up + 0.02f, out _);
            if (hitUp < up + 0.02f) { pos.y += Mathf.Max(0f, hitUp - 0.02f); vy = 0f; }
            else pos.y += up;
            grounded = false;
        }

        private void Place()
        {
            // An animated figure takes priority; the sprite code below runs only when none was
            // created.
            if (fig != null) { PlaceFigure(); return; }
            if (sr == null) return;
            if (!fallback) sr.sprite = ((int)frame & 1) == 0 ? frameA : frameB;
            // Bounce of up to 0.06 applies only on the ground.
            var bounce = grounded ? Mathf.Abs(Mathf.Sin(frame * Mathf.PI)) * 0.06f : 0f;
            sr.transform.localPosition = new Vector3(0f, drawH * 0.5f + bounce, 0f);
            var extra = drawWidth / DrawWidth;
            // A negative x scale mirrors the sprite when facing left.
            sr.transform.localScale = fallback
                ? new Vector3(1.1f * extra * facing, 0.65f * extra, 1f)
                : new Vector3(drawWidth * facing, drawWidth, 1f);
            // Alpha falls linearly over the last 0.25 s, e.g. 0.1 s left gives 0.4.
            var fade = Mathf.Clamp01((life - age) / 0.25f);
            Color c = fallback ? TenShadowsEffect.ShadowColor : Color.white;
            c.a *= fade;
            sr.color = c;
            if (aura != null)
            {
                var visible = JJKCards.Core.BodyVisibility.Visible(Owner);
                aura.enabled = visible;
                var r = drawWidth * (1.25f + 0.08f * Mathf.Sin(age * 9f));
                aura.transform.localPosition = new Vector3(0f, drawH * 0.5f + bounce, 0f);
                aura.transform.localScale = new Vector3(r * 1.2f, r * 0.8f, 1f);
                aura.color = new Color(0.85f, 0.85f, 1f, 0.32f * fade);
                // About 35% of frames emit a trailing spark while visible.
                if (visible && Random.value < 0.35f)
                    JJKCards.Core.Fx.Spark(pos + new Vector2(Random.Range(-halfW, halfW), Random.Range(0.2f, bodyH)),
                        new Vector2(-facing * Random.Range(2f, 5f), Random.Range(0f, 2f)), 0.1f, new Color(0.9f, 0.9f, 1f, 0.8f), 0.25f);
            }
        }

        private void PlaceFigure()
        {
            var clip = fig.Playing;
            // Appear and bite clips play to the end; otherwise leap, run or idle is chosen with
            // restart off so the current clip continues.
            if ((clip == "appear" || clip == "bite") && !fig.Done) { }
            else fig.Play(!grounded ? "leap" : moving ? "run" : "idle", 0.08f, restart: false);
            fig.Place(pos, facing, 1f, 0f);
            fig.Opacity = Mathf.Clamp01((life - age) / 0.25f);
            if (Big)
            {
                var visible = JJKCards.Core.BodyVisibility.Visible(Owner);
                fig.SetGlow(fig.D.GlowColor, visible ? fig.D.GlowAlpha : 0f);
                // The tickDt check keeps the initial Place from Setup from emitting a spark.
                if (visible && tickDt > 0f && Random.value < 0.15f)
                    JJKCards.Core.Fx.Spark(pos + new Vector2(Random.Range(-halfW, halfW), Random.Range(0.2f, bodyH)),
                        new Vector2(-facing * Random.Range(2f, 5f), Random.Range(0f, 2f)), 0.1f, new Color(0.9f, 0.9f, 1f, 0.8f), 0.25f);
            }
            // Run playback follows speed, e.g. speed 15 on a normal dog gives 1, and speed 30
            // would give 2, clamped to 1.6.
            var rate = fig.Playing == "run" ? Mathf.Clamp(speed / (Big ? 20f : 15f), 0.6f, 1.6f) : 1f;
            fig.Tick(tickDt * rate);
        }

        // ---- bite: contact with any enemy ----

        private void TryBite()
        {
            if (PlayerManager.instance == null || age < biteReadyAt) return;
            // Contact is tested from mid-body against each enemy's radius plus a fixed reach.
            var here = pos + Vector2.up * (bodyH * 0.5f);
            var reach = Big ? 1.1f : 0.55f;
            foreach (var p in PlayerManager.instance.players)
            {
                if (!Valid(p)) continue;
                var r = Players.Radius(p) + reach;
                if (((Vector2)p.transform.position - here).sqrMagnitude > r * r) continue;
                var tech = TenShadowsEffect.TechOf(Owner);
                // Hit direction leans forward and up, e.g. (1, 0.6) normalizes to about (0.86,
                // 0.51).
                var dir = (new Vector2(facing, 0f) + Vector2.up * 0.6f).normalized;
                if (Big)
                {
                    // Totality: each bite lands the technique's damage and smash; the Nth bite consumes the dog.
                    bitesLeft--;
                    // With three bites, the third sets last and marks the dog done.
                    var last = bitesLeft <= 0;
                    biteReadyAt = age + 0.45f;
                    if (last) done = true;
                    if (tech != null) tech.HitPlayer(p, dir, damage, knockback, 0.35f);
                    if (Once.First("totalitybite")) Plugin.Log?.LogInfo($"Divine Dog Totality: first bite ({damage:0.#} damage on player {p.playerID}).");
                    // The local handler is called directly, then sent only to others, so each
                    // client runs it exactly once.
                    TotalityEffect.RPCA_TotalityBite(CasterId, Id, p.playerID, here.x, here.y, last);
                    if (Players.Networked)
                        UnboundLib.NetworkingManager.RPC_Others(typeof(TotalityEffect), nameof(TotalityEffect.RPCA_TotalityBite),
                            CasterId, Id, p.playerID, here.x, here.y, last);
                    // At most one bite per frame, on the first valid enemy in player list order.
                    return;
                }
                // A normal dog is spent on its first bite.
                done = true;
                if (tech != null) tech.HitPlayer(p, dir, damage, knockback, 0.25f);
                if (Once.First("dogbite")) Plugin.Log?.LogInfo($"Ten Shadows: first Divine Dog bite ({damage:0.#} damage on player {p.playerID}).");
                TenShadowsEffect.RPCA_DogBite(CasterId, Id, p.playerID, here.x, here.y);
                if (Players.Networked)
                    UnboundLib.NetworkingManager.RPC_Others(typeof(TenShadowsEffect), nameof(TenShadowsEffect.RPCA_DogBite),
                        CasterId, Id, p.playerID, here.x, here.y);
                return;
            }
        }
    }
}
