using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // A round of the Disaster Flames carrier: a trail of embers behind it, everywhere it flies.
    public class EmberTrail : MonoBehaviour
    {
        private float timer;

        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f)
                return;
            // One ember every 0.03 s, about 33 a second for as long as the round lives.
            timer = 0.03f;
            Fx.Spawn(Visuals.GlowSprite, transform.position, 0f, 0.55f, 0.1f,
                     new Color(1f, Random.Range(0.35f, 0.7f), 0.1f, 0.7f), 0.28f, 14);
        }
    }
}
