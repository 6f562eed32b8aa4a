namespace Pelritor.App.Services;

/// <summary>How far a preset can run in this build: fully, only on some of its files, or not at all.</summary>
public enum PresetUse { Usable, Limited, Unusable }
