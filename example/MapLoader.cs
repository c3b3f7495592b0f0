// `map FILE`: loads a .map file as MapsExtended would (placeholder until the MapsExt stand-in's loader lands).
public static class MapLoader
{
    public static void Load(string path) => throw new System.NotImplementedException("map loading");
}
