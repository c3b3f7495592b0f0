using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JJKCards.Patches
{
    /// <summary>Replaces the card's mod name label with a rounded tile carrying a
    /// shortened section tag: the initials of a long name, white on dark, with the
    /// original label hidden. "JJK" stays as it is.</summary>
    [HarmonyPatch]
    internal static class CornerTagPatch
    {
        // A label that already holds a tile with this name was tagged before.
        internal const string TileName = "DalvovikCornerTag";
        /// <summary>
        /// Only TextMeshPro children with exactly this name are replaced.
        /// </summary>
        private const string LabelName = "ModNameText";

        // The longest tag the tile carries.
        private const int MaxTagChars = 8;

        /// <summary>
        /// The text gets MaxTileWidth - 2 × PadX = 164 units of width. The tile is always 50 high,
        /// between 96 and 200 wide.
        /// </summary>
        private const float TileHeight = 50f, TileLift = 14f, PadX = 18f,
                            MinTileWidth = 96f, MaxTileWidth = 200f;
        private const float MaxFont = 40f, MinFont = 24f, Tracking = 4f;

        private static readonly Color TextColor   = new Color(0.96f, 0.96f, 0.98f, 0.82f);
        private static readonly Color FillColor   = new Color(0.03f, 0.03f, 0.04f, 0.45f);
        private static readonly Color LineColor   = new Color(1f, 1f, 1f, 0.26f);

        private static Sprite tileSprite;
        private static bool warned, logged;

        // One sprite shared by every card: a 64px rounded square with a dark fill and a
        // light rim, sliced so its corners keep their shape when stretched.
        private const int TexSize = 64;
        private const float TexRadius = 28f, TexLine = 8f, TexBorder = 30f, TexPixelsPerUnit = 200f;

        internal static string TagFor(string section) => section == "JJK" ? "JJK" : Fallback(section);

        /// <summary>The name upper-cased if it is short enough; otherwise the initials of its
        /// words, or its first letters when it is a single word.</summary>
        internal static string Fallback(string section)
        {
            // A null section becomes "". Its tag is then empty, and Postfix keeps the original
            // label.
            string name = (section ?? "").Trim().ToUpperInvariant();
            if (name.Length <= MaxTagChars) return name;
            // For example, "JUJUTSU KAISEN CARDS" becomes "JKC", and a single long word such as
            // "EXTRAORDINARY" becomes "EXTRAORD".
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
            {
                string s = "";
                foreach (string w in words)
                    if (s.Length < MaxTagChars) s += w[0];
                return s;
            }
            return name.Substring(0, MaxTagChars);
        }

        // The tag is cosmetic: when CustomCard.Start cannot be found the patch is
        // skipped, and a failure while applying it leaves the original label.
        private static MethodBase Target() => AccessTools.DeclaredMethod(typeof(UnboundLib.Cards.CustomCard), "Start");
        /// <summary>
        /// Returning false makes Harmony skip this patch entirely.
        /// </summary>
        private static bool Prepare()
        {
            if (Target() != null) return true;
            Plugin.Log?.LogWarning("[CORNER] CustomCard.Start not found: card corner tags off (UnboundLib changed).");
            return false;
        }
        private static MethodBase TargetMethod() => Target();

        private static void Postfix(UnboundLib.Cards.CustomCard __instance)
        {
            try
            {
                // Only cards defined in this assembly get a tile. Other mods' cards keep their
                // label.
                if (__instance == null || __instance.GetType().Assembly != typeof(CornerTagPatch).Assembly)
                    return;
                var labels = __instance.GetComponentsInChildren<TextMeshProUGUI>(true);
                for (int i = 0; i < labels.Length; i++)
                {
                    TextMeshProUGUI label = labels[i];
                    if (label == null || label.name != LabelName) continue;
                    // When Start runs again on the same card, the existing tile is left alone and
                    // no second tile is added.
                    if (label.transform.Find(TileName) != null) continue;   // doubled-start guard

                    string section = __instance.GetModName();
                    string replacement = TagFor(section);
                    if (string.IsNullOrEmpty(replacement)) continue;
                    Apply(label, replacement);
                    if (!logged)
                    {
                        logged = true;
                        Plugin.Log?.LogInfo("[CORNER] card corner tags on (first: '" + section + "' -> '" + replacement + "').");
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later cards fail quietly, keeping their label.
                if (warned) return;
                warned = true;
                Plugin.Log?.LogWarning("[CORNER] corner tag skipped, UnboundLib's label kept: " + e);
            }
        }

        private static void Apply(TextMeshProUGUI label, string tag)
        {
            // The tile is built whole before the label is hidden, so a throw
            // here leaves the card as the game made it.
            var tileGo = new GameObject(TileName, typeof(RectTransform));
            try
            {
                RectTransform tile = (RectTransform)tileGo.transform;
                // Inside the label, centred on its pivot and lifted a little.
                tile.SetParent(label.transform, false);
                // With anchors and pivot at the centre, the tile centres on the label, and
                // TileLift raises it.
                tile.anchorMin = tile.anchorMax = tile.pivot = new Vector2(0.5f, 0.5f);
                tile.localRotation = Quaternion.identity;
                tile.localScale = Vector3.one;
                tile.anchoredPosition3D = new Vector3(0f, TileLift, 0f);

                Image image = tileGo.AddComponent<Image>();
                image.sprite = TileSprite();
                image.type = Image.Type.Sliced;
                image.color = Color.white;
                // The tile is decoration, so it takes no pointer events.
                image.raycastTarget = false;

                var textGo = new GameObject("Tag", typeof(RectTransform));
                RectTransform textRect = (RectTransform)textGo.transform;
                textRect.SetParent(tile, false);
                // The text rect stretches to fill the tile with no offsets.
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.pivot = new Vector2(0.5f, 0.5f);
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;
                textRect.localRotation = Quaternion.identity;
                textRect.localScale = Vector3.one;

                TextMeshProUGUI tagText = textGo.AddComponent<TextMeshProUGUI>();
                if (label.font != null) tagText.font = label.font;
                tagText.raycastTarget = false;
                tagText.enableWordWrapping = false;
                tagText.overflowMode = TextOverflowModes.Overflow;
                tagText.enableAutoSizing = false;
                tagText.richText = false;              // ModName text is taken verbatim
                tagText.fontStyle = FontStyles.Bold;
                tagText.characterSpacing = Tracking;
                tagText.alignment = TextAlignmentOptions.Center;
                tagText.margin = Vector4.zero;
                tagText.color = TextColor;
                tagText.text = tag;

                tagText.fontSize = MaxFont;
                float box = MaxTileWidth - 2f * PadX, preferred = tagText.GetPreferredValues(tag).x;
                // The near-zero check keeps the division off zero. For example, a 200-wide tag at
                // 40pt becomes max(24, 40 × 164 / 200) = 32.8pt and is then re-measured.
                if (preferred > box && preferred > 0.01f)
                {
                    // One pass at the ratio, floored at the minimum size.
                    tagText.fontSize = Mathf.Max(MinFont, MaxFont * box / preferred);
                    preferred = tagText.GetPreferredValues(tag).x;
                }
                // A short tag is widened to the minimum. For example, 40 + 36 = 76 becomes 96.
                tile.sizeDelta = new Vector2(Mathf.Clamp(preferred + 2f * PadX, MinTileWidth, MaxTileWidth), TileHeight);

                label.enabled = false;
            }
            catch
            {
                UnityEngine.Object.Destroy(tileGo);
                // The exception is rethrown so Postfix logs it; the half-built tile is already
                // gone.
                throw;
            }
        }

        private static Sprite TileSprite()
        {
            // One sprite and texture are built on first use and shared by every card.
            if (tileSprite != null) return tileSprite;
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false) { name = "DalvovikCornerTile" };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the shared texture out of the hierarchy and stops it being
            // unloaded as unused.
            tex.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color[TexSize * TexSize];
            float center = TexSize * 0.5f;
            // This is 32 - 28 = 4, so the flat core spans 8 pixels and the rest is corner arc.
            float innerHalf = center - TexRadius;     // half-edge of the core that stays fill
            for (int y = 0; y < TexSize; y++)
            {
                for (int x = 0; x < TexSize; x++)
                {
                    // Signed distance to the rounded square's edge (pixel centers).
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - center) - innerHalf, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - center) - innerHalf, 0f);
                    // Negative means inside the tile. At the middle this gives -28. At the outer
                    // corner pixel, √(27.5² + 27.5²) - 28 ≈ 10.9, which is outside.
                    float signedDistance = Mathf.Sqrt(dx * dx + dy * dy) - TexRadius;
                    // Coverage is 1 inside and 0 beyond half a pixel outside, which gives a
                    // one-pixel anti-aliased rim.
                    float alpha = Mathf.Clamp01(0.5f - signedDistance);                           // tile coverage
                    // The rim is about TexLine pixels wide, ramping over one pixel at its inner
                    // side. At the edge this is 0.26.
                    float line = LineColor.a * Mathf.Clamp01(TexLine + 0.5f + signedDistance);
                    // The fill sits under the rim. At the edge, fill is 0.45 × 0.74 ≈ 0.33, so a ≈
                    // 0.59; in the core, a = 0.45.
                    float fill = FillColor.a * (1f - line);
                    float a = line + fill;
                    // Dividing by a un-premultiplies the blend. The threshold keeps the division
                    // off zero when both alphas are 0.
                    pixels[y * TexSize + x] = a > 0.0001f
                        ? new Color((LineColor.r * line + FillColor.r * fill) / a,
                                    (LineColor.g * line + FillColor.g * fill) / a,
                                    (LineColor.b * line + FillColor.b * fill) / a,
                                    a * alpha)
                        : new Color(0f, 0f, 0f, 0f);
                }
            }
            tex.SetPixels(pixels);
            // This frees the CPU copy; the texture cannot be read or SetPixels'd after this.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            tileSprite = Sprite.Create(
                tex, new Rect(0f, 0f, TexSize, TexSize), new Vector2(0.5f, 0.5f),
                TexPixelsPerUnit, 0, SpriteMeshType.FullRect,
                new Vector4(TexBorder, TexBorder, TexBorder, TexBorder));
            tileSprite.name = "DalvovikCornerTile";
            tileSprite.hideFlags = HideFlags.HideAndDontSave;
            return tileSprite;
        }
    }
}
