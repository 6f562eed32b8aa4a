namespace Pelritor.App.Controls;

/// <summary>How a click picks clip pieces: only the one clicked, toggled in or out, or the range up to it.</summary>
public enum ClipSelect { Only, Toggle, Range }
