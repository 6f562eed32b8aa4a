/*
 * Code-behind for the theme page; it starts the preview donut's opening animation whenever the
 * page raises Loaded.
 */
using Avalonia.Controls;

namespace Pelritor.App.Views.Pages;

public partial class ThemePage : UserControl
{
    public ThemePage()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        PreviewDonut.PlayOpenAnimation();
    }
}
