using Avalonia.Media;
using Pelritor.App.Services;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>
/// One preset chip in a palette — the short label the palette itself is,
/// with the file format the chip generates beside it.
/// </summary>
public sealed record PaletteChip(
    string PresetId,
    string Label,
    string Caption,
    string? Reason = null,
    PresetUse Use = PresetUse.Usable)
{
    /// <summary>True for every chip but a usable one; such a chip dims.</summary>
    public bool IsDimmed => Use != PresetUse.Usable;

    /// <summary>Whether a drag or a double-click may add the chip — the unusable is display-only.</summary>
    public bool CanAdd => Use != PresetUse.Unusable;

    /// <summary>The chip's tooltip, or null where the chip explains nothing.</summary>
    public object? Tip { get; init; }

    /// <summary>Whether the chip stands for a <c>Group</c> tool — dashed, with a folder mark, so it reads as the one chip that holds tools.</summary>
    public bool IsGroup { get; init; }
}
