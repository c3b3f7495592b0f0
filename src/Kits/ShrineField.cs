/*
 * Runs a red domain with a temple that rises into view and random cuts that flicker across the
 * field while it holds. Only the caster's client deals damage: Live ticks slash damage through
 * SureHit.Tick at a configured interval as variant 0, and a natural close with a positive finale
 * sends one variant 1 hit with fixed knockback. OnTick plays each hit's effects, with a throttled
 * global sound and crossing slashes or a fire beam on the foe. Bit 0 of the third Configure
 * argument adds extra blue cuts to the flicker.
 */
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// Malevolent Shrine: a field of cleaves ticking on every foe inside it,
    /// with a fuga of fire at the end for those still standing in it.
    /// </summary>
    public class ShrineField : DomainField
    {
        /// <summary>
        /// Damage per tick and damage of the closing finale, both clamped to zero or more in
        /// Configure.
        /// </summary>
        private float slash;
        private float finale;
        private bool dismantle;
        /// <summary>
        /// Seconds until the next damage tick; overshoot carries into the next interval, as in
        /// Live.
        /// </summary>
        private float tick;
        /// <summary>
        /// Age at which the next background cut may appear.
        /// </summary>
        private float nextFlicker;
        /// <summary>
        /// Time.time of the last hit sound, shared across all victims so a crowd of hits makes one
        /// sound.
        /// </summary>
        private float lastSound;

        protected override bool Closed => false;
        protected override Color Tint => DomainEffect.ShrineRed;
        protected override string NameSprite => "dn_shrine";

        protected override void Configure(float a, float b, int c)
        {
            slash = Mathf.Max(0f, a);
            finale = Mathf.Max(0f, b);
            dismantle = (c & 1) != 0;
        }

        private SpriteRenderer shrine, shrineGlow;

        protected override void BuildWorld()
        {
            // The sky disc uses the dot sprite when Fx.Sprite gives null for the missing artwork.
            AddDisc(Fx.Sprite("dw_shrine_sky", .5f, .5f) ?? Visuals.DotSprite,
                new Color(1f, 1f, 1f, 0.58f), 2, 1f, 0f, 0f);
            AddDisc(Visuals.GlowSprite, new Color(0.6f, 0.02f, 0.02f, 0.25f), 3, 0.9f, 0f, 0.05f);
            // the Heian temple behind all of it - his stage, lit red
            shrineGlow = Own("JJK_ShrineGlow", Visuals.GlowSprite, new Color(1f, 0.2f, 0.15f, 0.35f), 4);
            shrine = Own("JJK_ShrineBuilding", Fx.Sprite("dw_shrine", .5f, 0f),
                new Color(0.96f, 0.93f, 0.86f, 0.92f), 5);
        }

        protected override void DrawWorld(float k, float dt)
        {
            float fade = Fade;
            // the building rises out of the ground over the first third of a second
            float rise = Mathf.Clamp01(age / 0.35f);
            // An ease-out curve: at age 0.175 s, rise is 0.5 before this line and 0.75 after it,
            // so most of the climb happens early.
            rise = 1f - (1f - rise) * (1f - rise);
            float size = radius * 0.62f;
            if (shrine != null)
            {
                // The temple sits below the centre and starts a further 0.6 of its size lower,
                // reaching its resting height and full alpha when rise reaches 1.
                shrine.transform.position = new Vector3(center.x, center.y - radius * 0.55f - (1f - rise) * size * 0.6f, 0f);
                shrine.transform.localScale = new Vector3(size * k, size * k, 1f);
                shrine.color = new Color(0.96f, 0.93f, 0.86f, 0.9f * fade * rise);
            }
            if (shrineGlow != null)
            {
                shrineGlow.transform.position = new Vector3(center.x, center.y - radius * 0.2f, 0f);
                float s = size * 1.6f * k;
                shrineGlow.transform.localScale = new Vector3(s, s * 0.8f, 1f);
                // The glow alpha wavers between 80% and 100% of 0.3 × fade.
                shrineGlow.color = new Color(1f, 0.15f, 0.1f, 0.3f * fade * (0.8f + 0.2f * Mathf.Sin(age * 9f)));
            }
            // cuts flicker in and out while the domain holds
            if (!closing && live)
            {
                // Setting nextFlicker to age + 0.04 always lands past the current age, so this
                // loop adds at most one cut per frame, and only after 0.04 s has passed.
                while (age >= nextFlicker)
                {
                    nextFlicker = age + 0.04f;
                    Vector2 at = RandomInside(0.95f);
                    Fx.Slash(at, Random.Range(0f, 180f), Random.Range(1.4f, 3.6f),
                        new Color(1f, 0.85f, 0.85f, 0.5f), 0.14f, 12);
                    // With dismantle on, about 35% of the cuts get a second, longer blue slash at
                    // the same spot.
                    if (dismantle && Random.value < 0.35f)
                    {
                        Fx.Slash(at, Random.Range(0f, 180f), Random.Range(2.5f, 5f),
                            new Color(0.75f, 0.85f, 1f, 0.45f), 0.16f, 12);
                    }
                }
            }
        }

        protected override void Live(float dt)
        {
            if (!CasterClient)
            {
                return;
            }
            tick -= dt;
            if (tick > 0f)
            {
                return;
            }
            // The 0.05 s floor stops a tiny interval from ticking every frame, and a long frame
            // still fires only one tick.
            tick += Mathf.Max(0.05f, Plugin.ShrineInterval.Value);
            SureHit.Tick(caster, Victims(), slash, 0f, 0);
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            // the sound is global, so it rides the tick and nothing else does
            if (Time.time - lastSound > 0.08f)
            {
                lastSound = Time.time;
                Sfx.Play(variant == 1 ? "fuga" : "slash", variant == 1 ? 0.8f : 0.5f, Random.Range(0.9f, 1.2f));
            }
            if (!BodyVisibility.Visible(p))
            {
                return;
            }
            Vector2 pos = p.transform.position;
            float r = Players.Radius(p);
            if (variant == 1)
            {
                // The fire beam drops from 9 units above the foe, with a random horizontal offset
                // of up to 3 units either way.
                Fx.Beam(pos + new Vector2(Random.Range(-3f, 3f), 9f), pos, 0.35f,
                    new Color(1f, 0.55f, 0.15f, 0.95f), 0.25f, 16);
                Fx.Flash(pos, 4.5f, new Color(1f, 0.6f, 0.2f, 0.95f), 0.3f);
                Fx.Sparks(pos, Vector2.up, 360f, 12, 4f, 10f, new Color(1f, 0.6f, 0.2f, 0.9f), 0.45f, 0.14f);
                return;
            }
            float a = Random.Range(0f, 180f);
            // Two cuts scaled by the foe's radius; the second is turned 60 to 120 degrees from the
            // first so they cross.
            Fx.Slash(pos + Random.insideUnitCircle * r * 0.3f, a, r * 3.6f,
                new Color(1f, 0.95f, 0.95f, 0.95f), 0.16f, 28);
            Fx.Slash(pos + Random.insideUnitCircle * r * 0.3f, a + Random.Range(60f, 120f), r * 3f,
                new Color(1f, 0.3f, 0.25f, 0.9f), 0.18f, 28);
            Fx.Sparks(pos, Random.insideUnitCircle, 360f, 3, 3f, 7f, new Color(0.9f, 0.1f, 0.1f, 0.9f), 0.25f, 0.10f);
        }

        protected override void OnClose(bool natural)
        {
            // Either a forced close or a finale of zero skips the closing effects and the last
            // hit.
            if (!natural || finale <= 0f)
            {
                return;
            }
            Sfx.Play("fuga", 1f, 0.8f);
            Fx.Flash(center, radius * 1.8f, new Color(1f, 0.5f, 0.15f, 0.6f), 0.4f);
            if (CasterClient)
            {
                // the fuga is the only heavy hit that throws him - everything before it
                // is a volume of slashes, and knocking him sideways mid-salvo is no cost at all
                SureHit.Tick(caster, Victims(), finale, 900f, 1);
                if (Once.First("shrinefuga"))
                {
                    Plugin.Log?.LogInfo($"Malevolent Shrine: first Fuga finale ({finale:0.#} damage).");
                }
            }
        }
    }
}
