/*
 * Describes one FFmpeg hardware encoder and derives its codec from the name.
 */
namespace Pelritor.Engines.Media;

using Pelritor.Core;

/// <summary>
/// One concrete hardware encoder: a name FFmpeg knows it by, the API behind it, and its rate control.
/// </summary>
internal sealed record HardwareEncoder(string Name, HardwareApi Api,
    HardwareRateControl RateControl = HardwareRateControl.Quality)
{
    /// <summary>
    /// Takes the text before the first underscore, so h264_nvenc gives h264.
    /// </summary>
    public string Codec => Name[..Name.IndexOf('_', StringComparison.Ordinal)];
}
