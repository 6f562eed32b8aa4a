#nullable enable


namespace Pelritor.Engines.Cad
{
    /// <summary>
    /// Character-level formatting attributes carried by a single MTEXT run.
    /// </summary>
    internal readonly record struct MTextFormat
    (
        double Height,
        short? ColorIndex,
        int? TrueColor,
        string FontFamily,
        bool Bold,
        bool Italic,
        double WidthFactor,
        double ObliqueDegrees
    );

    /// <summary>
    /// A contiguous run of plain text that shares a single set of formatting
    /// attributes. An MTEXT's formatted content is a sequence of these.
    /// </summary>
    internal readonly record struct MTextRun(string Text, MTextFormat Format);
}
