/*
 * Builds a wrapping text control whose content comes from a binding, and declares a record that
 * holds a supporter's name, URL, optional logo and a flag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia;
using Avalonia.Data;
using Pelritor.Core;
using System;
using System.Text.Json;
using Markdig;

namespace Pelritor.App.Views;

public partial class SpreadsheetPrintStudioWindow : Window
{
    private static Control BuildWrappedText(IServiceProvider services)
    {
        var textBlock = new TextBlock();
        // With no explicit source, the path "Text" resolves against the TextBlock's inherited
        // DataContext.
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        textBlock.TextWrapping = TextWrapping.Wrap;
        return textBlock;
    }
}

/// <summary>
/// LightOnly is false unless a caller passes it.
/// </summary>
public sealed record SupporterItem(string Name, string Url, global::Avalonia.Media.Imaging.Bitmap? Logo, bool LightOnly = false);
