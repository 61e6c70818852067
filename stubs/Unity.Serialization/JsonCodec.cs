// Stand-in for the Unity.Serialization JSON visitors (Unity.Serialization package): the default writing and reading of a value.
// Like Unity, a type is written as its public fields and its [SerializeField] fields ([NonSerialized] skipped); arrays and List<T>
// as JSON arrays; KeyValuePairs as {"Key","Value"} entries (written only: adapters read them); engine objects as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Unity.Serialization.Json
{
    internal static class JsonCodec
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();
        private static readonly Dictionary<Type, (IJsonAdapter, AdapterCall)> s_Adapters = new();
        private static int s_AdapterCount;

        private abstract class AdapterCall
        {
            public abstract void Write(IJsonAdapter adapter, JsonWriter writer, object value);
            public abstract object Read(IJsonAdapter adapter, JsonElement element);
        }

        private sealed class AdapterCall<T> : AdapterCall
        {
            public override void Write(IJsonAdapter adapter, JsonWriter writer, object value) =>
                ((IJsonAdapter<T>)adapter).Serialize(new JsonSerializationContext<T>(writer), (T)value);
            public override object Read(IJsonAdapter adapter, JsonElement element) =>
                ((IJsonAdapter<T>)adapter).Deserialize(new JsonDeserializationContext<T>(new SerializedValueView(element)));
        }

        private static bool TryGetAdapter(Type type, out IJsonAdapter adapter, out AdapterCall call)
        {
            lock (s_Adapters)
            {
                if (s_AdapterCount != JsonSerialization.GlobalAdapters.Count) { s_Adapters.Clear(); s_AdapterCount = JsonSerialization.GlobalAdapters.Count; }
                if (!s_Adapters.TryGetValue(type, out var found))
                {
                    var contract = typeof(IJsonAdapter<>).MakeGenericType(type);
                    var match = JsonSerialization.GlobalAdapters.Find(contract.IsInstanceOfType);
                    found = (match, match == null ? null : (AdapterCall)Activator.CreateInstance(typeof(AdapterCall<>).MakeGenericType(type)));
                    s_Adapters[type] = found;
                }
                (adapter, call) = found;
                return adapter != null;
            }
        }

        private static bool IsEngineObject(Type type) => typeof(UnityEngine.Object).IsAssignableFrom(type);

        private static bool IsGeneric(Type type, Type definition) => type.IsGenericType && type.GetGenericTypeDefinition() == definition;

        private static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var fields = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(UnityEngine.SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute))
                            && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.FieldType.IsPointer)
                            fields.Add(f);
                return s_Fields[type] = fields.ToArray();
            }
        }

        internal static void Write(JsonWriter writer, Type declared, object value)
        {
            var json = writer.Json;
            // The runtime type chooses what is written, but no type name is stored, and Read
            // builds the declared type; Unity adds a $type entry when the two differ.
            var type = value?.GetType() ?? declared;
            if (TryGetAdapter(type, out var adapter, out var call)) { call.Write(adapter, writer, value); return; }
            if (value == null || IsEngineObject(type)) { json.WriteNullValue(); return; }
            switch (value)
            {
                case string s: json.WriteStringValue(s); return;
                case bool b: json.WriteBooleanValue(b); return;
                case float f: json.WriteNumberValue(f); return;
                case ulong u: json.WriteNumberValue(u); return;
                // A double, decimal or char matches no case here and falls through to the field
                // walk below, where Unity writes it as a plain JSON value.
                case sbyte or byte or short or ushort or int or uint or long: json.WriteNumberValue(Convert.ToInt64(value)); return;
            }
            if (IsGeneric(type, typeof(KeyValuePair<,>)))
            {
                var args = type.GetGenericArguments();
                json.WriteStartObject();
                json.WritePropertyName("Key");
                Write(writer, args[0], type.GetProperty("Key").GetValue(value));
                json.WritePropertyName("Value");
                Write(writer, args[1], type.GetProperty("Value").GetValue(value));
                json.WriteEndObject();
                return;
            }
            if (type.IsArray || IsGeneric(type, typeof(List<>)))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                json.WriteStartArray();
                foreach (var item in (IList)value) Write(writer, element, item);
                json.WriteEndArray();
                return;
            }
            json.WriteStartObject();
            foreach (var field in SerializedFields(type))
            {
                json.WritePropertyName(field.Name);
                Write(writer, field.FieldType, field.GetValue(value));
            }
            json.WriteEndObject();
        }

        internal static object Read(JsonElement element, Type type)
        {
            if (TryGetAdapter(type, out var adapter, out var call)) return call.Read(adapter, element);
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined || IsEngineObject(type))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
            if (type == typeof(bool)) return element.ValueKind == JsonValueKind.String ? bool.Parse(element.GetString()) : element.GetBoolean();
            if (type.IsPrimitive) return Convert.ChangeType(new SerializedValueView(element).Text, type, CultureInfo.InvariantCulture);
            if (type.IsArray)
            {
                var items = new List<object>();
                foreach (var item in element.EnumerateArray()) items.Add(Read(item, type.GetElementType()));
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            if (IsGeneric(type, typeof(List<>)))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in element.EnumerateArray()) list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            if (element.ValueKind != JsonValueKind.Object) throw new JsonException($"Expected a JSON object for {type}, got {element.ValueKind}.");
            object result = type.IsValueType ? Activator.CreateInstance(type)
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            foreach (var field in SerializedFields(type))
                if (element.TryGetProperty(field.Name, out var member))
                    field.SetValue(result, Read(member, field.FieldType));
            return result;
        }
    }
}
