/*
 * Builds the window for given image metadata. It chains to the parameterless constructor first, so
 * setting the view model afterwards triggers that constructor's DataContextChanged wiring.
 */
using Avalonia.Controls;
using Pelritor.App.ViewModels;
using Pelritor.Core.ImagePreview;
using Pelritor.Core.Logging;
using Pelritor.Core.Processing;

namespace Pelritor.App.Views;

public partial class MetadataWindow : Window
{
    public MetadataWindow(ImageMetadata metadata) : this()
    {
        DataContext = new MetadataViewModel(metadata, ProcessRunner.Default, StopsticksLogger.Instance.Report);
    }
}
