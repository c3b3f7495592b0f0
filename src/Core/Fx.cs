using System.Collections.Generic;
using JJKCards.Util;
using UnityEngine;
using UnityEngine.UI;

namespace JJKCards.Core
{
    // Shared sprites for the animated effects: procedural ones (no art files needed) plus
    // a few hand-drawn ones loaded as embedded pngs where a shape is worth the effort.
    // Any missing png falls back to the procedural version, so the cards still work.
    internal static class Fx
    {
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> MissingSprites = new HashSet<string>();

        // Premade art sprite from an embedded png (pivot 0.5,0.5 unless told otherwise),
        // cached per name and pivot. Returns null when the file is missing - callers that
        // need a fallback supply it.
        internal static Sprite Sprite(string name, float pivotX = 0.5f, float pivotY = 0.5f)
        {
            // The pivot is part of the key, so one png can be cached under several pivots at once.
            string key = name + "|" + pivotX + "|" + pivotY;
            // The null test also catches sprites Unity has destroyed, so those are rebuilt rather
            // than handed out.
            if (Sprites.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            // The miss is remembered by name only, so a missing png costs one resource lookup and
            // one warning, whichever pivot was asked for.
            if (MissingSprites.Contains(name)) return null;
            Texture2D tex = LoadTexture("JJKCards.Fx." + name + ".png");
            if (tex == null)
            {
                MissingSprites.Add(name);
                return null;
            }
            // Pixels per unit equals the width, so every art sprite is one world unit wide
            // whatever its resolution. A 256x128 png becomes 1 x 0.5 units.
            cached = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(pivotX, pivotY), tex.width);
            cached.name = "JJK_" + name;
            return Sprites[key] = cached;
        }

        // Embedded png as a texture, or null when the resource is missing.
        internal static Texture2D LoadTexture(string resource)
        {
            using System.IO.Stream stream = typeof(Fx).Assembly.GetManifestResourceStream(resource);
            if (stream == null)
            {
                Plugin.Log?.LogWarning($"Missing resource '{resource}'.");
                return null;
            }
            using System.IO.MemoryStream mem = new System.IO.MemoryStream();
            stream.CopyTo(mem);
            // The 2x2 size is only a placeholder. LoadImage resizes the texture to the png's own
            // dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A png that fails to decode returns null like a missing one, so Sprite records the
            // name as missing.
            if (!ImageConversion.LoadImage(tex, mem.ToArray())) return null;
            // Bilinear + clamp: neighbouring texels are averaged so the art doesn't alias
            // into lines, and clamping keeps opposite edges from bleeding into each other.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        private static Sprite beamSprite;
        private static Sprite wideBeamSprite;
        private static Sprite solidBeamSprite;
        private static Sprite streakSprite;
        private static Sprite frameSprite;

        // Soft white bar with a hard core and a glow, pivoted at its left end so scaling
        // it points it along the shooting direction. Used by Beam.
        internal static Sprite BeamSprite
        {
            get
            {
                if (beamSprite != null) return beamSprite;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                {
                    // The centre rows give about 0.016 and row 0 gives about 0.98.
                    float dist = Mathf.Abs((y + 0.5f) / 64f - 0.5f) * 2f;       // 1 at edge
                    float core = Mathf.Clamp01(1f - dist / 0.35f);               // hard center
                    float glow = Mathf.Clamp01(1f - dist) * 0.6f;                // soft glow
                    // The core covers the middle and the squared glow gives the tail. At dist 0.35
                    // the core is 0 and the glow is 0.39 squared times 1.6, about 0.24 alpha. At
                    // the centre the core gives 1.
                    float a = Mathf.Clamp01(Mathf.Max(core, glow * glow * 1.6f));
                    var col = new Color(1f, 1f, 1f, a);
                    // constant along the bar
                    for (int x = 0; x < 64; x++) tex.SetPixel(x, y, col);
                }
                tex.Apply();
                // At 64 pixels per unit the sprite is exactly 1x1 unit from its left-middle pivot.
                // That is why Beam and Stretch can use the length and width directly as
                // localScale.
                beamSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0f, 0.5f), 64f);
                beamSprite.name = "JJK_Beam";
                return beamSprite;
            }
        }

