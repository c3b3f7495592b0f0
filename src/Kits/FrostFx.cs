/*
 * Draws a player's freeze state: a pulsing glow that grows with frost stacks, an ice block while
 * frozen, a spark burst when a freeze ends, and occasional stars while frosted. For attaches or
 * re-enables the component. Update reads Frost.Frozen and Frost.Stacks each frame and destroys the
 * component once the player has no frost and no thaw burst pending; OnDestroy then removes both
 * sprites. FrostTrail is a separate component that leaves puffs and stars at its own object's
 * position.
 */
using UnityEngine;

namespace JJKCards.Kits
{
    // Freeze read: a glowing blue shell + ice-block form while frozen, a
    // growing frost glow that builds with stacks, a shatter burst on thaw.
    public class FrostFx : MonoBehaviour
    {
        private Player p; private SpriteRenderer glow, block;
        private bool wasFrozen;
        private float timer;

        internal static void For(Player t)
        {
            // Reuses an existing component so repeated calls don't stack duplicates.
            var fx = t.GetComponent<FrostFx>() ?? t.gameObject.AddComponent<FrostFx>();
            fx.p = t; fx.enabled = true;
        }

        private void Update()
        {
            bool frozen = Frost.Frozen(p);
            bool frosted = Frost.Stacks(p) > 0;
            // wasFrozen keeps the component alive for one more frame after a thaw, so the shatter
            // burst below can fire before it is destroyed.
            if (p == null || (!frozen && !frosted && !wasFrozen)) { Destroy(this); return; }
            bool vis = JJKCards.Core.BodyVisibility.Visible(p);
            float r = JJKCards.Util.Players.Radius(p);
            // Sprites are created lazily and recreated if they have been destroyed.
            if (glow == null)
                glow = JJKCards.Core.Fx.MakeSprite("JJK_FrostGlow", Util.Visuals.GlowSprite, IceFormationEffect.Ice, 12);
            if (block == null)
                block = JJKCards.Core.Fx.MakeSprite("JJK_IceBlock", JJKCards.Core.Fx.Sprite("mg_ice_block", 0.5f, 0.5f) ?? Util.Visuals.DotSprite, new Color(0.75f, 0.93f, 1f, 0.7f), 27);
            glow.enabled = vis && (frozen || frosted);
            block.enabled = vis && frozen;
            Vector3 cp = p.transform.position;
            glow.transform.position = cp;
            // Glow size is radius × (3 + stacks) with a ±5% pulse; radius 0.5 with 2 stacks gives
            // 2.5 before the pulse.
            float g = r * (3f + Frost.Stacks(p)) * (1f + 0.05f * Mathf.Sin(Time.time * 6f));
            glow.transform.localScale = new Vector3(g, g, 1f);
            // Frozen uses a fixed alpha of 0.55; frosted alpha rises by 0.08 per stack from 0.25,
            // so 3 stacks gives 0.49.
            glow.color = new Color(0.7f, 0.92f, 1f, frozen ? 0.55f : 0.25f + 0.08f * Frost.Stacks(p));
            block.transform.position = cp;
            float s = r * 3.1f;
            block.transform.localScale = new Vector3(s, s, 1f);
            // Thaw edge: frozen last frame but not in this one.
            if (wasFrozen && !frozen && vis)
                for (int i = 0; i < 8; i++)
                    JJKCards.Core.Fx.Spark(cp, (UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 10f)) + Vector2.up * 3f, 0.2f, IceFormationEffect.Ice, 0.5f);
            wasFrozen = frozen;
            // periodic sparkles over the glow while frosted (display only)
            timer -= Time.deltaTime;
            // Sparkles come every 0.15 s. The timer keeps counting down while hidden, so the first
            // sparkle after becoming visible again is immediate.
            if (timer > 0f || !vis || !frosted) return;
            timer = 0.15f;
            JJKCards.Core.Fx.Star(cp + (Vector3)UnityEngine.Random.insideUnitCircle * r, 0.35f, IceFormationEffect.Ice, 0.35f);
        }

        private void OnDisable()
        {
            // Hides the sprites while Update isn't running so they don't stay frozen on screen.
            if (glow != null) glow.enabled = false;
            if (block != null) block.enabled = false;
        }

        private void OnDestroy()
        {
            if (glow != null) Destroy(glow.gameObject);
            if (block != null) Destroy(block.gameObject);
        }
    }

    // Ice trail behind a launch: frost puffs + ice dust.
    public class FrostTrail : MonoBehaviour
    {
        private float timer;
        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Gives roughly 28 puffs per second, and about a quarter of them also add a star.
            timer = 0.035f;
            JJKCards.Core.Fx.Spawn(Util.Visuals.GlowSprite, transform.position, 0f, 0.45f, 0.1f, new Color(0.75f, 0.95f, 1f, 0.6f), 0.3f, 14);
            if (UnityEngine.Random.value < 0.25f)
                JJKCards.Core.Fx.Star(transform.position, 0.3f, Color.white, 0.25f);
        }
    }
}
