/*
 * Runs a circular domain as a Unity component, created only through the static Open factory. Open
 * picks a subclass by kind, fills the shared fields, calls Configure, registers the field in
 * Active, builds the visuals, then resolves clashes with overlapping enemy domains. Each frame,
 * Update checks that the caster still qualifies and ages the field. After a short delay it starts
 * the sure-hit phase, which runs the subclass Live and the barrier push. It then redraws
 * everything scaled by the opening ease times the closing fade. Close only flags the field and
 * starts a CloseTime countdown; the object then destroys itself, and OnDestroy drops it from
 * Active and removes its backdrop discs.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using TMPro;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// Base for every domain: draw the barrier, open, go live, keep trapped players inside,
    /// and let rival domains clash. Subclasses describe the world.
    /// </summary>
    public abstract class DomainField : MonoBehaviour
    {
        /// <summary>
        /// Seconds the fade-out lasts after Close; Open also uses it as the minimum duration, so a
        /// domain is never shorter than its own fade.
        /// </summary>
        private const float CloseTime = 0.3f;
        private const int Seals = 18;
        /// <summary>
        /// When Nullify.Remaining for the caster exceeds this many seconds, Update closes the
        /// domain unnaturally.
        /// </summary>
        private const float CollapseNullify = 1f;

        protected Player caster;
        protected int casterID;
        protected DomainKind kind;
        protected Vector2 center;
        protected float radius;
        protected float duration;
        protected float age;
        protected float closeAge;
        protected float power;
        protected int castMask;
        protected bool closing;
        protected bool shattered;
        protected bool live;

        /// <summary>
        /// Holds every field from Open until OnDestroy. Loops that can destroy or close members
        /// iterate a ToArray copy so the list can change underneath them.
        /// </summary>
        internal static readonly List<DomainField> Active = new List<DomainField>();

        /// <summary>
        /// Only Weaken changes this, multiplying it by the DomainClashWeaken fraction on each tie;
        /// nothing in this class reads it.
        /// </summary>
        internal float Strength = 1f;

        private SpriteRenderer rim;
        private SpriteRenderer rimGlow;
        private SpriteRenderer dome;
        private readonly SpriteRenderer[] seals = new SpriteRenderer[Seals];
        /// <summary>
        /// One backdrop sprite from AddDisc: Scale is relative to the barrier diameter, Spin is in
        /// degrees per second, Pulse is the relative size swing, and Phase is a random 0–6 radian
        /// offset so discs do not pulse in step.
        /// </summary>
        private sealed class Disc
        {
            public SpriteRenderer Sr;
            public Color Color;
            public float Scale, Spin, Pulse, Phase;
        }

        private readonly List<Disc> discs = new List<Disc>();
        /// <summary>
        /// IDs of players once seen well inside the barrier; Trap pushes only these back, so a
        /// player who was outside when it opened is never pulled in.
        /// </summary>
        private readonly HashSet<int> trapped = new HashSet<int>();

        protected abstract Color Tint { get; }
        protected abstract string NameSprite { get; }

        /// <summary>Properties only — never spawn objects here.</summary>
        protected abstract void Configure(float a, float b, int c);

        /// <summary>
        /// BuildWorld runs once from Setup, after the barrier sprites exist and before the first
        /// Draw; Live runs every frame from the start of the sure-hit phase until closing begins.
        /// </summary>
        protected abstract void BuildWorld();
        protected abstract void Live(float dt);

        internal Vector2 Center => center;
        internal float Radius => radius;
        internal Player Caster => caster;
        protected bool CasterClient => caster != null && Players.IsLocal(caster.data);
        /// <summary>
        /// Quadratic ease-out from 0 to 1 over DomainOpenSeconds (at least 0.05 s); with 0.5 s, at
        /// age 0.25 progress is 0.5, so OpenK = 1 − 0.25 = 0.75.
        /// </summary>
        protected float OpenK => 1f - Mathf.Pow(1f - Mathf.Clamp01(age / Mathf.Max(0.05f, Plugin.DomainOpenSeconds.Value)), 2f);
        /// <summary>
        /// Stays 1 until Close, then falls linearly to 0 over CloseTime; at closeAge 0.15 it is
        /// 0.5.
        /// </summary>
        protected float Fade => 1f - Mathf.Clamp01(closeAge / CloseTime);
        /// <summary>
        /// When true, the rim draws brighter, the seals turn the other way and Trap runs; an
        /// override returning false leaves the barrier open.
        /// </summary>
        protected virtual bool Closed => true;
        protected virtual string OpenSound => "domain_open";

        protected virtual void DrawWorld(float k, float dt) { }
        protected virtual void OnLive() { }
        protected virtual void OnClose(bool natural) { }
        internal virtual void OnTick(Player p, int variant, bool countered) { }
        protected virtual void OnFieldDestroy() { }

        /// <summary>
        /// Scans newest-first. Destroy is deferred to the end of the frame, so a recast's old field
        /// can still be listed, and this then returns the new one. Closing fields are returned too;
        /// null if none.
        /// </summary>
        internal static DomainField Find(int casterID)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                DomainField d = Active[i];
                if (d != null && d.casterID == casterID) return d;
            }
            return null;
        }

        /// <summary>True while the player's domain is standing.</summary>
        internal static bool IsOpen(Player p)
        {
            if (p == null) return false;
            foreach (DomainField d in Active)
            {
                // Fields that are fading out do not count here, unlike Find.
                if (d != null && d.casterID == p.playerID && !d.closing) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null both when the caster has no field and when the field is of another
        /// subclass.
        /// </summary>
        internal static T Find<T>(int casterID) where T : DomainField
        {
            return Find(casterID) as T;
        }

        /// <summary>
        /// Clear empties the registry at once because Destroy is deferred; each OnDestroy's later
        /// Remove then finds nothing.
        /// </summary>
        internal static void EndAll()
        {
            foreach (DomainField d in Active.ToArray())
            {
                if (d != null) Destroy(d.gameObject);
            }
            Active.Clear();
        }

        /// <summary>
        /// Starts the normal unnatural fade rather than removing the caster's field immediately.
        /// </summary>
        internal static void EndFor(Player p)
        {
            if (p == null) return;
            foreach (DomainField d in Active.ToArray())
            {
                if (d != null && d.casterID == p.playerID) d.Close(false);
            }
        }

        /// <summary>
        /// The caster must be non-null, since its playerID is read. Any earlier field of the same
        /// caster is destroyed outright, with no fade and no OnClose. Kinds not listed fall through
        /// to KilotonField.
        /// </summary>
        internal static DomainField Open(
            DomainKind kind, Player caster, Vector2 center, float radius, float duration,
            float power, int mask, float a, float b, int c)
        {
            foreach (DomainField d in Active.ToArray())
            {
                if (d != null && d.casterID == caster.playerID) Destroy(d.gameObject);
            }

            GameObject host = new GameObject("JJK_Domain_" + kind);
            DomainField f;
            switch (kind)
            {
                case DomainKind.Shrine:      f = host.AddComponent<ShrineField>();      break;
                case DomainKind.Void:        f = host.AddComponent<VoidField>();        break;
                case DomainKind.Garden:      f = host.AddComponent<GardenField>();      break;
                case DomainKind.MoonPalace:  f = host.AddComponent<MoonPalaceField>();  break;
                case DomainKind.Perfection:  f = host.AddComponent<PerfectionField>();  break;
                case DomainKind.Coffin:      f = host.AddComponent<CoffinField>();      break;
                case DomainKind.Skandha:     f = host.AddComponent<SkandhaField>();     break;
                case DomainKind.Gamble:      f = host.AddComponent<GambleField>();      break;
                case DomainKind.Sentencing:  f = host.AddComponent<SentencingField>();  break;
                case DomainKind.MutualLove:  f = host.AddComponent<MutualLoveField>();  break;
                case DomainKind.Womb:        f = host.AddComponent<WombField>();        break;
                default:                     f = host.AddComponent<KilotonField>();     break;
            }

            f.caster = caster;
            f.casterID = caster.playerID;
            f.kind = kind;
            f.center = center;
            // Radius has a floor of 2, and duration is clamped to CloseTime..8 seconds, so 12
            // becomes 8 and 0.1 becomes 0.3.
            f.radius = Mathf.Max(2f, radius);
            f.duration = Mathf.Clamp(duration, CloseTime, 8f);
            f.power = power;
            f.castMask = mask;
            // Configure runs before registration and Setup so that BuildWorld sees the settings.
            // Clash runs last, once this field is in Active and drawn; a lost clash closes it
            // immediately.
            f.Configure(a, b, c);
            Active.Add(f);
            f.Setup();
            f.Clash();
            return f;
        }

        /// <summary>
        /// Returns null and adds nothing when the sprite is missing. The disc starts at zero scale,
        /// and Draw sizes it every frame. It is not parented to this object, so OnDestroy removes
        /// it explicitly.
        /// </summary>
        protected SpriteRenderer AddDisc(Sprite sprite, Color color, int order, float scale = 1f, float spin = 0f, float pulse = 0f)
        {
            if (sprite == null) return null;
            SpriteRenderer sr = Fx.MakeSprite("JJK_DomainWorld", sprite, color, order);
            sr.transform.position = new Vector3(center.x, center.y, 0f);
            sr.transform.localScale = Vector3.zero;
            discs.Add(new Disc { Sr = sr, Color = color, Scale = scale, Spin = spin, Pulse = pulse, Phase = UnityEngine.Random.value * 6f });
            return sr;
        }

        /// <summary>
        /// Parented to the field, so it goes away with it; a null sprite falls back to the glow
        /// sprite.
        /// </summary>
        protected SpriteRenderer Own(string name, Sprite sprite, Color color, int order)
        {
            return Fx.MakeSprite(name, sprite ?? Visuals.GlowSprite, color, order, transform);
        }

        protected List<Player> Victims()
        {
            return SureHit.Inside(caster, center, radius);
        }

        /// <summary>Edge counts: a body mostly over the rim is caught.</summary>
        internal bool Contains(Player p)
        {
            if (p == null) return false;
            // Adds half the body radius; with radius 10 and body radius 1, a player whose centre
            // is within 10.5 counts. Squared distances avoid a square root.
            float margin = radius + Players.Radius(p) * 0.5f;
            return ((Vector2)p.transform.position - center).sqrMagnitude <= margin * margin;
        }

        protected bool InMask(Player p, int mask)
        {
            // Each player ID is one bit; IDs outside 0–30 return false, since C# masks the shift
            // count and 1 << 32 would alias bit 0.
            return p != null
                && p.playerID >= 0 && p.playerID <= 30
                && (mask & (1 << p.playerID)) != 0;
        }

        /// <summary>Point on the rim in the toward-target direction, with each caller's own jitter.</summary>
        protected Vector2 RimPoint(Vector2 toward, float jitterDeg = 0f)
        {
            Vector2 dir = toward - center;
            // A target within 0.1 units of the centre gives no usable direction, so a random angle
            // is used.
            float angle = dir.sqrMagnitude > 0.01f ? Mathf.Atan2(dir.y, dir.x) : UnityEngine.Random.value * Mathf.PI * 2f;
            angle += UnityEngine.Random.Range(-jitterDeg, jitterDeg) * Mathf.Deg2Rad;
            // At 96% of the radius the point sits just inside the rim.
            return center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius * 0.96f);
        }

        protected Vector2 RandomInside(float frac = 0.9f)
        {
            // Uniform over a disc of radius × frac around the centre.
            return center + UnityEngine.Random.insideUnitCircle * (radius * frac);
        }

        /// <summary>
        /// Idempotent: later calls do nothing. natural is true only when the duration runs out in
        /// Update. An exception in OnClose is logged and the close still proceeds.
        /// </summary>
        protected void Close(bool natural)
        {
            if (closing) return;
            closing = true;
            closeAge = 0f;
            try { OnClose(natural); }
            catch (Exception e) { Plugin.Log?.LogWarning($"Domain {kind} close failed: " + e.Message); }
        }

        /// <summary>
        /// Creates the dome, rim glow, rim and 18 seals, then the subclass world and the opening
        /// effects. The final Draw(0, 0) gives every sprite zero size before the first Update.
        /// </summary>
        private void Setup()
        {
            Color tint = Tint;
            Sfx.Play("domain_sting");
            Sfx.Play(OpenSound, 0.85f);

            dome = Fx.MakeSprite("JJK_DomainDome", Visuals.GlowSprite, new Color(tint.r, tint.g, tint.b, 0.08f), 2, transform);
            rimGlow = Fx.MakeSprite("JJK_DomainRimGlow", Fx.Sprite("ring") ?? Visuals.GlowSprite, new Color(tint.r, tint.g, tint.b, 0.35f), 6, transform);
            rim = Fx.MakeSprite("JJK_DomainRim", Fx.Sprite("dm_barrier") ?? Fx.Sprite("ring") ?? Visuals.GlowSprite, tint, 7, transform);
            Sprite seal = Fx.Sprite("dm_seal") ?? Visuals.StarSprite;
            for (int i = 0; i < Seals; i++)
            {
                seals[i] = Fx.MakeSprite("JJK_DomainSeal", seal, tint, 8, transform);
            }

            BuildWorld();
            Flourish(tint);
            Draw(0f, 0f);
            if (Once.First("domainopen"))
            {
                Plugin.Log?.LogInfo($"Domain rework: first domain opened ({kind}, player {casterID}, radius {radius:0.#}, {duration:0.##}s, power {power:0.##}).");
            }
        }

        private void Flourish(Color tint)
        {
            DomainSignFx.Show(caster, tint);
            Fx.Spawn(Visuals.DotSprite, center, 0f, radius * 0.4f, radius * 2.3f, new Color(0f, 0f, 0f, 0.55f), 0.45f, 1);
            // The opening ring lasts the open time plus 0.08 s, and at least 0.12 s.
            Fx.Ring(center, 0.6f, radius * 2.05f, new Color(tint.r, tint.g, tint.b, 0.95f), Mathf.Max(0.12f, Plugin.DomainOpenSeconds.Value + 0.08f));
            Fx.Flash(center, 6f, new Color(1f, 1f, 1f, 0.8f), 0.18f);
            Letterbox.Show(0.08f, 0.35f, 0.25f);
            GamefeelManager.GameFeel(Vector2.up * 2.2f);
            if (Plugin.DomainShowNames.Value)
            {
                // The name colour is the tint pulled 60% toward white; a red channel of 0.5
                // becomes 0.8.
                FxPopup.Show(
                    (Vector2)caster.transform.position + Vector2.up * (Players.Radius(caster) + 3.2f),
                    NameSprite,
                    16f,
                    new Color(tint.r * 0.4f + 0.6f, tint.g * 0.4f + 0.6f, tint.b * 0.4f + 0.6f, 1f),
                    1.6f,
                    0.7f);
            }
        }

        private void Update()
        {
            float dt = TimeHandler.deltaTime;
            if (!closing)
            {
                // Any failed condition closes the domain unnaturally, and the !closing guard makes
                // this happen only once.
                bool alive = caster != null
                    && caster.data != null
                    && !caster.data.dead
                    && caster.data.isPlaying
                    && caster.gameObject.activeInHierarchy
                    && Nullify.Remaining(caster) <= CollapseNullify;
                if (!alive) Close(false);
            }

            // Age keeps counting while closing, so the rotations and pulses continue during the
            // fade.
            age += dt;
            if (!closing && age >= duration) Close(true);

            if (closing)
            {
                closeAge += dt;
                if (closeAge >= CloseTime)
                {
                    // Returning skips Draw on the frame the object is destroyed.
                    Destroy(gameObject);
                    return;
                }
            }
            else
            {
                // The configured sure-hit delay is clamped to 0–0.35 s, so a setting of 1.0 acts
                // as 0.35.
                if (!live && age >= Mathf.Min(0.35f, Mathf.Max(0f, Plugin.DomainSureHitDelay.Value)))
                {
                    live = true;
                    try { OnLive(); }
                    catch (Exception e) { Plugin.Log?.LogWarning($"Domain {kind} sure-hit start failed: " + e.Message); }
                    if (Once.First("domainlive")) Plugin.Log?.LogInfo($"Domain rework: first sure-hit live ({kind}) {age:0.###}s after the cast.");
                }

                if (live)
                {
                    // An exception in Live is caught each frame so the barrier keeps running; only
                    // the Once.First gate limits the warning.
                    try { Live(dt); }
                    catch (Exception e)
                    {
                        if (Once.First("domainlivewarn")) Plugin.Log?.LogWarning($"Domain {kind} sure-hit failed: " + e);
                    }
                    // The push runs only in the live phase, never during the fade.
                    if (Closed && Plugin.DomainTrap.Value) Trap();
                }
            }

            // With OpenK 1 and Fade 0.5, the barrier is drawn at half size.
            Draw(OpenK * Fade, dt);
        }

        private void Draw(float k, float dt)
        {
            Color tint = Tint;
            float diameter = radius * 2f * k;
            Vector3 pos = new Vector3(center.x, center.y, 0f);
            float fade = Fade;

            if (dome != null)
            {
                dome.transform.position = pos;
                dome.transform.localScale = new Vector3(diameter * 1.15f, diameter * 1.15f, 1f);
                dome.color = new Color(tint.r, tint.g, tint.b, 0.07f * fade);
            }
            // A shattered barrier's rim jitters ±3% in size each frame while it fades.
            float flicker = shattered ? UnityEngine.Random.Range(0.97f, 1.03f) : 1f;
            if (rim != null)
            {
                rim.transform.position = pos;
                rim.transform.localScale = new Vector3(diameter * 1.01f * flicker, diameter * 1.01f * flicker, 1f);
                rim.transform.rotation = Quaternion.Euler(0f, 0f, age * 9f);
                rim.color = new Color(tint.r, tint.g, tint.b, (Closed ? 0.95f : 0.6f) * fade);
            }
            if (rimGlow != null)
            {
                rimGlow.transform.position = pos;
                rimGlow.transform.localScale = new Vector3(diameter * 1.04f, diameter * 1.04f, 1f);
                rimGlow.color = new Color(tint.r, tint.g, tint.b, 0.3f * fade * (0.8f + 0.2f * Mathf.Sin(age * 6f)));
            }

            for (int i = 0; i < Seals; i++)
            {
                SpriteRenderer s = seals[i];
                if (s == null) continue;
                // The seals are 20° apart (360/18). They turn at 14°/s when Closed and −20°/s
                // otherwise, on a circle of radius × k.
                float angle = (i * 360f / Seals + age * (Closed ? 14f : -20f)) * Mathf.Deg2Rad;
                s.transform.position = pos + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (radius * k);
                s.transform.rotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg + 90f);
                float pulse = 0.9f * k * (1f + 0.15f * Mathf.Sin(age * 5f + i));
                s.transform.localScale = new Vector3(pulse, pulse, 1f);
                s.color = new Color(tint.r, tint.g, tint.b, 0.85f * fade);
            }

            // Disc alpha is scaled by DomainWorldOpacity clamped to 0–1; discs are hidden while k
            // is at or below 0.002.
            float worldA = Mathf.Clamp01(Plugin.DomainWorldOpacity.Value);
            foreach (Disc d in discs)
            {
                if (d.Sr == null) continue;
                // With Scale 1.2 and Pulse 0.1, a disc swings between 1.08 and 1.32 times the
                // current diameter.
                float ds = diameter * d.Scale * (1f + d.Pulse * Mathf.Sin(age * 2.2f + d.Phase));
                d.Sr.transform.position = pos;
                d.Sr.transform.localScale = new Vector3(ds, ds, 1f);
                d.Sr.transform.rotation = Quaternion.Euler(0f, 0f, age * d.Spin);
                d.Sr.color = new Color(d.Color.r, d.Color.g, d.Color.b, d.Color.a * fade * worldA);
                d.Sr.enabled = k > 0.002f;
            }

            try { DrawWorld(k, dt); }
            catch (Exception e)
            {
                if (Once.First("domaindrawwarn")) Plugin.Log?.LogWarning($"Domain {kind} visuals failed: " + e.Message);
            }
        }

        private void Trap()
        {
            if (PlayerManager.instance == null) return;
            foreach (Player p in PlayerManager.instance.players)
            {
                // Only players local to this client are handled, skipping those the caster cannot
                // affect or who are untrappable.
                if (!SureHit.Affectable(caster, p) || !Players.IsLocal(p.data) || DomainCounters.Untrappable(p)) continue;
                Vector2 off = (Vector2)p.transform.position - center;
                float dist = off.magnitude;
                // Being 0.4 inside the rim marks a player as trapped; no push is needed there.
                if (dist <= radius - 0.4f)
                {
                    trapped.Add(p.playerID);
                    continue;
                }
                // Only trapped players between that line and 3 units past the rim are pushed;
                // farther ones count as escaped. The 0.01 floor guards the division below.
                if (!trapped.Contains(p.playerID) || dist > radius + 3f || dist < 0.01f) continue;

                Vector2 outward = off / dist;
                // Velocity is read through reflection and taken as zero when either handle is
                // unavailable.
                Vector2 vel = p.data.playerVel != null && Limitless.VelocityField != null ? (Vector2)Limitless.VelocityField.GetValue(p.data.playerVel) : Vector2.zero;
                float outgoing = Vector2.Dot(vel, outward);
                // Unless the player already moves inward faster than 6, the outward component is
                // replaced by 8 inward and the tangential part is kept: velocity (5,0) with
                // outward (1,0) gives outgoing 5 and becomes (−8,0).
                if (outgoing > -6f) Warp.SetVelocity(p, vel - outward * (outgoing + 8f));
                if (Once.First("domaintrap")) Plugin.Log?.LogInfo($"Domain rework: first barrier push (player {p.playerID} kept inside {kind}).");
            }
        }

        private void Clash()
        {
            // Checks only enemy-team fields that are not closing and whose circles overlap (centre
            // distance ≤ sum of radii).
            if (caster == null) return;
            foreach (DomainField other in Active.ToArray())
            {
                if (other == null || other == this || other.closing || other.caster == null) continue;
                if (other.caster.teamID == caster.teamID) continue;
                if (Vector2.Distance(center, other.center) > radius + other.radius) continue;

                float diff = power - other.power;
                Vector2 mid = (center + other.center) * 0.5f;
                // A power gap below DomainClashTie weakens both; otherwise the weaker field
                // shatters. With tie 0.15, power 1.2 against 1.0 gives diff 0.2, so the other
                // field shatters.
                if (Mathf.Abs(diff) < Mathf.Max(0f, Plugin.DomainClashTie.Value))
                {
                    Weaken();
                    other.Weaken();
                    ClashFx(mid, false);
                }
                else if (diff > 0f)
                {
                    other.Shatter();
                    ClashFx(other.center, true);
                }
                else
                {
                    Shatter();
                    ClashFx(center, true);
                    // A shattered field stops checking; a winner goes on to the remaining rivals.
                    break;
                }
                if (Once.First("domainclash"))
                {
                    Plugin.Log?.LogInfo($"Domain clash: {kind} (power {power:0.##}) vs {other.kind} (power {other.power:0.##}) -> {(Mathf.Abs(diff) < Plugin.DomainClashTie.Value ? "both weaken" : diff > 0f ? other.kind + " shatters" : kind + " shatters")}.");
                }
            }
        }

        /// <summary>
        /// Cuts the remaining time rather than the total. With factor 0.5, duration 6 and age 2,
        /// the remaining 4 becomes 2, so duration becomes 4.
        /// </summary>
        private void Weaken()
        {
            Strength *= Mathf.Clamp01(Plugin.DomainClashWeaken.Value);
            float remaining = Mathf.Max(0f, duration - age);
            duration = age + remaining * Mathf.Clamp01(Plugin.DomainClashDuration.Value);
        }

        private void Shatter()
        {
            // Makes the rim flicker in Draw during the unnatural fade that follows.
            shattered = true;
            Close(false);
        }

        private static void ClashFx(Vector2 at, bool broken)
        {
            // A break plays louder and at normal pitch, with a larger flash and ring and 8 bolts
            // instead of 5.
            Sfx.Play("barrier_break", broken ? 1f : 0.8f, broken ? 1f : 1.25f);
            Fx.Flash(at, broken ? 10f : 7f, new Color(1f, 1f, 1f, 0.9f), 0.25f);
            Fx.Ring(at, 1f, broken ? 16f : 10f, new Color(1f, 0.95f, 0.85f, 0.9f), 0.35f);
            for (int i = 0; i < (broken ? 8 : 5); i++)
            {
                Vector2 a = at + UnityEngine.Random.insideUnitCircle * 3f;
                Vector2 b = at + UnityEngine.Random.insideUnitCircle * 9f;
                Fx.Lightning(a, b, 6, 0.8f, 0.08f, new Color(1f, 0.9f, 0.6f, 0.8f), Color.white, 0.25f);
            }
            GamefeelManager.GameFeel(Vector2.up * (broken ? 3f : 1.5f));
        }

        private void OnDestroy()
        {
            // Removal happens here so that fields destroyed directly by Open or EndAll also leave
            // the registry. The subclass cleanup runs before the unparented discs are destroyed.
            Active.Remove(this);
            try { OnFieldDestroy(); }
            catch (Exception e) { Plugin.Log?.LogWarning($"Domain {kind} cleanup failed: " + e.Message); }
            foreach (Disc d in discs)
            {
                if (d.Sr != null) Destroy(d.Sr.gameObject);
            }
        }
    }
}
