namespace Pelritor.App.ViewModels.Pages;

/// <summary>The tabs of the toolbar page's palette: the presets, and the groups of presets.</summary>
public enum PaletteTab { Presets, Groups }
