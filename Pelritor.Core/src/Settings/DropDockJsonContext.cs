/*
 * The source-generated JSON context that serializes the drop dock's settings
 * (DropDockSettings.cs) with camel-case names such as screenX.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Settings;

[JsonSerializable(typeof(DropDockSettings))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class DropDockJsonContext : JsonSerializerContext
{
}
