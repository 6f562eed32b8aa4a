using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One queued file. Observable, because selection, position and thumbnail change after it is
/// created, and disposable, because its thumbnail may have to be released.</summary>
public sealed partial class StagedFileViewModel : ObservableObject, IDisposable
{
    private readonly Action<StagedFileViewModel> _remove;
    private readonly ILocalizer _loc;
    private readonly FileFormat _format;

    public StagedFileViewModel(string path, FileFormat format, Action<StagedFileViewModel> remove, ILocalizer loc)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        FormatBadge = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        _format = format;
        _remove = remove;
        _loc = loc;
        Oversized = FilePreviews.IsTooLarge(path, format);
    }

    public string Path { get; }
    public string Name { get; }
    public string FormatBadge { get; }
    public bool HasThumbnail => Thumbnail is not null;

    public bool Oversized { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))]
    private bool _isSelected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))]
    private int _position;

    [ObservableProperty]
    private int _setSize;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    /// <summary>What a screen reader says for this item: its position, name and, when selected, that it is.</summary>
    public string AccessibleName => $"{Position}. {Name}" + (IsSelected ? ", " + _loc["home.queue_selected"] : "");

    public string RemoveName => _loc.Format("home.queue_remove_file", Name);

    public CancellationTokenSource Cancellation { get; } = new();

    public async Task LoadPreviewAsync()
    {
        if (Oversized) return;
        try
        {
            var decoded = await FilePreviews.RenderAsync(Path, _format, Cancellation.Token);
            if (Cancellation.IsCancellationRequested)
            {
                // A bitmap that arrives after we cancelled is handed straight back rather than leaked.
                if (FilePreviews.Owns(_format))
                    decoded?.Dispose();
                return;
            }
            Thumbnail = decoded;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the preview was lost; log it quietly and leave the placeholder in its place.
            AppHost.Get<ILogger<StagedFileViewModel>>().LogWarning(ex, "No picture for {File}", Path);
        }
    }

    [RelayCommand]
    private void Remove() => _remove(this);

    public void Dispose()
    {
        Cancellation.Cancel();
        // Release the bitmap only where it was built for this format by the preview service.
        if (FilePreviews.Owns(_format))
            Thumbnail?.Dispose();
        Thumbnail = null;
    }
}
