/*
 * Holds a preset id together with a display label and caption.
 */
namespace Pelritor.App.ViewModels;

public sealed record GroupMember(string PresetId, string Label, string Caption);
