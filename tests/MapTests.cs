// Maps (B15, B16): MapKit's .map files, the older Scramble Crossing, loading a map, jump pads and map art.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using JJKCards.Maps;
using MapsExt;
using MapsExt.MapObjects;
using Sirenix.Serialization;
using UnityEngine;
using Xunit;

public class MapTests : MatchTest
{
    /// <summary>
    /// Relative to the working directory; every map file below is read from and written to this
    /// folder.
    /// </summary>
    const string Dir = "BepInEx/plugins/dalvovik-JJKCards";
    static string File_(string name) => Path.Combine(Dir, name);
    /// <summary>
    /// Map files hold a CustomMap serialized as JSON by the Sirenix serializer, so reading one
    /// checks its whole content.
    /// </summary>
    static CustomMap Read(string name) => SerializationUtility.DeserializeValue<CustomMap>(File.ReadAllBytes(File_(name)), DataFormat.JSON);
    static void Start() => MapKit.Init(Host.Plugin, Host.Plugin.Config, MapKit.Log, "JJKCards");   // as Plugin.Awake calls it

    [Fact]
    public void MapKitWritesBothMapsWithTheirData()
    {
        var v3 = Read("scramble_crossing.map");
        // Id, name and object count are compared as one tuple, so a mismatch reports all three.
        Assert.Equal(("dalvovik.jjk.scramble_crossing.v3", "Scramble Crossing", 16), (v3.Id, v3.Name, v3.MapObjects.Length));
        Assert.Equal(4, v3.MapObjects.OfType<SpawnData>().Count());
        var sky = Read("shinjuku_showdown.map");
        Assert.Equal(("dalvovik.jjk.shinjuku_showdown.v2", "Severed Skyline", 14), (sky.Id, sky.Name, sky.MapObjects.Length));
        // An object counts as moving when its animation has more than one keyframe: two such
        // objects are expected, and the first has 5.
        var moving = sky.MapObjects.OfType<SpatialMapObjectData>().Where(o => o.Animation.Keyframes.Length > 1).ToList();
        Assert.Equal(2, moving.Count);
        Assert.Equal(5, moving[0].Animation.Keyframes.Length);
        Assert.Equal(new Vector2(1620, 911), sky.Settings.MapSize);
    }

    [Fact]
    public void WriteMapWritesTheOlderScrambleCrossingUnderItsOwnNameAndItLoads()
    {
        // Deleting the file first means the file read back can only have come from this WriteMap
        // call.
        File.Delete(File_("scramble_crossing_v2.map"));
        AccessTools.Method(typeof(JJKCards.Plugin), "WriteMap").Invoke(Host.Plugin, null);
        var v2 = Read("scramble_crossing_v2.map");
        Assert.Equal("dalvovik.jjk.scramble.v2", v2.Id);
        // Expects 20 ground pieces, 4 boxes and 6 spawns.
        Assert.Equal((20, 4, 6), (v2.MapObjects.OfType<GroundData>().Count(), v2.MapObjects.OfType<BoxData>().Count(), v2.MapObjects.OfType<SpawnData>().Count()));
        Assert.Equal(new Vector2(2700, 1520), v2.Settings.MapSize);
        Assert.Equal("dalvovik.jjk.scramble_crossing.v3", Read("scramble_crossing.map").Id);   // MapKit's v3 file is not overwritten

        // Loads the written file as the map, starts a point and waits one second so P1 can land.
        Do("map " + File_("scramble_crossing_v2.map"), "point", "wait 1");
        Assert.Equal(-19f, Pos(P1).x, 2);
        Assert.Equal(-15f, Pos(P1).y, 1);   // standing on the deck (top at -15.5)
        Assert.True(P1.data.isGrounded);
    }

    [Fact]
    public void RestartKeepsUnchangedFilesRewritesChangedOnesAndSkipsClashingMaps()
    {
        // v3 gets a timestamp far in the past and the sky file is overwritten with "{}". After
        // Start, an unchanged timestamp shows v3 was left alone, and the restored bytes show the
        // changed file was written again.
        string v3 = File_("scramble_crossing.map"), sky = File_("shinjuku_showdown.map");
        var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var skyBytes = File.ReadAllBytes(sky);
        File.SetLastWriteTimeUtc(v3, old);
        File.WriteAllText(sky, "{}");
        Start();
        Assert.Equal(old, File.GetLastWriteTimeUtc(v3));
        Assert.Equal(skyBytes, File.ReadAllBytes(sky));
        Assert.Equal(2, MapKit.Maps.Count);   // found again: same keys and ids, so skipped

        try
        {
            // With maps switched off, deleted files stay deleted. The finally switches maps back
            // on and starts MapKit again, so the files exist for later tests, as the last assert
            // checks.
            MapKit.MapsEnabled.Value = false;
            File.Delete(v3); File.Delete(sky);
            Start();
            Assert.False(File.Exists(v3) || File.Exists(sky));
        }
        finally { MapKit.MapsEnabled.Value = true; Start(); }
        Assert.True(File.Exists(v3));
    }

