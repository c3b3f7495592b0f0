/*
 * Holds one figure design's data: parts, clips, anchors and palette variants, filled in by
 * subclasses through the protected helpers. Name lookups scan linearly and return -1 when nothing
 * matches. Prepare computes the back-to-front paint order once. TryGetSprites maps a palette
 * suffix to an atlas name, loads that atlas through ShikiDesigns.LoadAtlas, and slices it into one
 * sprite per part plus optional glows. Results are cached per atlas name, and a failed load is
 * cached too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Shiki
{
    /// <summary>
    /// Marks a figure design class. Only non-abstract ShikiDesign subclasses carrying this
    /// attribute are registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class ShikiDesignAttribute : Attribute { }

    /// <summary>
    /// Placement and atlas rectangles for one part. A GlowPpu of 0 means the part has no glow
    /// sprite, because TryGetSprites builds a glow only when GlowPpu is above 0.
    /// </summary>
    internal sealed class ShikiPartDef
    {
        internal string Name;
        internal int Parent;
        internal float PivotX, PivotY;
        internal int Z;                // back (negative) .. front (positive): stacking order
        internal Rect SpriteRect, GlowRect;
        internal Vector2 SpritePivot, GlowPivot;
        internal float Ppu, GlowPpu;
    }

    /// <summary>
    /// The Clip helper keeps Length at least 0.001 and Keys at least 2, and never leaves Tracks
    /// null.
    /// </summary>
    internal sealed class ShikiClipDef
    {
        internal string Name;
        internal float Length;         // seconds
        internal bool Loop;
        internal int Keys;
        internal int[] Tracks;
    }

    /// <summary>
    /// One figure design's data: parts, clips, anchors and palette variants.
    /// </summary>
    internal abstract class ShikiDesign
    {
        /// <summary>
        /// Count and Order are set only by Prepare, so they read 0 and null until it has run.
        /// </summary>
        internal int Count;
        internal int[] Order;              // part indices in back-to-front Z order, ties by index
        /// <summary>
        /// Prepare runs once, so parts added after its first call never enter Order.
        /// </summary>
        private bool prepared;

        /// <summary>
        /// Key is the registry key in ShikiDesigns, where the first design with a given key wins.
        /// It also appears in every sprite's name.
        /// </summary>
        internal string Key = "";
        internal string Atlas = "";
        internal Color GlowColor = Color.white;
        internal float GlowAlpha = 0.45f;
        internal ShikiVariantDef[] Variants = new ShikiVariantDef[0];
        internal ShikiPartDef[] Parts = new ShikiPartDef[0];
        internal ShikiClipDef[] Clips = new ShikiClipDef[0];
        internal float[] Keys = new float[0];
        internal ShikiAnchorDef[] Anchors = new ShikiAnchorDef[0];

        /// <summary>
        /// Shared empty array given to clips whose tracks argument is null.
        /// </summary>
        internal static readonly int[] NoTracks = new int[0];

        // ---------------------------------------------------------------- authoring helpers

        protected static ShikiPartDef Part(string name, int parent, float px, float py, int z,
                                           int rx, int ry, int rw, int rh,
                                           float spx, float spy, float ppu,
                                           int gx, int gy, int gw, int gh,
                                           float gpx, float gpy, float gppu) =>
            new ShikiPartDef
            {
                Name = name, Parent = parent, PivotX = px, PivotY = py, Z = z,
                SpriteRect = new Rect(rx, ry, rw, rh),
                SpritePivot = new Vector2(spx, spy), Ppu = ppu,
                GlowRect = new Rect(gx, gy, gw, gh),
                GlowPivot = new Vector2(gpx, gpy),
                GlowPpu = gw > 0 ? gppu : 0f,
            };

        /// <summary>
        /// The 0.001 floor on length matters because ShikiFigure.Advance divides the clip time by
        /// Length when it wraps a looping clip.
        /// </summary>
        protected static ShikiClipDef Clip(string name, float length, bool loop,
                                           int keys, int[] tracks) =>
            new ShikiClipDef
            {
                Name = name, Length = Mathf.Max(0.001f, length), Loop = loop,
                Keys = Mathf.Max(2, keys), Tracks = tracks ?? NoTracks,
            };

        protected static ShikiAnchorDef Anchor(string name, int part, float x, float y) =>
            new ShikiAnchorDef { Name = name, Part = part, X = x, Y = y };

        /// <summary>
        /// The suffix picks both the atlas name Atlas + "_" + suffix and the glow colour.
        /// </summary>
        protected static ShikiVariantDef Variant(string suffix, Color glow) =>
            new ShikiVariantDef { Suffix = suffix, Glow = glow };

        // -------------------------------------------------------------------------- lookups

        internal int IndexOf(string name)
        {
            // Returns the first part with this name. ShikiFigure.SetPartAlpha ignores the -1 it
            // gets for a missing part.
            for (int i = 0; i < Parts.Length; i++)
                if (Parts[i].Name == name) return i;
            return -1;
        }
        internal int ClipIndex(string name)
        {
            for (int i = 0; i < Clips.Length; i++)
                if (Clips[i].Name == name) return i;
            return -1;
        }
        internal int AnchorIndex(string name)
        {
            for (int i = 0; i < Anchors.Length; i++)
                if (Anchors[i].Name == name) return i;
            return -1;
        }
        /// <summary>
        /// Returns the first matching variant's glow. A null, empty or unknown suffix falls back to
        /// GlowColor.
        /// </summary>
        internal Color GlowFor(string suffix)
        {
            if (string.IsNullOrEmpty(suffix)) return GlowColor;
            foreach (ShikiVariantDef v in Variants)
                if (v.Suffix == suffix) return v.Glow;
            return GlowColor;
        }
        /// <summary>
        /// With Atlas "fox", suffix "red" gives "fox_red" only if a variant has that suffix.
        /// Otherwise, for example with "blue", the result is just "fox".
        /// </summary>
        internal string AtlasFor(string suffix) =>
            string.IsNullOrEmpty(suffix)
            || Array.FindIndex(Variants, v => v.Suffix == suffix) < 0
                ? Atlas
                : Atlas + "_" + suffix;

        /// <summary>Paint order: back (negative Z) first, ties by part index.</summary>
        internal void Prepare()
        {
            // The flag is set before sorting, so repeat calls return at once.
            if (prepared) return;
            prepared = true;
            Count = Parts.Length;
            Order = new int[Count];
            for (int i = 0; i < Count; i++) Order[i] = i;
            // Insertion sort: stable, and Count is tiny.
            for (int i = 1; i < Count; i++)
            {
                int cur = Order[i];
                int j = i - 1;
                // The strict > keeps parts with equal Z in index order. Z values [0, -1, 0] give
                // Order [1, 0, 2]: part 0 shifts right past part 1, while part 2 stops behind part
                // 0 because their Z values are equal.
                while (j >= 0 && Parts[Order[j]].Z > Parts[cur].Z)
                {
                    Order[j + 1] = Order[j];
                    j--;
                }
                Order[j + 1] = cur;
            }
        }

        // ----------------------------------------------------------------- sprite factory

        private sealed class SpriteSet
        {
            internal Sprite[] Parts;
            internal Sprite[] Glows;
        }
        /// <summary>
        /// Keyed by atlas name, so an unknown suffix shares the base entry. A null value marks a
        /// failed load so it is not retried.
        /// </summary>
        private readonly Dictionary<string, SpriteSet> sprites = new Dictionary<string, SpriteSet>();

        /// <summary>
        /// Builds (and caches) one Sprite per part + per glow from the embedded atlas of the
        /// requested palette (the base or a variant). Returns false when the atlas is missing
        /// or can't be decoded, and the caller falls back to its old sprite.
        /// </summary>
        internal bool TryGetSprites(string suffix, out Sprite[] parts, out Sprite[] glows)
        {
            parts = glows = null;
            string wanted = AtlasFor(suffix);
            if (sprites.TryGetValue(wanted, out SpriteSet cached))
            {
                if (cached == null) return false;
                parts = cached.Parts;
                glows = cached.Glows;
                return true;
            }
            // A design with no parts skips loading and is cached as a failure, like a missing
            // atlas.
            Texture2D tex = Parts.Length > 0 ? ShikiDesigns.LoadAtlas(wanted) : null;
            if (tex == null)
            {
                sprites[wanted] = null;
                return false;
            }
            // Called here because Count sizes the arrays, and it is 0 until Prepare runs.
            Prepare();
            var made = new SpriteSet
            {
                Parts = new Sprite[Count],
                Glows = new Sprite[Count],
            };
            for (int i = 0; i < Count; i++)
            {
                ShikiPartDef def = Parts[i];
                made.Parts[i] = Sprite.Create(tex, def.SpriteRect, def.SpritePivot,
                                              def.Ppu, 0u, SpriteMeshType.FullRect);
                made.Parts[i].name = "JJK_" + Key + "_" + def.Name;
                // When no glow sprite is built, that slot stays null, and ShikiFigure then creates
                // no glow renderer for the part.
                if (def.GlowPpu > 0f)
                {
                    made.Glows[i] = Sprite.Create(tex, def.GlowRect, def.GlowPivot,
                                                  def.GlowPpu, 0u, SpriteMeshType.FullRect);
                    made.Glows[i].name = "JJK_" + Key + "_" + def.Name + "_glow";
                }
            }
            sprites[wanted] = made;
            parts = made.Parts;
            glows = made.Glows;
            return true;
        }
    }
}
