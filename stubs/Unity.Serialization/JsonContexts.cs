// Stand-in for Unity.Serialization.Json.JsonWriter, JsonSerializationContext<T> and JsonDeserializationContext<T> (Unity.Serialization package):
// what an IJsonAdapter gets to write its value with, or to read it from.
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Unity.Serialization.Json
{
    public sealed class JsonWriter
    {
        private readonly ArrayBufferWriter<byte> _buffer = new();
        internal readonly Utf8JsonWriter Json;

        internal JsonWriter() => Json = new Utf8JsonWriter(_buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        public void WriteBeginObject() => Json.WriteStartObject();
        public void WriteEndObject() => Json.WriteEndObject();
        public void WriteValue(string value) => Json.WriteStringValue(value);
        public void WriteKeyValue(string key, int value) => Json.WriteNumber(key, value);
        public void WriteKeyValueLiteral(string key, string value)
        {
            Json.WritePropertyName(key);
            WriteLiteral(value);
        }

        // Unity's reader keeps an unquoted literal as raw text; System.Text.Json accepts only real JSON values unquoted,
        // so text that is not one is written as a string, which reads back as the same text.
        private void WriteLiteral(string value)
        {
            if (IsJsonValue(value)) Json.WriteRawValue(value);
            else Json.WriteStringValue(value);
        }

        private static bool IsJsonValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try { using var _ = JsonDocument.Parse(text); return true; }
            catch (JsonException) { return false; }
        }

        public override string ToString()
        {
            Json.Flush();
            return Encoding.UTF8.GetString(_buffer.WrittenSpan);
        }
    }

    public readonly struct JsonSerializationContext<TValue>
    {
        internal JsonSerializationContext(JsonWriter writer) => Writer = writer;

        public JsonWriter Writer { get; }

        public void SerializeValue<T>(T value) => JsonCodec.Write(Writer, typeof(T), value);

        public void SerializeValue<T>(string key, T value)
        {
            Writer.Json.WritePropertyName(key);
            JsonCodec.Write(Writer, typeof(T), value);
        }
    }

    public readonly struct JsonDeserializationContext<TValue>
    {
        internal JsonDeserializationContext(SerializedValueView value) => SerializedValue = value;

        public SerializedValueView SerializedValue { get; }

        public T DeserializeValue<T>(SerializedValueView view) => (T)JsonCodec.Read(view.Element, typeof(T));
    }
}
