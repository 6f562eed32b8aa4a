namespace Pelritor.Engines.Watermarks;

/// <summary>
/// Before/after preview images of one frame with their pixel and logical dimensions.
/// </summary>
public sealed record WatermarkPreviewFrame(byte[] BeforePng, byte[] AfterPng, int Width, int Height,
    double LogicalWidth, double LogicalHeight, int PageCount, bool IsPdf, bool IsTemplate);
