namespace Pelritor.Engines.Media;

/// <summary>The part of a Live Photo's video to play: where it starts, how long it runs, and
/// which frame is the cover.</summary>
internal readonly record struct LivePhotoClip(double Start, double Length, int CoverFrame);
