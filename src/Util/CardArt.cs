using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace JJKCards.Util
{
    /// <summary>
    /// Builds animated card art from PNG layers embedded in the DLL
    /// (<c>JJKCards.Art.&lt;card&gt;.&lt;layer&gt;.png</c>).
    ///
    /// <para>Each card's template is a root rect of the art's size with one Image per layer:</para>
    /// <code>
    ///   JJK_Art_&lt;card&gt;   1100x864.9
    ///   └─ &lt;Layer&gt;      animation driven by <see cref="CardArtAnimator"/>
    /// </code>
    /// <para>Each layer plays its own motions from <c>ArtSpec.Cards</c> in the card's local space -
    /// sway, bob, pulse, flicker, fade, looped moves, expand, spin, shake, strikes, bursts, blinks,
    /// jabs, swings and hits. Layer motions compose (offsets add, scales and opacities multiply).</para>
    /// </summary>
    internal static class CardArt
    {
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();

        private static GameObject holder;

        /// <summary>Instantiatable animated-art template for <paramref name="card"/>, or null when
        /// it has no layers / failed to build.</summary>
        internal static GameObject Get(string card)
        {
            GameObject existing;
            // Unity's null check treats a destroyed template as null, so a template destroyed
            // elsewhere is rebuilt rather than returned.
            if (Templates.TryGetValue(card, out existing) && existing != null)
                return existing;

            ArtSpec.Layer[] spec;
            if (!ArtSpec.Cards.TryGetValue(card, out spec))
            {
                Plugin.Log?.LogWarning("No art spec for card '" + card + "'.");
                return null;
            }

            if (holder == null)
            {
                holder = new GameObject("JJK_CardArtTemplates");
                // The inactive parent keeps the templates' Start and Update from running. The root
                // itself stays active, so an instance placed under an active parent runs.
                holder.SetActive(false); // templates are parked inactive, instances aren't
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            var root = new GameObject("JJK_Art_" + card, typeof(RectTransform));
            root.transform.SetParent(holder.transform, false);

            var rt = (RectTransform)root.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(CardArtAnimator.ArtWidth, CardArtAnimator.ArtHeight);

            int built = 0;
            foreach (var layer in spec)
            {
                var sprite = LoadSprite("JJKCards.Art." + card + "." + layer.Name + ".png");
                if (sprite == null)
                    continue;

                var go = new GameObject(layer.Name, typeof(RectTransform));
                go.transform.SetParent(root.transform, false);

                var lrt = (RectTransform)go.transform;
                lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
                lrt.sizeDelta = new Vector2(layer.W, layer.H);
                // Spec coordinates run y-down from the art's top-left and the pivot runs y-up,
                // hence the 1 - flip. W and H must be non-zero. Px = 550, X = 0, W = 1100 gives
                // 0.5.
                lrt.pivot = new Vector2((layer.Px - layer.X) / layer.W, 1f - (layer.Py - layer.Y) / layer.H);
                lrt.anchoredPosition = CardArtAnimator.BasePosition(layer);

                var image = go.AddComponent<Image>();
                image.sprite = sprite;
                image.raycastTarget = false;
                built++;
            }

            // Nothing is cached on this path, so the next call retries the build and logs the
            // missing layers again.
            if (built == 0)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }

            root.AddComponent<CardArtAnimator>();
            Templates[card] = root;
            return root;
        }

        // Records whether the card's art wears the holo, then returns its template.
        internal static GameObject Get(string card, bool holo)
        {
            // The switch is recorded even when no template can be built.
            CardHolo.Set(card, holo);
            return Get(card);
        }

        private static Sprite LoadSprite(string resource)
        {
            using (var stream = typeof(CardArt).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Plugin.Log?.LogWarning("Card art layer '" + resource + "' not found in DLL resources.");
                    return null;
                }

                byte[] data;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    data = ms.ToArray();
                }

                // LoadImage resizes the 2x2 texture to the PNG's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, data))
                    return null;

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = resource;
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
        }
    }

    /// <summary>Plays the motions of every child layer: offsets and rotations add, scales and
    /// opacities multiply. Motions run on Time.unscaledTime, so they continue while the game
    /// is paused too.</summary>
    public class CardArtAnimator : MonoBehaviour
    {
        internal const float ArtWidth = 1100f;
        internal const float ArtHeight = 864.9f;

        private const float Tau = 6.28318530718f;

        private struct Bound
        {
            public RectTransform Rt;
            public Image Img;
            public Vector2 BasePos;
            public float BaseAlpha;
            public ArtSpec.Motion[] Motions;
        }

        private Bound[] layers;
        private float timeOffset;

        // Instantiated art is named "JJK_Art_Miracle(Clone)", but ArtSpec.Cards is keyed by
        // the bare names, so strip the suffix and JJK_Art_ prefix.
        internal static string CardKey(string objectName)
        {
            // "JJK_Art_black_flash(Clone)" gives "black_flash". Every "(Clone)" is removed, so a
            // copy of a copy resolves too.
            var key = objectName.Replace("(Clone)", "").Trim();
            return key.StartsWith("JJK_Art_") ? key.Substring("JJK_Art_".Length) : key;
        }

        /// <summary>Rest position (layer-art coords at scale 1): the source is centered on the
        /// art rect, y down.</summary>
        internal static Vector2 BasePosition(ArtSpec.Layer l)
        {
            // A layer centred at Px = 550, Py = 432.45 lands at (0, 0); Py = 0 lands 432.45 above
            // centre.
            return new Vector2(l.Px - ArtWidth / 2f, ArtHeight / 2f - l.Py);
        }

        private void Start()
        {
            ArtSpec.Layer[] spec;
            if (!ArtSpec.Cards.TryGetValue(CardKey(name), out spec)) { enabled = false; return; }
            var list = new List<Bound>();
            foreach (var l in spec)
            {
                // Find looks only at direct children by name, so layers skipped in Get for lack of
                // a sprite are skipped here too.
                var rt = transform.Find(l.Name) as RectTransform;
                if (rt == null)
                    continue;
                var img = rt.GetComponent<Image>();
                list.Add(new Bound
                {
                    Rt = rt, Img = img,
                    BasePos = BasePosition(l),
                    BaseAlpha = img != null ? img.color.a : 1f,
                    Motions = l.Motions,
                });
            }
            layers = list.ToArray();
            // Keep the clips out of phase, so several copies of a card on screen don't
            // animate in lockstep.
            timeOffset = UnityEngine.Random.Range(0f, 10f);

            // Replace any holo copied over from the template with one bound to this instance.
            var bare = GetComponentInParent<CardInfo>();
            // An art-key override from CardHolo.Set wins; otherwise the title of the CardInfo on
            // this object or a parent decides.
            if (CardHolo.Wants(CardKey(name), bare != null ? bare.cardName : null))
            {
                var stale = GetComponent<CardArtHolo>();
                // Destroy is deferred to the end of the frame, so the old holo and the new one
                // coexist for that frame.
                if (stale != null) UnityEngine.Object.Destroy(stale);
                gameObject.AddComponent<CardArtHolo>().Init(CardKey(name));
            }
        }

        private void Update()
        {
            if (layers == null)
                return;

            // Unscaled time keeps running while Time.timeScale is 0.
            float t = Time.unscaledTime + timeOffset;
            for (int i = 0; i < layers.Length; i++)
            {
                var l = layers[i];
                if (l.Rt == null)
                    continue;

                float dx, dy, rot, sx, sy, al;
                Combine(l.Motions, t, out dx, out dy, out rot, out sx, out sy, out al);

                l.Rt.anchoredPosition = l.BasePos + new Vector2(dx, dy);
                // Position, rotation and scale are set from the rest values each frame, so nothing
                // accumulates.
                l.Rt.localRotation = Quaternion.Euler(0f, 0f, rot);
                l.Rt.localScale = new Vector3(sx, sy, 1f);
                if (l.Img != null)
                {
                    var c = l.Img.color;
                    c.a = l.BaseAlpha * al;
                    l.Img.color = c;
                }
            }
        }

        private static float Frac(float v) { return v - Mathf.Floor(v); }
        private static float Smooth(float v) { v = Mathf.Clamp01(v); return v * v * (3f - 2f * v); }

        /// <summary>Composes a layer's motions at time <paramref name="t"/>: offsets and
        /// rotations add, scales and opacities multiply.</summary>
        internal static void Combine(ArtSpec.Motion[] motions, float t,
            out float dx, out float dy, out float rot, out float sx, out float sy, out float alpha)
        {
            dx = dy = rot = 0f; sx = sy = alpha = 1f;
            if (motions == null)
                return;
            foreach (var m in motions)
            {
                float mdx, mdy, mrot, msx, msy, mal;
                Apply(m, t, out mdx, out mdy, out mrot, out msx, out msy, out mal);
                dx += mdx; dy += mdy; rot += mrot;
                sx *= msx; sy *= msy; alpha *= mal;
            }
            // Only the combined opacity is clamped. A product below 0, such as Fade with A above
            // 1, shows as transparent. Offsets, rotation and scale are not clamped.
            alpha = Mathf.Clamp01(alpha);
        }

        private static void Apply(ArtSpec.Motion m, float t,
            out float dx, out float dy, out float rot, out float sx, out float sy, out float al)
        {
            dx = dy = rot = 0f; sx = sy = al = 1f;

            // A period of zero or less falls back to one second, so t / period never divides by
            // zero.
            float period = m.P > 0f ? m.P : 1f;
            float phase = Tau * (t / period + m.Ph);
            // p is the fraction of the current cycle, in [0, 1), with Ph counted in cycles. t =
            // 2.5, P = 2, Ph = 0.25 gives p = 0.5.
            float p = Frac(t / period + m.Ph);

            switch (m.Type)
            {
                case ArtSpec.MotionType.Bob:
                    dy = m.A * Mathf.Sin(phase);
                    break;
                case ArtSpec.MotionType.Sway:
                    rot = m.A * Mathf.Sin(phase);
                    break;
                case ArtSpec.MotionType.Pulse:
                    sx = sy = 1f + m.A * Mathf.Sin(phase);
                    break;
                case ArtSpec.MotionType.Flicker:
                    // A second sine at 2.7 times the rate keeps the waveform from repeating every
                    // period. g stays within -1..1, and the width changes by 30% of the height
                    // change, the other way.
                    float g = 0.6f * Mathf.Sin(phase) + 0.4f * Mathf.Sin(Tau * (2.7f * t / period + m.Ph * 1.3f + 0.2f));
                    sy = 1f + m.A * g;
                    sx = 1f - m.A * 0.3f * g;
                    // B is the opacity depth: B = 0.4 swings opacity between 1 and 0.6.
                    al = 1f - m.B * (0.5f + 0.5f * g);
                    break;
                case ArtSpec.MotionType.Fade:
                    al = 1f - m.A * (0.5f + 0.5f * Mathf.Sin(phase));
                    break;
                case ArtSpec.MotionType.Loopmove:
                    dx = m.X0 + (m.X1 - m.X0) * p;
                    dy = m.Y0 + (m.Y1 - m.Y0) * p;
                    // Opacity is 0 at both ends of the cycle, which hides the jump from X1/Y1 back
                    // to X0/Y0.
                    al = Mathf.Sin(Mathf.PI * p);
                    break;
                case ArtSpec.MotionType.Expand:
                    sx = sy = m.X0 + (m.X1 - m.X0) * p;
                    // Opacity ramps up over the first eighth of the cycle, then decays; at p =
                    // 0.125 it is about 0.84.
                    al = Mathf.Pow(1f - p, 1.3f) * Mathf.Min(1f, p * 8f);
                    break;
                case ArtSpec.MotionType.Spin:
                    // Spin ignores P and Ph: A is degrees per second of unscaled time.
                    rot = m.A * t;
                    break;
                case ArtSpec.MotionType.Shake:
                {
                    // Shake ignores P and Ph and uses fixed frequencies. Averaging two sines keeps
                    // each offset within plus or minus A.
                    dx = m.A * (Mathf.Sin(Tau * 13.1f * t) + Mathf.Sin(Tau * 7.3f * t + 1f)) / 2f;
                    dy = m.A * (Mathf.Sin(Tau * 11.7f * t + 2f) + Mathf.Sin(Tau * 5.9f * t + 3f)) / 2f;
                    break;
                }
                case ArtSpec.MotionType.Strike:
                {
                    // Wind-up, snap forward, then ease back to rest along the X1/Y1 direction
                    float u;
                    // The pieces meet at -0.6 when p = 0.72, at +0.25 when p = 0.8, and at 0 when
                    // p = 1. X1/Y1 give the direction, so A = 40 with (1, 0) pulls back 24 and
                    // snaps 10 past rest.
                    if (p < 0.72f) u = -0.6f * Smooth(p / 0.72f);
                    else if (p < 0.8f) u = -0.6f + 0.85f * (p - 0.72f) / 0.08f;
                    else u = 0.25f * (1f - Smooth((p - 0.8f) / 0.2f));
                    dx = m.A * u * m.X1;
                    dy = m.A * u * m.Y1;
                    break;
                }
                case ArtSpec.MotionType.Burst:
                    // Hidden at scale X0 for the first 80% of the cycle, then grows from X0 to X1
                    // while fading out.
                    if (p >= 0.8f)
                    {
                        float e = (p - 0.8f) / 0.2f;
                        sx = sy = m.X0 + (m.X1 - m.X0) * e;
                        al = 1f - e;
                    }
                    else { sx = sy = m.X0; al = 0f; }
                    break;
                case ArtSpec.MotionType.Blink:
                    // Over the last 6% the height dips to 0.12 at p = 0.97 and is 1 at both ends,
                    // so there is no jump.
                    if (p > 0.94f)
                        sy = 0.12f + 0.88f * Mathf.Min(1f, Mathf.Abs(p - 0.97f) / 0.03f);
                    break;
                case ArtSpec.MotionType.Jab:
                {
                    // A quick jab that eases back over the next part of the cycle.
                    float jab;
                    // Out to A over the first 7% of the cycle, back to rest by 30%, then still.
                    if (p < 0.07f) jab = p / 0.07f;
                    else if (p < 0.30f) jab = 1f - Smooth((p - 0.07f) / 0.23f);
                    else jab = 0f;
                    dx = m.A * jab;
                    break;
                }
                case ArtSpec.MotionType.Swing:
                {
                    // The Strike curve applied as a rotation instead of an offset.
                    float u;
                    if (p < 0.72f) u = -0.6f * Smooth(p / 0.72f);
                    else if (p < 0.8f) u = -0.6f + 0.85f * (p - 0.72f) / 0.08f;
                    else u = 0.25f * (1f - Smooth((p - 0.8f) / 0.2f));
                    rot = m.A * u;
                    break;
                }
                case ArtSpec.MotionType.Hit:
                    // Squash-and-stretch late in the cycle
                    if (p >= 0.8f && p < 0.95f)
                    {
                        // k rises from 0 to 1 and back over p = 0.8..0.95, and the width grows by
                        // as much as the height shrinks.
                        float k = Mathf.Sin(Mathf.PI * (p - 0.8f) / 0.15f);
                        sx = 1f + m.A * k;
                        sy = 1f - m.A * k;
                    }
                    break;
            }
        }
    }

    /// <summary>Holographic accent for the featured cards: the per-art switch that decides
    /// which art wears it, and the band, foil, glint and dust textures plus glint placement
    /// used by <see cref="CardArtHolo"/>.</summary>
    internal static class CardHolo
    {
        /// <summary>Card titles that wear the holo by default.</summary>
        internal static readonly string[] Titles =
        {
            "Miracle",
            "100,000 Kiloton Nuke",
            "Hollow Purple",
            "Unlimited Void",
            "Moon Palace",
            "Chimera Garden",
            "Malevolent Shrine",
            "0.2-Second Domain",
            "200% Hollow Purple",
            "Self-Embodiment",
            "Iron Mountain Coffin",
            "Horizon of Skandha",
            "Idle Death Gamble",
            "Deadly Sentencing",
            "Mutual Love",
            "Womb Profusion",
            "Tongue and Thunder",
            "Resonant Flash",
            "Unison Black Flash",
            "Divine Dog: Totality",
            "World-Cutting Slash",
        };

        private static HashSet<string> titleSet;

        /// <summary>Per-art switch for the holo; when set it takes precedence over
        /// <see cref="Titles"/>.</summary>
        private static readonly Dictionary<string, bool> ArtOverride = new Dictionary<string, bool>();

        internal static void Set(string artKey, bool on)
        {
            // Null or empty keys are ignored.
            if (!string.IsNullOrEmpty(artKey)) ArtOverride[artKey] = on;
        }

        internal static bool Wants(string artKey, string title)
        {
            bool on;
            // An override wins even when false, so Set(key, false) turns off the holo of a card
            // listed in Titles.
            if (artKey != null && ArtOverride.TryGetValue(artKey, out on)) return on;
            if (titleSet == null) titleSet = new HashSet<string>(Titles);
            // Title matching is exact and case-sensitive.
            return title != null && titleSet.Contains(title);
        }

        internal const float SlantDeg = 22f;
        internal const float BandW = 820f;
        internal const float BandH = 865f;
        private const int BandTexW = 128;
        private const int BandTexH = 256;
        private const float CoreSigma = 26f;
        private const float HaloSigma = 135f;
        private const float TrailOffset = 120f;
        private const float TrailSigma = 9f;
        internal const float Travel = 430f;
        private const int FoilTexW = 128;
        private const int FoilTexH = 100;
        private const int GlintTex = 64;
        private const int DustTex = 32;
        internal const float BandAlpha = 0.24f;
        internal const float BandAlphaHover = 0.3f;
        internal const float FoilAlpha = 0.05f;
        internal const float FoilAlphaPass = 0.035f;
        internal const float FoilAlphaHover = 0.012f;
        internal const float StarAlpha = 0.75f;
        internal const float DustAlpha = 0.55f;
        internal const float GlintSigma = 95f;
        internal const float SweepIdle = 2.8f;
        internal const float RestIdle = 4.6f;
        internal const float SweepHover = 2.2f;
        internal const float RestHover = 1.4f;
        internal const float HoverRate = 4f;

        internal static readonly Color[] Pal =
        {
            new Color(0.50f, 0.88f, 1.00f), new Color(0.74f, 0.62f, 1.00f),
            new Color(1.00f, 1.00f, 1.00f), new Color(1.00f, 0.64f, 0.84f),
            new Color(1.00f, 0.86f, 0.52f),
        };
        internal static readonly Color StarTint = new Color(1.00f, 0.97f, 0.90f);

        private static Texture2D band, foil, glint, dust;
        /// <summary>
        /// Built once and reused. Unity's null check rebuilds a texture that was destroyed.
        /// </summary>
        internal static Texture2D Band => band != null ? band : (band = Finish(BandPixels(), BandTexW, BandTexH, "dalvovik_holo_band"));
        internal static Texture2D Foil => foil != null ? foil : (foil = Finish(FoilPixels(), FoilTexW, FoilTexH, "dalvovik_holo_foil"));
        internal static Texture2D Glint => glint != null ? glint : (glint = Finish(GlintPixels(), GlintTex, GlintTex, "dalvovik_holo_glint"));
        internal static Texture2D Dust => dust != null ? dust : (dust = Finish(DustPixels(), DustTex, DustTex, "dalvovik_holo_dust"));

        private static float Sq(float v) { return v * v; }

        private static float Smooth(float e0, float e1, float x)
        {
            float u = Mathf.Clamp01((x - e0) / (e1 - e0));
            return u * u * (3f - 2f * u);
        }

        // Palette stop positions for Pal
        private static readonly float[] PalD = { -1f, -0.45f, 0f, 0.45f, 1f };

        /// <summary>
        /// PalD must match Pal in length and order. d = 0.2 blends Pal[2] toward Pal[3] by 0.44.
        /// </summary>
        private static Color Palette(float d)
        {
            d = Mathf.Clamp(d, -1f, 1f);
            for (int i = 0; i < PalD.Length - 1; i++)
                if (d <= PalD[i + 1])
                    return Color.Lerp(Pal[i], Pal[i + 1], (d - PalD[i]) / (PalD[i + 1] - PalD[i]));
            return Pal[Pal.Length - 1];
        }

        private static Texture2D Finish(Color32[] px, int w, int h, string name)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            // Keeps Resources.UnloadUnusedAssets from unloading the shared textures while nothing
            // references them.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.SetPixels32(px);
            // Builds the mipmaps and drops the CPU copy, so these textures cannot be read back
            // with GetPixel.
            t.Apply(true, true);
            return t;
        }

        // Slanted colour band (128x256 texture over 820x865, slanted 22 degrees): palette
        // across the band, a bright core, a wide halo and a thin trailing line
        internal static Color32[] BandPixels()
        {
            var px = new Color32[BandTexW * BandTexH];
            float k = Mathf.Tan(SlantDeg * Mathf.Deg2Rad);
            float ct = Mathf.Cos(SlantDeg * Mathf.Deg2Rad);
            for (int py = 0; py < BandTexH; py++)
            {
                float v = (py + 0.5f) / BandTexH;
                float y = (v - 0.5f) * BandH;
                for (int x = 0; x < BandTexW; x++)
                {
                    float u = (x + 0.5f) / BandTexW;
                    // o is the signed distance across the band in art units. The tan term shears
                    // each row by 22 degrees, and the cos term turns the horizontal offset into a
                    // perpendicular distance.
                    float o = ((u - 0.5f) * BandW - y * k) * ct;
                    float g = Mathf.Exp(-Sq(o / CoreSigma));
                    float e = Mathf.Exp(-Sq(o / HaloSigma));
                    float tr = Mathf.Exp(-Sq((o + TrailOffset) / TrailSigma));
                    float a = 0.4f * g + 0.6f * e + 0.3f * tr;
                    // Plus or minus 175.5 units across the band span the whole palette, and the y
                    // term shifts it by up to 0.2 from top to bottom.
                    Color c = Palette(o / 175.5f + 0.2f * (y / (BandH / 2f)));
                    c = Color.Lerp(c, Color.white, Mathf.Max(g, tr) * 0.8f); // lit lobe white
                    // Alpha falls to zero in the outer 24% at top and bottom and 14% at the sides,
                    // so the clamped texture edges never show.
                    a *= Smooth(0f, 0.24f, v) * Smooth(0f, 0.24f, 1f - v)
                       * Smooth(0f, 0.14f, u) * Smooth(0f, 0.14f, 1f - u);
                    c.a = Mathf.Clamp01(a);
                    px[py * BandTexW + x] = c;
                }
            }
            return px;
        }

        // Whole-card rainbow overlay: hue runs along a fixed -35 degree direction across the card
        internal static Color32[] FoilPixels()
        {
            var px = new Color32[FoilTexW * FoilTexH];
            float ang = -35f * Mathf.Deg2Rad;
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            float w = CardArtAnimator.ArtWidth, h = CardArtAnimator.ArtHeight;
            for (int py = 0; py < FoilTexH; py++)
            {
                float v = ((py + 0.5f) / FoilTexH - 0.5f) * h;
                for (int x = 0; x < FoilTexW; x++)
                {
                    float u = ((x + 0.5f) / FoilTexW - 0.5f) * w;
                    // A full hue cycle spans 1500 art units along the -35 degree direction.
                    Color c = Color.HSVToRGB(Mathf.Repeat(0.55f + (u * ca + v * sa) / 1500f, 1f), 0.42f, 1f);
                    // strongest at the middle, thinning to nothing at the rim
                    float radial = Mathf.Sqrt(Sq(u / (w / 2f)) + Sq(v / (h / 2f)));
                    // radial is 1 at the middle of each edge: fully opaque inside 0.35, clear by
                    // 0.98.
                    c.a = 1f - Smooth(0.35f, 0.98f, radial);
                    px[py * FoilTexW + x] = c;
                }
            }
            return px;
        }

        // Four-point star glint (64x64, white): a soft core plus two crossed streaks
        internal static Color32[] GlintPixels()
        {
            var px = new Color32[GlintTex * GlintTex];
            for (int j = 0; j < GlintTex; j++)
            {
                float v = (j + 0.5f) / GlintTex * 2f - 1f;
                for (int i = 0; i < GlintTex; i++)
                {
                    float u = (i + 0.5f) / GlintTex * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float s = Mathf.Exp(-Sq(v / 0.05f)) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(u)), 2.2f)
                            + Mathf.Exp(-Sq(u / 0.05f)) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(v)), 2.2f);
                    // Fades out between radius 0.85 and 1, so the corners of the square stay
                    // empty.
                    float a = Mathf.Clamp01(Mathf.Exp(-Sq(r / 0.16f)) + 0.9f * s) * (1f - Smooth(0.85f, 1f, r));
                    px[j * GlintTex + i] = new Color(1f, 1f, 1f, a);
                }
            }
            return px;
        }

        // Soft white round dust mote (32x32)
        internal static Color32[] DustPixels()
        {
            var px = new Color32[DustTex * DustTex];
            for (int j = 0; j < DustTex; j++)
            {
                float v = (j + 0.5f) / DustTex * 2f - 1f;
                for (int i = 0; i < DustTex; i++)
                {
                    float u = (i + 0.5f) / DustTex * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    px[j * DustTex + i] = new Color(1f, 1f, 1f, Mathf.Exp(-Sq(r / 0.42f)) * (1f - Smooth(0.8f, 1f, r)));
                }
            }
            return px;
        }

        internal struct GlintSpot
        {
            public Vector2 Pos;   // card-art coords, center origin
            public float Size;
            public bool Star;
            public Color Tint;
        }

        // Glint placement: two star glints and up to five small ones on bright pixels of the
        // art, kept apart from each other. The RNG is seeded from the card key, so placement
        // is stable per card
        private static uint rng;
        private const int Stars = 2, Dusts = 5;

        private static readonly Dictionary<string, GlintSpot[]> Spots = new Dictionary<string, GlintSpot[]>();

        // Resolved once per card key and cached
        internal static GlintSpot[] SpotsFor(string key, Transform artRoot)
        {
            GlintSpot[] cached;
            // Spots are cached per key for good, so artRoot is only read on the first call for
            // that key.
            if (Spots.TryGetValue(key, out cached)) return cached;

            ArtSpec.Layer[] spec;
            // An unknown key leaves spec null. No layer is sampled, and only the late attempts can
            // place spots.
            ArtSpec.Cards.TryGetValue(key, out spec);
            var tex = new Texture2D[spec != null ? spec.Length : 0];
            for (int i = 0; i < tex.Length; i++)
            {
                var img = artRoot.Find(spec[i].Name)?.GetComponent<Image>();
                tex[i] = img != null && img.sprite != null ? img.sprite.texture : null;
            }

            var resolved = PlaceSpots(key, spec, (i, u, v) =>
            {
                if (tex[i] == null) return null;
                // GetPixelBilinear throws on a texture that isn't readable; such a layer counts as
                // not bright.
                try { return tex[i].GetPixelBilinear(u, v); }
                catch (UnityException) { return null; } // non-readable texture
            });
            Spots[key] = resolved;
            return resolved;
        }

        // Rolls points inside an ellipse over the art and tests them against the topmost
        // opaque layer pixel; late attempts accept any point so the card still gets glints
        internal static GlintSpot[] PlaceSpots(string key, ArtSpec.Layer[] spec, Func<int, float, float, Color?> sample)
        {
            uint seed = 2166136261u; // FNV-1a: System.String.GetHashCode differs per runtime
            foreach (char c in key) seed = (seed ^ c) * 16777619u;
            // Masked to 31 bits to match the range Next keeps. rng is shared, so this resets it on
            // every call, and placement depends only on the key and the sampled pixels.
            rng = seed & 0x7fffffff;
            int layers = spec != null ? spec.Length : 0;
            var dots = new List<Vector2>();
            for (int attempt = 0; dots.Count < Dusts + Stars && attempt < 240; attempt++)
            {
                float du = Next() * 2f - 1f, dv = Next() * 2f - 1f;
                // Keeps points inside an ellipse. After scaling, that is at most about 354 units
                // left or right and 245 up or down from centre.
                if (du * du / 0.62f + dv * dv / 0.55f > 1f) continue;
                // Spec coordinates, top-left origin, y down; 432.5 is about half of ArtHeight.
                float x = CardArtAnimator.ArtWidth / 2f + du * 450f, y = 432.5f - dv * 330f;
                bool onBright = false;
                // Topmost layer first. The first layer with an opaque enough pixel here decides,
                // and translucent pixels are looked through.
                for (int i = layers - 1; i >= 0; i--)
                {
                    var layer = spec[i];
                    if (x < layer.X || x >= layer.X + layer.W || y < layer.Y || y >= layer.Y + layer.H) continue;
                    // Texture v runs up while spec y runs down.
                    Color? p = sample(i, (x - layer.X) / layer.W, 1f - (y - layer.Y) / layer.H);
                    if (p != null && p.Value.a > 0.59f)
                    {
                        // Bright means r + g + b above 1.18, an average above about 0.39.
                        onBright = p.Value.r + p.Value.g + p.Value.b > 1.18f;
                        break;
                    }
                }
                // From attempt 159 on, any point in the ellipse is accepted. All 240 attempts can
                // still yield fewer than seven spots.
                if (!onBright && attempt < 159) continue; // early attempts only accept bright points
                bool near = false;
                foreach (var q in dots)
                    if (Sq(x - q.x) + Sq(y - q.y) < 110f * 110f) { near = true; break; }
                if (!near) dots.Add(new Vector2(x, y));
            }
            var list = new GlintSpot[dots.Count];
            for (int i = 0; i < list.Length; i++)
            {
                // The first two accepted points become the stars.
                bool star = i < Stars;
                list[i] = new GlintSpot
                {
                    Pos = new Vector2(dots[i].x - CardArtAnimator.ArtWidth / 2f, 432.5f - dots[i].y),
                    Size = star ? 96f : 22f + 12f * Next(),
                    Star = star,
                    Tint = star ? StarTint : Pal[(i * 2 + 1) % Pal.Length],
                };
            }
            return list;
        }

        private static float Next()
        {
            rng = (rng * 1103515245u + 12345u) & 0x7fffffff;
            return rng / 2147483648f;
        }
    }

    /// <summary>Per-frame state of a holo card's sweep/rest rhythm: passes come faster and
    /// more often while the card is selected, and selecting a card that has rested for a
    /// moment starts a pass at once.</summary>
    internal struct HoloClock
    {
        public bool Sweeping, WasSelected;
        public float P, Rest, Hover;

        public void Step(float dt, bool sel)
        {
            dt = Mathf.Min(dt, 0.1f); // a frame hitch must not fast-forward a whole pass
            float target = sel ? 1f : 0f;
            if (Hover != target)
                Hover = Mathf.Abs(target - Hover) < 0.002f ? target
                    : Hover + (target - Hover) * Mathf.Min(1f, dt * CardHolo.HoverRate);
            // Selecting after more than 0.5 s of rest starts a pass at once. Rest is 0 right after
            // a pass, so quick reselects do not retrigger.
            if (sel && !WasSelected && !Sweeping && Rest > 0.5f) { Sweeping = true; P = 0f; }
            WasSelected = sel;
            if (Sweeping)
            {
                // Selection changes the rate mid-pass: 2.2 s per pass when selected, 2.8 s when
                // idle.
                P += dt / (sel ? CardHolo.SweepHover : CardHolo.SweepIdle);
                // Rest restarts at the end of a pass and does not grow during one.
                if (P >= 1f) { Sweeping = false; P = 0f; Rest = 0f; }
                return;
            }
            Rest += dt;
            // A default clock starts out resting, so the first idle pass begins after 4.6 s.
            if (Rest >= (sel ? CardHolo.RestHover : CardHolo.RestIdle)) { Sweeping = true; P = 0f; }
        }

        // position along the band's diagonal: starts off the card's left edge, exits the
        // right; intensity swells in the middle of the pass
        public void State(out float x, out float g)
        {
            // Outside a pass, x is parked off the left edge with zero intensity.
            x = -CardHolo.Travel;
            g = 0f;
            if (!Sweeping) return;
            // Cosine easing with sin-squared intensity: at P = 0.25, x is about -304 and g = 0.5.
            float pos = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * P);
            float hot = Mathf.Sin(Mathf.PI * P); hot *= hot;
            g = hot;
            x = -CardHolo.Travel + 2f * CardHolo.Travel * pos;
        }
    }
}
