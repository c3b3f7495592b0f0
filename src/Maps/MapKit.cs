/*
 * Collects this mod's map definitions from classes marked with MapKitDataAttribute, writes them
 * out for MapsExtended, and later dresses the maps when they are loaded. Init binds the config,
 * sets the resource prefix that thumbnails and textures depend on, and runs discovery. When
 * MapsExtended is installed and maps are enabled, Init also serializes each own map to a JSON .map
 * file through a temporary camera and copies the thumbnails. Start must come after Init: it adds a
 * persistent object carrying the art driver and the pad driver, each only when needed. The art
 * driver watches the current map, finds art by the live custom map id, builds it in that map's
 * scene and toggles theme particles, while textures are shared per key by reference count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JJKCards.Maps
{
    /// <summary>
    /// This mod's maps for MapsExtended: found by their data classes, written out as .map files at
    /// startup, and painted with their art when the game loads them.
    /// </summary>
    internal static class MapKit
    {
        /// <summary>
        /// Checked against the BepInEx chainloader's plugin table to tell whether MapsExtended is
        /// installed.
        /// </summary>
        internal const string MapsExtendedGuid = "io.olavim.rounds.mapsextended";

        /// <summary>
        /// Both entries stay null until Init binds them, which is why Start checks ArtEnabled for
        /// null before reading it.
        /// </summary>
        internal static ConfigEntry<bool> ArtEnabled;
        internal static ConfigEntry<bool> MapsEnabled;

        internal static ManualLogSource Log;
        internal static string ModName = "?";
        /// <summary>
        /// Stays empty until Init runs. Thumbnail and texture resource names are built from it, so
        /// lookups made before Init use the wrong names.
        /// </summary>
        internal static string ResourcePrefix = "";
        /// <summary>
        /// Filled once by Discover and kept sorted by Key in ordinal order. No two entries share a
        /// Key, or share a DressId ?? Id value.
        /// </summary>
        internal static readonly List<MapKitMap> Maps = new List<MapKitMap>();
        /// <summary>
        /// Guards Start so that the driver object is created at most once.
        /// </summary>
        private static bool started;

        /// <summary>
        /// Re-evaluated on every access against the chainloader's loaded plugins.
        /// </summary>
        internal static bool MapsExtendedInstalled =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MapsExtendedGuid);

        // ───────────────────────────── setup (at the mod's Awake) ─────────────────────────────

        internal static void Init(BaseUnityPlugin plugin, ConfigFile config, ManualLogSource log, string modName)
        {
            Log = log;
            ModName = modName;
            ArtEnabled = config.Bind("MAPS", "Map art", true,
                "Paint backgrounds, ground textures, moving-part skins and decor on this mod's maps (visual only, nothing is synced).");
            MapsEnabled = config.Bind("MAPS", "Maps", true,
                "Write this mod's maps for MapsExtended at startup (needs MapsExtended).");

            // Art files are embedded as <mod namespace>.MapArt.<KEY>.<piece>.png.
            var ns = typeof(MapKit).Namespace ?? modName;
            // Example: the namespace JJKCards.Maps ends in ".Maps", so its last 5 characters are
            // cut and the prefix becomes "JJKCards.MapArt.". Any other namespace is used whole.
            ResourcePrefix = (ns.EndsWith(".Maps") ? ns.Substring(0, ns.Length - 5) : ns) + ".MapArt.";

            // Discovery runs even without MapsExtended, so FindArt and FindPads still have data.
            // Writing files is the only step that depends on the check below.
            Discover();

            if (!MapsExtendedInstalled || !MapsEnabled.Value) return;
            // Each stage has its own try, so a failure while writing .map files still lets the
            // thumbnails be written.
            try { WriteMapFiles(plugin); }
            catch (Exception ex) { Log?.LogWarning($"[MAPS] couldn't write the maps for {ModName}: {ex}"); }
            // Thumbnails cover dress maps too, because Write uses DressId ?? Id rather than
            // skipping dress maps.
            try { MapKitThumbs.Write(Maps); }
            catch (Exception ex) { Log?.LogWarning($"[MAPS] couldn't write the map menu thumbnails for {ModName}: {ex}"); }
        }

        /// <summary>After the mod is Loaded: start the dresser and the prop driver if this mod has any.</summary>
        internal static void Start()
        {
            if (started || !MapsExtendedInstalled) return;
            started = true;
            // art becomes true if any map has layers. pads becomes true only for own maps (no
            // DressId) that define pads.
            bool art = false, pads = false;
            foreach (var m in Maps)
            {
                art |= m.Layers != null && m.Layers.Length > 0;
                pads |= m.DressId == null && m.Pads != null && m.Pads.Length > 0;
            }
            // Art also needs the config switch. Pads do not depend on any config entry here.
            bool artOn = art && ArtEnabled != null && ArtEnabled.Value;
            if (!artOn && !pads) return;

            var go = new GameObject("dalvovik-mapkit-" + ModName);
            // Keeps the drivers alive across scene loads, so they see every map change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            if (artOn) go.AddComponent<MapKitArtDriver>();
            if (pads) go.AddComponent<MapKitPadDriver>();
        }

        /// <summary>The art map matching the loaded custom map's id.</summary>
        internal static MapKitMap FindArt(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var m in Maps)
                if (m.Layers != null && m.Layers.Length > 0 && (m.DressId != null ? m.DressId == id : m.Id == id)) return m;
            return null;
        }

        /// <summary>
        /// Only own maps with at least one pad. Dress maps never supply pads.
        /// </summary>
        internal static MapKitMap FindPads(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var m in Maps)
                if (m.DressId == null && m.Id == id && m.Pads != null && m.Pads.Length > 0) return m;
            return null;
        }

        private static void Discover()
        {
            Type[] types;
            try { types = typeof(MapKit).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var t in types)
            {
                // Only attributes declared on the class itself count (inherit false).
                if (t == null || !t.IsDefined(typeof(MapKitDataAttribute), false)) continue;
                try
                {
                    // Build must be a static method with no parameters that returns a MapKitMap. A
                    // non-static Build gives null here. An overloaded Build or one that needs
                    // arguments throws and is caught below. A different return type becomes null
                    // through the as cast.
                    var map = t.GetMethod("Build", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null) as MapKitMap;
                    // A map without a Key is rejected, since the Key names its .map file and its
                    // resources.
                    if (map != null && !string.IsNullOrEmpty(map.Key))
                    {
                        // several maps of one mod must not share a key or a map id, or they
                        // overwrite each other's .map file
                        if (Maps.Exists(o => o.Key == map.Key || (o.DressId ?? o.Id) == (map.DressId ?? map.Id)))
                            Log?.LogWarning($"[MAPS] {t.Name}: key '{map.Key}' or id '{map.DressId ?? map.Id}' is already used by another map; skipped");
                        else
                            Maps.Add(map);
                    }
                    else Log?.LogWarning($"[MAPS] {t.Name} has no usable Build()");
                }
                catch (Exception e) { Log?.LogWarning($"[MAPS] couldn't read map data {t.Name}: {e}"); }
            }
            // CompareOrdinal, not CompareTo - the latter is culture-aware
            Maps.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }

        /// <summary>
        /// Serialize each map to [KEY].map in this mod's plugin folder (or plugins/dalvovik-[Name] when
        /// that folder can't be told apart). An existing file is only replaced when its bytes differ.
        /// </summary>
        private static void WriteMapFiles(BaseUnityPlugin plugin)
        {
            int wanted = 0, written = 0;
            // The plugin DLL's folder is used unless its name has no dash. For example, a DLL
            // lying directly in "plugins" falls back to plugins/<prefix>-ModName.
            var dir = Path.GetDirectoryName(plugin.Info.Location) ?? Paths.PluginPath;
            if (!Path.GetFileName(dir).Contains("-"))
            {
                dir = Path.Combine(Paths.PluginPath, "dalvovik-" + ModName);
            }
            foreach (var m in Maps)
            {
                if (m.DressId != null) continue; // a dress for another mod's map - not part of this map pack
                wanted++;
                try
                {
                    // Serialization errors are caught per map, so one bad map does not stop the
                    // others.
                    var bytes = MapKitBridge.Serialize(m);
                    if (bytes == null || bytes.Length == 0) throw new InvalidOperationException("serialized to nothing");
                    // The folder is created only once a map has serialized to some bytes.
                    Directory.CreateDirectory(dir);
                    // Example: Key "Shrine" is written as "Shrine.map" in dir.
                    var path = Path.Combine(dir, m.Key + ".map");
                    // compare before writing: the file must be re-written at most on a real change
                    if (File.Exists(path) && SameBytes(File.ReadAllBytes(path), bytes)) continue;
                    File.WriteAllBytes(path, bytes);
                    written++;
                }
                catch (Exception e) { Log?.LogWarning($"[MAPS] couldn't write map '{m.Name}' ({m.Key}): {e}"); }
            }
            // Nothing is logged when the mod has only dress maps.
            if (wanted > 0)
                Log?.LogInfo($"[MAPS] wrote {written} of {wanted} maps for {ModName} ({dir}; unchanged files are kept)");
        }

        /// <summary>
        /// Byte-by-byte equality. A null on either side, including both null, gives false. Two
        /// empty arrays give true.
        /// </summary>
        internal static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// The map's picture on the maps page: each map's embedded <see cref="ArtFile"/> image is placed
    /// in MapsExtended's LevelImages folder when its bytes differ, named by the visual name of the map.
    /// </summary>
    internal static class MapKitThumbs
    {
        /// <summary>
        /// The resource read is &lt;ResourcePrefix&gt;&lt;Key&gt;.thumb.png.
        /// </summary>
        internal const string ArtFile = "thumb";
        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// </summary>
        internal const string Folder = "./LevelImages";
        /// <summary>
        /// Put in front of the map id before computing the visual name, forming the level key that
        /// the file is named after.
        /// </summary>
        internal const string LevelKeyPrefix = "MapsExtended:";

        /// <summary>
        /// Counts every map that has a DressId or Id, dress maps included. Keys with no embedded
        /// image are gathered and reported in one warning.
        /// </summary>
        internal static void Write(List<MapKitMap> maps)
        {
            int wanted = 0, written = 0;
            var missingImage = new List<string>();
            foreach (var m in maps)
            {
                var id = m.DressId ?? m.Id;
                if (string.IsNullOrEmpty(id)) continue;
                wanted++;
                var bytes = Embedded(m.Key);
                if (bytes == null) { missingImage.Add(m.Key); continue; }
                try
                {
                    var path = PathFor(id);
                    // compare before writing: the file must be re-written at most on a real change
                    var fi = new FileInfo(path);
                    // The length is checked first, so a file of a different size is replaced
                    // without being read.
                    if (fi.Exists && fi.Length == bytes.Length && MapKit.SameBytes(File.ReadAllBytes(path), bytes)) continue;
                    Directory.CreateDirectory(Folder);
                    File.WriteAllBytes(path, bytes);
                    written++;
                }
                catch (Exception e) { MapKit.Log?.LogWarning($"[MAPS] couldn't write the menu thumbnail of '{m.Name}' ({m.Key}): {e.Message}"); }
            }
            if (missingImage.Count > 0)
                MapKit.Log?.LogWarning($"[MAPS] no menu thumbnail embedded for {string.Join(", ", missingImage.ToArray())}");
            if (wanted > 0)
                MapKit.Log?.LogInfo($"[MAPS] menu thumbnails: wrote {written} of {wanted} for {MapKit.ModName} ({Path.GetFullPath(Folder)}; unchanged files are kept)");
        }

        /// <summary>
        /// Example: id "abc" gives the level key "MapsExtended:abc". The local form of that is
        /// "MapsExtended_abc", so the path becomes ./LevelImages/MapsExtended_abc.png.
        /// </summary>
        internal static string PathFor(string id) => Path.Combine(Folder, VisualName(LevelKeyPrefix + id) + ".png");

        private static byte[] Embedded(string key)
        {
            // The using disposes the resource stream. GetManifestResourceStream returns null when
            // no resource has that name.
            using (var s = typeof(MapKitThumbs).Assembly.GetManifestResourceStream(MapKit.ResourcePrefix + key + "." + ArtFile + ".png"))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // UnboundLib's visual name for the level key; if that can't be called, the same name
        // worked out locally.
        private static string VisualName(string levelKey)
        {
            // Any exception falls back to the local computation. That includes a failure to load
            // UnboundLib while its method is being compiled, which is raised here at the call.
            try { return UnboundVisualName(levelKey); } catch (Exception) { return LocalVisualName(levelKey); }
        }

        /// <summary>
        /// NoInlining keeps the UnboundLib reference in its own method, so compiling it happens on
        /// the call inside VisualName's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string UnboundVisualName(string levelKey) =>
            UnboundLib.Utils.LevelManager.GetVisualName(levelKey);

        /// <summary>
        /// Spaces, "Assets" and ".unity" are removed, and then the greedy regex deletes everything
        /// from the first slash to the last. Example: "a/b/c" becomes "ac". Remaining slashes,
        /// backslashes and colons turn into underscores.
        /// </summary>
        internal static string LocalVisualName(string path) =>
            System.Text.RegularExpressions.Regex.Replace(
                path.Replace(" ", "").Replace("Assets", "").Replace(".unity", ""), "/.*/", string.Empty
            ).Replace("/", "_").Replace("\\", "_").Replace(":", "_");
    }

    /// <summary>
    /// Talks to MapsExtended. Everything in here that names an MapsExtended type is JIT-compiled
    /// only when it runs, so the mod still loads without MapsExtended installed.
    /// </summary>
    internal static class MapKitBridge
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] Serialize(MapKitMap m)
        {
            var customMap = MapKitCamera.Run<MapsExt.CustomMap>(() => BuildCustomMap(m));
            return SerializeJson(customMap);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MapsExt.CustomMap BuildCustomMap(MapKitMap m)
        {
            // Objects are added as pieces, then ropes, then spawns, and that order sets both their
            // index and their id. Example: with Key "K", two pieces, one rope and one spawn, the
            // ids are K-000, K-001, K-002 and K-003, each behind the prefix. "D3" pads to at least
            // three digits.
            var objects = new List<MapsExt.MapObjects.MapObjectData>();

            foreach (var p in m.Pieces)
            {
                MapsExt.MapObjects.SpatialMapObjectData data;
                // Any Kind value without its own case is written as plain ground.
                switch (p.Kind)
                {
                    case MapKitKind.GroundCircle: data = new MapsExt.MapObjects.GroundCircleData(); break;
                    case MapKitKind.Box: data = new MapsExt.MapObjects.BoxData(); break;
                    case MapKitKind.BoxDestructible:
                        data = new MapsExt.MapObjects.BoxDestructibleData { DamageableByEnvironment = new MapsExt.Properties.DamageableProperty(p.Damageable) }; break;
                    case MapKitKind.Saw: data = new MapsExt.MapObjects.SawData(); break;
                    case MapKitKind.SawDynamic: data = new MapsExt.MapObjects.SawDynamicData(); break;
                    case MapKitKind.Ball: data = new MapsExt.MapObjects.BallData(); break;
                    default: data = new MapsExt.MapObjects.GroundData(); break;
                }
                data.Position = new MapsExt.Properties.PositionProperty(p.X, p.Y);
                data.Scale = new MapsExt.Properties.ScaleProperty(p.W, p.H);
                data.Rotation = new MapsExt.Properties.RotationProperty(p.Rot);
                // A piece becomes animated only with two or more keys. A single key is ignored.
                if (p.Keys != null && p.Keys.Length > 1)
                {
                    var frames = new MapsExt.AnimationKeyframe[p.Keys.Length];
                    for (int i = 0; i < frames.Length; i++)
                    {
                        var k = p.Keys[i];
                        frames[i] = new MapsExt.AnimationKeyframe(
                            new MapsExt.Properties.ILinearProperty[]
                            {
                                new MapsExt.Properties.PositionProperty(k.X, k.Y),
                                new MapsExt.Properties.ScaleProperty(k.W, k.H),
                                new MapsExt.Properties.RotationProperty(k.Rot)
                            })
                        {
                            Duration = k.Duration,
                            CurveType = (MapsExt.CurveType)k.Curve
                        };
                    }
                    data.Animation = new MapsExt.Properties.AnimationProperty(frames);
                }
                data.MapObjectId = "dalvovik-" + m.Key + "-" + objects.Count.ToString("D3");
                objects.Add(data);
            }

            foreach (var r in m.Ropes)
            {
                // A rope carries only its two anchors. It has no scale or rotation.
                var rope = new MapsExt.MapObjects.RopeData { Position = new MapsExt.Properties.RopePositionProperty(new Vector2(r.X1, r.Y1), new Vector2(r.X2, r.Y2)) };
                rope.MapObjectId = "dalvovik-" + m.Key + "-" + objects.Count.ToString("D3");
                objects.Add(rope);
            }
            foreach (var s in m.Spawns)
            {
                var spawn = new MapsExt.MapObjects.SpawnData
                {
                    Id = new MapsExt.Properties.SpawnIDProperty(s.Id, s.Team),
                    Position = new MapsExt.Properties.PositionProperty(s.X, s.Y)
                };
                spawn.MapObjectId = "dalvovik-" + m.Key + "-" + objects.Count.ToString("D3");
                objects.Add(spawn);
            }

            // Map size comes from WidthPx by HeightPx, and the viewport from ViewportPx.
            var settings = new MapsExt.CustomMapSettings(new Vector2(m.WidthPx, m.HeightPx), m.ViewportPx);
            return new MapsExt.CustomMap(m.Id, m.Name, "1.4.2", settings, objects.ToArray());
        }

        /// <summary>
        /// The live map's id and the id of each of its objects, index-aligned with map.MapObjects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string CurrentCustomMapId(out string[] objectIds)
        {
            // objectIds stays null when there is no MapManager, no current custom map, or a map
            // without MapObjects.
            objectIds = null;
            var manager = MapManager.instance;
            if (manager == null) return null;
            var custom = MapsExt.MapManagerExtensions.GetCurrentCustomMap(manager);
            if (custom == null) return null;
            var src = custom.MapObjects;
            if (src != null)
            {
                objectIds = new string[src.Length];
                // Null map objects give null ids, which keeps the array aligned with MapObjects by
                // index.
                for (int i = 0; i < src.Length; i++) objectIds[i] = src[i]?.MapObjectId;
            }
            return custom.Id;
        }

        /// <summary>
        /// The instantiated game object of each map object under a container: ids[i] - a
        /// MapObjectInstance.MapObjectId - maps to found[i]. A PhotonMapObject without its
        /// PhotonView is left out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindInstances(Transform container, string[] ids, GameObject[] found)
        {
            if (container == null || ids == null || found == null) return 0;
            int n = 0;
            // Inactive children are included as well (true).
            foreach (var mo in container.GetComponentsInChildren<MapsExt.MapObjects.MapObjectInstance>(true))
            {
                if (mo == null) continue;
                // Array.IndexOf returns the first slot holding this id. If ids repeat, only that
                // first slot can be filled, and found[i] != null keeps the first instance found
                // for it.
                int i = Array.IndexOf(ids, mo.MapObjectId);
                // The bound check covers a found array shorter than ids.
                if (i < 0 || i >= found.Length || found[i] != null) continue;
                if (mo.GetComponent<PhotonMapObject>() != null && mo.GetComponent<Photon.Pun.PhotonView>() == null) continue;
                found[i] = mo.gameObject;
                n++;
            }
            // The number of slots filled. Slots left null had no usable instance.
            return n;
        }

        // Serializes explicitly as JSON. The format parameter's enum type is taken from the method
        // found by reflection, so this class doesn't name it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] SerializeJson(MapsExt.CustomMap map)
        {
            foreach (var m in typeof(Sirenix.Serialization.SerializationUtility).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                // Only generic SerializeValue overloads that return byte[] are considered.
                if (m.Name != "SerializeValue" || !m.IsGenericMethodDefinition || !m.ReturnType.Equals(typeof(byte[]))) continue;
                var ps = m.GetParameters();
                // Picks the (value, DataFormat, context) overload by shape: the second parameter
                // is an enum named DataFormat and the third is not by-ref. The context is passed
                // as null.
                if (ps.Length == 3 && ps[1].ParameterType.IsEnum && ps[1].ParameterType.Name == "DataFormat" && !ps[2].ParameterType.IsByRef)
                {
                    var format = Enum.Parse(ps[1].ParameterType, "JSON");
                    return (byte[])m.MakeGenericMethod(typeof(MapsExt.CustomMap)).Invoke(null, new object[] { map, format, null });
                }
            }
            // Reached only when no overload had that shape.
            throw new MissingMethodException("Sirenix.Serialization.SerializationUtility", "SerializeValue<T>(T, DataFormat, SerializationContext)");
        }
    }

    /// <summary>
    /// Builds a map on a throwaway camera when the game has no usable main camera (as in the menu).
    /// </summary>
    internal static class MapKitCamera
    {
        internal static T Run<T>(Func<T> build)
        {
            GameObject go = null;
            // The current instance is saved so that it can be put back afterwards.
            var previous = MainCam.instance;
            try
            {
                if (previous == null || previous.cam == null)
                {
                    go = new GameObject("dalvovik-mapkit-cam") { hideFlags = HideFlags.HideAndDontSave };
                    // The object is deactivated before components are added, so Unity does not run
                    // their Awake and the camera never renders.
                    go.SetActive(false);
                    var fake = go.AddComponent<MainCam>();
                    fake.cam = go.AddComponent<Camera>();
                    MainCam.instance = fake;
                }
                return build();
            }
            finally
            {
                if (go != null)
                {
                    MainCam.instance = previous;
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
        }
    }

    /// <summary>
    /// Paints this mod's maps when the game loads them: whenever a new map is the current one, the
    /// matching art is built in the map's scene, and the theme's masked particles are hidden while
    /// the art wants them off.
    /// </summary>
    internal sealed class MapKitArtDriver : MonoBehaviour
    {
        /// <summary>Marks the art object of a map whose theme particles are hidden.</summary>
        internal const string PaintedSuffix = "+paint";

        /// <summary>
        /// Reference-compared each frame to detect a map change, including a change to no map.
        /// </summary>
        private Map lastMap;
        private MapKitArt currentArt;
        /// <summary>
        /// Whether the scene of the previous map had a painted art root. It is handed to
        /// WantsParticlesOff.
        /// </summary>
        private bool prevPainted;
        /// <summary>
        /// Limits the driver's warning to the first exception.
        /// </summary>
        private bool warned;

        private void Update()
        {
            try
            {
                var mgr = MapManager.instance;
                var map = (mgr != null && mgr.currentMap != null) ? mgr.currentMap.Map : null;
                if (map != lastMap)
                {
                    // Must be read before lastMap is replaced, since it inspects the old map's
                    // scene.
                    prevPainted = lastMap != null && ScenePainted(lastMap);
                    // The outgoing art's Hiding is reset before the reference is dropped.
                    if (currentArt != null) currentArt.Hiding = false;
                    lastMap = map;
                    // Runs once per change. A null map leaves no art, so particles are shown again
                    // below.
                    currentArt = map != null ? TryDress(map) : null;
                }
                bool off = currentArt != null && currentArt.WantsParticlesOff(prevPainted);
                // Called every frame. Apply(false) returns at once unless hiding was active.
                MapKitParticles.Apply(off);
                if (currentArt != null) currentArt.Hiding = off;
            }
            catch (Exception e)
            {
                if (!warned) MapKit.Log?.LogWarning($"[MAPS] art driver: {e}");
                warned = true;
            }
        }

        /// <summary>
        /// Re-enables any renderers still hidden when the driver goes away.
        /// </summary>
        private void OnDestroy() => MapKitParticles.Apply(false);

        /// <summary>
        /// Looks for a root object named like those TryDress creates with the painted suffix. An
        /// invalid or unloaded scene counts as not painted.
        /// </summary>
        private static bool ScenePainted(Map m)
        {
            var sc = m.gameObject.scene;
            if (!sc.IsValid() || !sc.isLoaded) return false;
            foreach (var go in sc.GetRootGameObjects())
            {
                if (go != null && go.name.StartsWith("dalvovik-mapart-", StringComparison.Ordinal) &&
                    go.name.EndsWith(PaintedSuffix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static MapKitArt TryDress(Map map)
        {
            var id = MapKitBridge.CurrentCustomMapId(out var objectIds);
            var m = MapKit.FindArt(id);
            // A null id or an id without art leaves the map undressed.
            if (m == null) return null;
            // every dress patches objects of the map by index - it must match the map's own objects
            if (objectIds == null || (m.ObjectCount > 0 && objectIds.Length != m.ObjectCount))
            {
                // Example: art with ObjectCount 12 on a map with 11 objects is refused.
                // ObjectCount 0 skips the count check, but missing object ids always refuse.
                MapKit.Log?.LogWarning($"[MAPS] '{m.Name}': map has {(objectIds != null ? objectIds.Length : 0)} objects, art expects {m.ObjectCount}; not dressed");
                return null;
            }
            // The suffix is added only when HideThemeParticles is set. ScenePainted reads that
            // suffix on the next map change.
            var go = new GameObject("dalvovik-mapart-" + m.Key + (m.HideThemeParticles ? PaintedSuffix : ""));
            var sc = map.gameObject.scene;
            // Moving the object into the map's scene means it is destroyed when that scene
            // unloads. If the scene is not valid and loaded, it stays in the active scene.
            if (sc.IsValid() && sc.isLoaded) SceneManager.MoveGameObjectToScene(go, sc);
            var art = go.AddComponent<MapKitArt>();
            art.Init(m, objectIds, map);
            return art;
        }
    }

    /// <summary>
    /// Hides the masked particles of the map theme's art while they are not wanted, and shows
    /// them again afterwards.
    /// </summary>
    internal static class MapKitParticles
    {
        /// <summary>
        /// True while this class has renderers hidden or is scanning for them.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Unscaled time, so scans keep their pace when game time is slowed or paused.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Every renderer disabled here, so that exactly these can be re-enabled later.
        /// </summary>
        private static readonly List<Renderer> Hidden = new List<Renderer>();
        /// <summary>
        /// A reused buffer for GetComponentsInChildren, cleared after each scan.
        /// </summary>
        private static readonly List<Renderer> Scan = new List<Renderer>();

        internal static void Apply(bool want)
        {
            if (!want)
            {
                // Showing again is a no-op unless hiding is active, which keeps the per-frame call
                // cheap.
                if (!active) return;
                foreach (var r in Hidden)
                    if (r != null) r.enabled = true;
                Hidden.Clear();
                active = false;
                return;
            }
            // The first call after hiding turns on scans at once instead of waiting half a second.
            if (!active) nextScan = 0f;
            active = true;
            // rescan every half second for particles that appear later
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            var handler = ArtHandler.instance;
            // With no ArtHandler or arts the call stays active and retries on the next due scan.
            if (handler == null || handler.arts == null) return;
            int layer = SortingLayer.NameToID("MapParticle");
            foreach (var art in handler.arts)
            {
                if (art?.parts == null) continue;
                foreach (var ps in art.parts)
                {
                    if (ps == null) continue;
                    ps.GetComponentsInChildren(true, Scan);
                    foreach (var r in Scan)
                    {
                        // Renderers that are already disabled are skipped, so a renderer hidden
                        // earlier is never added to Hidden twice. Only masked renderers on the
                        // MapParticle sorting layer are hidden.
                        if (r == null || !r.enabled || r.sortingLayerID != layer || !Masked(r)) continue;
                        r.enabled = false;
                        Hidden.Add(r);
                    }
                }
            }
            Scan.Clear();
        }

        private static bool Masked(Renderer r)
        {
            // Particle and sprite renderers count as masked when their mask interaction is
            // anything but None. Any other renderer type never counts.
            if (r is ParticleSystemRenderer p) return p.maskInteraction != SpriteMaskInteraction.None;
            return r is SpriteRenderer s && s.maskInteraction != SpriteMaskInteraction.None;
        }
    }

    /// <summary>
    /// The embedded art textures of a map, loaded on first use and destroyed when the last user
    /// of the map's key releases it.
    /// </summary>
    internal static class MapKitTextures
    {
        /// <summary>
        /// One entry per map key, holding a reference count and the textures loaded by file name.
        /// </summary>
        private static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>();
        /// <summary>
        /// Resource names that were missing or failed to decode, so they are not retried or warned
        /// about again.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>
        /// Get returns null for a key until it has been acquired. Each Acquire needs a matching
        /// Release.
        /// </summary>
        internal static void Acquire(string key)
        {
            if (!Cache.TryGetValue(key, out var e)) Cache[key] = e = new Entry();
            e.Refs++;
        }

        /// <summary>
        /// Releasing an unknown key does nothing. At zero, every texture of the key is destroyed
        /// and the entry removed, so a later Get returns null until the key is acquired again.
        /// </summary>
        internal static void Release(string key)
        {
            if (!Cache.TryGetValue(key, out var e)) return;
            e.Refs--;
            if (e.Refs > 0) return;
            foreach (var t in e.Tex.Values)
                if (t != null) UnityEngine.Object.Destroy(t);
            Cache.Remove(key);
        }

        internal static Texture2D Get(string key, string file)
        {
            if (!Cache.TryGetValue(key, out var e)) return null;
            // A destroyed texture compares equal to null, so it is loaded again from the resource.
            if (e.Tex.TryGetValue(file, out var tex) && tex != null) return tex;
            var resource = MapKit.ResourcePrefix + key + "." + file + ".png";
            if (Missing.Contains(resource)) return null;
            using (var s = typeof(MapKitTextures).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null)
                {
                    Missing.Add(resource);
                    MapKit.Log?.LogWarning("[MAPS] missing map art " + resource);
                    return null;
                }
                var ms = new MemoryStream();
                s.CopyTo(ms);
                // The 2x2 size is replaced by LoadImage, which resizes the texture to the image.
                // No mipmaps are made.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // With markNonReadable set to true, Unity drops the CPU copy after upload. An
                // image that fails to decode is destroyed and marked missing without a warning.
                if (!tex.LoadImage(ms.ToArray(), true))
                {
                    UnityEngine.Object.Destroy(tex);
                    Missing.Add(resource);
                    return null;
                }
                tex.name = "dalvovik-mapart-" + key + "-" + file;
                e.Tex[file] = tex;
                return tex;
            }
        }

        private sealed class Entry
        {
            public int Refs;
            public readonly Dictionary<string, Texture2D> Tex = new Dictionary<string, Texture2D>();
        }
    }
}
