using System;
using UnityEngine;

namespace JJKCards.Util
{
    // Procedural sprites every effect shares (one world unit across, pivot centre), made once,
    // and the plain world sprite renderer the effects draw with.
    internal static class Visuals
    {
        /// <summary>
        /// Built on first use and shared. A sprite that has been destroyed compares equal to null,
        /// so it is rebuilt on the next access.
        /// </summary>
        private static Sprite glow, dot, star;

        /// <summary>Soft radial glow: full at the centre, fading to nothing at the rim.</summary>
        internal static Sprite GlowSprite => glow != null ? glow
            : (glow = Make("JJK_Glow", 64, (u, v) => { float a = Mathf.Clamp01(1f - R(u, v)); return a * a; }));

        /// <summary>Solid round dot with an anti-aliased edge.</summary>
        internal static Sprite DotSprite => dot != null ? dot
            : (dot = Make("JJK_Dot", 32, (u, v) => Mathf.Clamp01((1f - R(u, v)) * 16f)));

        /// <summary>Four-pointed star: concave arms along the axes and a soft core.</summary>
        internal static Sprite StarSprite => star != null ? star
            : (star = Make("JJK_Star", 64, (u, v) =>
            {
                // The arms fill where sqrt|u| + sqrt|v| < 1. At u = v = 0.25 that sum is exactly
                // 1, so the diagonals stay empty. The factor 6 sharpens the edge.
                float arms = Mathf.Clamp01((1f - Mathf.Sqrt(Mathf.Abs(u)) - Mathf.Sqrt(Mathf.Abs(v))) * 6f);
                // The core falls from full at the centre to zero at 0.3 of the radius.
                float core = Mathf.Clamp01(1f - R(u, v) / 0.3f);
                return Mathf.Max(arms, core * core);
            }));

        /// <summary>A GameObject with a SpriteRenderer on the given layer and sorting order; parent and
        /// sprite may be null.</summary>
        internal static SpriteRenderer MakeWorldSprite(string name, Transform parent, Sprite sprite, Color color, int layer, int order)
        {
            var go = new GameObject(name);
            go.layer = layer;
            if (parent != null) go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingOrder = order;
            return sr;
        }

        private static float R(float u, float v) => Mathf.Sqrt(u * u + v * v);

        // White texture whose alpha is shape(u, v), with u and v running -1..1 across it.
        private static Sprite Make(string name, int size, Func<float, float, float> shape)
        {
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Samples are taken at pixel centres, so u and v never reach ±1. At size 64, the
                // first row sits at v = -0.984.
                float v = (y + 0.5f) / size * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    px[y * size + x] = new Color(1f, 1f, 1f, shape(u, v));
                }
            }
            // Clamp keeps bilinear filtering from blending each edge with the opposite one.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels32(px);
            tex.Apply();
            // Pixels per unit equal the size, so every sprite is one world unit across whatever
            // its resolution.
            var s = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            s.name = name;
            return s;
        }
    }
}
