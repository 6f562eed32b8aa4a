using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views;

public class PelritorConnectQrWindow : Window
{
    public PelritorConnectQrWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
