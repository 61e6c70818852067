// Stand-in for the Unity.Serialization JSON visitors (Unity.Serialization package): the default writing and reading of a value.
// Like Unity, a type is written as its public fields and its [SerializeField] fields ([NonSerialized] skipped); arrays and List<T>
// as JSON arrays; Dictionary<string,V> as an object and other dictionaries and KeyValuePairs as {"Key","Value"} entries;
// enums as numbers; engine objects as null; a value whose type differs from the declared one carries "$type".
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
        private const string TypeKey = "$type";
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

        private static Type DictionaryOf(Type type)
        {
            for (var t = type; t != null; t = t.BaseType) if (IsGeneric(t, typeof(Dictionary<,>))) return t;
            return null;
        }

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
            var type = value?.GetType() ?? declared;
            if (TryGetAdapter(type, out var adapter, out var call)) { call.Write(adapter, writer, value); return; }
            if (value == null || IsEngineObject(type)) { json.WriteNullValue(); return; }
            if (type.IsEnum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(type));
            switch (value)
            {
                case string s: json.WriteStringValue(s); return;
                case bool b: json.WriteBooleanValue(b); return;
                case char c: json.WriteStringValue(c.ToString()); return;
                case float f when !float.IsFinite(f): json.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return;
                case double d when !double.IsFinite(d): json.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return;
                case float f: json.WriteNumberValue(f); return;
                case double d: json.WriteNumberValue(d); return;
                case decimal m: json.WriteNumberValue(m); return;
                case ulong u: json.WriteNumberValue(u); return;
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
            if (DictionaryOf(type) is { } dictionaryType)
            {
                var args = dictionaryType.GetGenericArguments();
                bool named = args[0] == typeof(string);
                if (named) json.WriteStartObject(); else json.WriteStartArray();
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    if (named) { json.WritePropertyName((string)entry.Key); Write(writer, args[1], entry.Value); continue; }
                    json.WriteStartObject();
                    json.WritePropertyName("Key");
                    Write(writer, args[0], entry.Key);
                    json.WritePropertyName("Value");
                    Write(writer, args[1], entry.Value);
                    json.WriteEndObject();
                }
                if (named) json.WriteEndObject(); else json.WriteEndArray();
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
            if (type != declared && !declared.IsValueType) json.WriteString(TypeKey, $"{type.FullName}, {type.Assembly.GetName().Name}");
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
            if (type.IsEnum || type.IsPrimitive || type == typeof(decimal))
            {
                var text = new SerializedValueView(element).Text;
                if (type.IsEnum)
                    return element.ValueKind == JsonValueKind.String && !char.IsDigit(text[0]) && text[0] != '-'
                        ? Enum.Parse(type, text)
                        : Enum.ToObject(type, Convert.ChangeType(text, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            if (IsGeneric(type, typeof(KeyValuePair<,>)))
            {
                var args = type.GetGenericArguments();
                return Activator.CreateInstance(type, Read(element.GetProperty("Key"), args[0]), Read(element.GetProperty("Value"), args[1]));
            }
            if (DictionaryOf(type) is { } dictionaryType)
            {
                var args = dictionaryType.GetGenericArguments();
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                if (element.ValueKind == JsonValueKind.Object)
                    foreach (var member in element.EnumerateObject()) dictionary[member.Name] = Read(member.Value, args[1]);
                else
                    foreach (var entry in element.EnumerateArray())
                        dictionary[Read(entry.GetProperty("Key"), args[0])] = Read(entry.GetProperty("Value"), args[1]);
                return dictionary;
            }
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
            if (element.TryGetProperty(TypeKey, out var typeName) && Type.GetType(typeName.GetString()) is { } actual && type.IsAssignableFrom(actual))
                type = actual;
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
