// `map FILE`: loads a .map file as MapsExtended would: one piece per map object under a new Map, each marked with
// its map object id (a spatial piece carries a plain square sprite), and the custom map becomes the MapManager's
// current map (the plain floor goes).
using System.IO;
using MapsExt;
using MapsExt.MapObjects;
using Sirenix.Serialization;
using UnityEngine;

public static class MapLoader
{
    public static Map Load(string path)
    {
        var data = SerializationUtility.DeserializeValue<CustomMap>(File.ReadAllBytes(path), DataFormat.JSON);
        var map = new GameObject("Map").AddComponent<Map>();
        foreach (var o in data.MapObjects)
        {
            var go = Piece(o);
            if (go == null) continue;
            go.transform.SetParent(map.transform, true);
            go.AddComponent<MapObjectInstance>().MapObjectId = o.MapObjectId;
        }
        Host.SetMap(map);
        MapManager.instance.SetCurrentCustomMap(data);
        Host.Say($"map '{data.Name}' ({data.Id}): {data.MapObjects.Length} objects, {map.GetComponentsInChildren<MapSpawn>().Length} spawns");
        return map;
    }

    static GameObject Piece(MapObjectData o)
    {
        switch (o)
        {
            case SpawnData s:
                var sp = new GameObject("Spawn");
                sp.transform.position = s.Position.Value;
                var m = sp.AddComponent<MapSpawn>();
                m.Id = s.Id.Id; m.Team = s.Id.TeamId;
                return sp;
            case RopeData r:
                var rope = new GameObject("Rope");
                rope.transform.position = r.Position.StartPosition;
                rope.AddComponent<MapObjet_Rope>();
                new GameObject("End").transform.SetParent(rope.transform, false);
                rope.transform.GetChild(0).position = r.Position.EndPosition;
                return rope;
            case SpatialMapObjectData d:
                bool round = d is GroundCircleData || d is SawData || d is SawDynamicData || d is BallData;
                var go = new GameObject(d.GetType().Name.Replace("Data", ""));
                Pose(go.transform, d.Position.Value, d.Scale.Value, d.Rotation.Value);
                if (round) go.AddComponent<CircleCollider2D>().radius = 0.5f;
                else go.AddComponent<BoxCollider2D>().size = Vector2.one;
                go.AddComponent<SpriteRenderer>().sprite = Square();
                if (d is SawData || d is SawDynamicData) { go.AddComponent<Saw>(); go.AddComponent<DamageBox>(); }
                var keys = d.Animation?.Keyframes;
                if (keys != null && keys.Length > 1) go.AddComponent<MapObjectAnimation>().Keys = keys;
                return go;
        }
        return null;
    }

    // A plain square sprite, blank, one unit across, as the pieces' art (a piece's scale sizes it).
    internal static Sprite Square() => Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);

    internal static void Pose(Transform t, Vector2 pos, Vector2 scale, float rot)
    {
        t.position = pos;
        t.localScale = new Vector3(scale.x, scale.y, 1f);
        t.rotation = Quaternion.Euler(0f, 0f, rot);
    }
}

// A spawn point of a loaded map (its SpawnData id and team); `point` puts the players on them.
public class MapSpawn : MonoBehaviour
{
    public int Id, Team;
}

// A moving piece, as MapsExtended animates one: from each keyframe's pose to the next over that key's duration
// (eased by its curve), then back to the first and round again.
public class MapObjectAnimation : MonoBehaviour
{
    public AnimationKeyframe[] Keys;
    float t;

    void FixedUpdate()
    {
        float total = 0f;
        for (int i = 1; i < Keys.Length; i++) total += Keys[i].Duration;
        if (total <= 0f) return;
        t = (t + Time.fixedDeltaTime) % total;
        float at = t;
        int k = 1;
        while (k < Keys.Length - 1 && at >= Keys[k].Duration) at -= Keys[k++].Duration;
        float u = Mathf.Clamp01(at / Mathf.Max(1e-4f, Keys[k].Duration));
        u = Keys[k].CurveType switch
        {
            CurveType.EaseIn => u * u,
            CurveType.EaseOut => 1f - (1f - u) * (1f - u),
            CurveType.EaseInOut => u * u * (3f - 2f * u),
            _ => u
        };
        Pose(Keys[k - 1], out var p0, out var s0, out var r0);
        Pose(Keys[k], out var p1, out var s1, out var r1);
        MapLoader.Pose(transform, Vector2.Lerp(p0, p1, u), Vector2.Lerp(s0, s1, u), Mathf.Lerp(r0, r1, u));
    }

    static void Pose(AnimationKeyframe key, out Vector2 pos, out Vector2 scale, out float rot)
    {
        pos = Vector2.zero; scale = Vector2.one; rot = 0f;
        foreach (var v in key.Values)
            switch (v)
            {
                case MapsExt.Properties.PositionProperty p: pos = p.Value; break;
                case MapsExt.Properties.ScaleProperty s: scale = s.Value; break;
                case MapsExt.Properties.RotationProperty r: rot = r.Value; break;
            }
    }
}
