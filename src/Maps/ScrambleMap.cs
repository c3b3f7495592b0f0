/*
 * Lays out Scramble Crossing as a list of Maps Extended ground, box and spawn objects, wraps it in
 * a CustomMap and serializes that to JSON bytes, which Write puts on disk. The object list and the
 * two id counters are static and shared by the helpers. Build resets them first, and after that
 * the call order of Ground, Box and Spawn decides both the list order and the numbered ids.
 */
using System.Collections.Generic;
using System.Reflection;
using Sirenix.Serialization;
using MapsExt;
using MapsExt.MapObjects;
using MapsExt.Properties;

namespace JJKCards.Maps
{
    // Scramble Crossing, built from the same Maps Extended map objects the other
    // maps use and serialized as a custom map.
    internal static class ScrambleMap
    {
        const string MapId = "dalvovik.jjk.scramble.v2";
        const string MapName = "Scramble Crossing";

        static readonly List<MapObjectData> Objects = new List<MapObjectData>();
        static int grounds;
        static int boxes;

        internal static void Write(string path)
        {
            byte[] bytes = Build();
            // Build runs before the file is touched, so a serializer failure leaves any existing
            // file as it was. An existing file with identical bytes is left alone, and anything
            // else is rewritten whole.
            if (System.IO.File.Exists(path) && Same(System.IO.File.ReadAllBytes(path), bytes)) return;
            System.IO.File.WriteAllBytes(path, bytes);
        }

        static bool Same(byte[] a, byte[] b)
        {
            // Lengths are compared first, then byte by byte, so two empty arrays count as the
            // same.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Metres, x to the right, y up, origin mid-bridge.
        static byte[] Build()
        {
            // Without this reset a second Build would append to the previous objects and keep
            // numbering, so its first new ground would get the id ground-20.
            Objects.Clear();
            grounds = 0;
            boxes = 0;

            // Sea floor, bridge deck, then the two beach decks below it.
            Ground(0f, -26.6f, 100.5f, 3.2f);
            // The deck spans x -25 to 25, and the beach decks at ±28.8 with width 2.4 cover 27.6
            // to 30, just past its ends.
            Ground(0f, -17.25f, 50f, 3.5f);
            Ground(-28.8f, -22.75f, 2.4f, 4.5f);
            Ground(28.8f, -22.75f, 2.4f, 4.5f);

            // Thin islands.
            Ground(-12f, -10.5f, 6f, 1.0f);
            Ground(12f, -10.5f, 6f, 1.0f);

            // Two studio decks hang off the bridge, at opposite ends.
            Ground(-34.0f, -15.5f, 8.0f, 19.0f);
            Ground(-44.25f, -11.0f, 12.5f, 28.0f);
            Ground(-37.25f, -1.5f, 1.5f, 1.0f);
            Ground(-29.25f, -11.5f, 1.5f, 1.0f);
            // These two steps mirror the last two east steps across x = 0; the other studio pieces
            // differ in size and height between the two sides.
            Ground(-26.25f, -2.0f, 5.5f, 1.0f);
            Ground(-23.5f, 3.5f, 5.0f, 1.0f);

            Ground(35.0f, -17.0f, 10.0f, 16.0f);
            Ground(36.5f, -4.0f, 7f, 1.0f);
            Ground(45.25f, -9.0f, 10.5f, 32.0f);
            Ground(39.25f, 0.5f, 1.5f, 1.0f);

            Ground(29.25f, -12f, 1.5f, 1.0f);
            Ground(26.25f, -2.0f, 5.5f, 1.0f);
            Ground(23.5f, 3.5f, 5.0f, 1.0f);

            // Flyers' platform.
            Ground(0f, 8.9f, 40f, 1.2f);

            // Four boxes on a diamond over the carriageway.
            Box(-5f, -14.55f, 1.8f);
            Box(6.5f, -14.55f, 1.8f);
            Box(-9f, -24.2f, 1.5f);
            Box(0f, 10.3f, 1.5f);

            // Spawn ids follow the player order: 0/1 on the deck,
            // 2/3 on the studio decks, 4/5 high on the platform.
            Spawn(0, -19f, -14.4f);
            Spawn(1, 19f, -14.4f);
            Spawn(2, -34f, -4.9f);
            Spawn(3, 31.5f, -7.9f);
            Spawn(4, -12f, 10.6f);
            Spawn(5, 12f, 10.6f);

            return SerializeJson(new CustomMap(
                MapId, MapName, "1.4.2",
                new CustomMapSettings(new UnityEngine.Vector2(2700f, 1520f), 1520),
                Objects.ToArray()));
        }

        // Serializes as MapsExt does; the overload is found by reflection so it
        // binds to this runtime's types.
        static byte[] SerializeJson(CustomMap map)
        {
            // Picks the first public static generic SerializeValue that returns byte[] and whose
            // three parameters are a value, an enum named DataFormat and a SerializationContext.
            MethodInfo generic = null;
            foreach (MethodInfo method in typeof(SerializationUtility).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "SerializeValue" || !method.IsGenericMethodDefinition ||
                    method.ReturnType != typeof(byte[])) continue;

                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length == 3 && ps[1].ParameterType.IsEnum &&
                    ps[1].ParameterType.Name == "DataFormat" && ps[2].ParameterType == typeof(SerializationContext))
                {
                    generic = method;
                    break;
                }
            }

            if (generic == null) throw new System.MissingMethodException("SerializationUtility.SerializeValue<T>(T, DataFormat, SerializationContext)");

            // Parsing "JSON" against the parameter's own enum type means DataFormat is never named
            // at compile time; the context is passed as null.
            object format = System.Enum.Parse(generic.GetParameters()[1].ParameterType, "JSON");
            byte[] data = generic.MakeGenericMethod(typeof(CustomMap)).Invoke(null, new object[] { map, format, null }) as byte[];

            // An empty result throws, so Write never replaces a file with nothing.
            if (data == null || data.Length == 0) throw new System.InvalidOperationException("Map serialized to nothing.");
            return data;
        }

        static void Ground(float x, float y, float w, float h)
        {
            GroundData data = new GroundData
            {
                Position = new PositionProperty(x, y),
                Scale = new ScaleProperty(w, h),
                Rotation = new RotationProperty(0f)
            };
            // Ids come from call order: the eighth Ground call, the tall west block at x -44.25,
            // becomes ground-7, and inserting a call earlier shifts every later id.
            data.MapObjectId = "dalvovik-jjk-scramble-ground-" + grounds++;
            Objects.Add(data);
        }

        // A square box.
        static void Box(float x, float y, float size)
        {
            BoxData data = new BoxData
            {
                Position = new PositionProperty(x, y),
                Scale = new ScaleProperty(size, size),
                Rotation = new RotationProperty(0f)
            };
            data.MapObjectId = "dalvovik-jjk-scramble-box-" + boxes++;
            Objects.Add(data);
        }

        static void Spawn(int id, float x, float y)
        {
            // Spawn ids are passed in rather than counted, so only the numbers given to Spawn keep
            // the spawn MapObjectIds apart.
            SpawnData data = new SpawnData { Id = new SpawnIDProperty(id, id), Position = new PositionProperty(x, y) };
            data.MapObjectId = "dalvovik-jjk-scramble-spawn-" + id;
            Objects.Add(data);
        }
    }
}
