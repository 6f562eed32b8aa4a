using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelritor.App.ViewModels;

/// <summary>a spreadsheet option with its display label</summary>
public sealed record SpreadsheetChoice<T>(T Value, string Label);

/// <summary>one page of the spreadsheet preview with its thumbnail</summary>
public sealed partial class SpreadsheetPreviewPage(int number) : ObservableObject, IDisposable
{
    public int Number { get; } = number;

    [ObservableProperty]
    Bitmap? _thumbnail;

    public void Dispose() => Thumbnail?.Dispose();
}
