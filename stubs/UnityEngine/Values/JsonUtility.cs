// Stand-in for UnityEngine.JsonUtility (Unity engine): Unity's field rules (public or [SerializeField], not [NonSerialized]) over System.Text.Json, for the settings' kinds of field: numbers, bools, strings, enums and nested serializable types (no arrays or lists).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Field lists per type are found by reflection from the base class down, cached under a lock,
    /// and drive both ToJson, which writes through Utf8JsonWriter, and FromJsonOverwrite, which
    /// reads a parsed JsonDocument back into the existing object. Nested objects are overwritten in
    /// place when present and otherwise created, by a parameterless constructor or without one. A
    /// JSON value whose kind does not suit the field leaves the field's current value, or gives a
    /// default when there is none.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();

        static FieldInfo[] Fields(Type t)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(t, out var cached)) return cached;
                var chain = new List<Type>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
                var list = new List<FieldInfo>();
                foreach (var type in chain)
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializable(f.FieldType))
                            list.Add(f);
                return s_Fields[t] = list.ToArray();
            }
        }

        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray) return false;
            if (t.Assembly == typeof(object).Assembly || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            for (var b = t; b != null; b = b.BaseType) if (b.FullName == "UnityEngine.Object") return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null
                ? RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t.IsEnum || t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else WriteObject(w, v ?? Create(t));
        }

        static void ReadInto(JsonElement json, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!json.TryGetProperty(f.Name, out var e)) continue;
                f.SetValue(target, ReadValue(e, f.FieldType, f.GetValue(target)));
            }
        }

        static object ReadValue(JsonElement e, Type t, object existing)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String when t == typeof(string): return e.GetString();
                case JsonValueKind.True or JsonValueKind.False when t == typeof(bool): return e.GetBoolean();
                case JsonValueKind.Number when t == typeof(float): return e.GetSingle();
                case JsonValueKind.Number when t.IsEnum: return Enum.ToObject(t, e.GetInt64());
                case JsonValueKind.Number when t.IsPrimitive && t != typeof(bool):
                    return Convert.ChangeType(e.TryGetInt64(out long l) ? l : (long)e.GetDouble(), t);
                case JsonValueKind.Object when !t.IsPrimitive && t != typeof(string) && !t.IsEnum:
                {
                    object obj = existing ?? Create(t);
                    ReadInto(e, obj);
                    return obj;
                }
            }
            return existing ?? (t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null);
        }
    }
}
