/*
 * A domain field that builds a dark disc, a patterned disc and 14 hand sprites, and animates the
 * hands orbiting inside the domain. On the caster's client, at each interval, every victim outside
 * Basket gains a soul stack. All victims take a touch sure-hit, and those who reach the threshold
 * are cleared and then hit by a burst sure-hit tagged variant 1. OnTick turns an uncountered
 * variant-1 tick into a burst soul mark; other ticks show a hand reaching in from the rim.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Self-Embodiment of Perfection: hands circle the domain; every sure-hit touch adds
    /// a soul stack, and victims whose stacks reach the threshold take a transfiguration burst.</summary>
    public class PerfectionField : DomainField
    {
        private const int Hands = 14;
        private readonly SpriteRenderer[] hands = new SpriteRenderer[Hands];
        private readonly List<Player> bursting = new List<Player>();
        private float touch;
        private float burst;
        private float timer;

        protected override Color Tint => DomainEffect.SoulTeal;
        protected override string NameSprite => "dn_perfection";

        protected override void Configure(float touchDamage, float burstDamage, int variant)
        {
            // Negative damages become 0, and the variant is not used by this field.
            touch = Mathf.Max(0f, touchDamage);
            burst = Mathf.Max(0f, burstDamage);
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.02f, 0.06f, 0.06f, 0.62f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_perfection", 0.5f, 0.5f), new Color(0.7f, 1f, 0.92f, 0.6f), 3, 1f, 2.5f, 0f);
            Sprite hand = Fx.Sprite("dm_hand", 0.5f, 0.05f) ?? Visuals.GlowSprite;
            for (int i = 0; i < Hands; i++)
                hands[i] = Own("JJK_PerfectionHand", hand, new Color(0.75f, 0.95f, 0.9f, 0.55f), 4);
        }

        protected override void DrawWorld(float k, float dt)
        {
            float fade = Fade;
            for (int i = 0; i < Hands; i++)
            {
                SpriteRenderer h = hands[i];
                if (h == null) continue;
                // The hands are spaced about 25.7 degrees apart and the ring rotates 6 degrees per
                // second.
                float ang = (i * 360f / Hands + age * 6f) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // Each hand breathes between 0.82 and 0.92 of the radius, phase-shifted by its
                // index.
                float reach = 0.92f - 0.1f * (0.5f + 0.5f * Mathf.Sin(age * 2.4f + i * 1.3f));
                Vector2 pos = center + dir * radius * k * reach;
                h.transform.position = new Vector3(pos.x, pos.y, 0f);
                h.transform.rotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg + 90f);
                // Size, like position, scales with the open fraction k, so the hands grow in as
                // the domain opens.
                float size = radius * 0.32f * k;
                h.transform.localScale = new Vector3(size, size, 1f);
                h.color = new Color(0.75f, 0.95f, 0.9f, 0.5f * fade);
            }
        }

        protected override void Live(float dt)
        {
            // Only the caster's client decides stacks and hits.
            if (!CasterClient) return;
            timer -= dt;
            if (timer > 0f) return;
            // Adding to the timer instead of setting it keeps the cadence steady, and the 0.1 s
            // floor keeps it from firing every frame.
            timer += Mathf.Max(0.1f, Plugin.SelfTouchInterval.Value);

            List<Player> victims = Victims();
            // A configured value of 1 becomes 2 and 15 becomes 10.
            int threshold = Mathf.Clamp(Plugin.SelfStacksToBurst.Value, 2, 10);
            bursting.Clear();
            foreach (Player v in victims)
            {
                // Victims in Basket gain no stacks, but they are still passed to the touch hit
                // below.
                if (!DomainCounters.Basket(v) && SoulStacks.Add(caster, v, 1) >= threshold) bursting.Add(v);
            }
            // Everyone touched, including those about to burst, takes the touch damage first.
            SureHit.Tick(caster, victims, touch, 0f, 0);
            if (bursting.Count == 0) return;

            // Stacks are cleared before the burst, so the next touch counts from zero.
            foreach (Player v in bursting) SoulStacks.Clear(caster, v);
            // The burst uses force 900 and variant 1, which OnTick treats as a transfiguration.
            SureHit.Tick(caster, bursting, burst, 900f, 1);
            if (Once.First("perfection")) Plugin.Log?.LogInfo($"Self-Embodiment of Perfection: first transfiguration ({burst:0.#} damage).");
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            // The burst is sent as count 0 of 1. A countered burst falls through to the ordinary
            // touch visual.
            if (variant == 1 && !countered)
            {
                SoulStacks.RPCA_SoulMark(p.playerID, 0, 1, true, Mathf.Max(0f, Plugin.SelfBurstLock.Value));
                return;
            }
            Sfx.Play("soul", 0.3f, Random.Range(1.3f, 1.6f));
            if (!BodyVisibility.Visible(p)) return;

            Vector2 at = p.transform.position;
            float r = Players.Radius(p);
            Sprite hand = Fx.Sprite("dm_hand", 0.5f, 0.05f) ?? Visuals.GlowSprite;
            // The hand is aimed from the rim toward the victim, and the -90 degree offset lines
            // the sprite's length up with that direction.
            Vector2 rim = RimPoint(at, 20f);
            Vector2 dir = (at - rim).normalized;
            float rot = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
            Fx.Spawn(hand, at - dir * r * 1.6f, rot, r * 1.6f, r * 2.8f, new Color(0.85f, 1f, 0.95f, 0.9f), 0.3f, 27);
            Fx.Beam(rim, at, 0.12f, new Color(0.55f, 0.95f, 0.85f, 0.4f), 0.2f, 15);
        }
    }
}
