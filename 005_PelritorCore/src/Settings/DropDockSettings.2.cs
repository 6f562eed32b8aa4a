/*
 * Holds the drop dock's visibility, position, scale and screen coordinates, which a
 * source-generated JSON context serializes with camel-case names such as screenX.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Settings;

public class DropDockSettings
{
    public bool    Enabled     { get; set; } = true;
    /// <summary>
    /// X and Y start null, so fresh settings carry no position until one is assigned.
    /// </summary>
    public int?    X           { get; set; } = null;
    public int?    Y           { get; set; } = null;
    public double  SavedScale  { get; set; } = 1.0;
    public int?    ScreenX     { get; set; } = null;
    public int?    ScreenY     { get; set; } = null;
}

[JsonSerializable(typeof(DropDockSettings))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class DropDockJsonContext : JsonSerializerContext
{
}
