/*
 * Avalonia window whose only behavior is building its markup-defined content at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views;

public partial class PelritorConnectQrWindow : Window
{
    public PelritorConnectQrWindow()
    {
        InitializeComponent();
    }
}
