/*
 * Runs a gold domain with twelve emitters on a slowly turning ring, a core that swells over the
 * domain's life and beams from the emitters to every visible foe inside. Only the caster's client
 * deals damage: Live counts down a shared timer and sends a variant 0 pulse through SureHit.Tick,
 * and a natural close sends a variant 1 detonation with configured knockback. OnTick plays the
 * effects for each hit; a variant 0 hit also sets the flash field, which DrawBeams reads to widen
 * and whiten every beam for a moment. Beam renderers are pooled and reused from frame to frame.
 */
using System.Collections.Generic;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// 100,000 Kiloton Nuke: a domain of emitters that light up in rolling pulses, a beam
    /// scouring each marked foe, and a detonation when the entrainment ends.
    /// </summary>
    public class KilotonField : DomainField
    {
        private const int Emitters = 12;

        /// <summary>
        /// Damage of each pulse, taken from the first Configure argument and clamped to zero or
        /// more.
        /// </summary>
        private float pulse;
        private float detonation;
        /// <summary>
        /// Seconds until the next pulse; it goes below zero when a frame overshoots, and Live pays
        /// that back.
        /// </summary>
        private float pulseTimer;
        /// <summary>
        /// Seconds left of the hit flash that makes every beam 2.4 times wider and near-white; set
        /// to 0.12 by each variant 0 hit and counted down in DrawWorld.
        /// </summary>
        private float flash;
        private SpriteRenderer core;
        private readonly SpriteRenderer[] emitters = new SpriteRenderer[Emitters];
        /// <summary>
        /// Pool of beam renderers, grown only when one frame needs more beams than it holds and
        /// never shrunk.
        /// </summary>
        private readonly List<SpriteRenderer> beams = new List<SpriteRenderer>();

        protected override Color Tint => DomainEffect.Gold;
        protected override string NameSprite => "dn_kiloton";
        protected override string OpenSound => "domain_charge";

        protected override void Configure(float a, float b, int c)
        {
            pulse = Mathf.Max(0f, a);
            detonation = Mathf.Max(0f, b);
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.12f, 0.08f, 0.01f, 0.5f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_kiloton", .5f, .5f), new Color(1f, 0.85f, 0.45f, 0.6f), 3, 1f, 7f, 0f);
            AddDisc(Fx.Sprite("dw_kiloton", .5f, .5f), new Color(1f, 0.95f, 0.7f, 0.25f), 3, 0.62f, -11f, 0f);
            // a core that glows brighter as the entrainment runs
            core = Own("JJK_KilotonCore", Visuals.GlowSprite, new Color(1f, 0.9f, 0.6f, 0.6f), 4);
            for (int i = 0; i < Emitters; i++)
            {
                emitters[i] = Own("JJK_KilotonEmitter", Visuals.GlowSprite, DomainEffect.Gold, 9);
            }
        }

        private Vector2 EmitterPos(int i)
        {
            // The emitters are 30 degrees apart, offset by 0.26 rad and turning at 0.15 rad per
            // second of age. For example, emitter 3 at age 0 sits at 3 × 0.5236 + 0.26 ≈ 1.83 rad.
            float a = i * Mathf.PI * 2f / Emitters + 0.26f + age * 0.15f;
            return center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * 0.95f;
        }

        protected override void Live(float dt)
        {
            if (!CasterClient)
            {
                return;
            }
            pulseTimer -= dt;
            if (pulseTimer > 0f)
            {
                return;
            }
            // Adding to the leftover keeps the cadence steady. With a 0.5 s interval and a timer
            // at -0.02 s, the next pulse comes 0.48 s later. The 0.1 s floor stops a tiny setting
            // from firing every frame, and a long frame still fires only one pulse.
            pulseTimer += Mathf.Max(0.1f, Plugin.KilotonPulseInterval.Value);
            SureHit.Tick(caster, Victims(), pulse, 0f, 0);
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            if (!BodyVisibility.Visible(p))
            {
                return;
            }
            Vector2 pos = p.transform.position;
            // Variant 1 is the value OnClose sends with the detonation, so it gets the big flash,
            // ring and sparks instead of the beam flicker.
            if (variant == 1)
            {
                Fx.Flash(pos, 6f, new Color(1f, 0.95f, 0.8f, 1f), 0.35f);
                Fx.Ring(pos, 0.5f, 7f, Color.white, 0.4f);
                Fx.Sparks(pos, Vector2.up, 360f, 16, 6f, 16f, DomainEffect.Gold, 0.5f, 0.16f);
                return;
            }
            flash = 0.12f;
            Fx.Flash(pos, 2.2f, new Color(1f, 0.9f, 0.55f, 0.85f), 0.14f);
            Fx.Sparks(pos, Vector2.up, 360f, 4, 3f, 8f, DomainEffect.Gold, 0.25f, 0.10f);
            Sfx.Play("beam", 0.35f, Random.Range(1.2f, 1.4f));
        }

        protected override void DrawWorld(float k, float dt)
        {
            if (flash > 0f)
            {
                flash -= dt;
            }
            float fade = Fade;
            if (core != null)
            {
                core.transform.position = new Vector3(center.x, center.y, 0f);
                // The core breathes ±12% and, while live, grows by up to 0.6 of its base size as
                // age reaches duration. With a duration of 5 s and an age of 2.5 s it adds 0.3.
                // The 0.1 floor keeps a zero duration from dividing by zero.
                float cs = radius * 0.5f * k * (1f + 0.12f * Mathf.Sin(age * 14f)
                    + (live ? age / Mathf.Max(0.1f, duration) * 0.6f : 0f));
                core.transform.localScale = new Vector3(cs, cs, 1f);
                core.color = new Color(1f, 0.9f, 0.6f, 0.55f * fade);
            }
            for (int i = 0; i < Emitters; i++)
            {
                var e = emitters[i];
                if (e == null)
                {
                    continue;
                }
                Vector2 p = EmitterPos(i);
                e.transform.position = new Vector3(p.x, p.y, 0f);
                // Emitters burn at 1.3 while live and 0.6 otherwise, with a ±20% shimmer whose
                // phase shifts by the index so neighbours do not pulse together.
                float lit = (live ? 1.3f : 0.6f) * k * (1f + 0.2f * Mathf.Sin(age * 30f + i));
                e.transform.localScale = new Vector3(lit, lit, 1f);
                e.color = new Color(1f, 0.85f, 0.4f, fade);
            }
            DrawBeams(k);
        }

        private void DrawBeams(float k)
        {
            int drawn = 0;
            // While closing or not live, nothing is drawn, so the loop below disables every pooled
            // beam.
            if (live && !closing)
            {
                foreach (var p in Victims())
                {
                    if (!BodyVisibility.Visible(p))
                    {
                        continue;
                    }
                    Vector2 at = p.transform.position;
                    int near = Nearest(at);
                    // a beam from the nearest emitter and from the two a third of the ring away
                    for (int n = -1; n <= 1; n++)
                    {
                        if (drawn >= beams.Count)
                        {
                            beams.Add(Own("JJK_KilotonBeam", Fx.BeamSprite, DomainEffect.Gold, 16));
                        }
                        var b = beams[drawn++];
                        b.enabled = true;
                        // Four steps of 30 degrees is a third of the ring, so each foe gets beams
                        // from emitters near-4, near and near+4. Adding Emitters keeps the value
                        // non-negative before the modulo: near 1, n -1 gives (1 - 4 + 12) % 12 =
                        // 9.
                        Vector2 from = EmitterPos((near + n * 4 + Emitters) % Emitters);
                        float width = (0.13f + 0.05f * Mathf.Sin(age * 25f + n)) * (flash > 0f ? 2.4f : 1f);
                        Fx.Stretch(b, from, at, width);
                        b.color = flash > 0f ? new Color(1f, 1f, 0.9f, 0.95f)
                            : new Color(1f, 0.82f, 0.35f, 0.7f * k);
                    }
                }
            }
            // Renderers past the ones used this frame are hidden rather than destroyed, so they
            // stay available for later frames.
            for (int i = drawn; i < beams.Count; i++)
            {
                if (beams[i] != null)
                {
                    beams[i].enabled = false;
                }
            }
        }

        private int Nearest(Vector2 to)
        {
            // A linear scan over all twelve emitters. The strict comparison keeps the lowest index
            // on ties, and emitter 0 is the start value.
            int best = 0;
            float bestSq = float.MaxValue;
            for (int i = 0; i < Emitters; i++)
            {
                float d = (EmitterPos(i) - to).sqrMagnitude;
                if (d < bestSq)
                {
                    bestSq = d;
                    best = i;
                }
            }
            return best;
        }

        protected override void OnClose(bool natural)
        {
            // A forced close skips the detonation entirely, both its effects and its damage.
            if (!natural)
            {
                return;
            }
            Sfx.Play("domain_fire", 1f, 1f);
            GamefeelManager.GameFeel(Vector2.up * 4f);
            // Sound, shake, flash and ring play on every client, but only the caster's client
            // applies the damage below.
            Fx.Flash(center, radius * 2.4f, new Color(1f, 0.95f, 0.8f, 0.85f), 0.45f);
            Fx.Ring(center, radius * 0.3f, radius * 2.3f, Color.white, 0.5f);
            if (CasterClient)
            {
                // The knockback comes from config and is clamped to zero or more; the trailing 1
                // marks the hit as the detonation variant.
                SureHit.Tick(caster, Victims(), detonation, Mathf.Max(0f, Plugin.KilotonKnockback.Value), 1);
                // Once.First with a fixed key limits this log line to the first detonation.
                if (Once.First("kilotonboom"))
                {
                    Plugin.Log?.LogInfo($"100,000 Kiloton Nuke: first detonation ({detonation:0.#} damage).");
                }
            }
        }
    }
}
