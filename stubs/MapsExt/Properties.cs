// Stand-in for MapsExtended (properties): the values a map object carries.
using UnityEngine;

namespace MapsExt.Properties
{
    /// <summary>A property that can be a keyframe of an animation.</summary>
    public interface ILinearProperty { }

    public abstract class ValueProperty<T>
    {
        protected ValueProperty(T value) { Value = value; }
        public T Value { get; set; }
    }

    public class PositionProperty : ValueProperty<Vector2>, ILinearProperty
    {
        public PositionProperty(float x, float y) : base(new Vector2(x, y)) { }
    }

    public class ScaleProperty : ValueProperty<Vector2>, ILinearProperty
    {
        public ScaleProperty(float x, float y) : base(new Vector2(x, y)) { }
    }

    public class RotationProperty : ValueProperty<float>, ILinearProperty
    {
        public RotationProperty(float angle) : base(angle) { }
    }

    public class DamageableProperty : ValueProperty<bool>
    {
        public DamageableProperty(bool value) : base(value) { }
    }

    public class RopePositionProperty
    {
        public RopePositionProperty(Vector2 startPosition, Vector2 endPosition) { StartPosition = startPosition; EndPosition = endPosition; }
        public Vector2 StartPosition { get; set; }
        public Vector2 EndPosition { get; set; }
    }

    public class SpawnIDProperty
    {
        public SpawnIDProperty(int id, int teamId) { Id = id; TeamId = teamId; }
        public int Id { get; set; }
        public int TeamId { get; set; }
    }

    /// <summary>The poses a piece moves through, in order; the first is where it starts.</summary>
    public class AnimationProperty
    {
        public AnimationProperty(params MapsExt.AnimationKeyframe[] keyframes) { Keyframes = keyframes ?? new MapsExt.AnimationKeyframe[0]; }
        public MapsExt.AnimationKeyframe[] Keyframes { get; set; }
    }
}
