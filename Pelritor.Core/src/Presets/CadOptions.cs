/*
 * Holds one preset's CAD export choices: the drawing version and the color handling. When they are
 * read from JSON, each passes through LenientEnumJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>
/// Options applied when <see cref="ConversionMode.Cad"/> is selected
/// from the output-format picker. Versioning + color handling.
/// </summary>
public sealed class CadOptions
{
    /// <summary>DXF version of the emitted drawing.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<CadVersion>))]
    public CadVersion Version { get; set; }

    /// <summary>"Vectorize as color" semantics, i.e. how image colors are
    /// mapped onto layers of the emitted drawing.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<CadColors>))]
    public CadColors Colors { get; set; }

    /// <summary>
    /// Both properties are enums, so the shallow MemberwiseClone already gives a fully independent
    /// copy.
    /// </summary>
    public CadOptions Clone() => (CadOptions)MemberwiseClone();
}
