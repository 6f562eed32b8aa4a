/*
 * Saved window position, size and maximized flag; position and size are nullable, so each may be
 * absent.
 */
namespace Pelritor.Core.Settings;

/// Persisted window geometry.
public sealed class WindowBounds
{
    public int? X { get; set; }
    public int? Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public bool Maximized { get; set; }
}
