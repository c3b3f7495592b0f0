// Stand-in for MapsExtended (map objects): the data of each kind of map piece and the marker on a built piece.
using MapsExt.Properties;
using UnityEngine;

namespace MapsExt.MapObjects
{
    public abstract class MapObjectData
    {
        public string MapObjectId { get; set; }
    }

    /// <summary>A piece with a place, a size (world units), a rotation (degrees) and an optional animation.</summary>
    public abstract class SpatialMapObjectData : MapObjectData
    {
        public PositionProperty Position { get; set; } = new PositionProperty(0f, 0f);
        public ScaleProperty Scale { get; set; } = new ScaleProperty(1f, 1f);
        public RotationProperty Rotation { get; set; } = new RotationProperty(0f);
        public AnimationProperty Animation { get; set; } = new AnimationProperty();
    }

    public class GroundData : SpatialMapObjectData { }
    public class GroundCircleData : SpatialMapObjectData { }
    public class BoxData : SpatialMapObjectData { }
    public class BoxDestructibleData : SpatialMapObjectData
    {
        public DamageableProperty DamageableByEnvironment { get; set; } = new DamageableProperty(false);
    }
    public class BallData : SpatialMapObjectData { }
    public class SawData : SpatialMapObjectData { }
    public class SawDynamicData : SpatialMapObjectData { }

    public class RopeData : MapObjectData
    {
        public RopePositionProperty Position { get; set; } = new RopePositionProperty(Vector2.zero, Vector2.up);
    }

    public class SpawnData : MapObjectData
    {
        public SpawnIDProperty Id { get; set; } = new SpawnIDProperty(0, 0);
        public PositionProperty Position { get; set; } = new PositionProperty(0f, 0f);
    }

    /// <summary>Marks a built map piece with the id of the data it was built from.</summary>
    public class MapObjectInstance : MonoBehaviour
    {
        public string MapObjectId { get; set; }
    }
}
