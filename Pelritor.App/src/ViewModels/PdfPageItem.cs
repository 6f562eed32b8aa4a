/*
 * View model for one page of a PDF preview source, holding its page index, a rotation in degrees
 * and a thumbnail bitmap decoded from PNG bytes. Rotation and Thumbnail are generated observable
 * properties whose changes also notify the derived rotation text, preview angle and HasThumbnail.
 * Dispose releases the thumbnail.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Pelritor.Core.Localization;
using Pelritor.Engines.Pdf;

namespace Pelritor.App.ViewModels;

public sealed partial class PdfPageItem : ObservableObject, IDisposable
{
    private readonly ILocalizer _localizer;

    public PdfPageItem(PdfPreviewSource previewSource, int pageIndex, ILocalizer loc)
    {
        _localizer = loc;
        PreviewSource = previewSource;
        PageIndex = pageIndex;
    }

    public PdfPreviewSource PreviewSource { get; }
    public string Path => PreviewSource.Path;
    public int PageIndex { get; }
    public int PageNumber => PageIndex + 1;
    public string PageText => _localizer.Format("pdf_editor.page", PageIndex + 1);
    public string SourceName => System.IO.Path.GetFileName(Path);
    public string RotationText
    {
        get
        {
            // Angles above 180 become negative, so 270 shows as -90, and a zero angle yields empty
            // text.
            var r = Rotation > 180 ? Rotation - 360 : Rotation;
            return r != 0 ? _localizer.Format("pdf_editor.rotation", r) : "";
        }
    }
    public double PreviewRotation => Rotation > 180 ? Rotation - 360 : Rotation;
    public bool HasThumbnail => Thumbnail != null;

    /// <summary>
    /// A new reference is built on each read, so it always carries the current rotation.
    /// </summary>
    public PdfPageReference Reference => new PdfPageReference(Path, PageIndex, Rotation);

    internal void SetThumbnail(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var old = Thumbnail;
        // The property switches to the new bitmap before the old one is disposed, so observers are
        // notified of the replacement first.
        Thumbnail = new Bitmap(ms);
        old?.Dispose();
    }

    public void Dispose()
    {
        Thumbnail?.Dispose();
        Thumbnail = null;
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RotationText))] [NotifyPropertyChangedFor(nameof(PreviewRotation))]
    private int _rotation;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;
    [ObservableProperty] private bool _isThumbnailLoading;
    [ObservableProperty] private bool _isMoving;
}
