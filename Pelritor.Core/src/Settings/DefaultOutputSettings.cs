/*
 * Sets where converted files go when no other rule applies. Location picks the mode, and
 * SubfolderName and CustomFolder each serve only one Location value.
 */
namespace Pelritor.Core.Settings;

using Pelritor.Core.Presets;

/// Fallback output rule: by default results go next to each source.
public sealed class DefaultOutputSettings
{
    public OutputLocation Location { get; set; } = OutputLocation.SameFolder;

    /// <see cref="OutputLocation.Subfolder"/>: a folder created inside each source's own folder.
    public string SubfolderName { get; set; } = "converted";

    /// <see cref="OutputLocation.CustomFolder"/>: one absolute folder every job writes into.
    public string CustomFolder { get; set; } = "";
}
