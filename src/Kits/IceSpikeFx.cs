/*
 * Spawns a one-off ice spike at a ground point. Spawn builds the object and its sprite, fires an
 * upward spark burst and gives a screen kick. Update then animates the spike through its 0.7 s
 * life, bursts sparks at mid-height and destroys the object. Apply turns the current age into
 * height and fade.
 */
using UnityEngine;

namespace JJKCards.Kits
{
    // A single ice spike erupting from the ground: grows up, holds, shatters.
    public class IceSpikeFx : MonoBehaviour
    {
        private SpriteRenderer spike;
        private float height;
        private float age;
        private const float Rise = 0.1f, Life = 0.7f;

        internal static void Spawn(Vector2 bottom, float height)
        {
            var go = new GameObject("JJK_IceSpike");
            go.transform.position = bottom;
            var fx = go.AddComponent<IceSpikeFx>();
            fx.height = height;
            fx.spike = JJKCards.Core.Fx.MakeSprite("JJK_IceSpikeSprite", JJKCards.Core.Fx.Sprite("mg_ice_spike", 0.5f, 0f) ?? JJKCards.Core.Fx.SolidBeamSprite, new Color(0.8f, 0.95f, 1f, 0.95f), 26, go.transform);
            // Applied once right away so the first rendered frame already shows the zero-age size.
            fx.Apply();
            JJKCards.Core.Fx.Sparks(bottom, Vector2.up, 120f, 10, 4f, 12f, IceFormationEffect.Ice, 0.4f, 0.15f);
            GamefeelManager.GameFeel(Vector2.up * 1.5f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life)
            {
                // The burst centre is half the spike's height above its base.
                var top = (Vector2)transform.position + Vector2.up * height * 0.5f;
                for (int i = 0; i < 10; i++)
                    JJKCards.Core.Fx.Spark(top + UnityEngine.Random.insideUnitCircle * 0.6f, UnityEngine.Random.insideUnitCircle * 8f, 0.22f, IceFormationEffect.Ice, 0.45f);
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            float rise = Mathf.Clamp01(age / Rise);
            // Eases out over the first 0.1 s as h = height × (1 − (1 − t)²); at 0.05 s, t is 0.5
            // and h is 0.75 × height.
            float h = height * (1f - (1f - rise) * (1f - rise));
            // Width follows height but never drops below 0.6, and the y scale is half the eased
            // height, floored at 0.05.
            spike.transform.localScale = new Vector3(Mathf.Max(0.6f, height * 0.38f), Mathf.Max(0.05f, h) * 0.5f, 1f);
            // Alpha stays full until the last 0.15 s, then fades linearly; at 0.625 s the factor
            // is 0.5.
            float fade = age < Life - 0.15f ? 1f : (Life - age) / 0.15f;
            spike.color = new Color(0.8f, 0.95f, 1f, 0.95f * fade);
        }
    }
}
