/*
 * Turns the background tool preset into a plain PNG conversion for one picture, and keeps the last
 * look on the tool for its next use. LookOf, ConversionOf and Remember all pass the look through
 * Clamped, so whatever is sent or stored is in range.
 */
using Pelritor.Core.Conversion;

namespace Pelritor.Core.Presets;

/// <summary>The background tool, said once: what part of a preset is the change, the target — always a PNG —
/// and what it remembers between uses.</summary>
public static class BackgroundTool
{
    /// <summary>The format the tool makes: a picture cut out of its background needs transparency.</summary>
    public const string Target = "png";

    /// <summary>The look when the tool carries none.</summary>
    public static BackdropOptions DefaultLook => new();

    /// <summary>The look one use of the tool begins with: what the tool carries, else the default, brought into range.</summary>
    public static BackdropOptions LookOf(Preset tool) => (tool.Image.BackdropLook ?? DefaultLook).Clamped();

    /// <summary>The conversion one picture is sent with; the target is always the tool's own.</summary>
    /// <remarks>
    ///   Every setting of the tool rides along, turned into a plain conversion with the look set as the backdrop.
    /// </remarks>
    public static Preset ConversionOf(Preset tool, BackdropOptions look)
    {
        var conversion = tool.Clone();
        conversion.Kind = PresetKind.Convert;
        conversion.Tool = null;
        conversion.SubPresetIds = [];
        conversion.TargetFormat = Target;
        conversion.Image.Backdrop = look.Clamped();
        // The chosen look is left only in Backdrop; BackdropLook is the field the tool remembers
        // between uses.
        conversion.Image.BackdropLook = null;
        // The result is kept even when it is bigger than the source.
        conversion.Output.OnlyIfSmaller = false;
        return conversion;
    }

    /// <summary>Remembers the look in the tool: the next use begins with it.</summary>
    /// <remarks>
    ///   The written picture's time and length are not kept.
    /// </remarks>
    public static void Remember(Preset tool, BackdropOptions look)
    {
        // The clamped copy is written onto the tool itself, and the next LookOf reads it back from
        // there.
        var remembered = look.Clamped();
        remembered.PictureWritten = null;
        remembered.PictureLength = null;
        tool.Image.BackdropLook = remembered;
    }
}
