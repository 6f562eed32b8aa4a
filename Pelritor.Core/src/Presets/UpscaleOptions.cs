namespace Pelritor.Core.Presets;

/// <summary>Knobs for upscaling images.</summary>
public sealed class UpscaleOptions
{
    /// <summary>Factor the image is enlarged by.</summary>
    public int Scale { get; set; } = 4;

    /// <summary>Upscale the images.</summary>
    public bool Enabled { get; set; }

    /// <summary>Name of the model to upscale with.</summary>
    public string? Model { get; set; }

    public UpscaleOptions Clone() => (UpscaleOptions)MemberwiseClone();
}
