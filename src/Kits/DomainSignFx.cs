/*
 * Shows a short hand-sign effect above a player: each Show call creates its own object, which
 * follows the player for 0.8 seconds and then destroys itself. The sign pops up in size, settles,
 * and fades over its last 0.3 seconds. Both sprites are hidden whenever the body is not visible.
 */
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>Domain hand sign: pops up above the caster, then fades away.</summary>
    public class DomainSignFx : MonoBehaviour
    {
        private Player p;
        private SpriteRenderer sign;
        private SpriteRenderer glow;
        private float age;
        private Color tint;

        internal static void Show(Player p, Color tint)
        {
            if (p == null) return;
            GameObject go = new GameObject("JJK_DomainSign");
            DomainSignFx f = go.AddComponent<DomainSignFx>();
            f.p = p;
            f.tint = tint;
            f.glow = Fx.MakeSprite("JJK_DomainSignGlow", Visuals.GlowSprite, new Color(tint.r, tint.g, tint.b, 0.6f), 29, go.transform);
            f.sign = Fx.MakeSprite("JJK_DomainSignHands", Fx.Sprite("dm_sign") ?? Visuals.StarSprite, Color.white, 30, go.transform);
            // Applying at once places and sizes the sprites before the first Update.
            f.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The effect ends at 0.8 s, or earlier once the player reference is gone.
            if (age >= 0.8f || p == null)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            bool show = BodyVisibility.Visible(p);
            sign.enabled = glow.enabled = show;
            if (!show) return;

            transform.position = p.transform.position + Vector3.up * (Players.Radius(p) + 1.4f);
            float pop = Mathf.Clamp01(age / 0.12f);
            // Scale grows from 0.3 to 1.25 of 2.2 over 0.12 s, then settles to 1 by 0.22 s; at age
            // 0.06, pop is 0.5 and the scale is 0.775 × 2.2 ≈ 1.7.
            float scale = 2.2f * (pop < 1f ? Mathf.Lerp(0.3f, 1.25f, pop) : Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((age - 0.12f) / 0.1f)));
            // Alpha stays full until 0.5 s, then falls linearly to zero at 0.8 s; at 0.65 s it is
            // 0.5.
            float fade = age < 0.5f ? 1f : 1f - (age - 0.5f) / 0.3f;
            sign.transform.localScale = new Vector3(scale, scale, 1f);
            glow.transform.localScale = new Vector3(scale * 1.7f, scale * 1.7f, 1f);
            sign.color = new Color(1f, 1f, 1f, fade);
            glow.color = new Color(tint.r, tint.g, tint.b, 0.55f * fade);
        }
    }
}
