using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class AskCompressionWindow : Window
{
    public AskCompressionWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, false);

        // Focus the first visible option when the window opens, falling back
        // to the start button.
        Opened += (_, _) =>
        {
            IInputElement first =
                QualitySlider.IsEffectivelyVisible ? QualitySlider :
                VideoQuality.IsEffectivelyVisible ? VideoQuality :
                AudioBitrate.IsEffectivelyVisible ? AudioBitrate :
                PdfLevel.IsEffectivelyVisible ? PdfLevel :
                StartCompression;
            first.Focus();
        };
    }

    public CompressionAnswer? Result { get; private set; }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AskCompressionViewModel vm)
            return;
        Result = vm.Answer();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
