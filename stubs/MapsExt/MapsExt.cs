// Stand-in for MapsExtended: custom map data, animation keyframes and the current custom map of the MapManager.
using System.Runtime.CompilerServices;
using MapsExt.MapObjects;
using MapsExt.Properties;
using UnityEngine;

namespace MapsExt
{
    public class CustomMap
    {
        public CustomMap(string id, string name, string version, CustomMapSettings settings, MapObjectData[] mapObjects)
        {
            Id = id; Name = name; Version = version; Settings = settings; MapObjects = mapObjects ?? new MapObjectData[0];
        }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public CustomMapSettings Settings { get; private set; }
        public MapObjectData[] MapObjects { get; private set; }
    }

    public class CustomMapSettings
    {
        public CustomMapSettings(Vector2 mapSize, int viewportHeight) { MapSize = mapSize; ViewportHeight = viewportHeight; }
        public Vector2 MapSize { get; private set; }
        public int ViewportHeight { get; private set; }
    }

    public enum CurveType { Linear, EaseIn, EaseOut, EaseInOut }

    /// <summary>One pose of a moving map object and how long the move to it takes.</summary>
    public class AnimationKeyframe
    {
        public AnimationKeyframe(params ILinearProperty[] values) { Values = values ?? new ILinearProperty[0]; }
        public ILinearProperty[] Values { get; private set; }
        public float Duration { get; set; } = 1f;
        public CurveType CurveType { get; set; }
    }

    public static class MapManagerExtensions
    {
        static readonly ConditionalWeakTable<MapManager, CustomMap> current = new ConditionalWeakTable<MapManager, CustomMap>();

        /// <summary>The custom map the manager has loaded, or null for a map of the game's own.</summary>
        public static CustomMap GetCurrentCustomMap(this MapManager mgr) =>
            mgr != null && current.TryGetValue(mgr, out var map) ? map : null;

        /// <summary>The loader's side: the custom map now loaded (null when a map of the game's own is).</summary>
        public static void SetCurrentCustomMap(this MapManager mgr, CustomMap map)
        {
            if (map == null) current.Remove(mgr); else current.AddOrUpdate(mgr, map);
        }
    }
}