        // Same soft profile as BeamSprite on an 8px-wide texture, pivoted at its left end.
        internal static Sprite WideBeamSprite
        {
            get
            {
                if (wideBeamSprite != null) return wideBeamSprite;
                var tex = new Texture2D(8, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                {
                    float dist = Mathf.Abs((y + 0.5f) / 64f - 0.5f) * 2f;       // 1 at edge
                    float core = Mathf.Clamp01(1f - dist / 0.35f);               // hard center
                    float glow = Mathf.Clamp01(1f - dist) * 0.6f;                // soft glow
                    float a = Mathf.Clamp01(Mathf.Max(core, glow * glow * 1.6f));
                    var col = new Color(1f, 1f, 1f, a);
                    for (int x = 0; x < 8; x++) tex.SetPixel(x, y, col);
                }
                tex.Apply();
                // At 8 pixels per unit this sprite is 1 unit long but 8 units tall. The same
                // localScale therefore draws it eight times thicker than BeamSprite.
                wideBeamSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 8, 64), new Vector2(0f, 0.5f), 8f);
                wideBeamSprite.name = "JJK_WideBeam";
                return wideBeamSprite;
            }
        }

        // Solid white bar with a two-pixel soft edge at top and bottom, pivoted at its left end.
        internal static Sprite SolidBeamSprite
        {
            get
            {
                if (solidBeamSprite != null) return solidBeamSprite;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                {
                    // This is the distance to the nearer edge in pixels. Rows 0, 1 and 2 get alpha
                    // 0.25, 0.75 and 1, so only two rows fade.
                    float halfH = Mathf.Min(y + 0.5f, 64f - (y + 0.5f));         // 0.5..32
                    var col = new Color(1f, 1f, 1f, Mathf.Clamp01(halfH / 2f));  // edge rows fade
                    for (int x = 0; x < 64; x++) tex.SetPixel(x, y, col);
                }
                tex.Apply();
                solidBeamSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0f, 0.5f), 64f);
                solidBeamSprite.name = "JJK_SolidBeam";
                return solidBeamSprite;
            }
        }

        // Fallback for the embedded slash.png: a tapered white streak, pivot center.
        internal static Sprite StreakSprite
        {
            get
            {
                if (streakSprite != null) return streakSprite;
                var tex = new Texture2D(64, 8, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int x = 0; x < 64; x++)
                {
                    float u = Mathf.Abs((x + 0.5f) / 64f - 0.5f) * 2f;
                    // This is the streak's half-thickness: 1 at the middle column, narrowing to a
                    // floor of 0.05 at the tips.
                    float along = Mathf.Max(0.05f, 1f - u * u);
                    for (int y = 0; y < 8; y++)
                    {
                        float v = Mathf.Abs((y + 0.5f) / 8f - 0.5f) * 2f;
                        // The factor 3 gives a soft edge about a third of the half-thickness wide.
                        // At the tips even the middle rows (v = 0.125) exceed 0.05, so the ends
                        // are fully transparent.
                        float a = Mathf.Clamp01((along - v) * 3f);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                tex.Apply();
                // 64 pixels per unit makes the streak 1 unit long and 1/8 unit thick, matching the
                // one-unit width of an embedded slash.png.
                streakSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 64, 8), new Vector2(0.5f, 0.5f), 64f);
                streakSprite.name = "JJK_StreakFallback";
                return streakSprite;
            }
        }

        // Pixel-art frame with notched caps (64x52, pivot center) - fallback for the embedded frame.png.
        internal static Sprite FrameFallback
        {
            get
            {
                if (frameSprite != null) return frameSprite;
                const int W = 64, H = 52;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int py = 0; py < H; py++)
                {
                    for (int px = 0; px < W; px++)
                    {
                        // A 3px opaque border runs on all four sides.
                        bool side = px < 3 || px >= W - 3 || py < 3 || py >= H - 3;
                        // The caps are the six rows just inside the top and bottom borders.
                        bool cap = (py >= 3 && py < 9) || (py >= H - 9 && py < H - 3);
                        // The caps get a 3px gap every 8px. These gaps stay clear of the columns
                        // next to the side borders.
                        bool notch = cap && (px % 8) >= 2 && (px % 8) < 5 && px > 4 && px < W - 4;
                        float a = side ? 1f : (cap ? (notch ? 0f : 0.85f) : 0f);
                        tex.SetPixel(px, py, new Color(1f, 1f, 1f, a));
                    }
                }
                tex.Apply();
                // At 64 pixels per unit the frame is 1 x 0.8125 units, the same width as an
                // embedded frame.png.
                frameSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 64f);
                frameSprite.name = "JJK_FrameFallback";
                return frameSprite;
            }
        }

        /// <summary>
        /// Both sources are one unit wide, so callers' scales fit either one.
        /// </summary>
        internal static Sprite SlashSprite => Sprite("slash", 0.5f, 0.5f) ?? StreakSprite;
        internal static Sprite FrameSprite => Sprite("frame", 0.5f, 0.5f) ?? FrameFallback;

        // World sprite renderer on layer 0 with the given sorting order.
        internal static SpriteRenderer MakeSprite(string name, Sprite sprite, Color color, int order = 14, Transform parent = null)
            => Visuals.MakeWorldSprite(name, parent, sprite, color, 0, order);

        // Soft flash that expands from `size` and fades over `life` seconds.
        internal static void Flash(Vector2 at, float size, Color color, float life = 0.16f)
            => Spawn(Visuals.GlowSprite, at, 0f, size * 0.4f, size, color, life, 13);

        // Expanding hollow ring.
        internal static void Ring(Vector2 at, float from, float to, Color color, float life = 0.3f)
            => Spawn(Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite, at, 0f, from, to, color, life, 13);

        // Four-pointed star at a random angle, growing while it fades.
        internal static void Star(Vector2 at, float size, Color color, float life = 0.3f)
            => Spawn(Visuals.StarSprite, at, UnityEngine.Random.Range(0f, 90f), size * 0.3f, size, color, life, 15);

        // Generic one-shot sprite animation: grows from fromScale to toScale while fading,
        // then destroys itself.
        internal static FxSprite Spawn(Sprite sprite, Vector2 at, float angle, float fromScale, float toScale, Color color, float life, int layer)
        {
            // A null sprite spawns nothing and returns null, so callers of the result must allow
            // for that.
            if (sprite == null) return null;
            var sr = MakeSprite("JJK_Fx", sprite, color, layer);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            var fx = sr.gameObject.AddComponent<FxSprite>();
            fx.Init(sr, fromScale, toScale, color, life);
            return fx;
        }

        // One streak with velocity-stretched trail and fade.
        internal static void Spark(Vector2 at, Vector2 velocity, float size, Color color, float life)
        {
            var sr = MakeSprite("JJK_Spark", Visuals.DotSprite, color, 17);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.gameObject.AddComponent<FxSpark>().Init(sr, velocity, size, color, life);
        }

        // Directional burst: count streaks fanning around `dir`.
        internal static void Sparks(Vector2 at, Vector2 dir, float spread, int count,
            float speedMin, float speedMax, Color color, float life, float size = 0.12f)
        {
            // A near-zero direction falls back to 90 degrees, straight up, instead of an undefined
            // angle.
            float baseAng = dir.sqrMagnitude > 0.0001f ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg : 90f;
            for (int i = 0; i < count; i++)
            {
                // `spread` is the full cone width. For example, 60 gives ±30 degrees around the
                // base angle.
                float a = (baseAng + UnityEngine.Random.Range(-spread, spread) * 0.5f) * Mathf.Deg2Rad;
                Vector2 v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(speedMin, speedMax);
                // Each spark gets 0.7–1.3x the size and 0.7–1.2x the lifetime, so a burst doesn't
                // move in lockstep.
                Spark(at, v, size * UnityEngine.Random.Range(0.7f, 1.3f), color, life * UnityEngine.Random.Range(0.7f, 1.2f));
            }
        }

        // Quick slash that snaps open along its own angle and fades.
        internal static void Slash(Vector2 at, float angle, float length, Color color, float duration, int order = 18)
        {
            var sr = MakeSprite("JJK_Slash", SlashSprite, color, order);
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            var fx = sr.gameObject.AddComponent<FxSlash>();
            fx.Init(sr, length, color, duration);
        }

        // Beam between two points that narrows and fades.
        internal static void Beam(Vector2 a, Vector2 b, float width, Color color, float life, int order = 16)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Points closer than 0.01 draw nothing. This avoids a near-zero scale and an undefined
            // angle.
            if (len < 0.01f) return;
            var sr = MakeSprite("JJK_Beam", BeamSprite, color, order);
            sr.transform.position = new Vector3(a.x, a.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            sr.transform.localScale = new Vector3(len, width, 1f);
            var fx = sr.gameObject.AddComponent<FxBeam>();
            fx.Init(sr, width, color, life);
        }

        // Jagged lightning between two points: a few offset segments, each drawn as a
        // wider glow pass and a thinner hot core that both fade out.
        internal static void Lightning(Vector2 a, Vector2 b, int segments, float jitter,
            float width, Color glow, Color core, float life)
        {
            Vector2 d = b - a;
            if (d.magnitude < 0.01f) return;
            Vector2 perp = new Vector2(-d.y, d.x).normalized;
            Vector2 prev = a;
            // Segments are clamped to 1..16. Each segment spawns two beams, so a bolt creates at
            // most 32 objects.
            segments = Mathf.Clamp(segments, 1, 16);
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                // The last point is exactly `b`, so the bolt lands on target. The sine factor is 0
                // at both ends and 1 at the midpoint, so the bends are widest in the middle (about
                // 0.71 of the jitter at a quarter of the way).
                Vector2 point = i == segments ? b : a + d * t + perp * (UnityEngine.Random.Range(-jitter, jitter) * Mathf.Sin(t * Mathf.PI));
                // The glow is 2.6x wider at order 16. The core draws above it at order 17 and
                // fades in 80% of the time, so the core is gone first.
                Beam(prev, point, width * 2.6f, glow, life);
                Beam(prev, point, width, core, life * 0.8f, 17);
                prev = point;
            }
        }

        // Per-frame re-aim helper for beams/lasers: points and stretches a 1-unit streak from
        // `a` to `b` with the given width.
        internal static void Stretch(SpriteRenderer sr, Vector2 a, Vector2 b, float width)
        {
            Vector2 d = b - a;
            // The 0.01 floor keeps the scale non-zero when a equals b. The angle is then 0.
            float len = Mathf.Max(0.01f, d.magnitude);
            sr.transform.position = new Vector3(a.x, a.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // This assumes a sprite one unit long pivoted at its left end, like BeamSprite.
            sr.transform.localScale = new Vector3(len, width, 1f);
        }
    }

    // One-shot world sprite animation: scale from..to, alpha to zero, then destroy.
    public class FxSprite : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float from;
        private float to;
        private float life;
        private float age;
        private Color color;

        internal void Init(SpriteRenderer r, float fromScale, float toScale, Color c, float lifetime)
        {
            sr = r;
            from = fromScale;
            to = toScale;
            color = c;
            // The 0.02 floor keeps age / life finite. Update destroys the object before t reaches
            // 1.
            life = Mathf.Max(0.02f, lifetime);
            Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float t = age / life;
            // Ease-out growth, ease-in fade.
            float grow = Mathf.Lerp(from, to, 1f - (1f - t) * (1f - t));
            transform.localScale = new Vector3(grow, grow, 1f);
            var c = color;
            // The fade multiplies the colour's own alpha. With the t*t curve, half way through it
            // still shows 75%.
            c.a = color.a * (1f - t * t);
            sr.color = c;
        }
    }

    // Velocity streak: drifts, decelerates, stretches along its travel, fades.
    public class FxSpark : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Vector2 vel;
        private float size;
        private float life;
        private float age;
        private Color color;

        internal void Init(SpriteRenderer r, Vector2 velocity, float s, Color c, float lifetime)
        {
            sr = r;
            vel = velocity;
            size = s;
            color = c;
            life = Mathf.Max(0.02f, lifetime);
            Apply();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (age >= life) { Destroy(gameObject); return; }
            transform.position += (Vector3)(vel * dt);
            // Speed drops by 5*dt of itself each frame. The clamp stops a long frame (dt of 0.2 or
            // more) from reversing the velocity.
            vel *= Mathf.Clamp01(1f - 5f * dt);
            Apply();
        }

        private void Apply()
        {
            float t = age / life;
            float speed = vel.magnitude;
            // The stretch is capped at 5x. Speed 10 gives 2.2x.
            float stretch = 1f + Mathf.Min(4f, speed * 0.12f);
            // A nearly stopped spark keeps its last heading instead of snapping to 0 degrees.
            if (speed > 0.01f)
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
            float thinning = size * (1f - 0.5f * t);
            // X is along the travel direction because the rotation above aligns it with the
            // velocity. Thickness halves over the life.
            transform.localScale = new Vector3(thinning * stretch, thinning, 1f);
            var c = color;
            c.a = color.a * (1f - t);
            sr.color = c;
        }
    }

    // Snap-open slash: extends in its own direction, stays, fades.
    public class FxSlash : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float length;
        private float life;
        private float age;
        private Color color;

        internal void Init(SpriteRenderer r, float len, Color c, float lifetime)
        {
            sr = r;
            length = len;
            color = c;
            life = Mathf.Max(0.02f, lifetime);
            Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float t = age / life;
            // First 25% extends, then holds while thinning and fading.
            float extend = Mathf.Clamp01(t / 0.25f);
            extend = 1f - (1f - extend) * (1f - extend);
            float len = length * Mathf.Lerp(0.15f, 1f, extend);
            // Thickness scales with the length, not a width, and shrinks to 40% by the end.
            transform.localScale = new Vector3(len, length * (1f - 0.6f * t), 1f);
            var c = color;
            // Full alpha holds until 40% of the life, then falls linearly to zero.
            c.a = color.a * (t < 0.4f ? 1f : 1f - (t - 0.4f) / 0.6f);
            sr.color = c;
        }
    }

    // Stretched beam: holds its length, narrows and fades.
    public class FxBeam : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float width;
        private float life;
        private float age;
        private Color color;

        internal void Init(SpriteRenderer r, float w, Color c, float lifetime)
        {
            sr = r;
            width = w;
            color = c;
            // Unlike the other effects nothing is applied here. The first frame uses the scale and
            // colour set at creation.
            life = Mathf.Max(0.02f, lifetime);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            float t = age / life;
            var s = transform.localScale;
            // The length set by Beam or Stretch is kept. Only the width narrows, down to 30%.
            transform.localScale = new Vector3(s.x, width * (1f - 0.7f * t), 1f);
            var c = color;
            c.a = color.a * (1f - t);
            sr.color = c;
        }
    }

    // Cinematic letterbox: two black bars sweep in from the screen edges, hold, then sweep
    // back out - self-destroying canvas overlay.
    public class Letterbox : MonoBehaviour
    {
        private RectTransform top;
        private RectTransform bottom;
        private Image dim;
        private float age;
        private float inTime;
        private float hold;
        private float outTime;

        internal static Letterbox Show(float inTime, float hold, float outTime)
        {
            var go = new GameObject("JJK_Letterbox");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This very high order puts the bars over other overlay canvases.
            canvas.sortingOrder = 30000;
            var box = go.AddComponent<Letterbox>();
            // The in and out times are floored so the divisions in Apply stay finite.
            box.inTime = Mathf.Max(0.01f, inTime);
            box.hold = hold;
            box.outTime = Mathf.Max(0.01f, outTime);

            box.dim = MakeImage(go.transform, "Dim", new Color(0f, 0f, 0f, 0f),
                Vector2.zero, Vector2.one);
            box.top = MakeImage(go.transform, "Top", Color.black,
                new Vector2(0f, 1f), new Vector2(1f, 1f)).rectTransform;
            box.bottom = MakeImage(go.transform, "Bottom", Color.black,
                new Vector2(0f, 0f), new Vector2(1f, 0f)).rectTransform;
            // The bars start at zero height before the first Update.
            box.Apply();
            return box;
        }

        private static Image MakeImage(Transform parent, string name, Color c, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            // The pivot sits on the anchored screen edge, so a growing sizeDelta pushes the bar
            // inward. Zero x-size keeps it full width.
            rt.pivot = new Vector2(0.5f, anchorMin.y);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return img;
        }

        private void Update()
        {
            // Unscaled time keeps the bars moving when Time.timeScale is slowed or 0.
            age += Time.unscaledDeltaTime;
            if (age >= inTime + hold + outTime) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float band;  // 0 = gone, 1 = fully closed
            if (age < inTime) band = age / inTime;
            else if (age < inTime + hold) band = 1f;
            else band = 1f - (age - inTime - hold) / outTime;
            // Ease so the bars snap rather than crawl.
            band = band * band * (3f - 2f * band);

            // Each bar reaches 12% of screen height, for example about 130 px on a 1080 px screen.
            float h = Screen.height * 0.12f * band;
            top.sizeDelta = new Vector2(0f, h);
            bottom.sizeDelta = new Vector2(0f, h);
            dim.color = new Color(0f, 0f, 0f, 0.28f * band);
        }
    }

    // Head hair on a character player: an art sprite under the player's art root, one
    // renderer per Player, styles stacked in take order with the newest one shown.
    public class CharacterHair : MonoBehaviour
    {
        private readonly List<string> stack = new List<string>();
        private SpriteRenderer sr;
        private Transform art;
        private Player player;

        // Pixels per unit: 100px per 0.56 local head radius.
        private const float HeadRadiusPx = 100f;
        private const float HeadRadiusLocal = 0.56f;
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        private void Awake() => player = gameObject.GetComponent<Player>();

        internal static void Add(Player p, string style)
        {
            if (p == null) return;
            CharacterHair h = p.gameObject.GetComponent<CharacterHair>() ?? p.gameObject.AddComponent<CharacterHair>();
            // Removing first means a style is never stacked twice and a retaken style becomes the
            // one shown.
            h.stack.Remove(style);          // move to newest = top of the stack
            h.stack.Add(style);
            h.Refresh();
        }

        internal static void Remove(Player p, string style)
        {
            CharacterHair h = p != null ? p.gameObject.GetComponent<CharacterHair>() : null;
            if (h == null) return;
            h.stack.Remove(style);
            h.Refresh();
        }

        private static Sprite Load(string style)
        {
            if (Sprites.TryGetValue(style, out Sprite sprite) && sprite != null) return sprite;
            Texture2D tex = Fx.LoadTexture("JJKCards.Hair." + style + ".png");
            if (tex == null) return null;
            sprite = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), HeadRadiusPx / HeadRadiusLocal);
            return Sprites[style] = sprite;
        }

        private void Refresh()
        {
            if (stack.Count == 0)
            {
                // An empty stack removes the renderer but keeps this component for later Adds.
                if (sr != null) UnityEngine.Object.Destroy(sr.gameObject);
                sr = null;
                return;
            }
            Sprite sprite = Load(stack[stack.Count - 1]);
            // If the newest style's png is missing, the sprite already shown stays.
            if (sprite == null) return;
            if (sr == null) Build();
            if (sr != null) sr.sprite = sprite;
        }

        // A child of the art root, a nudge in front of it and one sorting order above
        // the topmost renderer there, so the hair draws over the body.
        private void Build()
        {
            // With no "Art" child the hair hangs off the player's own transform.
            art = base.transform.Find("Art") ?? base.transform;
            sr = Visuals.MakeWorldSprite("JJK_Hair", art, null, Color.white, gameObject.layer, 0);
            // The small negative z puts the hair just in front of the art.
            sr.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            int layer = 0, order = 0;
            bool found = false;
            foreach (SpriteRenderer other in art.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // The hair is already a child of the art root, so it is skipped when finding the
                // top renderer.
                if (other == sr) continue;
                // The highest sortingOrder found sets both the layer and the order, and ties go to
                // the later renderer. Its layer's own rank is not compared.
                if (!found || other.sortingOrder >= order) { layer = other.sortingLayerID; order = other.sortingOrder; found = true; }
            }
            if (found)
            {
                sr.sortingLayerID = layer;
                sr.sortingOrder = order + 1;
            }
        }

        // The hair follows the body's visibility.
        private void LateUpdate()
        {
            if (sr == null) return;
            bool visible = BodyVisibility.Visible(player);
            // The renderer is only written to when the visibility changes.
            if (sr.enabled != visible) sr.enabled = visible;
        }

        private void OnDestroy()
        {
            // The hair renderer lives under the art root, so it is removed explicitly.
            if (sr != null) UnityEngine.Object.Destroy(sr.gameObject);
        }
    }
}
