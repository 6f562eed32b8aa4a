namespace Pelritor.Core.Conversion;

/// <summary>A file's route key: a source format → a target format plus the operations layered on top (shaping, frames, OCR, upscale, metadata…). Two requests are equal only when they match on every field.</summary>
public sealed record RouteRequest(string Source, string Target,
  bool Frames = false,
  bool Shaping = false,
  bool MotionPhoto = false,
  bool LivePhoto = false,
  bool Ocr = false,
  bool Translate = false,
  bool Metadata = false,
  bool Upscale = false);
