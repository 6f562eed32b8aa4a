using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>Knobs for the image family (PNG/JPEG/BMP/GIF/ICO/TIFF/WebP/HEIC/AVIF and RAW).</summary>
public sealed class ImageOptions
{
    /// <summary>Largest space, in pixels, the join puts between images.</summary>
    public const int MaxJoinGap = 1000;

    /// <summary>Join background picked for transparent images.</summary>
    public const string TransparentJoin = "transparent";

    /// <summary>Video playback speeds a GIF or APNG can be made at.</summary>
    public static readonly double[] AnimationSpeeds = [0.25, 0.5, 0.75, 1, 1.5, 2, 4];

    public int Quality { get; set; } = Constants.ImageDefaultQuality;

    public double MaxSizeMb { get; set; } = 1;
    public bool MaxSizeKeepsPixels { get; set; }
    public double MinSizeMb { get; set; }
    [JsonConverter(typeof(ResizeModeJsonConverter))]
    public ResizeMode Resize { get; set; } = ResizeMode.Original;
    [JsonConverter(typeof(LenientEnumJsonConverter<ImageRotation>))]
    public ImageRotation Rotation { get; set; } = ImageRotation.None;
    [JsonConverter(typeof(LenientEnumJsonConverter<ImageFlip>))]
    public ImageFlip Flip { get; set; } = ImageFlip.None;
    [JsonIgnore]
    public bool TurnsOrMirrors => Rotation != ImageRotation.None || Flip != ImageFlip.None;
    /// <summary>True when the picture edit's choices change the picture: a new size, a turn, grey, trimmed or without its background.</summary>
    [JsonIgnore]
    public bool EditsPicture => Resize is not (ResizeMode.None or ResizeMode.Original) || CustomSize is not null
        || ClampedMinShortEdge is not null || TurnsOrMirrors || Grayscale || TrimTransparent || RemoveBackground;
    /// <summary>True when anything changes the pixels, so the file has to be re-encoded.</summary>
    [JsonIgnore]
    public bool ReworksPixels => TurnsOrMirrors || HidesAreas || HasAnnotations || AddsBackdrop;
    // Normalised to drop null entries, so every consumer sees only real marks.
    private List<Annotation>? _annotations;
    public List<Annotation>? Annotations
    {
        get => _annotations;
        set => _annotations = value?.Where(mark => mark is not null).ToList();
    }
    [JsonIgnore]
    public bool HasAnnotations => Annotations is { Count: > 0 };
    /// <summary>Marks take this color unless a mark sets its own.</summary>
    public string? AnnotationColor { get; set; }
    [JsonConverter(typeof(LenientEnumJsonConverter<AnnotationWidth>))]
    public AnnotationWidth AnnotationWidth { get; set; } = AnnotationWidth.Default;
    public BackdropOptions? Backdrop { get; set; }
    [JsonIgnore]
    public bool AddsBackdrop => Backdrop != null;

    /// <summary>Saved backdrop type and colours, kept apart from Backdrop so the image isn't forgotten when they're off.</summary>
    public BackdropOptions? BackdropLook { get; set; }

