namespace Pelritor.App.Controls;

/// <summary>What the clip's arrow keys and preview follow: the start, the end or the playhead.</summary>
public enum ClipHandle { Playhead, Start, End }
