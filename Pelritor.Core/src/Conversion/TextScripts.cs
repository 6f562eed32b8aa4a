namespace Pelritor.Core.Conversion;

/// <summary>
/// The two renderings of a caption/subtitle overlay script.
/// </summary>
/// <param name="NeedsShaping">Script rendered with shaping.</param>
/// <param name="WithoutWidths">Script rendered without width limits.</param>
public sealed record TextScripts(string NeedsShaping, string WithoutWidths);
