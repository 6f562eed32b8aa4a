/*
 * A window lets the user put files in order before a merging preset joins them. AskAsync builds a
 * MergeOrderViewModel from the paths and from the preset's image or media options. It shows the
 * window without blocking and awaits its Closed event. Only the Merge button sets _merged, so any
 * other way of closing yields null. On a merge it clones the preset, writes the view model's join
 * choices into the clone, and returns it with the ordered files. Cards are built in code, and
 * their theme brushes are bound through resource observables.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.Views;

/// <summary>
/// Expanded multi-file merge panel: × drops a file.
/// </summary>
public partial class MergeOrderWindow : Window
{
    /// <summary>
    /// Set only by OnMerge, just before Close. AskAsync reads it after the window has closed to
    /// tell a merge apart from Cancel or from closing the window frame.
    /// </summary>
    private bool _merged;

    public MergeOrderWindow() => InitializeComponent(null, this);

    /// <summary>Whether <paramref name="preset"/> joins the files it is given into one.</summary>
    public static bool Merges(Preset preset) =>
        preset.JoinsImages || preset.JoinsIntoOneMedia || preset.TargetFormat == "pdf" && preset.Pdf.MergeIntoSingle;

    /// <summary>Shows <paramref name="paths"/> to be put in order for a merging preset: the preset with the join
    /// options picked and the files in the chosen order, or null when the merge was cancelled.</summary>
    public static async Task<(Preset Preset, IReadOnlyList<string> Files)?> AskAsync(Preset preset, IReadOnlyList<string> paths)
    {
        // Image join options are handed over only when the preset joins images. Null keeps the
        // view model from offering them.
        var images = preset.JoinsImages ? preset.Image : null;
        // Media options go only to a one-media join whose target is not an audio format. A target
        // whose category is Audio gets null. An id that FindById cannot resolve gives a null
        // category, which is not Audio, so it still gets the media options.
        var videos = preset.JoinsIntoOneMedia && FormatRegistry.FindById(preset.TargetFormat)?.Category != FormatCategory.Audio ? preset.Media : null;
        // The view model is disposed when AskAsync returns, after OrderedFiles has been read into
        // the result.
        using var vm = new MergeOrderViewModel(paths, images, loc: AppHost.Get<ILocalizer>(), videos: videos);
        var window = new MergeOrderWindow { DataContext = vm };
        var closed = new TaskCompletionSource();
        // TrySetResult rather than SetResult, so a second Closed event cannot throw on an already
        // completed task.
        window.Closed += (_, _) => closed.TrySetResult();
        // Show is not modal: the caller awaits the Closed event instead of a dialog result.
        window.Show();
        await closed.Task;
        if (!window._merged) return null;
        // The copy keeps the caller's preset untouched, and only the join options picked in this
        // window are written into it.
        var chosen = preset.Clone();
        if (images is not null) vm.ApplyTo(chosen.Image);
        if (videos is not null) vm.ApplyTo(chosen.Media);
        return (chosen, vm.OrderedFiles);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnMerge(object? sender, RoutedEventArgs e)
    {
        _merged = true;
        Close();
    }

    private async void OnAddMusic(object? sender, RoutedEventArgs e)
    {
        // Without the expected DataContext there is nowhere to add the music, so the click does
        // nothing.
        if (DataContext is not MergeOrderViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = vm.MusicPickerTitle,
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(vm.MusicFilesName) { Patterns = MergeOrderViewModel.MusicPatterns }],
        });
        // Picked items with no local path are dropped by OfType<string>. A cancelled picker passes
        // an empty sequence.
        vm.AddMusic(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>A direction pill: the content on the button's own background.</summary>
    private static IControlTemplate BuildDirectionTemplate() => new FuncControlTemplate<RadioButton>((button, _) =>
    {
        // A radius of 999 exceeds half of any realistic height, so both ends come out fully round
        // whatever the content size.
        var border = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(14, 5) };
        // The background is read from the button itself, so styles that recolour the button also
        // repaint the pill.
        border.Bind(Border.BackgroundProperty, button.GetObservable(TemplatedControl.BackgroundProperty));
        // PART_ContentPresenter is the part name a content control expects for its presenter.
        var content = new ContentPresenter { Name = "PART_ContentPresenter" };
        content.Bind(ContentPresenter.ContentProperty, button.GetObservable(ContentControl.ContentProperty));
        content.Bind(ContentPresenter.ForegroundProperty, button.GetObservable(TemplatedControl.ForegroundProperty));
        border.Child = content;
        return border;
    });

    /// <summary>The cards wrap, row after row, in join order.</summary>
    private static Panel BuildFileOrderPanel() => new WrapPanel();

    /// <summary>
    /// The item parameter is ignored; each card binds by path against the DataContext it inherits
    /// from its item.
    /// </summary>
    internal IDataTemplate CreateMergeCardTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildMergeCard());

    private Control BuildMergeCard()
    {
        // A fixed width of 128 makes cards line up in equal columns as the wrap panel fills rows.
        var card = new Border
        {
            Width = 128,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(14),
        };
        card.Classes.Add("merge-card");
        BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
        card.Bind(ToolTip.TipProperty, new Binding("Tip"));
        card.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel { Spacing = 6 };
        card.Child = content;

        // One 130-high cell overlays the preview frame, the position badge at top left and the
        // remove button at top right.
        var preview = new Panel { Height = 130 };
        content.Children.Add(preview);

        var previewFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
        };
        BindResource(previewFrame, Border.BackgroundProperty, "SurfaceAltBrush");
        preview.Children.Add(previewFrame);

        var previewContent = new Panel();
        previewFrame.Child = previewContent;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // HasThumbnail and its negation on the extension text make exactly one of the two visible.
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        previewContent.Children.Add(thumbnail);

        var extension = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        extension.Bind(TextBlock.TextProperty, new Binding("FormatBadge"));
        BindResource(extension, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        extension.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
        previewContent.Children.Add(extension);

        var badge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(999),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
        };
        BindResource(badge, Border.BackgroundProperty, "AccentBrush");
        preview.Children.Add(badge);

        var position = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        position.Bind(TextBlock.TextProperty, new Binding("Position"));
        BindResource(position, TextBlock.ForegroundProperty, "OnAccentBrush");
        badge.Child = position;

        var remove = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1),
        };
        BindResource(remove, Button.BackgroundProperty, "SurfaceBrush");
        BindResource(remove, Button.BorderBrushProperty, "SubtleBorderBrush");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // The tooltip text is looked up as a resource under this key, so it follows the resources
        // in effect.
        BindResource(remove, ToolTip.TipProperty, "home.queue_remove");
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveName"));
        // The icon geometry is resolved once, when the card is built. The as-cast leaves Data null
        // if the resource is missing or not a Geometry.
        remove.Content = new PathIcon
        {
            Width = 10,
            Height = 10,
            Data = this.FindResource("Icon.Close") as Geometry,
        };
        preview.Children.Add(remove);

        var fileName = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };
        fileName.Classes.Add("caption");
        fileName.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(fileName);

        var details = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, -4, 0, 0),
        };
        details.Classes.Add("caption");
        details.Bind(TextBlock.TextProperty, new Binding("Day"));
        // The details line is hidden when Day is null or empty, so it takes no space.
        details.Bind(Visual.IsVisibleProperty, new Binding("Day") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(details);

        return card;
    }

    /// <summary>
    /// A resource observable pushes a new value whenever the resource changes, for example on a
    /// theme switch, unlike a one-time lookup.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
