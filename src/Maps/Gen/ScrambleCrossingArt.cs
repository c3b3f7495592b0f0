/*
 * Describes one fixed arena purely as data. Build fills a MapKitMap with its pixel size and
 * reference point, then with arrays of solid pieces, spawns and visual layers, all written as
 * literal arguments, and returns it. Nothing is computed, so moving a piece means editing its
 * numbers here and in any layer that repeats them.
 */
using UnityEngine;
using UnboundLib.Cards;
using HarmonyLib;
using JJKCards.Core;

namespace JJKCards.Maps.Gen
{
    [MapKitData]
    internal static class ScrambleCrossingArt
    {
        internal static MapKitMap Build()
        {
            // RefObject is 0, and RefX/RefY equal the position of Pieces[0], the 100.5-wide strip;
            // keep them in step if that piece moves.
            var map = new MapKitMap
            {
                Key = "scramble_crossing",
                Id = "dalvovik.jjk.scramble_crossing.v1",
                Name = "Scramble Crossing",
                DressId = "dalvovik.jjk.scramble.v2",
                WidthPx = 2700,
                HeightPx = 1520,
                ViewportPx = 1520,
                ObjectCount = 30,
                RefObject = 0,
                RefX = 0f,
                RefY = -26.6f,
                HideThemeParticles = true
            };
            // Most left/right pieces mirror across x = 0 (±12, ±28.8, ±26.25, ±23.5), but the
            // outer blocks differ (−34 vs 35, −44.25 vs 45.25), so the layout is not strictly
            // symmetric. The last four entries, at indices 20–23, are the only ones whose first
            // argument is 2.
            map.Pieces = new MapKitPiece[]
            {
                MK.P(0, 0f, -26.6f, 100.5f, 3.2f, block: true),
                MK.P(0, 0f, -17.25f, 50f, 3.5f, block: true),
                MK.P(0, -28.8f, -22.75f, 2.4f, 4.5f, block: true),
                MK.P(0, 28.8f, -22.75f, 2.4f, 4.5f, block: true),
                MK.P(0, -12f, -10.5f, 6f, 1f, block: true),
                MK.P(0, 12f, -10.5f, 6f, 1f, block: true),
                MK.P(0, -34f, -15.5f, 8f, 19f, block: true),
                MK.P(0, -44.25f, -11f, 12.5f, 28f, block: true),
                MK.P(0, -37.25f, -1.5f, 1.5f, 1f, block: true),
                MK.P(0, -29.25f, -11.5f, 1.5f, 1f, block: true),
                MK.P(0, -26.25f, -2f, 5.5f, 1f, block: true),
                MK.P(0, -23.5f, 3.5f, 5f, 1f, block: true),
                MK.P(0, 35f, -17f, 10f, 16f, block: true),
                MK.P(0, 36.5f, -4f, 7f, 1f, block: true),
                MK.P(0, 45.25f, -9f, 10.5f, 32f, block: true),
                MK.P(0, 39.25f, 0.5f, 1.5f, 1f, block: true),
                MK.P(0, 29.25f, -12f, 1.5f, 1f, block: true),
                MK.P(0, 26.25f, -2f, 5.5f, 1f, block: true),
                MK.P(0, 23.5f, 3.5f, 5f, 1f, block: true),
                MK.P(0, 0f, 8.9f, 40f, 1.2f, block: true),
                MK.P(2, -5f, -14.55f, 1.8f, 1.8f, block: true),
                MK.P(2, 6.5f, -14.55f, 1.8f, 1.8f, block: true),
                MK.P(2, -9f, -24.2f, 1.5f, 1.5f, block: true),
                MK.P(2, 0f, 10.3f, 1.5f, 1.5f, block: true)
            };
            // No ropes: an empty array, not null.
            map.Ropes = new MapKitRope[0];
            // The second argument alternates 0 and 1. The first and last pairs sit at mirrored x
            // (±19, ±12), but the middle pair does not (−34 vs 31.5).
            map.Spawns = new MapKitSpawn[]
            {
                MK.S(0, 0, -19f, -14.4f), MK.S(1, 1, 19f, -14.4f),
                MK.S(2, 0, -34f, -4.9f), MK.S(3, 1, 31.5f, -7.9f),
                MK.S(4, 0, -12f, 10.6f), MK.S(5, 1, 12f, 10.6f)
            };
            // The first layer is 800 × 450.3704, which is 800 × 1520 / 2700, the same aspect as
            // WidthPx by HeightPx. The eighth arguments of the first-argument-1 layers count from
            // 100 to 117 in list order. The six pumpkin copies step their last two arguments by
            // 0.13 and by 1. The four skin layers repeat the position and size of Pieces 20–23,
            // and their final argument is that index, so edit both arrays together. rain_b copies
            // rain_a except for its eighth argument and an added 1.57.
            map.Layers = new MapKitLayer[]
            {
                MK.L(0, null, 0f, 0f, 800f, 450.3704f, 0f, 0, 100928767U),
                MK.L(1, "bg", 0f, 0f, 106f, 62.2963f, 0f, 0, uint.MaxValue),
                MK.L(1, "veil_sheen", 0f, 18f, 104f, 14f, 0f, 100, 4294967244U, -1, 4, 0.45f, 7f),
                MK.L(1, "screen", -14.5f, 0.9f, 6.4f, 7.6f, 0f, 101, 4294967193U, -1, 4, 0.25f, 2.6f),
                MK.L(1, "neon0", -21.6f, -5f, 1.1f, 4.2f, 0f, 102, 4294967244U, -1, 4, 0.8f, 1.1f, 0f),
                MK.L(1, "neon1", 20.8f, -3f, 1.1f, 3.6f, 0f, 103, 4294967244U, -1, 4, 0.35f, 1.5f, 1.3f),
                MK.L(1, "neon2", 5.6f, -4.5f, 1.1f, 3.4f, 0f, 104, 4294967244U, -1, 4, 0.8f, 1.9f, 0.6f),
                MK.L(1, "neon3", -7.2f, -1.5f, 1.1f, 3f, 0f, 105, 4294967244U, -1, 4, 0.35f, 2.3f, 2.1f),
                MK.L(1, "bats_a", -8f, 17f, 40f, 6f, 0f, 106, 4294967270U, -1, 5, 0.9f, 40f),
                MK.L(1, "bats_b", 10f, 12.5f, 30f, 4f, 0f, 107, 4294967257U, -1, 5, -0.7f, 30f, 11f),
                MK.L(1, "crowd_street", 0f, -14.3f, 48f, 2.4f, 0f, 108, 4294967257U, -1, 2, 0.05f, 1.6f),
                MK.L(1, "crowd_tunnel", 0f, -23.8f, 44f, 2.4f, 0f, 109, 4294967231U, -1, 2, 0.04f, 2.2f),
                MK.L(1, "crowd_bridge", 0f, 10.7f, 34f, 2.4f, 0f, 110, 4294967244U, -1, 2, 0.05f, 1.9f),
                MK.L(1, "lanterns", 0f, 6.6f, 40f, 3.4f, 0f, 111, 4294967270U, -1, 4, 0.15f, 3f),
                MK.L(1, "pumpkin", -47f, 3.45f, 1.5f, 1.25f, 0f, 112, 4294967282U, -1, 4, 0.3f, 0.9f),
                MK.L(1, "pumpkin", -36.5f, -5.55f, 1.5f, 1.25f, 0f, 113, 4294967282U, -1, 4, 0.3f, 1.03f, 1f),
                MK.L(1, "pumpkin", -24.8f, 4.45f, 1.5f, 1.25f, 0f, 114, 4294967282U, -1, 4, 0.3f, 1.16f, 2f),
                MK.L(1, "pumpkin", 37.8f, -8.55f, 1.5f, 1.25f, 0f, 115, 4294967282U, -1, 4, 0.3f, 1.29f, 3f),
                MK.L(1, "pumpkin", 24f, 4.45f, 1.5f, 1.25f, 0f, 116, 4294967282U, -1, 4, 0.3f, 1.42f, 4f),
                MK.L(1, "pumpkin", 47f, 7.45f, 1.5f, 1.25f, 0f, 117, 4294967282U, -1, 4, 0.3f, 1.55f, 5f),
                MK.L(3, "paint", 0f, -9.35f, 101.6f, 38.3f, 0f, 0, uint.MaxValue),
                MK.L(4, "skin0", -5f, -14.55f, 1.8f, 1.8f, 0f, 0, uint.MaxValue, 20),
                MK.L(4, "skin0", 6.5f, -14.55f, 1.8f, 1.8f, 0f, 0, uint.MaxValue, 21),
                MK.L(4, "skin1", -9f, -24.2f, 1.5f, 1.5f, 0f, 0, uint.MaxValue, 22),
                MK.L(4, "skin1", 0f, 10.3f, 1.5f, 1.5f, 0f, 0, uint.MaxValue, 23),
                MK.L(5, "rain_a", 0f, 0f, 100f, 56f, 0f, 0, 4294967081U, -1, 4, 0.6f, 0.5f),
                MK.L(5, "rain_b", 0f, 0f, 100f, 56f, 0f, 1, 4294967081U, -1, 4, 0.6f, 0.5f, 1.57f)
            };
            return map;
        }
    }
}
