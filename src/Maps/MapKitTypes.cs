using UnityEngine;

namespace JJKCards.Maps;

// One map piece: its kind, position, size, rotation and optional keyframe track.
internal sealed class MapKitPiece
{
    /// <summary>
    /// Kind is compared with MapKitKind; any other value becomes ground.
    /// </summary>
    public int Kind;
    public float X;
    public float Y;
    public float W;
    public float H;
    public float Rot;
    /// <summary>
    /// This is read only when Kind is BoxDestructible.
    /// </summary>
    public bool Damageable;
    public MapKitKey[] Keys;
}

// One key of a piece's track: pose, duration and curve.
internal sealed class MapKitKey
{ public float X, Y, W, H, Rot, Duration; public int Curve; }

/// <summary>
/// Id and Team go together into the spawn's SpawnIDProperty.
/// </summary>
internal sealed class MapKitSpawn
{ public int Id; public int Team; public float X; public float Y; }

// A rope between two anchor points.
internal sealed class MapKitRope
{ public float X1, Y1, X2, Y2; }

internal sealed class MapKitPad
{
    public int Piece;
    public float Speed;
    public float Rise;
    public string File;
    public float CapH;
}

// One extra decoration layer drawn on a map.
internal sealed class MapKitLayer
{
    public int Kind;
    public string File;
    public float X, Y, W, H, Rot;
    public Color Tint = Color.white;
    public int Piece = -1;
    public int Order;
    public int Motion;
    public float M1, M2, M3;
}

// A whole map: its identity, size, reference point and all pieces, ropes, spawns, layers and pads.
internal sealed class MapKitMap
{
    public string Key;
    public string Id;
    public string Name;
    /// <summary>
    /// When set, this map dresses the map with that id. It is never written as a .map, and FindArt
    /// matches it by this id.
    /// </summary>
    public string DressId;
    public int WidthPx;
    public int HeightPx;
    public int ViewportPx;
    /// <summary>
    /// When 0, the dress is applied without checking the map's object count.
    /// </summary>
    public int ObjectCount;
    public float RefX;
    public float RefY;
    public bool HideThemeParticles;
    /// <summary>
    /// The arrays default to empty because BuildCustomMap loops over them without null checks, so
    /// Build must not set them to null.
    /// </summary>
    public MapKitPiece[] Pieces = new MapKitPiece[0];
    public MapKitRope[] Ropes = new MapKitRope[0];
    public MapKitSpawn[] Spawns = new MapKitSpawn[0];
    public MapKitLayer[] Layers = new MapKitLayer[0];
    public int RefObject = -1;
    public MapKitPad[] Pads = new MapKitPad[0];
    public Color PadColor = new Color(0.878f, 0.635f, 0.271f, 1f);
}
