namespace Pelritor.App.Controls;

/// <summary>The clip timeline's lanes: the picture, its sound, and the music laid under it.</summary>
public enum ClipLane { Video, Audio, Music }
