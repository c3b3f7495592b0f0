/*
 * Describes the Scramble Crossing layout as one MapKitMap: header values, twelve pieces, an empty
 * rope list, four spawns, two pads and four layers, all filled in by Build and returned whole.
 * MapKitPads reads maps of this kind: it indexes Pieces by each pad's piece number, and it turns
 * pads off when the loaded map's object count differs from ObjectCount.
 */
using UnityEngine;

namespace JJKCards.Maps.Gen
{
    // Generated: Scramble Crossing.dalvovik version 3, "Scramble Crossing"
    // 16 objects, 4 layers, 0 ropes, 4 spawns, 2 pads
    [MapKitData]
    internal static class ScrambleCrossingMap
    {
        internal static MapKitMap Build()
        {
            // RefY repeats the -14.675 given to piece #0, the index RefObject holds, and
            // ViewportPx equals HeightPx. PadColor shows only when a pad has no texture;
            // MapKitPads.MakeCap then tints its plain white strip with it.
            var m = new MapKitMap
            {
                Key = "scramble_crossing", Id = "dalvovik.jjk.scramble_crossing.v3", Name = "Scramble Crossing",
                DressId = null,
                WidthPx = 1620, HeightPx = 911, ViewportPx = 911,
                ObjectCount = 16, RefObject = 0, RefX = 0f, RefY = -14.675f,
                HideThemeParticles = true, PadColor = MK.C(0x62B48EFFu),
            };
            
            // Order matters because pads refer to pieces by index, and MapKitPads skips with a
            // warning any pad whose index is not below both Pieces.Length and the map's object
            // count. Pieces #7 to #11 mirror #1 to #5 across x = 0, for example -19.25 and 19.25.
            // Only #6 carries a key list, and its x values run 0, 0, -4, -4, 4, 4, 0.
            m.Pieces = new MapKitPiece[]
            {
                MK.P(0, 0f, -14.675f, 60f, 4.35f, 0f, null, true), // #0 /Atlas
                MK.P(0, -19.25f, -10.25f, 3.5f, 4.5f, 0f, null, true), // #1 /Tower/Atlas
                MK.P(0, -25.5f, -8f, 9f, 9f, 0f, null, true), // #2 /Slab/Atlas
                MK.P(0, -16f, -3.9f, 3f, 0.8f, 0f, null, true), // #3 /Piers/Square
                MK.P(0, -6.6f, 0.6f, 5.2f, 0.8f, 0f, null, true), // #4 /Piers/Square (1)
                MK.P(0, -12f, -12.2f, 2.4f, 0.6f, 0f, null, true), // #5 /Peers/Square
                MK.P(0, 0f, -4.3f, 8f, 1.6f, 0f, new MapKitKey[] {
                    MK.K(0f, -4.3f, 8f, 1.6f, 0f, 1f, 0), MK.K(0f, -4.3f, 8f, 1.6f, 0f, 1f, 0), MK.K(-4f, -4.3f, 8f, 1.6f, 0f, 1.9f, 3),
                    MK.K(-4f, -4.3f, 8f, 1.6f, 0f, 1.4f, 0), MK.K(4f, -4.3f, 8f, 1.6f, 0f, 3.2f, 3), MK.K(4f, -4.3f, 8f, 1.6f, 0f, 1.4f, 0),
                    MK.K(0f, -4.3f, 8f, 1.6f, 0f, 1.9f, 3) }, true), // #6 /dalvovik-jjk-scramble-ground-7
                MK.P(0, 19.25f, -10.25f, 3.5f, 4.5f, 0f, null, true), // #7 /Tower/Atlas (1)
                MK.P(0, 25.5f, -8f, 9f, 9f, 0f, null, true), // #8 /Slab/Atlas (1)
                MK.P(0, 16f, -3.9f, 3f, 0.8f, 0f, null, true), // #9 /Piers/Square (2)
                MK.P(0, 6.6f, 0.6f, 5.2f, 0.8f, 0f, null, true), // #10 /Piers/Square (3)
                MK.P(0, 12f, -12.2f, 2.4f, 0.6f, 0f, null, true), // #11 /Peers/Square (1)
            };
            
            m.Ropes = new MapKitRope[] { };
            
            m.Spawns = new MapKitSpawn[]
            {
                MK.S(0, 0, -26f, -2.4f), // #0
                MK.S(1, 1, 26f, -2.4f), // #2
                MK.S(2, 0, -19.25f, -6.9f), // #4
                MK.S(3, 1, 19.25f, -6.9f), // #6
            };
            
            m.Pads = new MapKitPad[]
            {
                MK.Pad(5, 214.346f, 14f, "pad0", 0.5f), // piece 5
                MK.Pad(11, 214.346f, 14f, "pad0", 0.5f), // piece 11
            };
            
            // The first layer's 480 by 269.9259 keeps the map's 1620:911 ratio, since 480 × 911 /
            // 1620 ≈ 269.926. The skin0 layer repeats piece #6's position and size.
            m.Layers = new MapKitLayer[]
            {
                MK.L(0, null, 0f, 0f, 480f, 269.9259f, 0f, 0, 219025919u, -1, 0, 0f, 0f, 0f), // BG
                MK.L(1, "bg", 0f, 0f, 66f, 39.7407f, 0f, 0, 4294967295u, -1, 0, 0f, 0f, 0f), // BG/ (1)
                MK.L(3, "paint", 0f, -7.925f, 60.6f, 18.45f, 0f, 0, 0xFFFFFFFFu, -1, 0, 0f, 0f, 0f), // BG/ (3)
                MK.L(4, "skin0", 0f, -4.3f, 8f, 1.6f, 0f, 0, 0xFFFFFFFFu, 6, 0, 0f, 0f, 0f), // BG/ (4)
            };
            
            return m;
        }
    }
}
