using Avalonia.Data.Converters;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>
/// The converters the toolbar's held-shot stage binds with.
/// </summary>
public static class ToolbarConverters
{
    /// <summary>The stage's reveal progress, 0–100, onto the 0–1 a reveal binds as a clip inset.</summary>
    public static readonly IValueConverter Percent =
        new FuncValueConverter<double, double>(value => value / 100d);
}
