/*
 * Reads a JSON boolean for the icon preference leniently: real true or false tokens keep their
 * value, and anything else counts as true. Writing always emits a plain boolean.
 */
namespace Pelritor.Core.Settings;

using System.Text.Json;
using System.Text.Json.Serialization;

/// JSON ↔ <see cref="bool"/>: `true`/`false` tokens are read as-is; any other value is skipped
/// and read as true.
internal sealed class IconPreferenceJsonConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType is JsonTokenType.True or JsonTokenType.False)
        {
            return reader.GetBoolean();
        }

        // Skip consumes the whole value, including a nested object or array, so the reader ends
        // where the serializer expects.
        reader.Skip();
        return true;
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
