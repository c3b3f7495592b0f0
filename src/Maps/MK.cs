/*
 * Factory methods that fill the map data classes field by field, so that a map definition can be
 * written as a list of short calls. Each call returns a new object. P, K, S, R and Pad copy their
 * arguments as given, and L turns its packed colour into a Color through C.
 */
using UnityEngine;

namespace JJKCards.Maps;

// Short factory helpers for map data: pieces, keys, spawns, ropes, pads, colours and layers.
internal static class MK
{
    /// <summary>
    /// When keys is omitted it stays null. The bridge builds a keyframe track only from two or more
    /// keys, and it reads damageable only for destructible boxes.
    /// </summary>
    internal static MapKitPiece P(int kind, float x, float y, float w, float h, float rot,
        MapKitKey[] keys = null, bool damageable = true)
        => new MapKitPiece { Kind = kind, X = x, Y = y, W = w, H = h, Rot = rot, Keys = keys, Damageable = damageable };

    internal static MapKitKey K(float x, float y, float w, float h, float rot, float duration, int curve)
        => new MapKitKey { X = x, Y = y, W = w, H = h, Rot = rot, Duration = duration, Curve = curve };

    internal static MapKitSpawn S(int id, int team, float x, float y)
        => new MapKitSpawn { Id = id, Team = team, X = x, Y = y };

    internal static MapKitRope R(float x1, float y1, float x2, float y2)
        => new MapKitRope { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };

    internal static MapKitPad Pad(int piece, float speed, float rise, string file = null, float capH = 0f)
        => new MapKitPad { Piece = piece, Speed = speed, Rise = rise, File = file, CapH = capH };

    // Colours are packed RGBA hex: 0x9F8B6CFF.
    internal static Color C(uint rgba) => new Color(
        ((rgba >> 24) & 0xFF) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);

    /// <summary>
    /// For example, rgba 0xFF000080 gives a Tint of (1, 0, 0, 128/255 ≈ 0.5). The default
    /// 0xFFFFFFFF is opaque white.
    /// </summary>
    internal static MapKitLayer L(int kind, string file, float x, float y, float w, float h, float rot,
        int order, uint rgba = 0xFFFFFFFF, int piece = -1, int motion = 0, float m1 = 0f, float m2 = 0f, float m3 = 0f)
        => new MapKitLayer { Kind = kind, File = file, X = x, Y = y, W = w, H = h, Rot = rot, Order = order,
            Tint = C(rgba), Piece = piece, Motion = motion, M1 = m1, M2 = m2, M3 = m3 };
}