    /// <summary>Drop the cached copies of the backdrop images (and their fingerprints), keeping each choice's settings.</summary>
    public void ForgetBackdropPictures()
    {
        foreach (var choice in new[] { Backdrop, BackdropLook })
        {
            if (choice is null)
            {
                continue;
            }

            choice.Picture = null;
            choice.PictureWritten = null;
            choice.PictureLength = null;
        }
    }
    public int ResizePercent { get; set; } = Constants.ImageDefaultResizePercent;
    public int LongEdge { get; set; } = Constants.ImageDefaultEdge;
    public int Width { get; set; } = Constants.ImageDefaultEdge;
    /// <summary>Width and height for <c>custom</c>.</summary>
    public CustomImageSize? CustomSize { get; set; }
    /// <summary>Scale up the images whose shorter side is under this many pixels.</summary>
    public int? MinShortEdge { get; set; } = Constants.ImageMinShortEdge;
    [JsonIgnore]
    public int? ClampedMinShortEdge => MinShortEdge is > 0 and var size
        ? Math.Clamp(size, 16, 16384)
        : null;
    public int? Dpi { get; set; }
    public bool KeepMetadata { get; set; } = true;
    public bool KeepColorProfile { get; set; } = true;
    public bool MaxCompression { get; set; }
    public bool KeepSourceQuality { get; set; }
    public bool Grayscale { get; set; }
    public bool TrimTransparent { get; set; }
    public bool RemoveBackground { get; set; }
    public int BackgroundTolerance { get; set; } = Constants.ImageDefaultBackgroundTolerance;
    public bool KeepEnclosedBackground { get; set; } = true;
    /// <summary>Colour flattened under the transparent areas when the target can't keep them.</summary>
    public string? Background { get; set; } = Constants.DefaultImageBackground;
    public TiffCompression TiffCompression { get; set; } = TiffCompression.Lzw;
    public bool MultiPageTiff { get; set; } = true;
    public bool WebpLossless { get; set; }
    /// <summary>Join the pictures handed over into one picture (see <see cref="Preset.JoinsImages"/>).</summary>
    public bool JoinIntoOne { get; set; }
    /// <summary>Which way the join runs when one input is joined: the datasets in a row (side by side) or a column (one below another).</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<ImageJoinDirection>))]
    public ImageJoinDirection JoinDirection { get; set; } = ImageJoinDirection.SideBySide;
    /// <summary>How the datasets fit together when joined: each at its own size, the strip's full width or height, or all at the smallest.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<ImageJoinFit>))]
    public ImageJoinFit JoinFit { get; set; } = ImageJoinFit.Auto;
    /// <summary>Space between the datasets, in pixels.</summary>
    public int JoinGap { get; set; }
    /// <summary>Colour filling the space between joined images; <see cref="TransparentJoin"/> keeps the transparency.</summary>
    public string? JoinBackground { get; set; } = Constants.DefaultImageBackground;
    /// <summary>The space the join puts between the images, as given: 0 up to <see cref="MaxJoinGap"/>.</summary>
    [JsonIgnore]
    public int JoinSpacing => Math.Clamp(JoinGap, 0, MaxJoinGap);
    [JsonConverter(typeof(LenientEnumJsonConverter<FitsTiffMode>))]
    public FitsTiffMode FitsTiff { get; set; } = FitsTiffMode.Auto;
    public bool FitsDebayer { get; set; }
    /// <summary>ICO sizes to embed.</summary>
    public List<int> IcoSizes { get; set; } = [.. Constants.IcoSizeChoices];
    /// <summary>How a hidden area is hidden: blurred, pixellated, or a solid block.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<HideStyle>))]
    public HideStyle HideStyle { get; set; } = HideStyle.Blur;
    /// <summary>How strongly a hidden area is blurred or pixellated: a 1-100 percentage.</summary>
    public int HideStrength { get; set; } = Constants.HideStyleDefaultStrength;
    /// <summary>The regions to hide, in original pixel coordinates.</summary>
    public List<HiddenArea>? HiddenAreas { get; set; }
    [JsonIgnore]
    public bool HidesAreas => HiddenAreas is { Count: > 0 };
    public double AnimationSpeed { get; set; } = Constants.AnimationSpeedDefault;

    /// <summary>How the animation is played back: <see cref="AnimationSpeed"/>, kept inside its range (invalid/unset = 1).</summary>
    [JsonIgnore]
    public double PlaybackSpeed => double.IsFinite(AnimationSpeed) && AnimationSpeed > 0
        ? Math.Clamp(AnimationSpeed, 0.1, 10)
        : 1;

    /// <summary>True when playback isn't at the original speed.</summary>
    [JsonIgnore]
    public bool ChangesSpeed => PlaybackSpeed != 1;

    public ImageOptions Clone()
    {
        var copy = (ImageOptions)MemberwiseClone();
        copy.IcoSizes = [.. IcoSizes];
        copy.HiddenAreas = HiddenAreas?.Select(area => area.Clone()).ToList();
        copy.Annotations = Annotations?.Select(mark => mark.Clone()).ToList();
        copy.Backdrop = Backdrop?.Clone();
        copy.BackdropLook = BackdropLook?.Clone();
        var size = CustomSize;
        copy.CustomSize = size is null ? null : new CustomImageSize
        {
            Width = size.Width, Height = size.Height, LockAspect = size.LockAspect, ShrinkOnly = size.ShrinkOnly,
            Unit = size.Unit, Dpi = size.Dpi,
        };
        return copy;
    }
}
