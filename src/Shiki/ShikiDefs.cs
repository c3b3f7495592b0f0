/*
 * Value records: a named anchor with a part index and X/Y, and a suffixed variant with a glow
 * color.
 */
using UnityEngine;

namespace JJKCards.Shiki
{
    internal struct ShikiAnchorDef
    {
        internal string Name;
        internal int Part;
        internal float X;
        internal float Y;
    }

    internal struct ShikiVariantDef
    {
        internal string Suffix;
        internal Color Glow;
    }
}
