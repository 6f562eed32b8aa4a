namespace Pelritor.App.Services;

/// <summary>
/// The use a step in a preset takes, and the reason behind it.
/// </summary>
public readonly record struct PresetJudgement(PresetUse Use, string Reason);
