/*
 * Turns the draw-on-image tool preset into an ordinary conversion for one picture, and keeps the
 * user's last brush and color on the tool. ConversionOf works on a clone: it clears the tool and
 * sub-preset fields so the clone runs as a plain Convert, and keeps only the marks IsDrawable
 * accepts. A pen, arrow, box or highlight needs two points, a number needs one point, and text
 * needs one point plus text that is not blank. Any other kind is dropped. Remember writes straight
 * onto the tool passed in.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>The draw-on-image tool, said once: where it goes, what part of a preset is the edit,
/// and what it remembers between uses — the brush and the color.</summary>
public static class AnnotateTool
{
    /// <summary>The smallest brush size.</summary>
    public const double MinSize = 0.004;
    /// <summary>
    /// Colors and ColorNameKeys are read by the same index, so both arrays must keep the same
    /// length and order.
    /// </summary>
    public static readonly string[] Colors = ["#E5484D", "#F5A524", "#F9D84A", "#30A46C", "#3E63DD", "#1C1C1C"];
    /// <summary>The accessible names of Colors, key for key.</summary>
    public static readonly string[] ColorNameKeys = ["annotate.red", "annotate.orange", "annotate.yellow", "annotate.green", "annotate.blue", "annotate.black"];

    /// <summary>The format marks are drawn on: the same one the hide tool picks.</summary>
    public static string TargetFor(string? sourceFormat, RoutePlanner planner) => HideTool.TargetFor(sourceFormat, planner);

    /// <summary>The conversion for one picture: the tool's settings, turned into a plain conversion into the given format
    /// with the marks that can be drawn.</summary>
    public static Preset ConversionOf(Preset tool, string targetFormat, IEnumerable<Annotation> marks)
    {
        // The clone keeps every other setting of the tool; only the fields set below are
        // overwritten.
        var conversion = tool.Clone();
        conversion.Kind = PresetKind.Convert;
        conversion.Tool = null;
        conversion.SubPresetIds = [];
        conversion.TargetFormat = targetFormat;
        // Only marks that can be drawn, and copies of them, so the given marks are left as they are.
        conversion.Image.Annotations = marks.Where(IsDrawable).Select(mark => mark.Clone()).ToList();
        // The result is kept even when it is bigger than the source.
        conversion.Output.OnlyIfSmaller = false;
        return conversion;
    }

    /// <summary>Whether the mark has enough to be drawn: lines need two points, text needs a point and some text.</summary>
    public static bool IsDrawable(Annotation mark) => mark.Kind switch
    {
        AnnotationKind.Pen => mark.Points.Count >= 2,
        AnnotationKind.Arrow or AnnotationKind.Box or AnnotationKind.Highlight => mark.Points.Count >= 2,
        AnnotationKind.Text => mark.Points.Count >= 1 && !string.IsNullOrWhiteSpace(mark.Text),
        AnnotationKind.Number => mark.Points.Count >= 1,
        _ => false,
    };

    /// <summary>Remembers the brush and the color in the tool: the next use keeps them.</summary>
    public static void Remember(Preset tool, string color, AnnotationWidth width)
    {
        // The color and width are stored as given, with no check against Colors.
        tool.Image.AnnotationColor = color;
        tool.Image.AnnotationWidth = width;
    }
}
