/*
 * Configure reads the strike value from a and the rika flag from bit 0 of c. BuildWorld scatters
 * twelve blades at random offsets measured in field radii. DrawWorld places them each frame,
 * scaled by radius times k. Live runs only on the caster's client: it rolls a random kind on a
 * timer and passes it to SureHit.Tick for every victim, and it can also send Rika at the nearest
 * enemy. OnTick handles one hit on one victim: the pull or stun, the kind's sound, and the swing
 * visuals.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    // 相思相愛領域 (Mutual Love Domain). Fills the field with hanging blades; every swing gives each
    // victim a chance to be struck (sure-hit). With the rika flag set it also sends 里香 at the
    // nearest enemy.
    public class MutualLoveField : DomainField
    {
        protected override Color Tint => DomainEffect.LovePink;
        protected override string NameSprite => "dn_love";
        protected override string OpenSound => "rika";

        private const int Kinds = 7;                                 // 剣/赤/青/黒閃/釘/呪言/焔
        /// <summary>
        /// Indexed by the variant number, so it needs one color for each of the Kinds values.
        /// OnTick clamps the variant into that range before indexing.
        /// </summary>
        private static readonly Color[] KindColors =
        {
            new Color(1f, 0.30f, 0.30f), new Color(1f, 0.35f, 0.35f), new Color(0.45f, 0.70f, 1f),
            new Color(0.60f, 0.10f, 0.15f), new Color(1f, 0.55f, 0.75f), new Color(0.80f, 0.70f, 1f),
            new Color(1f, 0.55f, 0.15f),
        };

        private float strike;
        private float timer;
        private bool rika;
        /// <summary>
        /// Starts at 0.5, so the first Rika strike comes half a second after Live starts running.
        /// </summary>
        private float rikaTimer = 0.5f;

        private readonly List<SpriteRenderer> blades = new List<SpriteRenderer>();
        private readonly List<Vector2> bladeAt = new List<Vector2>();

        protected override void Configure(float a, float b, int c)
        {
            // A negative strike value is clamped to 0.
            strike = Mathf.Max(0f, a);
            // Only the lowest bit counts: c=3 turns Rika on, c=2 leaves it off.
            rika = (c & 1) != 0;
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.06f, 0.02f, 0.06f, 0.6f), 2, 1f);
            AddDisc(Fx.Sprite("dw_love"), new Color(1f, 0.95f, 1f, 0.7f), 3, 1f);
            var sword = Fx.Sprite("dm_katana", 0.5f, 0f) ?? Visuals.GlowSprite;
            for (int i = 0; i < 12; i++)
            {
                float x = Random.Range(-0.85f, 0.85f);
                // The upper bound for y gets lower toward the middle. At x=0 it is -√0.8·0.25 ≈
                // -0.22, and at x=±0.85 it is about -0.07. It always stays above -0.75, so the
                // range below is never empty.
                float lo = -Mathf.Sqrt(Mathf.Max(0f, 0.8f - x * x)) * 0.25f;
                bladeAt.Add(new Vector2(x, Random.Range(-0.75f, lo)));
                // blades and bladeAt are appended together, so index i in one list matches index i
                // in the other.
                blades.Add(Own("JJK_LoveBlade", sword, new Color(0.95f, 0.92f, 1f, 0.85f), 4));
            }
        }

        protected override void DrawWorld(float k, float dt)
        {
            float fade = Fade;
            for (int i = 0; i < blades.Count; i++)
            {
                SpriteRenderer r = blades[i];
                if (r == null) continue;
                // The offsets are in units of the radius, so the blades spread out as k grows.
                Vector2 p = center + bladeAt[i] * radius * k;
                r.transform.position = new Vector3(p.x, p.y, 0f);
                // i % 3 - 1 cycles through -1, 0, 1, which tilts the upside-down blades to 172°,
                // 180° and 188°.
                r.transform.rotation = Quaternion.Euler(0f, 0f, 180f + ((i % 3) - 1) * 8f);
                float size = radius * 0.16f * k;
                r.transform.localScale = new Vector3(size, size, 1f);
                r.color = new Color(0.95f, 0.92f, 1f, 0.8f * fade);
            }
        }

        // Periodic sure-hit swings (chance to strike every nearby enemy) + optional autoaim.
        protected override void Live(float dt)
        {
            // Only the caster's client rolls strikes and Rika targets.
            if (!CasterClient) return;
            timer -= dt;
            if (timer <= 0f)
            {
                // Adding to timer keeps any overshoot. The interval is floored at 0.1 s, so a
                // setting of 0.05 still gives 0.1 s.
                timer += Mathf.Max(0.1f, Plugin.LoveStrikeInterval.Value);
                int kind = Random.Range(0, Kinds);
                // Kind 1 is the only kind that passes a nonzero fourth argument (1200).
                SureHit.Tick(caster, Victims(), strike, kind == 1 ? 1200f : 0f, kind);
            }
            if (!rika) return;
            rikaTimer -= dt;
            if (rikaTimer > 0f) return;
            // The Rika interval is floored at 0.3 s.
            rikaTimer += Mathf.Max(0.3f, Plugin.LoveRikaInterval.Value);
            var effect = caster.GetComponent<RikaEffect>();
            // The search distance is unlimited, so any enemy on the field can be chosen.
            var target = TenShadowsEffect.NearestEnemy(caster, center, float.MaxValue, mustSee: false, requireHit: true, ownField: this);
            // No strike happens if the caster has no RikaEffect, if no target is found, or if
            // Basket is true for the target.
            if (effect != null && target != null && !DomainCounters.Basket(target))
                effect.Strike(target);
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            // A countered tick skips the pull / stun on the victim, but the sound and the
            // cosmetic strike still play.
            int v = Mathf.Clamp(variant, 0, Kinds - 1);
            // The pull and the stun are applied only on the victim's own client.
            if (!countered && Players.IsLocal(p.data))
            {
                // A hold factor of 0 turns off both the pull and the stun.
                float hold = DomainCounters.HoldFactor(p);
                if (v == 2 && hold > 0f) // 青: pull toward the field center
                {
                    Vector2 dirv = center - (Vector2)p.transform.position;
                    // The pull only happens when the victim is more than 1 unit from the center.
                    // It adds velocity of 14·hold toward the center.
                    if (dirv.sqrMagnitude > 1f) Limitless.AddPlayerVelocity(p, dirv.normalized * 14f * hold);
                }
                // The stun lasts 0.3·hold seconds; for example, hold 0.5 gives 0.15 s.
                if (v == 5 && hold > 0f) // 呪言: brief stun
                    InputLock.Set(p, "lovespeech", 0.3f * hold);
            }
            // The sound plays on every client, even when the tick was countered.
            switch (v)
            {
                case 6: Sfx.Play("burn", 0.4f, Random.Range(0.95f, 1.15f)); break;
                case 5: Sfx.Play("speech", 0.4f, Random.Range(0.95f, 1.15f)); break;
                case 4: Sfx.Play("nail", 0.4f, Random.Range(0.95f, 1.15f)); break;
                case 3: Sfx.Play("blackflash", 0.4f, Random.Range(0.95f, 1.15f)); break;
                case 2: Sfx.Play("blue", 0.4f, Random.Range(0.95f, 1.15f)); break;
                case 1: Sfx.Play("red", 0.4f, Random.Range(0.95f, 1.15f)); break;
                default: Sfx.Play("slash", 0.4f, Random.Range(0.95f, 1.15f)); break;
            }
            // Cosmetic swing only where the victim's body can be seen.
            if (!BodyVisibility.Visible(p)) return;
            Vector2 c = p.transform.position;
            float r = Players.Radius(p);
            Color tint = KindColors[v];
            // The swing starts 3 to 6 units below the victim and up to 4 units to either side. The
            // katana is drawn halfway along that path, at the origin-to-victim angle minus 90°.
            Vector2 org = c + new Vector2(Random.Range(-4f, 4f), -Random.Range(3f, 6f));
            Fx.Spawn(Fx.Sprite("dm_katana", 0.5f, 0f) ?? Fx.SlashSprite, Vector2.Lerp(org, c, 0.5f),
                Mathf.Atan2(c.y - org.y, c.x - org.x) * Mathf.Rad2Deg - 90f, 1.6f, 1.8f,
                new Color(0.95f, 0.92f, 1f, 0.9f), 0.16f, layer: 27);
            switch (v)
            {
                case 0:
                    Fx.Slash(c, Random.Range(0f, 180f), r * 3.6f, Color.white, duration: 0.16f);
                    Fx.Slash(c, Random.Range(0f, 180f), r * 3f, tint, duration: 0.18f);
                    break;
                case 1:
                    Fx.Flash(c, 4f, tint, 0.25f);
                    Fx.Ring(c, 0.30f, 5f, tint, 0.30f);
                    break;
                case 2:
                    Fx.Spawn(Fx.Sprite("ring") ?? Visuals.GlowSprite, c, 0f, 5f, 0.5f, tint, 0.3f, layer: 27);
                    break;
                case 3:
                    // Draws four short bolts from near the victim's center outward to random
                    // points up to 3 units away.
                    for (int j = 0; j < 4; j++)
                        Fx.Lightning(c + Random.insideUnitCircle * 0.5f, c + Random.insideUnitCircle * 3f,
                            5, 0.5f, 0.07f, new Color(0.9f, 0.1f, 0.12f, 0.9f), Color.black, 0.25f);
                    break;
                case 4:
                    Fx.Spawn(Fx.Sprite("nail") ?? Visuals.DotSprite, c + Random.insideUnitCircle * r,
                        Random.Range(0f, 360f), 0.5f, 0.45f, tint, 0.4f, layer: 28);
                    Fx.Flash(c, 2.5f, tint, 0.2f);
                    break;
                case 5:
                    Fx.Ring(c, 0.4f, 3.5f, tint, 0.25f);
                    break;
                default:
                    Fx.Spawn(Fx.Sprite("dm_flame", 0.5f, 0.1f) ?? Visuals.GlowSprite, c + Vector2.down * r,
                        0f, r, r * 3.5f, tint, 0.35f, layer: 27);
                    break;
            }
        }
    }
}