    [Fact]
    public void PadOnAScrambleCrossingThrowsThePlayerUpAndLendsAJump()
    {
        Do("map " + File_("scramble_crossing.map"), "point");
        Assert.Equal(-26f, Pos(P1).x, 2);   // the map's spawn 0
        // Loading this map must create exactly one pad component.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<MapKitPads>());
        // P1 is set down at (-12, -11). After 0.3 s it must be moving up faster than 150 with no
        // jumps left.
        Do("at 1 -12 -11", "wait 0.3");
        Assert.True(Host.Vel(P1).y > 150f, "launched at " + Host.Vel(P1).y);
        Assert.Equal(0, P1.data.currentJumps);
        // After another 1.2 s the jumps are back and P1 is above y 20.
        Do("wait 1.2");
        Assert.Equal(P1.data.jumps, P1.data.currentJumps);   // given back
        Assert.True(Pos(P1).y > 20f);
    }

    [Fact]
    public void PadsLaunchOnlyFromTheirTopAndOnlyOnTheMapTheyWereMadeFor()
    {
        // P1 is placed at (-14.5, -12), beside the pad rather than on it.
        Do("map " + File_("scramble_crossing.map"), "point", "at 1 -14.5 -12", "wait 0.5");
        Assert.True(P1.data.isGrounded);
        Assert.True(Math.Abs(Host.Vel(P1).y) < 1f);   // on the floor beside the pad

        // the same map id with one object less: the pads are off
        var map = Read("scramble_crossing.map");
        // Keeps the first 15 of the map's 16 objects and writes the result to fewer.map in the
        // working directory. The spot that launched P1 on the full map then gives no upward speed.
        var fewer = new CustomMap(map.Id, map.Name, map.Version, map.Settings, map.MapObjects.Take(15).ToArray());
        File.WriteAllBytes("fewer.map", SerializationUtility.SerializeValue(fewer, DataFormat.JSON));
        Do("map fewer.map", "wait 0.2", "at 1 -12 -11", "wait 0.5");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MapKitPads>());
        Assert.True(Host.Vel(P1).y < 1f);
    }

    [Fact]
    public void ArtDriverDressesTheMapWithTheLayersThatExist()
    {
        Do("map " + File_("scramble_crossing.map"), "wait 0.2");
        // Single fails if loading the map made no art object or more than one.
        var art = UnityEngine.Object.FindObjectsOfType<MapKitArt>().Single();
        // The art object's name joins the map key with "+paint".
        Assert.Equal("dalvovik-mapart-scramble_crossing+paint", art.name);
        // the base colour layer is built; bg, paint and skin have no art file and are skipped
        Assert.Equal(new[] { "dalvovik-art-base" }, art.GetComponentsInChildren<SpriteRenderer>().Select(r => r.name).ToArray());

        // The older map gets no art object.
        Do("map " + File_("scramble_crossing_v2.map"), "wait 0.2");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MapKitArt>());

        // a mirrored skin (negative width) with no art file takes the plain sprite and spans its 8-wide piece
        var skin = MapKit.Maps.Single(m => m.Key == "scramble_crossing").Layers.Single(l => l.Kind == 4);
        (string file, float w) = (skin.File, skin.W);
        (skin.File, skin.W) = (null, -w);
        try { Do("map " + File_("scramble_crossing.map"), "wait 0.2"); }
        finally { (skin.File, skin.W) = (file, w); }
        // Picks the one renderer whose x scale is negative, which is the mirrored layer.
        var r = UnityEngine.Object.FindObjectsOfType<MapKitArt>().Single().GetComponentsInChildren<SpriteRenderer>()
            .Single(s => s.transform.localScale.x < 0f);
        // Scale times sprite width gives the span in world units. A sprite 1 unit wide would need
        // a scale of -8.
        Assert.Equal(-8f, r.transform.localScale.x * r.sprite.bounds.size.x, 2);
    }
}
