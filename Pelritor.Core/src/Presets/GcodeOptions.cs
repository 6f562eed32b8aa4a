/*
 * Holds the printer job file setting, which view is used, and Clone returns a member-by-member
 * copy of it.
 */
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>Knobs for printer job files.</summary>
public sealed class GcodeOptions
{
    [JsonConverter(typeof(LenientEnumJsonConverter<GcodeView>))]
    public GcodeView View { get; set; }
    public GcodeOptions Clone() => (GcodeOptions)MemberwiseClone();
}
