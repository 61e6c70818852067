// Stand-in for Unity.Serialization.Json.JsonSerialization, JsonSerializationParameters and IJsonAdapter (Unity.Serialization package):
// writes and reads JSON through System.Text.Json; registered global adapters take over for their type at any depth.
using System.Collections.Generic;
using System.Text.Json;

namespace Unity.Serialization.Json
{
    public interface IJsonAdapter { }

    public interface IJsonAdapter<TValue> : IJsonAdapter
    {
        void Serialize(in JsonSerializationContext<TValue> context, TValue value);
        TValue Deserialize(in JsonDeserializationContext<TValue> context);
    }

    /// <summary>
    /// Neither flag is read here: no serialized references are ever written, and JSON is checked
    /// only by System.Text.Json's own parsing.
    /// </summary>
    public struct JsonSerializationParameters
    {
        public bool DisableSerializedReferences { get; set; }
        public bool DisableValidation { get; set; }
    }

    public static class JsonSerialization
    {
        internal static readonly List<IJsonAdapter> GlobalAdapters = new();

        public static void AddGlobalAdapter(IJsonAdapter adapter) => GlobalAdapters.Add(adapter);

        public static string ToJson<T>(T value, JsonSerializationParameters parameters = default)
        {
            var writer = new JsonWriter();
            JsonCodec.Write(writer, typeof(T), value);
            return writer.ToString();
        }

        public static T FromJson<T>(string json, JsonSerializationParameters parameters = default)
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return (T)JsonCodec.Read(document.RootElement, typeof(T));
        }
    }
}
