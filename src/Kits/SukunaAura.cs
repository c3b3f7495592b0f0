/*
 * Draws a glow and four orbiting bands around a player while their finger takeover is active.
 * Attach builds a standalone object, not parented to the player, so LateUpdate moves it onto the
 * player each frame. LateUpdate also hides everything whenever the finger is inactive or the body
 * is hidden.
 */
using System.Collections.Generic;
using JJKCards.Core;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// The red circle around the owner while Sukuna's Finger is active: four orbiting bands
    /// alternating black and red plus a breathing glow, and an occasional cut.
    /// Follows the player and hides with them; purely cosmetic, tied to the finger's state.
    /// </summary>
    public class SukunaAura : MonoBehaviour
    {
        private const int Bands = 4;

        private Player player;
        private SukunaFingerEffect finger;
        private SpriteRenderer glow;
        private float nextSlash;
        private readonly List<SpriteRenderer> bands = new List<SpriteRenderer>();

        internal static SukunaAura Attach(Player p, SukunaFingerEffect f)
        {
            GameObject go = new GameObject("JJK_SukunaAura");
            SukunaAura aura = go.AddComponent<SukunaAura>();
            aura.player = p;
            aura.finger = f;
            aura.glow = Fx.MakeSprite("JJK_SukunaGlow", Util.Visuals.GlowSprite, new Color(0.5f, 0f, 0.03f, 0.55f), 9, go.transform);
            for (int i = 0; i < Bands; i++)
                aura.bands.Add(Fx.MakeSprite("JJK_SukunaBand", Fx.SlashSprite, new Color(0.08f, 0f, 0.02f, 0.95f), 27, go.transform));
            return aura;
        }

        private void LateUpdate()
        {
            // Checked every frame, so the aura appears and disappears with the finger's state
            // without being destroyed.
            bool show = finger != null && finger.Active && player != null && BodyVisibility.Visible(player);
            glow.enabled = show;
            foreach (SpriteRenderer band in bands) band.enabled = show;
            // While hidden, the position is not updated. It catches up on the first visible frame.
            if (!show) return;

            Vector2 at = player.transform.position;
            transform.position = new Vector3(at.x, at.y, 0f);
            float r = Util.Players.Radius(player);
            float t = Time.time;

            // The glow breathes between 3.1 and 3.7 times the player radius.
            float pulse = r * (3.4f + 0.3f * Mathf.Sin(t * 9f));
            glow.transform.localScale = new Vector3(pulse, pulse, 1f);

            for (int i = 0; i < bands.Count; i++)
            {
                // Bands are spaced a quarter turn apart and orbit at 2.2 rad/s on a circle of 1.25
                // radii.
                float a = t * 2.2f + i * (Mathf.PI * 2f / Bands);
                SpriteRenderer band = bands[i];
                band.transform.localPosition = new Vector3(Mathf.Cos(a) * r * 1.25f, Mathf.Sin(a) * r * 1.25f, 0f);
                // Adding 90° turns each band tangent to its orbit.
                band.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);
                band.transform.localScale = new Vector3(r * 1.3f, r * 1.1f, 1f);
                // Even bands are black and odd bands are red, giving the alternating ring.
                band.color = i % 2 == 0 ? new Color(0.08f, 0f, 0.02f, 0.95f) : new Color(0.8f, 0.05f, 0.08f, 0.9f);
            }

            if (t >= nextSlash)
            {
                // Adds a faint random cut near the player every 0.3 s.
                nextSlash = t + 0.3f;
                Fx.Slash(at + UnityEngine.Random.insideUnitCircle * r * 2f, UnityEngine.Random.Range(0f, 180f), r * 2.2f,
                    new Color(1f, 0.3f, 0.3f, 0.5f), 0.14f, 12);
            }
        }
    }
}
