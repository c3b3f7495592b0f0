using System;
using System.Reflection;
using UnityEngine;

namespace JJKCards.Terrain
{
    // Masking helpers for carved terrain. A SpriteMask hides its sprite renderers wherever
    // the mask's alpha fails its test, so masking a carved tile's pieces with a matching
    // mask clips them out.
    //
    // The mask module is type-resolved at runtime and the whole system falls back to plain
    // unmasked visuals if it's absent.
    internal static class CarveGfx
    {
        // 4×4 opaque white, 4 ppu: a 1×1-unit square sprite.
        private static Sprite square;
        internal static Sprite Square
        {
            get
            {
                // A destroyed sprite compares equal to null under Unity's object equality, so it
                // is rebuilt on the next access.
                if (square == null)
                {
                    Color32[] px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false)
                    {
                        name = "dalvovik-carve-square",
                    };
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    // HideAndDontSave keeps the texture out of the hierarchy, out of saved scenes
                    // and out of unused-asset unloading, so it lives until destroyed.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.SetPixels32(px);
                    // Drops the CPU-side pixel copy; the texture can't be read or edited
                    // afterwards.
                    tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    // Centered pivot, so the square sits centered on its transform; FullRect gives
                    // a plain quad mesh.
                    square = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f,
                                           0u, SpriteMeshType.FullRect);
                    square.name = "dalvovik-carve-square";
                    square.hideFlags = HideFlags.HideAndDontSave;
                }
                return square;
            }
        }

        // SpriteMask members, resolved once by name (the module is optional).
        private static Type maskType;
        private static bool looked;
        private static PropertyInfo pSprite, pCutoff, pCustom, pFrontLayer, pFrontOrder,
                                    pBackLayer, pBackOrder, pSortPoint;

        internal static bool MasksAvailable
        {
            get
            {
                // The lookup runs once; a failed result is cached too, so the warnings below
                // appear only once.
                if (!looked)
                {
                    looked = true;
                    try
                    {
                        // Tried by assembly-qualified name first; throwOnError false returns null
                        // instead of throwing.
                        maskType = Type.GetType("UnityEngine.SpriteMask, UnityEngine.SpriteMaskModule", throwOnError: false);
                        if (maskType == null)
                        {
                            // Fallback: scan loaded assemblies for the type.
                            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                            {
                                Type t = a.GetType("UnityEngine.SpriteMask", throwOnError: false);
                                if (t != null) { maskType = t; break; }
                            }
                        }
                        if (maskType != null)
                        {
                            pSprite = maskType.GetProperty("sprite");
                            pCutoff = maskType.GetProperty("alphaCutoff");
                            pCustom = maskType.GetProperty("isCustomRangeActive");
                            pFrontLayer = maskType.GetProperty("frontSortingLayerID");
                            pFrontOrder = maskType.GetProperty("frontSortingOrder");
                            pBackLayer = maskType.GetProperty("backSortingLayerID");
                            pBackOrder = maskType.GetProperty("backSortingOrder");
                            pSortPoint = maskType.GetProperty("spriteSortPoint");
                            // Only sprite is required; other missing properties stay null and Copy
                            // and Set skip them.
                            if (pSprite == null) maskType = null;   // unusable build: plain fallback
                        }
                    }
                    catch (Exception e)
                    {
                        maskType = null;
                        Debug.LogWarning($"[dalvovik-carve] SpriteMask lookup failed: {e.Message}");
                    }
                    if (maskType == null)
                        Debug.LogWarning("[dalvovik-carve] UnityEngine.SpriteMask not found; carved tiles get no " +
                                         "mask (ground fill may look flat).");
                }
                return maskType != null;
            }
        }

        /// <summary>Existing SpriteMask on a GameObject, or null.</summary>
        internal static Component GetMask(GameObject go)
        {
            if (!MasksAvailable) return null;
            return go.GetComponent(maskType);
        }

        /// <summary>All SpriteMasks on a GameObject and its descendants (empty if unavailable).</summary>
        internal static Component[] GetMasksInChildren(GameObject go)
        {
            if (!MasksAvailable) return new Component[0];
            return go.GetComponentsInChildren(maskType, includeInactive: true);
        }

        internal static Sprite MaskSprite(Component mask)
        {
            if (mask == null || pSprite == null) return null;
            return pSprite.GetValue(mask, null) as Sprite;
        }

        /// <summary>
        /// Clones a SpriteMask's settings (cutoff, custom-range sorting, front/back sorting
        /// layers and orders, sort point) onto a fresh SpriteMask on `dst`, aimed at `sprite`.
        /// With `mapRange`, a mask whose custom range is off gets a MapParticle 0..1 range.
        /// Returns the new component, or null.
        /// </summary>
        internal static Component CloneMask(Component src, GameObject dst, Sprite sprite, bool mapRange)
        {
            if (!MasksAvailable || src == null) return null;
            Component m = dst.AddComponent(maskType);
            // The sprite comes from the caller, not from the source mask.
            Set(pSprite, m, sprite);
            Copy(pCutoff, src, m);
            Copy(pCustom, src, m);
            Copy(pFrontLayer, src, m);
            Copy(pFrontOrder, src, m);
            Copy(pBackLayer, src, m);
            Copy(pBackOrder, src, m);
            Copy(pSortPoint, src, m);
            // Renderer sorting layer/order, copied when both components are renderers.
            if (src is Renderer rs && m is Renderer rd)
            {
                rd.sortingLayerID = rs.sortingLayerID;
                rd.sortingOrder = rs.sortingOrder;
            }
            // Custom range off: switch it on with MapParticle front 1 / back 0.
            object custom = pCustom != null ? pCustom.GetValue(m, null) : null;
            // A mask whose custom range is already on keeps the copied range.
            if (mapRange && custom is bool customOn && !customOn)
            {
                int mapParticle = SortingLayer.NameToID("MapParticle");
                Set(pCustom, m, true);
                Set(pFrontLayer, m, mapParticle);
                Set(pFrontOrder, m, 1);
                Set(pBackLayer, m, mapParticle);
                Set(pBackOrder, m, 0);
            }
            return m;
        }

        private static void Copy(PropertyInfo p, object from, object to)
        {
            if (p == null || !p.CanRead || !p.CanWrite) return;
            // Errors are swallowed so one failing property doesn't stop the rest; Set lets its
            // exceptions through.
            try { p.SetValue(to, p.GetValue(from, null), null); } catch { }
        }
        private static void Set(PropertyInfo p, object target, object value)
        {
            if (p != null && p.CanWrite) p.SetValue(target, value, null);
        }
    }
}
