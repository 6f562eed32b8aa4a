/*
 * Avalonia user control whose content comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Pelritor.App.Views.Pages;

public partial class ErrorPage : UserControl
{
    /// <summary>
    /// Loads that XAML; without this call the control shows nothing.
    /// </summary>
    public ErrorPage() => InitializeComponent();
}
