/*
 * Plain mutable theme choices where Accent and CornerRadius start at fixed values and the rest
 * start at their type defaults.
 */
namespace Pelritor.Core.Settings;

public sealed class ThemeSettings
{
    public ThemeStyle Style { get; set; }
    public ThemeMode Mode { get; set; }
    public string PresetKey { get; set; }
    public string Accent { get; set; } = "#7F77DD";
    public double CornerRadius { get; set; } = 16;
    public bool? ReduceMotion { get; set; }
    public bool UseSystemFont { get; set; }

    /// <summary>
    /// Every property is a value or a string, so this shallow copy can be edited apart from the
    /// original.
    /// </summary>
    public ThemeSettings Clone() => (ThemeSettings)MemberwiseClone();
}
