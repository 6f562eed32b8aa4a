namespace Pelritor.App.ViewModels.Pages;

/// <summary>One entry of the Palette console's tab rail.</summary>
public sealed record PaletteTabItem(PaletteTab Id, string Label);
