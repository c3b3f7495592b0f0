/*
 * Runs the Moon Palace domain and the shared domain plumbing it relies on. While the field is
 * live, every 1/24 s step samples each watched opponent's position, and the caster's client adds
 * up distance covered faster than a safe speed. Every fourth step that distance is turned into
 * sure-hit damage through SureHit. SureHit runs each hit locally and sends the same RPC to the
 * other clients, so all copies apply it from a player bit mask. A naturally closing shatter
 * variant freezes every opponent that was torn. DomainCounters and DomainArena supply the damage,
 * freeze and radius scaling that these paths read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Util;

namespace JJKCards.Kits
{
    public class MoonPalaceField : DomainField
    {
        /// <summary>
        /// Sampling period in seconds; one step is 1/24 s, so a batch of four steps is 1/6 s.
        /// </summary>
        private const float Step = 1f / 24f;
        private const int StepsPerBatch = 4;
        /// <summary>
        /// Speeds at or above this, in units per second, are treated as teleports and never produce
        /// damage.
        /// </summary>
        private const float TeleportSpeed = 96f;
        /// <summary>
        /// Pending damage below this stays queued across batches instead of being dealt as a tiny
        /// hit.
        /// </summary>
        private const float MinTear = 1f;
        private const int ReelFrames = 20;
        private readonly SpriteRenderer[] reel = new SpriteRenderer[ReelFrames];
        /// <summary>
        /// Damage per unit of distance travelled beyond the safe pace.
        /// </summary>
        private float perUnit;
        /// <summary>
        /// Extra movement fraction for the caster, kept in 0..2 by Configure and read by
        /// MoveFactor.
        /// </summary>
        private float speedBonus;
        private float safeSpeed;
        /// <summary>
        /// Largest tear one batch can deal; anything above it is dropped, not carried over.
        /// </summary>
        private float capPerBatch;
        private static readonly Color GridColor = new Color(0.8f, 0.87f, 1f, 0.42f);
        private static readonly Color TearRed = new Color(1f, 0.32f, 0.28f, 1f);
        /// <summary>
        /// Static, so the tear-sound throttle is shared by every Palace rather than kept per field.
        /// </summary>
        private static float lastTearSound = -10f;
        private float stepTimer;
        /// <summary>
        /// Real time since the last step, which DoStep uses to turn distance into speed.
        /// </summary>
        private float sinceSample;
        private bool shatter;
        /// <summary>
        /// Step counter; besides batching, its parity and modulo drive the afterimages, grid
        /// flicker, reel spin and frame alpha.
        /// </summary>
        private int steps;
        private SpriteRenderer grid;
        private SpriteRenderer moon;
        /// <summary>
        /// Fixed when the world is built, so a player who appears later is never watched.
        /// </summary>
        private readonly List<Watch> watched = new List<Watch>();
        protected override Color Tint { get { return DomainEffect.MoonCream; } }
        protected override string NameSprite { get { return "dn_moon"; } }
        protected override string OpenSound { get { return "moon_open"; } }

        // Movement multiplier for a player from every live Palace they cast; stacked Palaces compound.
        internal static float MoveFactor(Player p)
        {
            if (p == null) return 1f;
            float factor = 1f;
            foreach (DomainField field in DomainField.Active)
            {
                var palace = field as MoonPalaceField;
                // Closing Palaces stop counting, and each live one multiplies; two live Palaces
                // with a bonus of 0.5 give 1.5 × 1.5 = 2.25.
                if (palace != null && !palace.closing && palace.caster == p)
                    factor *= 1f + palace.speedBonus;
            }
            return factor;
        }

        protected override void Configure(float damage, float force, int variant)
        {
            // Negative damage is floored to zero, which turns off tearing but still leaves the
            // watch frames drawn.
            perUnit = Mathf.Max(0f, damage);
            speedBonus = Mathf.Clamp(force, 0f, 2f);
            // Bit 0 of the variant selects the shatter-on-close behaviour used by OnClose.
            shatter = (variant & 1) != 0;
            // With a MoonTearCap of 12 the cap is 12 × (1/24) × 4 = 2 damage per batch.
            safeSpeed = Mathf.Max(0f, Plugin.MoonSafeSpeed.Value);
            // Anti-spike: Moon.TearCap per second, scaled to one 4-step batch.
            capPerBatch = Mathf.Max(1f, Plugin.MoonTearCap.Value) * Step * StepsPerBatch;
        }

        protected override void BuildWorld()
        {
            // A dark footprint and the gridded floor in it.
            AddDisc(Visuals.DotSprite, new Color(0.03f, 0.03f, 0.10f, 0.5f), 2, 1f, 0f, 0f);
            grid = AddDisc(Core.Fx.Sprite("moon_grid", 0.5f, 0.5f) ?? Visuals.GlowSprite, GridColor, 3);
            moon = Own("JJK_MoonCrescent", Core.Fx.Sprite("moon_crescent", 0.5f, 0.5f) ?? Visuals.GlowSprite, DomainEffect.MoonCream, 5);
            for (int i = 0; i < ReelFrames; i++)
                reel[i] = Own("JJK_MoonReel", Core.Fx.FrameSprite, new Color(0.75f, 0.9f, 1f, 0.65f), 5);
            // Watches only opponents on other teams whose playerID fits in the 0..30 range of the
            // int bit masks.
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                    if (p != null && p != caster && p.teamID != caster.teamID && p.playerID >= 0 && p.playerID <= 30)
                    {
                        var w = new Watch { P = p, Frame = Own("JJK_MoonCellFrame", Core.Fx.FrameSprite, ProjectionDash.FilmColor, 26) };
                        // Kept hidden until DrawWorld finds the player inside and visible.
                        w.Frame.enabled = false;
                        watched.Add(w);
                    }
        }

        protected override void Live(float dt)
        {
            stepTimer += dt;
            sinceSample += dt;
            // Does nothing until a full step has built up, so work runs at 24 Hz whatever the
            // frame rate is.
            if (stepTimer < Step) return;
            stepTimer -= Step;
            if (stepTimer >= Step) stepTimer = 0f; // keep a lag spike from surging the pace
            // The whole real gap, including the skipped remainder, is handed on, so the speed
            // stays correct after a stall.
            float elapsed = sinceSample;
            sinceSample = 0f;
            DoStep(elapsed);
        }

        private void DoStep(float elapsed)
        {
            steps++;
            bool host = CasterClient;
            // Every second step leaves a faint frame afterimage on the caster while the caster is
            // visible.
            if ((steps & 1) == 0 && Core.BodyVisibility.Visible(caster) && caster.data.playerVel != null)
            {
                float r = Players.Radius(caster);
                Vector2 at = caster.transform.position;
                Core.Fx.Spawn(Core.Fx.FrameSprite, at, 0f, r * 3.4f, r * 3.7f, new Color(0.75f, 0.9f, 1f, 0.35f), 0.3f, 13);
            }
            foreach (Watch w in watched)
            {
                // Contains comes from the base field; a target that is unaffectable counts as
                // outside.
                bool inside = SureHit.Affectable(caster, w.P) && Contains(w.P);
                w.Shown = inside && Core.BodyVisibility.Visible(w.P);
                // Clearing Has means the first sample after re-entering only records a position,
                // so travel across the edge is never charged.
                if (!inside) { w.Has = false; continue; }
                Vector2 pos = w.P.transform.position;
                w.FramePos = pos;
                // Only the caster's client measures and deals damage; other clients only track
                // positions for drawing.
                if (host && w.Has && elapsed > 0.0001f)
                {
                    Vector2 delta = pos - w.Last;
                    float dist = delta.magnitude;
                    float speed = dist / elapsed;
                    // Anything faster is a blink, not running, and is never tallied.
                    if (speed > safeSpeed && speed < TeleportSpeed)
                    {
                        // Only the part above the safe pace is charged; at safeSpeed 10, elapsed
                        // 1/24 s and 1 unit moved (24 u/s), the excess is 1 − 10/24 ≈ 0.58 units,
                        // and with perUnit 2 that adds ≈ 1.17 pending damage.
                        w.Pending += (dist - safeSpeed * elapsed) * perUnit;
                        w.Dir = delta / dist;
                        if (speed > w.TopSpeed) w.TopSpeed = speed;
                    }
                }
                w.Last = pos;
                w.Has = true;
            }
            // Every fourth step is one batch, so each watched player is dealt at most one tick
            // every 1/6 s.
            if (host && steps % StepsPerBatch == 0) Flush();
        }

        // At most one tick per watched player per batch, capped at capPerBatch.
        private void Flush()
        {
            foreach (Watch w in watched)
            {
                // Pending is left alone here, so small amounts keep adding up until they reach
                // MinTear.
                if (w.Pending < MinTear) continue;
                // Pending and TopSpeed are cleared before the affectable check, so a target that
                // became unaffectable loses its queued damage.
                float tear = Mathf.Min(w.Pending, capPerBatch);
                float topSpeed = w.TopSpeed;
                w.Pending = 0f;
                w.TopSpeed = 0f;
                if (!SureHit.Affectable(caster, w.P)) continue;
                w.Torn = true;
                // Force is zero; the rounded tear, clamped to 1..99, travels as the variant so
                // every client's OnTick can size its visuals from it.
                SureHit.One(caster, w.P, tear, 0f, Mathf.Clamp(Mathf.RoundToInt(tear), 1, 99));
                if (Once.First("moontear"))
                    Plugin.Log?.LogInfo($"Moon Palace: first tear (player {w.P.playerID}, {tear:0.#} damage, moving up to {topSpeed:0.#} u/s; safe below {safeSpeed:0.#}).");
            }
        }

        /// <summary>
        /// Called on every client from RPCA_DomainTick; here the variant holds the rounded tear
        /// amount, not the Configure variant bits.
        /// </summary>
        internal override void OnTick(Player t, int variant, bool countered)
        {
            float strength = variant;
            foreach (Watch w in watched)
                if (w.P == t) { w.Flash = 0.16f; w.Torn = true; }
            // Throttled to one sound every 0.08 s across all Palaces; a strength of 10 plays at
            // volume 0.6.
            if (Time.time - lastTearSound > 0.08f)
            {
                lastTearSound = Time.time;
                Sfx.Play("cell_tear", Mathf.Clamp(0.4f + strength * 0.02f, 0.4f, 0.85f), UnityEngine.Random.Range(0.92f, 1.12f));
            }
            if (!Core.BodyVisibility.Visible(t)) return;
            Vector2 at = t.transform.position;
            float r = Players.Radius(t);
            Sprite cell = Core.Fx.Sprite("moon_cell", 0.5f, 0.5f) ?? Visuals.DotSprite;
            float unit = r * 0.42f;
            // The piece count grows with strength; a strength of 1 gives 2 + 0, raised to 3, and a
            // strength of 12 gives 6.
            int n = Mathf.Clamp(2 + Mathf.RoundToInt(strength / 3f), 3, 9);
            for (int i = 0; i < n; i++)
            {
                // Rounding the random range snaps each piece to −1, 0 or 1 cell, so the pieces sit
                // on a 3×3 grid around the target.
                Vector2 o = new Vector2(Mathf.Round(UnityEngine.Random.Range(-1.4f, 1.4f)),
                    Mathf.Round(UnityEngine.Random.Range(-1.4f, 1.4f))) * unit;
                Color core = (i & 1) == 0 ? new Color(1f, 0.95f, 0.85f, 0.95f) : new Color(TearRed.r, TearRed.g, TearRed.b, 0.9f);
                Core.Fx.Spawn(cell, at + o, 0f, unit * 0.8f, unit * 1.35f, core, 0.22f, 28);
            }
            float tiltA = UnityEngine.Random.Range(0f, 180f);
            Core.Fx.Slash(at + UnityEngine.Random.insideUnitCircle * r * 0.3f, tiltA, r * 2.6f, new Color(1f, 0.96f, 0.9f, 0.9f), 0.14f, 29);
            if (strength > 6f)
                Core.Fx.Slash(at + UnityEngine.Random.insideUnitCircle * r * 0.3f, tiltA + UnityEngine.Random.Range(50f, 130f), r * 2.1f, TearRed, 0.16f, 29);
            Core.Fx.Sparks(at, UnityEngine.Random.insideUnitCircle, 140f, Mathf.Clamp(n / 2, 2, 5), 3f, 8f, TearRed, 0.25f, 0.09f);
        }

        /// <summary>
        /// Only a natural close on the caster's client with the shatter bit set goes on to freeze
        /// anyone.
        /// </summary>
        protected override void OnClose(bool natural)
        {
            Sfx.Play("frame", 0.7f, 0.8f);
            if (!natural || !shatter || !CasterClient) return;
            int mask = 0;
            // Only opponents who were torn at least once and are still affectable and not under
            // Basket go into the mask.
            foreach (Watch w in watched)
                if (w.Torn && SureHit.Affectable(caster, w.P) && !DomainCounters.Basket(w.P)) mask |= 1 << w.P.playerID;
            if (mask == 0) return;
            float seconds = Mathf.Clamp(Plugin.MoonShatterFrame.Value, 0.05f, 2f);
            // Applied locally first, then mirrored to the other clients when the game is
            // networked.
            RPCA_MoonFrame(casterID, mask, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MoonPalaceField), nameof(RPCA_MoonFrame), casterID, mask, seconds);
        }

        // The floor snapped shut: every hit opponent freezes for Moon.ShatterFrame. Every copy
        // runs the same freeze.
        [UnboundRPC] public static void RPCA_MoonFrame(int casterID, int mask, float seconds)
        {
            // Every client runs this, so all checks use local state; a caster that cannot be found
            // skips the whole freeze.
            Player caster = Players.ById(casterID);
            if (caster == null || PlayerManager.instance == null) return;
            // Players already pinned are skipped, so an existing hold is never extended or
            // replaced.
            foreach (Player p in PlayerManager.instance.players)
                if (p != null && p.data != null && !p.data.dead && p.playerID >= 0 && p.playerID <= 30 && (mask & (1 << p.playerID)) != 0 && p.gameObject.activeInHierarchy && !Core.Pin.IsPinned(p))
                {
                    // HoldFactor returns 0 under Basket and the Simple Domain factor otherwise; a
                    // hold below 0.03 s counts as resisted.
                    float hold = seconds * DomainCounters.HoldFactor(p);
                    if (hold < 0.03f) continue; // Basket or Simple Domain shrugging off the shatter
                    Core.Pin.Hold(p, p.transform.position, hold);
                    Core.InputLock.Set(p, "moonframe", hold);
                    FramedFx.Show(p, hold);
                    FrameShatterEffect.OnFramed(caster, p, hold);
                }
            if (Once.First("moonframe"))
                Plugin.Log?.LogInfo($"Moon Palace: first closing frame (caster {casterID}, mask {mask}, {seconds:0.##}s, then Frame Shatter).");
        }

        /// <summary>
        /// k scales the world's size and Fade its alpha; both come from the base field.
        /// </summary>
        protected override void DrawWorld(float k, float dt)
        {
            float f = Fade;
            Vector3 at = new Vector3(center.x, center.y, 0f);
            // The grid drops to 55% alpha on one step in six, which gives a slow flicker, and it
            // is further scaled by the domain world opacity setting.
            if (grid != null)
                grid.color = new Color(GridColor.r, GridColor.g, GridColor.b,
                    GridColor.a * f * (steps % 6 == 5 ? 0.55f : 1f) * Mathf.Clamp01(Plugin.DomainWorldOpacity.Value));
            Color cream = DomainEffect.MoonCream;
            if (moon != null)
            {
                float moonSize = Mathf.Max(0.001f, radius * 0.3f * k);
                // The crescent sits up and to the right of the centre, bobs by ±0.2 units and
                // sways ±4° around a −18° tilt.
                moon.transform.position = at + new Vector3(radius * 0.22f * k, radius * 0.55f * k + Mathf.Sin(age * 2.2f) * 0.2f, 0f);
                moon.transform.localScale = new Vector3(moonSize, moonSize, 1f);
                moon.transform.rotation = Quaternion.Euler(0f, 0f, -18f + Mathf.Sin(age * 1.3f) * 4f);
                moon.color = new Color(cream.r, cream.g, cream.b, 0.9f * f);
            }
            // The reel turns 1.5° per step, which is 36° per second at 24 steps per second.
            float spin = steps * 1.5f;
            for (int i = 0; i < ReelFrames; i++)
            {
                SpriteRenderer rend = reel[i];
                if (rend == null) continue;
                // Twenty frames spaced 18° apart on a ring at 90% of the radius, each turned to
                // face along the ring.
                float a = (i * 360f / ReelFrames + spin) * Mathf.Deg2Rad;
                rend.transform.position = at + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius * k * 0.9f;
                rend.transform.rotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);
                float s = 1.8f * k;
                rend.transform.localScale = new Vector3(s, s, 1f);
                rend.color = new Color(0.75f, 0.9f, 1f, 0.65f * f);
            }
            foreach (Watch w in watched)
            {
                if (w.Frame == null) continue;
                // Flash counts down by render time, so the red frame after a hit lasts about 0.16
                // s.
                if (w.Flash > 0f) w.Flash -= dt;
                bool show = w.Shown && !closing && w.P != null && w.P.data != null && !w.P.data.dead;
                w.Frame.enabled = show;
                if (!show) continue;
                float size = Players.Radius(w.P) * 3.2f * Mathf.Max(0.2f, k);
                w.Frame.transform.position = new Vector3(w.FramePos.x, w.FramePos.y, 0f);
                w.Frame.transform.localScale = new Vector3(size, size, 1f);
                Color film = ProjectionDash.FilmColor;
                // A red frame while flashing; otherwise the film colour alternates between 0.6 and
                // 0.4 alpha each step.
                w.Frame.color = w.Flash > 0f
                    ? new Color(TearRed.r, TearRed.g, TearRed.b, 0.95f)
                    : new Color(film.r, film.g, film.b, ((steps & 1) == 0 ? 0.6f : 0.4f));
            }
        }

        /// <summary>
        /// Per-opponent sampling and drawing state, owned by one field and used by its steps,
        /// flushes and draws.
        /// </summary>
        private sealed class Watch
        {
            public Player P;
            /// <summary>
            /// Position at the previous sample; it is only meaningful while Has is true.
            /// </summary>
            public Vector2 Last;
            public Vector2 Dir;
            public Vector2 FramePos;
            public bool Has;
            /// <summary>
            /// Set once the player takes a tear and never cleared; OnClose reads it to pick who to
            /// freeze.
            /// </summary>
            public bool Torn;
            public bool Shown;
            /// <summary>
            /// Damage queued since the last flush, already scaled by perUnit.
            /// </summary>
            public float Pending;
            public float TopSpeed;
            public float Flash;
            public SpriteRenderer Frame;
        }
    }

    // ——————————————————————————————— DOMAIN KIT ———————————————————————————————

    /// Shared scale for cast effects that exist at card-design size. Ordinary maps keep the world
    /// unchanged; maps with a larger camera view widen outer radii and marks so
    /// larger maps do not make domains visually minute.
    internal static class DomainArena
    {
        /// <summary>
        /// Reference view height in world units; a camera showing more than this scales domains up.
        /// </summary>
        private const float DefaultHeight = 40f;

        internal static float MapScale()
        {
            if (!Plugin.DomainScaleWithMap.Value) return 1f;
            try
            {
                Camera cam = MainCam.instance != null ? MainCam.instance.cam : null;
                // An orthographic size of 30 shows 60 units, so the scale is 60/40 = 1.5, kept
                // between 1 and the configured maximum.
                if (cam != null && cam.orthographic && cam.orthographicSize > 1f)
                    return Mathf.Clamp(cam.orthographicSize * 2f / DefaultHeight, 1f,
                        Mathf.Max(1f, Plugin.DomainMaxMapScale.Value));
            }
            catch
            {
                // Camera details are a sizing input only; normal domain construction is never blocked.
            }
            return 1f;
        }

        /// <summary>
        /// The multiplier is floored at 0.1 and the result at 2 units, so a domain never collapses
        /// to nothing.
        /// </summary>
        internal static float Radius(float multiplier = 1f) =>
            Mathf.Max(2f, Plugin.DomainBaseRadius.Value * Mathf.Max(0.1f, multiplier) * MapScale());
    }

    // ————————————————————— CURSED DOMAIN COUNTERS —————————————————— (counter-theme interactions)

    /// Simple Domain and Domain Amplification reduce sure-hit damage; Falling Blossom Emotion
    /// counters sure-hit ticks and reduces techniques. Basket empties sure-hit and techniques
    /// while it lasts.
    internal static class DomainCounters
    {
        /// <summary>
        /// Expiry time for each playerID's Basket; entries stay in place and are read as expired
        /// once Time.time passes them.
        /// </summary>
        private static readonly Dictionary<int, float> BasketUntil = new Dictionary<int, float>();
        /// <summary>
        /// Next time for each playerID at which Falling Blossom may fire again.
        /// </summary>
        private static readonly Dictionary<int, float> BlossomReady = new Dictionary<int, float>();

        internal static bool Basket(Player p) =>
            p != null && BasketUntil.TryGetValue(p.playerID, out float until) && Time.time < until;

        internal static void SetBasket(Player p, float seconds)
        {
            if (p == null) return;
            // Setting again replaces the expiry, even with a shorter one, and a negative duration
            // expires at once.
            BasketUntil[p.playerID] = Time.time + Mathf.Max(0f, seconds);
        }

        internal static void ClearAll()
        {
            BasketUntil.Clear();
            BlossomReady.Clear();
        }

        internal static float SureHitScale(Player p)
        {
            if (p == null) return 1f;
            float scale = 1f;
            // The reductions multiply; Simple at 0.5 and Amplification at 0.3 leave 0.5 × 0.7 =
            // 0.35 of the damage.
            if (p.GetComponent<SimpleDomainEffect>() != null) scale *= Mathf.Clamp01(1f - Plugin.SimpleReduction.Value);
            if (p.GetComponent<DomainAmplificationEffect>() != null) scale *= Mathf.Clamp01(1f - Plugin.AmpReduction.Value);
            return scale;
        }

        internal static float HoldFactor(Player p)
        {
            if (p == null) return 1f;
            // Basket is checked first, so it cancels holds fully even without Simple Domain.
            if (Basket(p)) return 0f;
            if (p.GetComponent<SimpleDomainEffect>() == null) return 1f;
            return Mathf.Clamp01(Plugin.SimpleFreezeFactor.Value);
        }

        internal static bool Untrappable(Player p) =>
            p != null && (p.GetComponent<SimpleDomainEffect>() != null || HeavenlyRestrictionEffect.Has(p));

        /// Each target's own timer gates the counter, so it fires at most once per configured interval.
        internal static bool TryBlossom(Player target)
        {
            if (target == null || target.GetComponent<FallingBlossomEffect>() == null) return false;
            float now = Time.time;
            // The check and the next stamp happen together, so a true result starts that target's
            // cooldown.
            if (BlossomReady.TryGetValue(target.playerID, out float ready) && now < ready) return false;
            BlossomReady[target.playerID] = now + Mathf.Max(0.1f, Plugin.BlossomInterval.Value);
            return true;
        }

        /// Falling Blossom reduces techniques by its configured amount; Basket empties them entirely.
        internal static float TechniqueScale(Player target)
        {
            if (target == null) return 1f;
            if (Basket(target)) return 0f;
            if (target.GetComponent<FallingBlossomEffect>() == null) return 1f;
            float reduction = Plugin.BlossomTechniqueReduction.Value;
            return Mathf.Clamp01(1f - reduction);
        }
    }

    // ——————————————————————————————— SURE HIT ———————————————————————————————

    /// Domain hits ignore dodge, parry, and every damage modifier; only configured defensive
    /// interactions may change them. Called on the host, then mirrored with a per-target mask so
    /// every client applies the same hit.
    internal static class SureHit
    {
        /// <summary>
        /// The 0..30 playerID range keeps each bit shift inside a positive int for the masks.
        /// </summary>
        internal static bool Affectable(Player caster, Player p) =>
            caster != null && p != null && p != caster && p.data != null && !p.data.dead
            && p.gameObject.activeInHierarchy && p.teamID != caster.teamID
            && p.playerID >= 0 && p.playerID <= 30 && !HeavenlyRestrictionEffect.Has(p);

        // Reused buffer to avoid allocating per tick.
        private static readonly List<Player> Buffer = new List<Player>();

        internal static List<Player> Inside(Player caster, Vector2 center, float radius)
        {
            // The returned list is this shared buffer, which the next Inside or One call clears
            // and fills again, so a caller must finish with it first.
            Buffer.Clear();
            if (PlayerManager.instance == null) return Buffer;
            // A player counts while their centre is within the radius plus half their body radius,
            // compared by squared distance.
            foreach (Player p in PlayerManager.instance.players)
                if (Affectable(caster, p) &&
                    ((Vector2)p.transform.position - center).sqrMagnitude <= (radius + Players.Radius(p) * 0.5f) * (radius + Players.Radius(p) * 0.5f))
                    Buffer.Add(p);
            return Buffer;
        }

        internal static void Tick(Player caster, List<Player> targets, float damage, float force, int variant)
        {
            // Basket targets get no bit at all, so they see neither damage nor hit visuals.
            if (caster == null || targets == null || targets.Count == 0) return;
            int mask = 0, countered = 0;
            foreach (Player t in targets)
                if (t != null && !DomainCounters.Basket(t))
                {
                    mask |= 1 << t.playerID;
                    // Blossom is only tried for damaging ticks; a countered target keeps its mask
                    // bit but is handed visuals instead of damage, and the retaliation is dealt
                    // here once, on the calling client.
                    if (damage > 0f && DomainCounters.TryBlossom(t)) { countered |= 1 << t.playerID; CounterStrike(caster, t); }
                }
            if (mask == 0) return;
            // The local call and the RPC carry the same arguments, so every copy takes the same
            // branch per target.
            RPCA_DomainTick(caster.playerID, mask, countered, damage, force, variant);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(SureHit), nameof(RPCA_DomainTick), caster.playerID, mask, countered, damage, force, variant);
        }

        // Single-victim wrapper over the same mirrored path.
        internal static void One(Player caster, Player target, float damage, float force, int variant)
        {
            if (target == null) return;
            // Reuses the shared buffer, so any list Inside returned earlier is overwritten.
            Buffer.Clear();
            Buffer.Add(target);
            Tick(caster, Buffer, damage, force, variant);
        }

        private static void CounterStrike(Player caster, Player target)
        {
            float retaliation = Mathf.Max(0f, Plugin.BlossomDamage.Value);
            var hh = caster.data != null ? caster.data.healthHandler : null;
            if (retaliation > 0f && hh != null && !caster.data.dead)
            {
                Vector2 dir = (Vector2)caster.transform.position - (Vector2)target.transform.position;
                // With the two players almost on top of each other, the hit points straight up
                // instead of normalising a near-zero vector.
                if (dir.sqrMagnitude < 0.01f) dir = Vector2.up;
                hh.CallTakeDamage(dir.normalized * retaliation, caster.transform.position, null, target, true);
            }
            if (Once.First("blossom")) Plugin.Log?.LogInfo($"Falling Blossom: first counter (player {target.playerID} countered player {caster.playerID}'s sure-hit).");
        }

        // Runs on every client: hit visuals, then the blossom or the damage for each masked target.
        [UnboundRPC] public static void RPCA_DomainTick(int casterID, int mask, int countered, float damage, float force, int variant)
        {
            Player caster = Players.ById(casterID);
            if (PlayerManager.instance == null) return;
            DomainField field = DomainField.Find(casterID);
            // Without a live field for this caster, strength falls back to 1 and the centre to the
            // caster's position, or the origin if the caster is unknown too.
            float strength = field != null ? field.Strength : 1f;
            Vector2 center = field != null ? field.Center : caster != null ? (Vector2)caster.transform.position : Vector2.zero;
            foreach (Player p in PlayerManager.instance.players)
            {
                // Each client filters its own players by the mask, so a player missing on one
                // client is simply skipped.
                if (p == null || p.data == null || p.data.dead || p.playerID < 0 || p.playerID > 30 || (mask & (1 << p.playerID)) == 0) continue;
                bool blossomed = (countered & (1 << p.playerID)) != 0;
                // Visual errors are caught and logged once, so the damage below still runs.
                if (field != null) try { field.OnTick(p, variant, blossomed); } catch (Exception e) { if (Once.First("domaintickfx")) Plugin.Log?.LogWarning("Domain hit visuals failed: " + e); }
                if (blossomed) BlossomFx(p, caster);
                else Apply(caster, p, center, damage * strength * DomainCounters.SureHitScale(p), force * strength);
            }
        }

        // Direct damage, shove away from the domain origin.
        internal static void Apply(Player caster, Player p, Vector2 from, float damage, float force)
        {
            // Damage goes straight to TakeDamage on the target's health handler, not through the
            // dodge or parry paths.
            var hh = p.data != null ? p.data.healthHandler : null;
            if (hh == null) return;
            Vector2 dir = (Vector2)p.transform.position - from;
            // A target at the origin is pushed straight up instead of along a zero vector.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.up;
            try
            {
                if (damage > 0f)
                    hh.TakeDamage(dir * damage, p.transform.position, null, caster, true, true);
                // The shove is tilted upward by 0.35 before normalising and is skipped when the
                // hit has just killed the target.
                if (force > 0f && !p.data.dead) hh.TakeForce((dir + Vector2.up * 0.35f).normalized * force, ForceMode2D.Impulse, false, true, 0.35f);
            }
            catch (Exception e) { if (Once.First("surehitwarn")) Plugin.Log?.LogWarning("Sure-hit failed: " + e.Message); }
        }

        private static void BlossomFx(Player p, Player caster)
        {
            Sfx.Play("blossom", 0.7f, UnityEngine.Random.Range(0.95f, 1.1f));
            // The sound always plays, but the ring, sparks and slash are only drawn while the
            // target's body is visible.
            if (!Core.BodyVisibility.Visible(p)) return;
            Vector2 at = p.transform.position;
            Color pink = new Color(1f, 0.72f, 0.82f, 0.95f);
            Core.Fx.Ring(at, 0.4f, Players.Radius(p) * 4f, pink, 0.3f);
            Core.Fx.Sparks(at, Vector2.up, 360f, 10, 2f, 6f, pink, 0.5f, 0.14f);
            if (caster != null && caster.data != null && !caster.data.dead) Core.Fx.Slash(caster.transform.position, UnityEngine.Random.Range(0f, 180f), 2.6f, pink, 0.18f, 28);
        }
    }
}
