using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// Max Elephant: double-tap the shield key and a water elephant falls from above onto the nearest
    /// enemy in range (or just ahead of the owner). On the way down it crushes every enemy it passes over,
    /// and on landing it bursts a water splash that hits and launches everyone nearby.
    /// </summary>
    public class MaxElephantEffect : Technique, IPointReset
    {
        internal static readonly Color Water = new Color(0.45f, 0.78f, 1f, 1f);

        // Height above the ground at which the elephant stops -- also the crush window above and below the victim.
        internal const float HalfHeight = 1.15f;

        /// <summary>
        /// Starts far in the past so the first press can never count as the second tap of a pair,
        /// since the window is at most 1 s.
        /// </summary>
        private float lastPress = -10f;
        private float readyAt;
        private static int nextId;

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        private void OnDestroy() { PointReset.Remove(this); }

        public void ResetPoint()
        {
            readyAt = 0f;
            lastPress = -10f;
        }

        private void Update()
        {
            if (data == null || data.input == null || !IsLocal) return;
            if (!data.input.shieldWasPressed) return;
            var now = Time.time;
            // Double-tap window, clamped to 0.1–1 s.
            if (now - lastPress <= Mathf.Clamp(Plugin.ElephantDoubleTap.Value, 0.1f, 1f))
            {
                // Clearing the last press makes a third quick press start a new pair instead of
                // casting again.
                lastPress = -10f;
                TryCast();
                return;
            }
            lastPress = now;
        }

        private void TryCast()
        {
            // readyAt is zeroed on a point reset, so the cooldown never carries into the next
            // point.
            if (!Alive || Nullified || Time.time < readyAt || data.isStunned || data.isSilenced) return;
            var from = (Vector2)transform.position;
            // Ground level: below the nearest enemy in range, or down ahead of the owner if nobody is there.
            var target = TenShadowsEffect.NearestEnemy(player, from, Mathf.Max(2f, Plugin.ElephantRange.Value), false, false);
            Vector2 at;
            if (target != null) at = (Vector2)target.transform.position;
            else at = from + new Vector2(AimOwner().x >= 0f ? 4f : -4f, 0f);
            // The ray starts 0.3 above the spot so it still finds ground when the spot sits right
            // on the terrain surface.
            var ro = at + Vector2.up * 0.3f;
            var hit = CastTerrain(ro, Vector2.down, 25f, out _);
            // The stop height is HalfHeight above the ground. Example: ro.y = 0.3 and hit = 1.3
            // put the ground at -1, so groundY = 0.15. A miss within 25 units falls back to 4
            // below the spot.
            var groundY = hit < 25f ? ro.y - hit + HalfHeight : at.y - 4f;   // the terrain where it falls, or just in case, down if none

            // Taking the higher of the spot and the stop height keeps the start above the stop
            // even when the ground is found above the target.
            var topY = Mathf.Max(at.y, groundY) + 11f;                        // drop it in from well above
            var fall = Mathf.Clamp(Plugin.ElephantFall.Value, 0.2f, 2f);
            // The cooldown starts at the cast, with a floor of 0.5 s.
            readyAt = Time.time + Mathf.Max(0.5f, Plugin.ElephantCooldown.Value);

            // The counter is per client, so a drop is identified by caster plus id.
            // RPCA_ElephantLand matches on both.
            var id = ++nextId;
            if (Once.First("elephant"))
                Plugin.Log?.LogInfo("Max Elephant: first summon (target " + (target != null ? target.playerID.ToString() : "none") + ").");
            // Called directly because RPC_Others does not reach the caster's own client.
            RPCA_Elephant(player.playerID, id, at.x, topY, groundY, fall);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(MaxElephantEffect), nameof(RPCA_Elephant), player.playerID, id, at.x, topY, groundY, fall);
        }

        [UnboundRPC]
        public static void RPCA_Elephant(int casterID, int id, float x, float topY, float landY, float fall)
        {
            var caster = Players.ById(casterID);
            // A caster who is dead on this client gets no drop here.
            if (caster == null || caster.data == null || caster.data.dead) return;
            var go = new GameObject("JJK_MaxElephant");
            go.transform.position = new Vector3(x, topY, 0f);
            var drop = go.AddComponent<MaxElephantDrop>();
            drop.Owner = caster;
            drop.Init(id, x, topY, landY, fall);
            Sfx.Play("elephant", 0.9f, UnityEngine.Random.Range(0.95f, 1.05f));
        }

        /// <summary>The elephant lands: water splash + damage/launch for everyone in the splash that the crush did not already hit. The owner's client applies the damage.</summary>
        [UnboundRPC]
        public static void RPCA_ElephantLand(int casterID, int id, float x, float y, int crushedMask)
        {
            var caster = Players.ById(casterID);
            foreach (var o in TechniqueObject.All.ToArray())
                if (o is MaxElephantDrop d && d.Owner == caster && d.Id == id) d.Land(new Vector2(x, y));

            // The drop stops HalfHeight (1.15) above the terrain, so the centre sits 0.23 above
            // the ground where the feet are.
            var c = new Vector2(x, y - 0.92f);                               // impact + splash centre at the elephant's feet
            var r = Mathf.Max(1f, Plugin.ElephantSplashRadius.Value);
            Sfx.Play("impact", 1f, 0.6f);                                    // heavy crash
            Sfx.Play("splash", 1f, UnityEngine.Random.Range(0.95f, 1.05f));
            GamefeelManager.GameFeel(Vector2.down * 3f);
            Fx.Flash(c, r * 1.6f, new Color(0.75f, 0.9f, 1f, 0.8f), 0.25f);
            Fx.Ring(c, 0.8f, r * 2f, Water, 0.45f);
            Fx.Ring(c, 0.5f, r * 1.3f, new Color(1f, 1f, 1f, 0.8f), 0.3f);
            Fx.Sparks(c, new Vector2(1f, 0.35f), 40f, 16, 10f, 22f, Water, 0.55f, 0.2f);
            Fx.Sparks(c, new Vector2(-1f, 0.35f), 40f, 16, 10f, 22f, Water, 0.55f, 0.2f);
            Fx.Sparks(c, Vector2.up, 70f, 14, 6f, 14f, new Color(0.9f, 0.97f, 1f, 0.95f), 0.5f, 0.16f);
            Limitless.PushRigidbodies(c, r, 18f, false, 0f);

            // The owner's client deals splash damage to everyone in the radius.
            if (caster == null || caster.data == null || !Players.IsLocal(caster.data) || PlayerManager.instance == null) return;
            var eff = caster.GetComponent<MaxElephantEffect>();
            if (eff == null) return;
            foreach (var p in PlayerManager.instance.players)
            {
                if (!eff.IsEnemy(p) || !p.gameObject.activeInHierarchy) continue;
                // Only ids 0–30 have a bit in the mask. A player outside that range can take both
                // the crush and the splash.
                if (p.playerID >= 0 && p.playerID < 31 && (crushedMask & (1 << p.playerID)) != 0) continue;     // the crush already hit them
                var off = (Vector2)p.transform.position - c;
                var dist = off.magnitude;
                // The test is edge to edge: the victim's radius extends the reach.
                if (dist > r + Players.Radius(p)) continue;
                // Pushes sideways away from the centre with a slight lift. With off.x = 2 this
                // gives about (0.944, 0.330). A victim almost straight above the centre gets a
                // random side.
                var dir = new Vector2(Mathf.Abs(off.x) > 0.05f ? Mathf.Sign(off.x) : (UnityEngine.Random.value < 0.5f ? -1f : 1f), 0.35f).normalized;
                // Launch falls off from 1 at the centre to 0.55 at the edge (0.775 at half
                // radius). Damage does not fall off.
                var falloff = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(dist / r));
                eff.HitPlayer(p, dir, Mathf.Max(0f, Plugin.ElephantSplashDamage.Value), 0f, 0.4f);
                var l = Mathf.Max(0f, Plugin.ElephantSplashLaunch.Value) * falloff;
                // A resist of 1 or more cancels the launch entirely.
                if (HeavenlyRestrictionEffect.Has(p)) l *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                if (l > 0.1f) Launch.Send(p, dir * l, 0.45f);
            }
        }
    }

    /// <summary>The falling water elephant: descends from above onto its landing spot, crushing every enemy it passes over, then fades out after landing.</summary>
    public class MaxElephantDrop : TechniqueObject
    {
        internal int Id;
        private float x;
        private float topY, landY, fall;
        private float age;
        private bool landed;
        /// <summary>
        /// Stays -1 until landed. The fade and squash only read it once landed is true.
        /// </summary>
        private float landedAt = -1f;
        /// <summary>
        /// Each enemy is hit at most once per drop. The set also builds the mask that spares them
        /// from the splash.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> crushed = new System.Collections.Generic.HashSet<int>();
        private SpriteRenderer body, shadow, rim;
        /// <summary>
        /// Chosen separately on each client, so the facing can differ between clients.
        /// </summary>
        private int side;
        private Shiki.ShikiFigure fig;
        private float tickDt;

        /// <summary>
        /// Also the half-width of the crush column.
        /// </summary>
        internal override float Radius { get { return 1.7f; } }

        internal void Init(int id, float px, float top, float land, float fallSeconds)
        {
            Id = id; x = px; topY = top; landY = land; fall = fallSeconds;
            side = UnityEngine.Random.value < 0.5f ? -1 : 1;

            shadow = Fx.MakeSprite("JJK_ElephantShadow", Visuals.GlowSprite, new Color(0.05f, 0.02f, 0.12f, 0f), 12, null);
            rim = Fx.MakeSprite("JJK_ElephantRim", Fx.Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite, new Color(0.6f, 0.42f, 1f, 0f), 12, null);

            fig = Shiki.ShikiFigure.Create("max_elephant", null, 21, transform);
            if (fig != null) fig.Play("fall", 0f, true);
            else
            {
                var tex = Fx.Sprite("max_elephant", 0.5f, 0.5f);
                body = Fx.MakeSprite("JJK_ElephantBody", tex ?? Visuals.GlowSprite,
                    tex != null ? Color.white : new Color(0.1f, 0.06f, 0.18f, 0.95f), 21, transform);
                body.transform.localScale = new Vector3(3.6f * side, 3.6f, 1f);
            }
            Apply();
        }

        internal override void Cancel()
        {
            Fx.Flash(transform.position, 3f, new Color(0.5f, 0.35f, 0.9f, 0.7f), 0.25f);
            Object.Destroy(gameObject);
        }

        internal void Land(Vector2 at)
        {
            // Guards against a second land call, whether from the local call or from the RPC.
            if (landed) return;
            landed = true;
            landedAt = age;
            transform.position = new Vector3(at.x, at.y, 0f);
            if (fig != null) fig.Play("land", 0.04f, true);
        }

        private void Update()
        {
            var dt = TimeHandler.deltaTime;
            // While time is stopped a falling drop hangs in place. A landed one keeps running, but
            // its age does not advance while dt is zero.
            if (dt <= 0f && !landed) return;   // frozen on a time stop until it has landed
            age += dt;
            // Only the owner's client crushes and announces the landing.
            var mine = Owner != null && Owner.data != null && Players.IsLocal(Owner.data);

            if (Owner == null || Owner.data == null) { Object.Destroy(gameObject); return; }

            if (!landed)
            {
                var prev = (Vector2)transform.position;   // last frame's (or summon's) position -- the crush sweeps from here
                var t = Mathf.Clamp01(age / Mathf.Max(0.05f, fall));
                // Eases down onto the landing spot (HalfHeight above its ground spot, so the visible feet are on the terrain).
                var y = Mathf.Lerp(topY, landY, t * t);
                transform.position = new Vector3(x, y, 0f);
                // Sweeps from the previous position, so a long frame cannot skip a victim.
                if (mine) Crush(prev, transform.position);

                if (t >= 1f)
                {
                    if (mine)
                    {
                        var mask = 0;
                        foreach (var p in crushed) if (p >= 0 && p < 31) mask |= 1 << p;
                        // This local call lands this very drop, so the next frame takes the landed
                        // branch and the landing is sent only once.
                        MaxElephantEffect.RPCA_ElephantLand(Owner.playerID, Id, x, landY, mask);
                        if (Players.Networked) NetworkingManager.RPC_Others(typeof(MaxElephantEffect), nameof(MaxElephantEffect.RPCA_ElephantLand), Owner.playerID, Id, x, landY, mask);
                    }
                    else if (age > fall + 1.2f) { Object.Destroy(gameObject); return; }   // safety net for clients that missed the landing RPC
                }
            }
            else if (age - landedAt > 0.9f) { Object.Destroy(gameObject); return; }

            // Stored for the figure's animation tick in Apply.
            tickDt = dt;
            Apply();
        }

        /// <summary>Sweeps from where the elephant was a moment ago to where it is now, crushing each enemy under it once.</summary>
        private void Crush(Vector2 a, Vector2 b)
        {
            var eff = Owner.GetComponent<MaxElephantEffect>();
            if (eff == null || PlayerManager.instance == null) return;
            foreach (var p in PlayerManager.instance.players)
            {
                if (!eff.IsEnemy(p) || crushed.Contains(p.playerID) || !p.gameObject.activeInHierarchy) continue;
                var pos = (Vector2)p.transform.position;
                var r = Players.Radius(p);
                // Accepts a horizontal distance of up to 1.7 + 0.8 × the victim's radius.
                if (Mathf.Abs(pos.x - x) > Radius + r * 0.8f) continue;                          // its body is wide
                // Example: a.y = 5, b.y = 4.6, r = 0.5 accepts victim centres from 3.0 to 6.65.
                if (pos.y > a.y + MaxElephantEffect.HalfHeight + r || pos.y < b.y - MaxElephantEffect.HalfHeight - r) continue;      // not under it this step (pos = the victim's body centre)
                // Recorded before the block check, so a blocker is spent for this drop and is also
                // spared the splash.
                crushed.Add(p.playerID);
                if (p.data.block != null && p.data.block.IsBlocking()) continue;                 // put their guard up: the crush doesn't connect
                // Crushed: heavy damage + a blast downward away from the elephant.
                eff.HitPlayer(p, Vector2.down, Mathf.Max(0f, Plugin.ElephantCrush.Value), 0f, 0.5f);
                var blast = Mathf.Max(0f, Plugin.ElephantSlam.Value);
                if (HeavenlyRestrictionEffect.Has(p)) blast *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                // A 6-unit sideways kick away from the centre line, or none when the victim is
                // within 0.05 of it.
                var sx = Mathf.Abs(pos.x - x) > 0.05f ? Mathf.Sign(pos.x - x) * 6f : 0f;
                if (blast > 0.1f) Launch.Send(p, new Vector2(sx, -blast), 0.5f);
                if (Once.First("elephantcrush"))
                    Plugin.Log?.LogInfo("Max Elephant: first crush (player " + p.playerID + ").");
            }
        }

        /// <summary>Pose, shadow and tint -- per frame so the body and its markers share the exact worldspace position.</summary>
        private void Apply()
        {
            var t = landed ? 1f : Mathf.Clamp01(age / Mathf.Max(0.05f, fall));
            // Fully opaque while falling; fades out shortly after landing.
            var fade = landed ? Mathf.Clamp01(1f - (age - landedAt - 0.45f) / 0.45f) : 1f;
            // It tilts over as it comes down, then straightens and squashes when it lands.
            var tilt = landed ? 0f : side * 12f * (1f - t);

            if (fig != null)
            {
                fig.Place((Vector2)transform.position, side, 1f, tilt);
                fig.Opacity = fade;
                fig.Tick(tickDt);
            }
            else
            {
                // The squash starts at 1.12 and decays, to about 1.036 after 0.1 s. Width is
                // multiplied and height divided by the same factor.
                var stretch = landed ? 1f + 0.12f * Mathf.Exp(-(age - landedAt) * 12f) : 1f;
                body.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
                body.transform.localScale = new Vector3(3.6f * side * stretch, 3.6f / stretch, 1f);
                var c = body.color; c.a = fade;
                body.color = c;
            }

            // Shadow pool on the ground under it: small and faint while high, large and dark at landing.
            var shPos = new Vector2(x, landY - 1.035f);
            var size = Mathf.Lerp(0.6f, 4.2f, t);
            shadow.transform.position = new Vector3(shPos.x, shPos.y, 0f);
            shadow.transform.localScale = new Vector3(size * 1.4f, size * 0.45f, 1f);
            shadow.color = new Color(0.05f, 0.02f, 0.12f, Mathf.Lerp(0.2f, 0.75f, t) * fade);
            rim.transform.position = shadow.transform.position;
            rim.transform.localScale = new Vector3(size * 1.2f, size * 0.36f, 1f);
            rim.color = new Color(0.6f, 0.42f, 1f, Mathf.Lerp(0.15f, 0.6f, t) * fade);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // The shadow and rim are made without a parent, so they are removed here rather than
            // along with this object.
            if (shadow != null) Object.Destroy(shadow.gameObject);
            if (rim != null) Object.Destroy(rim.gameObject);
        }
    }
}
