using System.Diagnostics.CodeAnalysis;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Web;

namespace Pelritor.App.ViewModels;

/// <summary>The view model for MergeSource functionality.</summary>
public sealed partial class MergeSource : ObservableObject, IDisposable
{
    private readonly Action<MergeSource> remove;
    private readonly ILocalizer? loc;
    private readonly bool _oversized;

    /// <summary>Initializes a new instance.</summary>
    public MergeSource(string path, Action<MergeSource> remove, ILocalizer? loc = null)
    {
        this.remove = remove;
        this.loc = loc;
        _oversized = FilePreviews.IsTooLarge(path, FormatRegistry.Detect(path));
        Path = path;
        Format = FormatRegistry.Detect(path);
        Cancellation = new();
        Stamp = WebDrop.IsPlaceholder(path) ? new(path, null, null) : FileStamp.Read(path);
    }

    /// <summary>The file's path.</summary>
    public string Path { get; }

    /// <summary>The item's display name: its file name.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The containing folder, empty when unknown.</summary>
    public string Folder => WebDrop.IsPlaceholder(Path) ? "" : (System.IO.Path.GetDirectoryName(Path) ?? "");

    /// <summary>The file's format: what converts it, and its extension.</summary>
    public FileFormat? Format { get; }

    /// <summary>Whether it's a music file.</summary>
    public bool IsMusic => Format?.Category == FormatCategory.Audio;

    /// <summary>A short type label: the extension in capitals.</summary>
    public string FormatBadge => Format is null ? "" : Format.PrimaryExtension.TrimStart('.').ToUpperInvariant();

    /// <summary>Whether it was too big to preview.</summary>
    public bool Oversized => _oversized;

    /// <summary>Row position, shown in the accessible name.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial int Position { get; set; }

    /// <summary>Whether the item is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial bool IsSelected { get; set; }

    /// <summary>The rendered first page or frame: null while loading.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    public partial Bitmap? Thumbnail { get; set; }

    /// <summary>True when the label shows when it was created, not modified.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Time), nameof(Day), nameof(Tip))]
    public partial bool ShowsCreated { get; set; }

    /// <summary>Drops this file: tells the collection to take it out.</summary>
    [RelayCommand]
    private void Remove()
    {
        this.remove(this);
    }

    /// <summary>Generates the thumbnail; a failure or cancellation leaves it unset.</summary>
    public async Task LoadPreviewAsync()
    {
        if (Oversized)
        {
            return;
        }

        try
        {
            Bitmap? bitmap = await FilePreviews.RenderAsync(Path, Format, Cancellation.Token);
            if (Cancellation.IsCancellationRequested)
            {
                if (FilePreviews.Owns(Format)) bitmap?.Dispose();
                return;
            }
            Thumbnail = bitmap;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Cancels preview work; the bitmap is released unless it's the original.</summary>
    public void Dispose()
    {
        Cancellation.Cancel();
        if (FilePreviews.Owns(Format)) Thumbnail?.Dispose();
        Thumbnail = null;
    }

    /// <summary>Cancels preview work.</summary>
    public CancellationTokenSource Cancellation { get; }

    /// <summary>Whether there's a thumbnail to show.</summary>
    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>Selected state and position, for a screen reader.</summary>
    public string AccessibleName => $"{Position}. {Name}"
        + (IsSelected ? ", " + (loc?["home.queue_selected"] ?? "selected") : "");

    /// <summary>Name for the remove button.</summary>
    public string RemoveName => loc is not null ? loc.Format("home.queue_remove_file", Name) : $"Remove {Name}";

    /// <summary>Its disk stamp: the date and time behind the label.</summary>
    public FileStamp Stamp { get; }

    /// <summary>The shown date and time.</summary>
    public string Time => (ShowsCreated ? Stamp.Created : Stamp.Modified)?.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "";

    /// <summary>When, for the label's second line: just the date.</summary>
    public string Day => (ShowsCreated ? Stamp.Created : Stamp.Modified)?.ToLocalTime()
        .ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "";

    /// <summary>Tooltip: the path under the date.</summary>
    public string Tip => Time.Length == 0 ? Path : Path + "\n" + Time;
}
