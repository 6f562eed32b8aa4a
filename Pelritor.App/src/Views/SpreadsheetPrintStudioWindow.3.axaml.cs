/*
 * Gives this Avalonia window a parameterless constructor whose only work is calling
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pelritor.App;
using Pelritor.App.Models;

namespace Pelritor.App.Views;

public partial class SpreadsheetPrintStudioWindow : Window
{
    public SpreadsheetPrintStudioWindow()
    {
        // Any later setup that uses controls created by InitializeComponent must run after this
        // call.
        InitializeComponent();
    }
}
