namespace Pelritor.Engines.Media;

/// <summary>
/// Songs laid under a joined video: the files and the audio track of each, how long the music
/// runs, whether each file is read over and over, and whether it is cut short (and faded).
/// </summary>
internal sealed record JoinMusic(IReadOnlyList<(string Path, int Ordinal)> Files, double Seconds, bool Repeat, bool Cut);
