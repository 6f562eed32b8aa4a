using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Settings;

/// <summary>
/// Delegates model reads and writes to the source-generated <see cref="DropDockJsonContext"/>.
/// This avoids reflection-based serialization.
/// </summary>
public sealed class DropDockSettingsJsonConverter : JsonConverter<DropDockSettings>
{
    public override bool HandleNull => true;

    public override DropDockSettings Read(
        ref Utf8JsonReader reader,
        Type type,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // Only replaces this property—the root settings object still decodes normally.
            return new DropDockSettings();
        }

        try
        {
            var model = document.RootElement.Deserialize(DropDockJsonContext.Default.DropDockSettings)
                        ?? new DropDockSettings();
            model.Normalize();
            return model;
        }
        catch (JsonException)
        {
            return new DropDockSettings();
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        DropDockSettings value,
        JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, DropDockJsonContext.Default.DropDockSettings);
    }
}
