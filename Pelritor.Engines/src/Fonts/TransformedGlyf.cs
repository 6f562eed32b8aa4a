/*
 * Declares one immutable result record for the font engine.
 */
namespace Pelritor.Engines.Fonts;

/// <summary>
/// Record equality compares the Data and XMins arrays by reference, not content.
/// </summary>
internal sealed record TransformedGlyf(byte[] Data, int GlyfLength, int LocaLength, bool LongLoca, short[] XMins);
