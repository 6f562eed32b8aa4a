/*
 * Represents one row of the crop queue, where the single State value drives the four flags, the
 * badge visibility, the localized status line and the accessible name; the generated State
 * property raises change notifications for all of them whenever it changes. A scaled thumbnail is
 * installed at most once through SetThumbnail, held as a bitmap the row owns, and released in
 * Dispose. After a language switch, RefreshTexts re-raises the two string properties so bindings
 * read them again through the localizer.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Localization;
using System;
using System.Globalization;

namespace Pelritor.App.ViewModels;

/// <summary>Where a file of a tool window's queue stands.</summary>
public enum CropItemState { Waiting, Current, Done, Skipped, Failed }

/// <summary>One row of the batch crop queue. The badge is a third encoding of the
/// state, never the only one: the status line always makes it legible on its own.</summary>
public sealed partial class CropQueueItem : ObservableObject, IDisposable
{
    /// <summary>Long edge of the queue thumbnail. The rows are small; decoding the full
    /// preview just to scale it for display would be the whole-image render the viewer
    /// must avoid.</summary>
    private const int ThumbnailSide = 72;
    private readonly ILocalizer _loc;
    /// <summary>
    /// Key used for the Done status text, so a caller can pick its own wording; it defaults to
    /// "crop.state_done".
    /// </summary>
    private readonly string _doneKey;

    public CropQueueItem(ILocalizer loc, string name, int index, string doneKey = "crop.state_done")
    {
        _loc = loc;
        _doneKey = doneKey;
        Name = name;
        // Index is zero-based but the shown number is one-based: index 0 displays as "1". It is
        // formatted once, with the culture current at construction.
        Number = (index + 1).ToString(CultureInfo.CurrentCulture);
    }

    public string Name { get; }
    public string Number { get; }

    /// <summary>
    /// Every derived property listed here is notified when State changes; a property left off this
    /// list would show a stale value in its bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCurrent))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsSkipped))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(HasBadge))]
    [NotifyPropertyChangedFor(nameof(StateText))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private CropItemState _state;

    /// <summary>A prepared, scaled copy of the item's own preview. Null until one was
    /// installed or when scaling failed; the row draws a placeholder glyph instead.
    /// Owned here because the copy is new and disposed with the item.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    public bool IsCurrent => State == CropItemState.Current;
    public bool IsDone => State == CropItemState.Done;
    public bool IsSkipped => State == CropItemState.Skipped;
    public bool IsFailed => State == CropItemState.Failed;
    /// <summary>
    /// Waiting and Current rows get no badge; only the three finished outcomes do.
    /// </summary>
    public bool HasBadge => IsDone || IsSkipped || IsFailed;
    /// <summary>True once an in-app thumbnail was prepared. Drives the row's glyph/image
    /// switch; without it every row keeps the placeholder.</summary>
    public bool HasThumbnail => Thumbnail is not null;
    /// <summary>
    /// Any state not listed, including the default value, shows the waiting text.
    /// </summary>
    public string StateText => State switch
    {
        CropItemState.Current => _loc["crop.state_current"],
        CropItemState.Done => _loc[_doneKey],
        CropItemState.Skipped => _loc["crop.state_skipped"],
        CropItemState.Failed => _loc["crop.state_failed"],
        _ => _loc["crop.state_waiting"]
    };

    /// <summary>The name AND status as one accessible name, so a screen reader announces
    /// the outcome and never depends on the badge.</summary>
    public string AccessibleName => Name + ": " + StateText;

    /// <summary>Installs a scaled copy of the item's own decoded preview. The first copy
    /// wins; later calls leave the existing thumbnail in place.</summary>
    internal void SetThumbnail(Bitmap preview)
    {
        // Returning early also keeps the owned bitmap from being overwritten while it is still
        // undisposed.
        if (Thumbnail is not null)
        {
            return;
        }

        try
        {
            PixelSize size = preview.PixelSize;
            // The scale is capped at 1, so previews are only ever shrunk. For example, 1440x960
            // gives 72/1440 = 0.05 and a 72x48 thumbnail, while 50x30 gives 1.44, capped to 1, and
            // stays 50x30. Math.Max(1, ...) keeps a very thin image visible: for 7200x10 the
            // height becomes 0.1, which rounds to 0 and is raised to 1.
            double scale = Math.Min(1, (double)ThumbnailSide / Math.Max(size.Width, size.Height));
            Thumbnail = preview.CreateScaledBitmap(
                new PixelSize(Math.Max(1, (int)Math.Round(size.Width * scale)),
                              Math.Max(1, (int)Math.Round(size.Height * scale))),
                BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A row that cannot render gets the placeholder; a thumbnail is a badge
            // for a queue item, never worth surfacing as a failure of the crop.
            Thumbnail = null;
        }
    }

    /// <summary>Re-resolves display strings after a language switch; the outcome itself
    /// rides <see cref="State"/> and survives the switch. Thumbnails are pixels, they
    /// have nothing to translate.</summary>
    internal void RefreshTexts()
    {
        // Only the two strings are raised because the flags and HasBadge depend on State alone,
        // not on the language.
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(AccessibleName));
    }

    public void Dispose()
    {
        // Clearing the property first makes HasThumbnail false, so bindings switch to the
        // placeholder before the bitmap is disposed.
        Bitmap? thumbnail = Thumbnail;
        Thumbnail = null;
        thumbnail?.Dispose();
    }
}
