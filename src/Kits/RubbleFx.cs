/*
 * Spawn creates a host object holding twelve chunk sprites scattered around a point, and gives
 * each a random size, rotation, launch velocity and spin, stored by index in parallel lists.
 * Update then pulls every chunk down, moves and turns it each frame, fades all of them during the
 * last 0.3 seconds, and destroys the host once age reaches Life.
 */
using System.Collections.Generic;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // Rubble burst: chunks pop out and fall away, tumbling and fading. Short-lived effect.
    public class RubbleFx : MonoBehaviour
    {
        private const float Life = 1.1f;
        /// <summary>
        /// chunks, vel and spin are parallel lists: entry i in each belongs to the same chunk, so
        /// they must always be added to and read together.
        /// </summary>
        private readonly List<SpriteRenderer> chunks = new List<SpriteRenderer>();
        private readonly List<Vector2> vel = new List<Vector2>();
        private readonly List<float> spin = new List<float>();

        internal static void Spawn(Vector2 at, float radius)
        {
            var go = new GameObject("JJK_Rubble");
            var fx = go.AddComponent<RubbleFx>();
            var facet = Fx.Sprite("rubble", 0.5f, 0.5f);
            int count = 12;
            for (int i = 0; i < count; i++)
            {
                var chunk = Fx.MakeSprite("JJK_RubbleChunk", facet ?? Visuals.DotSprite, facet != null ? Color.white : new Color(0.55f, 0.5f, 0.44f, 1f), 18, go.transform);
                chunk.transform.position = at + Random.insideUnitCircle * 0.5f;
                // Size scales with radius relative to 4.5, with the factor clamped to 0.6–1.5;
                // radius 9 gives a factor of 2, clamped to 1.5, so sizes run from 0.375 to 0.9.
                float s = Random.Range(0.25f, 0.6f) * Mathf.Clamp(radius / 4.5f, 0.6f, 1.5f);
                chunk.transform.localScale = new Vector3(s, s, 1f);
                chunk.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                fx.chunks.Add(chunk);
                float angle = Random.Range(20f, 160f) * Mathf.Deg2Rad; // mostly outward/upward
                fx.vel.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Random.Range(5f, 12f));
                fx.spin.Add(Random.Range(-540f, 540f));
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (age >= Life)
            {
                Destroy(gameObject);
                return;
            }
            // Alpha stays at 1 until the last 0.3 s, then drops linearly; at age 0.95 it is (1.1 −
            // 0.95) / 0.3 = 0.5.
            float alpha = Mathf.Clamp01((Life - age) / 0.3f);
            for (int i = 0; i < chunks.Count; i++)
            {
                var c = chunks[i];
                // Chunks destroyed elsewhere are skipped, but i still advances, so vel and spin
                // stay aligned with chunks.
                if (c == null) continue;
                // A constant downward acceleration of 30 units/s² bends each launch into a falling
                // arc.
                vel[i] += Vector2.down * 30f * dt;
                c.transform.position += (Vector3)(vel[i] * dt);
                c.transform.Rotate(0f, 0f, spin[i] * dt);
                var col = c.color; col.a = alpha; c.color = col;
            }
        }
        private float age;
    }
}
