// Stand-in for Unity.Serialization.Json.SerializedValueView / SerializedStringView / SerializedArrayView (Unity.Serialization package):
// read-only views over a parsed System.Text.Json element.
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Unity.Serialization.Json
{
    /// <summary>
    /// Each view wraps a System.Text.Json element, not Unity's own parsed data, and offers only the
    /// members below, so Unity's other view kinds and accessors are absent.
    /// </summary>
    public readonly struct SerializedValueView
    {
        internal readonly JsonElement Element;
        internal SerializedValueView(JsonElement element) => Element = element;

        // A primitive's text: a string's content, or the raw text of a number or literal.
        internal string Text => Element.ValueKind == JsonValueKind.String ? Element.GetString() : Element.GetRawText();

        public bool TryGetValue(string name, out SerializedValueView value)
        {
            if (Element.ValueKind == JsonValueKind.Object && Element.TryGetProperty(name, out var member)) { value = new(member); return true; }
            value = default;
            return false;
        }

        public SerializedValueView GetValue(string name) =>
            TryGetValue(name, out var value) ? value : throw new KeyNotFoundException($"No member '{name}' in the serialized object.");

        public int AsInt32() => int.Parse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        public ulong AsUInt64() => ulong.Parse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        public SerializedStringView AsStringView() => new(Text);
        public SerializedArrayView AsArrayView() => new(Element);
    }

    public readonly struct SerializedStringView
    {
        private readonly string _text;
        internal SerializedStringView(string text) => _text = text;
        public override string ToString() => _text;
    }

    public readonly struct SerializedArrayView
    {
        private readonly JsonElement _array;
        internal SerializedArrayView(JsonElement array) => _array = array;

        public IEnumerator<SerializedValueView> GetEnumerator()
        {
            foreach (var element in _array.EnumerateArray()) yield return new SerializedValueView(element);
        }
    }
}
