using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// A short domain burst at a point: a flash, a white ring expanding out to the domain
    /// radius and a blue ring settling back inside it, with a screen shake.
    /// </summary>
    public class PointTwoDomainEffect : MonoBehaviour
    {
        internal static void Show(Player caster, Vector2 center, float radius)
        {
            Sfx.Play("infinity", volume: 0.9f, pitch: 0.7f);

            Color blue = DomainEffect.VoidBlue;
            Core.Fx.Flash(center, radius * 2.2f, new Color(0.9f, 0.95f, 1f, 0.55f), 0.2f);
            // The white ring ends at radius * 2, where the blue ring starts. The blue ring then
            // settles inward to radius * 1.6.
            Core.Fx.Ring(center, 0.4f, radius * 2f, new Color(1f, 1f, 1f, 0.95f), 0.22f);
            Core.Fx.Ring(center, radius * 2f, radius * 1.6f, new Color(blue.r, blue.g, blue.b, 0.8f), 0.3f);
            GamefeelManager.GameFeel(Vector2.up * 1.2f);
        }
    }
}
