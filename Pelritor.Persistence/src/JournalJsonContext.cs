using System.Text.Json.Serialization;
using Pelritor.Core.Presets;
namespace Pelritor.Persistence;

/// <summary>Source-generated JSON metadata for the journal's preset snapshots, source lists and file results.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Preset))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(StoredFileResult[]))]
internal sealed partial class JournalJsonContext : JsonSerializerContext;
