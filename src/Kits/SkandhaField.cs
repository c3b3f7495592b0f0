/*
 * Runs the Horizon of Skandha field: on the caster's client a timer repeatedly deals fish damage
 * to everyone caught. When the field closes naturally, it deals wave damage and throws foes
 * outward. Configure reads the open call's a and b as fish damage and wave damage. Hits pass
 * through SureHit.Tick with variant 0 for fish and 1 for the wave, and OnTick draws the matching
 * effect on each struck player on every client.
 */
using System.Collections.Generic;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;
using JJKCards.Shiki;

namespace JJKCards.Kits
{
    /// <summary>Horizon of Skandha: fish strike from the rim, and a tidal wave hits when it closes.</summary>
    public class SkandhaField : DomainField
    {
        /// <summary>
        /// timer starts at zero, so the first fish strike lands on the first Live call.
        /// </summary>
        float fishDamage, wave, timer;
        SpriteRenderer sun;

        protected override Color Tint => DomainEffect.SeaBlue;
        protected override string NameSprite => "dn_skandha";
        protected override string OpenSound => "splash";

        /// <summary>
        /// Negative values become 0, and the flag bits are not used by this kind.
        /// </summary>
        protected override void Configure(float a, float b, int c) { fishDamage = Mathf.Max(0f, a); wave = Mathf.Max(0f, b); }

        protected override void BuildWorld()
        {
            AddDisc(Fx.Sprite("dw_skandha") ?? Visuals.DotSprite, new Color(1f, 1f, 1f, 0.62f), 2);
            sun = Own("JJK_SkandhaSun", Visuals.GlowSprite, new Color(1f, 0.95f, 0.7f, 0.7f), 3);
        }

        protected override void DrawWorld(float k, float dt)
        {
            if (sun == null) return;
            // The sun grows outward toward the upper right as k rises.
            sun.transform.position = new Vector3(center.x + radius * 0.35f * k, center.y + radius * 0.45f * k, 0f);
            float pulse = 1f + 0.05f * Mathf.Sin(age * 2f);
            float s = radius * 0.28f * k * pulse;
            sun.transform.localScale = new Vector3(s, s, 1f);
            sun.color = new Color(1f, 0.95f, 0.7f, 0.65f * Fade);
        }

        protected override void Live(float dt)
        {
            // Only the caster's client deals damage; other clients see the hits through OnTick.
            if (!CasterClient) return;
            timer -= dt;
            if (timer > 0f) return;
            // Adding rather than resetting keeps the cadence even when a frame overshoots. The
            // 0.05-second floor keeps strikes from running every frame.
            timer += Mathf.Max(0.05f, Plugin.SkandhaFishInterval.Value);
            SureHit.Tick(caster, Victims(), fishDamage, 0f, 0);
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            Vector2 t = p.transform.position;
            // Variant 1 is the closing wave: it plays a splash and a burst instead of a fish.
            if (variant == 1)
            {
                Sfx.Play("splash", 1f, 0.7f);
                if (BodyVisibility.Visible(p))
                {
                    Fx.Spawn(Fx.Sprite("ring") ?? Visuals.GlowSprite, t, 0f, 1f, 9f, new Color(0.5f, 0.85f, 1f, 0.9f), 0.45f, 27);
                    Fx.Sparks(t, Vector2.up, 200f, 20, 6f, 16f, new Color(0.6f, 0.9f, 1f, 0.95f), 0.6f, 0.16f);
                }
                return;
            }
            if (Random.value < 0.35f) Sfx.Play("fish", 0.35f, Random.Range(0.9f, 1.25f));
            if (!BodyVisibility.Visible(p)) return;
            // Each fish appears to come from the rim toward the victim. A short beam falls back if
            // the shikigami dash cannot play.
            Vector2 spawn = RimPoint(t, 70f);
            Vector2 toward = (t - spawn).normalized;
            Vector2 mid = t - toward * Random.Range(4f, 7f);
            if (!ShikiFx.Dash("dagon_fish", null, "dart", "bite", mid, t, 0.16f, 0.2f, 1f, 27))
                Fx.Spawn(Fx.Sprite("dm_fish") ?? Visuals.GlowSprite, Vector2.Lerp(mid, t, 0.6f),
                    Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg, 1.1f, 0.6f, new Color(0.6f, 0.9f, 1f, 0.95f), 0.18f, 27);
            Fx.Beam(mid, t, 0.08f, new Color(0.55f, 0.85f, 1f, 0.55f), 0.15f, 26);
            Fx.Sparks(t, -toward, 90f, 2, 2f, 5f, new Color(0.7f, 0.95f, 1f, 0.9f), 0.25f, 0.09f);
        }

        protected override void OnClose(bool natural)
        {
            // A forced close, or a zero wave, skips the finale.
            if (!natural || wave <= 0f) return;
            Fx.Spawn(Fx.Sprite("ring") ?? Visuals.GlowSprite, center, 0f, radius * 0.4f, radius * 2.2f, new Color(0.45f, 0.8f, 1f, 0.8f), 0.5f, 14);
            // Every client draws the ring, but only the caster deals the wave and launches.
            if (!CasterClient) return;
            List<Player> foes = Victims();
            SureHit.Tick(caster, foes, wave, 0f, 1);
            foreach (Player p in foes)
            {
                // Players for whom DomainCounters.Basket is true still take the wave damage but
                // are not launched.
                if (DomainCounters.Basket(p)) continue;
                Vector2 away = (Vector2)p.transform.position - center;
                // A player standing at the centre is thrown straight up; everyone else is thrown
                // away from the centre with an upward lift.
                Vector2 dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector2.up;
                Launch.Send(p, (dir + Vector2.up * 0.5f).normalized * Plugin.SkandhaWaveLaunch.Value * Strength, 0.6f);
            }
            // Logs only the first wave, however many fields close.
            if (Once.First("skandhawave")) Plugin.Log?.LogInfo($"Horizon of Skandha: first tidal wave ({wave:0.#} damage).");
        }
    }
}
