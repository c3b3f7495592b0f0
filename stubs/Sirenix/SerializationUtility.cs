// Stand-in for Odin Serializer (Sirenix.Serialization): a reflective JSON serializer of public fields and properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Sirenix.Serialization
{
    public enum DataFormat { JSON }

    public class SerializationContext { }
    public class DeserializationContext { }

    /// <summary>Writes an object's data as JSON: classes as their public fields and readable properties, structs
    /// (e.g. Vector2) as their public fields, enums by name, lists as arrays; an item whose type differs from the
    /// declared one carries "$type" so <see cref="DeserializeValue{T}"/> can rebuild it.</summary>
    public static class SerializationUtility
    {
        const string TypeKey = "$type";
        const int MaxDepth = 64;

        /// <summary>
        /// format and context are ignored here, so the output is always indented System.Text.Json
        /// text; Odin's DataFormat also offers Binary, and its JSON writer produces its own layout
        /// with extra metadata.
        /// </summary>
        public static byte[] SerializeValue<T>(T value, DataFormat format, SerializationContext context = null)
        {
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                Write(w, value, typeof(T), 0);
            return ms.ToArray();
        }

        public static T DeserializeValue<T>(byte[] bytes, DataFormat format, DeserializationContext context = null)
        {
            using var doc = JsonDocument.Parse(bytes);
            return (T)Read(doc.RootElement, typeof(T));
        }

        static void Write(Utf8JsonWriter w, object value, Type declared, int depth)
        {
            // Odin records references by id, so shared objects and cycles survive a round trip.
            // Here each reference is written out again in full, and a cycle ends in this exception
            // once the nesting passes 64 levels.
            if (depth > MaxDepth) throw new InvalidOperationException("Object graph too deep (a cycle?) at " + declared);
            switch (value)
            {
                case null: w.WriteNullValue(); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case Enum e: w.WriteStringValue(e.ToString()); return;
                case float f when float.IsFinite(f): w.WriteNumberValue(f); return;
                case double d when double.IsFinite(d): w.WriteNumberValue(d); return;
                case float or double: w.WriteStringValue(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return;
                case decimal m: w.WriteNumberValue(m); return;
                case IConvertible c when value.GetType().IsPrimitive: w.WriteNumberValue(c.ToInt64(CultureInfo.InvariantCulture)); return;
                case IList list:
                    var item = ItemType(value.GetType());
                    w.WriteStartArray();
                    foreach (var o in list) Write(w, o, item, depth + 1);
                    w.WriteEndArray();
                    return;
            }
            var type = value.GetType();
            w.WriteStartObject();
            if (type != declared && !type.IsValueType) w.WriteString(TypeKey, type.FullName + ", " + type.Assembly.GetName().Name);
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.GetValue(value), f.FieldType, depth + 1);
            }
            if (!type.IsValueType)
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (p.GetIndexParameters().Length > 0 || p.GetMethod == null || !p.GetMethod.IsPublic) continue;
                    w.WritePropertyName(p.Name);
                    Write(w, p.GetValue(value), p.PropertyType, depth + 1);
                }
            w.WriteEndObject();
        }

        static Type ItemType(Type listType) =>
            listType.IsArray ? listType.GetElementType()
            : listType.GetInterfaces().Concat(new[] { listType })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))?.GetGenericArguments()[0]
              ?? typeof(object);

        static object Read(JsonElement el, Type type)
        {
            if (el.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return el.GetString();
            if (type == typeof(bool)) return el.GetBoolean();
            if (type.IsEnum) return el.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, el.GetInt64()) : Enum.Parse(type, el.GetString());
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (el.ValueKind == JsonValueKind.String) return Convert.ChangeType(el.GetString(), type, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return el.GetSingle();
                if (type == typeof(double)) return el.GetDouble();
                if (type == typeof(decimal)) return el.GetDecimal();
                return Convert.ChangeType(el.GetInt64(), type, CultureInfo.InvariantCulture);
            }
            if (el.ValueKind == JsonValueKind.Array)
            {
                var item = ItemType(type);
                var items = el.EnumerateArray().Select(e => Read(e, item)).ToList();
                if (type.IsArray)
                {
                    var arr = Array.CreateInstance(item, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var o in items) list.Add(o);
                return list;
            }
            if (el.TryGetProperty(TypeKey, out var tn))
            {
                var actual = ResolveType(tn.GetString());
                if (actual == null || !type.IsAssignableFrom(actual)) throw new InvalidDataException($"Type '{tn.GetString()}' is not a {type}");
                type = actual;
            }
            var obj = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            foreach (var m in el.EnumerateObject())
            {
                if (m.Name == TypeKey) continue;
                var f = type.GetField(m.Name, BindingFlags.Public | BindingFlags.Instance);
                if (f != null) { f.SetValue(obj, Read(m.Value, f.FieldType)); continue; }
                var p = type.GetProperty(m.Name, BindingFlags.Public | BindingFlags.Instance);
                var set = p?.DeclaringType.GetProperty(m.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)?.GetSetMethod(true);
                set?.Invoke(obj, new[] { Read(m.Value, p.PropertyType) });
            }
            return obj;
        }

        static Type ResolveType(string name)
        {
            var t = Type.GetType(name);
            if (t != null) return t;
            var full = name.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(x => x != null);
        }
    }
}
