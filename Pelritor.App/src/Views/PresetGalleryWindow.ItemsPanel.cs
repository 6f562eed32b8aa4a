using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Pelritor.App.Views;

public partial class PresetGalleryWindow : Window
{
    // Items panel for the gallery: tiles flow left to right and wrap onto new rows.
    private static readonly ITemplate<Panel?> GalleryItemsPanel
        = new FuncTemplate<Panel?>(() => new WrapPanel());
}
