/*
 * While the owner is alive, visible and inside any active DomainField whose caster is on another
 * team, Update draws a flattened, pulsing ring under their feet. It creates the sprite on first
 * need and afterwards only toggles it. InsideEnemyDomain is static and works for any player;
 * OnDestroy removes the sprite.
 */
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Simple Domain: a pale circle drawn under the owner's feet while they stand inside
    /// an enemy's domain. Visual only.
    /// </summary>
    public class SimpleDomainEffect : Core.Technique
    {
        private SpriteRenderer circle;

        private void Update()
        {
            bool show = data != null && !data.dead && Core.BodyVisibility.Visible(player)
                        && InsideEnemyDomain(player);

            if (circle == null)
            {
                if (!show) return;
                circle = Core.Fx.MakeSprite("JJK_SimpleDomain", Core.Fx.Sprite("ring") ?? Util.Visuals.GlowSprite, new Color(0.85f, 0.95f, 1f, 0.8f), 25);
                if (Util.Once.First("simpledomain"))
                    Plugin.Log?.LogInfo($"Simple Domain: first time inside an enemy domain (player {player.playerID}).");
            }
            circle.enabled = show;
            if (!show) return;
            Vector2 at = (Vector2)transform.position + Vector2.down * Players.Radius(player) * 0.9f;
            circle.transform.position = new Vector3(at.x, at.y, 0f);
            float s = 2.6f * (1f + 0.05f * Mathf.Sin(Time.time * 6f));
            // The y scale is 0.35 of x, so the ring reads as an ellipse on the ground; x swings
            // 2.6 by 5 percent, between 2.47 and 2.73.
            circle.transform.localScale = new Vector3(s, s * 0.35f, 1f);
        }

        internal static bool InsideEnemyDomain(Player p)
        {
            foreach (DomainField f in DomainField.Active)
                if (f != null && f.Caster != null && f.Caster.teamID != p.teamID && f.Contains(p))
                    return true;
            return false;
        }

        private void OnDestroy()
        {
            if (circle != null) Destroy(circle.gameObject);
        }
    }
}
