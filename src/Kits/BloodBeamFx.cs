/*
 * Draws one blood beam between two points as two stretched sprites on a temporary object: a
 * blood-coloured body and a narrower pale core on the sorting order above it. Each frame both
 * sprites fade toward transparent, and the object destroys itself once Life has passed.
 */
using UnityEngine;

namespace JJKCards.Kits
{
    // The short-lived blood beam visual: a solid body with a pale core, fading out.
    public class BloodBeamFx : MonoBehaviour
    {
        /// <summary>
        /// Seconds the beam lasts; alpha falls linearly from 1 toward 0 over this span, so at age
        /// 0.11 it is 1 - 0.11/0.22 = 0.5.
        /// </summary>
        private const float Life = 0.22f;

        private SpriteRenderer body;
        private SpriteRenderer core;
        private float age;
        private float width;

        internal static void Spawn(Vector2 start, Vector2 end, float width)
        {
            GameObject host = new GameObject("JJK_BloodBeam");
            BloodBeamFx fx = host.AddComponent<BloodBeamFx>();
            fx.width = width;
            fx.body = Core.Fx.MakeSprite("JJK_BloodBeamBody", Core.Fx.SolidBeamSprite,
                PiercingBloodEffect.Blood, 18, host.transform);
            fx.core = Core.Fx.MakeSprite("JJK_BloodBeamCore", Core.Fx.SolidBeamSprite,
                new Color(1f, 0.72f, 0.72f, 1f), 19, host.transform);
            Core.Fx.Stretch(fx.body, start, end, width);
            // The core is 35% of the body width, so a 0.4 wide beam gets a 0.14 wide core down its
            // middle.
            Core.Fx.Stretch(fx.core, start, end, width * 0.35f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life)
            {
                Destroy(gameObject);
                return;
            }
            float alpha = 1f - age / Life;
            Color blood = PiercingBloodEffect.Blood;
            body.color = new Color(blood.r, blood.g, blood.b, alpha);
            core.color = new Color(1f, 0.72f, 0.72f, alpha);
        }
    }
}
