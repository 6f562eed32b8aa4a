/*
 * Avalonia user control whose constructor builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace Pelritor.App.Views.Pages;

public partial class FieldsPage : UserControl
{
    public FieldsPage()
    {
        // Without this call, the control's markup content never appears.
        InitializeComponent();
    }
}
