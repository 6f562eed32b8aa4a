using Pelritor.Core.Presets;

namespace Pelritor.Engines.Magick;

/// <summary>
/// <c>EditsPicture</c>, which the layered and cursor paths read off <see cref="ImageOptions"/> and Core does not
/// declare: whether the options resize, grey or trim the picture or take its background away. An instance
/// member of that name in Core takes over from this one.
/// </summary>
internal static class ImageOptionsEdits
{
    extension(ImageOptions options)
    {
        public bool EditsPicture =>
            options.Resize is not (ResizeMode.None or ResizeMode.Original)
            || options.ClampedMinShortEdge is not null
            || options.Grayscale
            || options.TrimTransparent
            || options.RemoveBackground;
    }
}
