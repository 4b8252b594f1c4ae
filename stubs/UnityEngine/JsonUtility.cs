// Stand-in for UnityEngine.JsonUtility: JSON of an object's serialized fields by name (public or [SerializeField],
// nested [Serializable] classes/structs, arrays and List<T>, enums as numbers). Object references are written as
// {"instanceID":n}; when read, a string names an asset registered with Resources, and a JSON object given for a
// ScriptableObject field becomes a new instance filled from it (how the data files carry their sub-assets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int k_MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                WriteObject(writer, obj, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Unity's FromJson refuses every UnityEngine.Object type, ScriptableObject included.
            // This stub rejects only MonoBehaviour. Other Object types are built, with
            // ScriptableObjects made through CreateInstance.
            if (typeof(MonoBehaviour).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            object target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            return Fill(target, Parse(json), 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("Cannot overwrite a value type in place.");
            Fill(objectToOverwrite, Parse(json), 0);
        }

        static JsonObject Parse(string json)
        {
            try
            {
                return JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) as JsonObject
                    ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            foreach (FieldInfo f in Cloner.SerializedFields(type))
            {
                // The engine's own component/object bookkeeping is not data.
                if (Cloner.IsEngineType(f.DeclaringType) && typeof(Object).IsAssignableFrom(f.DeclaringType)) continue;
                yield return f;
            }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? string.Empty);
                return;
            }
            if (type == typeof(bool))
            {
                w.WriteBooleanValue((bool)value);
                return;
            }
            if (type.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            if (type == typeof(float))
            {
                w.WriteNumberValue((float)value);
                return;
            }
            if (type == typeof(double))
            {
                w.WriteNumberValue((double)value);
                return;
            }
            if (type == typeof(ulong))
            {
                w.WriteNumberValue((ulong)value);
                return;
            }
            if (type.IsPrimitive)
            {
                if (type == typeof(char)) w.WriteNumberValue((char)value);
                else w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                w.WriteStartArray();
                if (value is IEnumerable items && depth < k_MaxDepth)
                {
                    foreach (object item in items) WriteValue(w, item, element, depth + 1);
                }
                w.WriteEndArray();
                return;
            }
            if (value == null && depth < k_MaxDepth) value = Activator.CreateInstance(type, true);
            if (value == null || depth >= k_MaxDepth)
            {
                w.WriteStartObject();
                w.WriteEndObject();
                return;
            }
            WriteObject(w, value, depth + 1);
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        static object Fill(object target, JsonObject json, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!json.TryGetPropertyValue(f.Name, out JsonNode node)) continue;
                f.SetValue(target, Read(node, f.FieldType, f.GetValue(target), depth));
            }
            return target;
        }

        static object Read(JsonNode node, Type type, object existing, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type)) return ReadReference(node, type, existing, depth);
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : type == typeof(string) ? string.Empty : existing;
            if (type == typeof(string)) return node is JsonValue sv && sv.TryGetValue(out string s) ? s : node.ToJsonString();
            if (type.IsEnum)
            {
                // Unity's JsonUtility reads enums only as numbers. Here a string is also taken as
                // an enum name, matched without regard to case, and Enum.Parse throws on a name
                // the enum lacks.
                if (node is JsonValue ev && ev.TryGetValue(out string name)) return Enum.Parse(type, name, true);
                return Enum.ToObject(type, Convert.ToInt64(Number(node), CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool)) return node is JsonValue bv && bv.TryGetValue(out bool b) ? b : Number(node) != 0;
            if (type.IsPrimitive) return Convert.ChangeType(Number(node), type, CultureInfo.InvariantCulture);
            Type element = ElementType(type);
            if (element != null)
            {
                var list = new List<object>();
                if (node is JsonArray array)
                {
                    foreach (JsonNode item in array) list.Add(Read(item, element, element.IsValueType ? Activator.CreateInstance(element) : null, depth + 1));
                }
                if (type.IsArray)
                {
                    Array result = Array.CreateInstance(element, list.Count);
                    for (int i = 0; i < list.Count; i++) result.SetValue(list[i], i);
                    return result;
                }
                var typed = (IList)Activator.CreateInstance(type);
                foreach (object item in list) typed.Add(item);
                return typed;
            }
            if (!(node is JsonObject obj) || depth >= k_MaxDepth) return existing;
            object target = existing ?? Activator.CreateInstance(type, true);
            return Fill(target, obj, depth + 1);
        }

        static double Number(JsonNode node)
        {
            if (node is JsonValue v)
            {
                if (v.TryGetValue(out double d)) return d;
                if (v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                if (v.TryGetValue(out bool b)) return b ? 1 : 0;
            }
            return 0;
        }

        static object ReadReference(JsonNode node, Type type, object existing, int depth)
        {
            switch (node)
            {
                case null:
                    return null;
                // Unity's JsonUtility never treats a string as an asset path. Here the string is
                // passed to Resources.Load, and a missing asset or one of the wrong type gives
                // null.
                case JsonValue v when v.TryGetValue(out string path):
                    return Resources.Load<Object>(path) is Object asset && type.IsInstanceOfType(asset) ? asset : null;
                case JsonObject obj when obj.ContainsKey("instanceID"):
                    return existing;
                case JsonObject obj when typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && depth < k_MaxDepth:
                    return Fill(ScriptableObject.CreateInstance(type), obj, depth + 1);
                default:
                    return existing;
            }
        }
    }
}
