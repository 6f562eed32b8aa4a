using System.Text.Json;
using System.Text.Json.Serialization;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Settings;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true
)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(ThemeStyle))]
[JsonSerializable(typeof(List<Pelritor.Core.Presets.Preset>))]
[JsonSerializable(typeof(Pelritor.Core.Presets.TranslateOptions))]
[JsonSerializable(typeof(List<Pelritor.Core.Profiles.ToolbarProfile>))]
[JsonSerializable(typeof(PresetBundle))]
[JsonSerializable(typeof(List<Pelritor.Core.History.HistoryEntry>))]
[JsonSerializable(typeof(CustomTheme))]
internal sealed partial class PelritorJsonContext : JsonSerializerContext;
