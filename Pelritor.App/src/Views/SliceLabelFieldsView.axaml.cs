using Avalonia.Controls;

namespace Pelritor.App.Views;

/// <summary>
/// Short-name / icon / show / direction form.
/// </summary>
public partial class SliceLabelFieldsView : UserControl
{
    public SliceLabelFieldsView()
    {
        InitializeComponent();
    }
}
