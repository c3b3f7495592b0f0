using UnityEngine;
using UnityEngine.UI;

namespace JJKCards.Util
{
    /// <summary>The holo over a featured card's art: a faint rainbow foil across the whole card, a
    /// slanted colour band that sweeps over it on the <see cref="HoloClock"/> rhythm, and glints on
    /// bright spots of the art that light up as the band passes them. Runs on unscaled time; the
    /// card counts as selected while it is shown larger than at rest.</summary>
    public class CardArtHolo : MonoBehaviour
    {
        /// <summary>
        /// Every layer's name starts with this, so a later Init can find and drop the layers a
        /// copied card brought with it.
        /// </summary>
        private const string Prefix = "JJK_Holo";
        private static Sprite bandSprite, foilSprite, glintSprite, dustSprite;

        private Image foil, band;
        private Image[] glints;
        private CardHolo.GlintSpot[] spots;
        private HoloClock clock;
        /// <summary>
        /// Below zero means no scale has been measured yet. After that it holds the smallest scale
        /// seen so far.
        /// </summary>
        private float restScale = -1f;

        /// <summary>
        /// Until this runs, band is null and Update does nothing.
        /// </summary>
        internal void Init(string cardKey)
        {
            // Layers copied over with the art are dropped; this instance builds its own.
            for (int i = transform.childCount - 1; i >= 0; i--)
                if (transform.GetChild(i).name.StartsWith(Prefix)) Destroy(transform.GetChild(i).gameObject);

            foil = Layer("Foil", Cached(ref foilSprite, CardHolo.Foil),
                new Vector2(CardArtAnimator.ArtWidth, CardArtAnimator.ArtHeight), Vector2.zero, Color.white);
            band = Layer("Band", Cached(ref bandSprite, CardHolo.Band), new Vector2(CardHolo.BandW, CardHolo.BandH), Vector2.zero, Color.white);
            spots = CardHolo.SpotsFor(cardKey, transform);
            glints = new Image[spots.Length];
            for (int i = 0; i < spots.Length; i++)
                glints[i] = Layer("Glint", spots[i].Star ? Cached(ref glintSprite, CardHolo.Glint) : Cached(ref dustSprite, CardHolo.Dust),
                    new Vector2(spots[i].Size, spots[i].Size), spots[i].Pos, spots[i].Tint);
            clock.Rest = Random.Range(0f, CardHolo.RestIdle);   // copies of a card don't sweep in step
            Show();
        }

        private void Update()
        {
            if (band == null) return;
            float scale = Mathf.Abs(transform.lossyScale.x);
            // Rest is the smallest scale seen so far. A card first seen enlarged counts that size
            // as rest until it is shown smaller.
            if (restScale < 0f || scale < restScale) restScale = scale;
            // Selected means more than 5% over rest: with rest 0.8, that is above 0.84.
            clock.Step(Time.unscaledDeltaTime, scale > restScale * 1.05f);
            Show();
        }

        private void Show()
        {
            float x, g;
            clock.State(out x, out g);
            float hover = clock.Hover;
            foil.color = new Color(1f, 1f, 1f, CardHolo.FoilAlpha + CardHolo.FoilAlphaPass * g + CardHolo.FoilAlphaHover * hover);
            band.rectTransform.anchoredPosition = new Vector2(x, 0f);
            band.color = new Color(1f, 1f, 1f, g * Mathf.Lerp(CardHolo.BandAlpha, CardHolo.BandAlphaHover, hover));
            // The band's core runs through (x, 0) slanted by SlantDeg; a glint lights by its distance across it.
            float k = Mathf.Tan(CardHolo.SlantDeg * Mathf.Deg2Rad), c = Mathf.Cos(CardHolo.SlantDeg * Mathf.Deg2Rad);
            for (int i = 0; i < glints.Length; i++)
            {
                if (glints[i] == null) continue;
                CardHolo.GlintSpot s = spots[i];
                // Horizontal offset from the slanted core at the glint's height, times the cosine,
                // gives the distance across the band in sigmas.
                float d = (s.Pos.x - x - s.Pos.y * k) * c / CardHolo.GlintSigma;
                // A glint one sigma from the core lights at e^-1, about 37% of g. At two sigmas it
                // lights at about 2%.
                float lit = g * Mathf.Exp(-d * d);
                Color tint = s.Tint;
                tint.a = lit * (s.Star ? CardHolo.StarAlpha : CardHolo.DustAlpha);
                glints[i].color = tint;
                // Grows from 0.6 when unlit to 1.0 when fully lit.
                glints[i].rectTransform.localScale = Vector3.one * (0.6f + 0.4f * lit);
            }
        }

        private Image Layer(string name, Sprite sprite, Vector2 size, Vector2 at, Color color)
        {
            var go = new GameObject(Prefix + name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Overlays take no pointer hits, so clicks reach the card beneath.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// One sprite per layer kind, shared by every card and never rebuilt. A new texture after
        /// the first call is ignored.
        /// </summary>
        private static Sprite Cached(ref Sprite cached, Texture2D tex)
        {
            if (cached == null)
                cached = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            return cached;
        }
    }
}
