/*
 * Target folder and two switches for browser drag-ins, empty or off by default.
 */
namespace Pelritor.Core.Settings;

/// Browser drag-in toggles.
public sealed class BrowserDropSettings
{
    public string Folder { get; set; } = "";

    public bool SaveOnlyConverted { get; set; }

    public bool AllowLocalNetwork { get; set; }
}
