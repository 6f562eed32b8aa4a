/*
 * Builds the visual tree for one history entry in code, with every binding resolved against that
 * entry's data context. A header row holds the action buttons on the right, a 42-unit thumbnail
 * with a status badge on the left, and title and metadata in between. Below the header come an
 * optional message, an optional error, and a failure bar whose toggle expands a failure list that
 * uses the shared item templates. Helpers create icon buttons and icons, and they attach
 * resource-backed properties through resource observables.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Called once per realised history item by the item template, so each card gets its own
    /// controls and bindings.
    /// </summary>
    private Control BuildHistoryCard()
    {
        var card = new Border { Padding = new Thickness(14, 10, 14, 10) };
        card.Classes.Add("card");
        card.Classes.Add("history-card");

        var body = new StackPanel { Spacing = 8 };
        card.Child = body;

        // The DockPanel's last child fills the remaining space, so actions (right) and thumbnail
        // (left) must be added before the details column.
        var header = new DockPanel();
        body.Children.Add(header);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        DockPanel.SetDock(actions, Dock.Right);
        // The whole action strip hides when the entry reports no actions, whatever the individual
        // buttons' visibility.
        actions.Bind(Visual.IsVisibleProperty, new Binding("HasActions"));
        header.Children.Add(actions);

        var openFile = CreateIconTextButton("OpenFileCommand", "Icon.File", "home.open_file");
        openFile.Bind(Visual.IsVisibleProperty, new Binding("CanOpenFile"));
        actions.Children.Add(openFile);

        // Icon-only button, so the tooltip and automation name carry its label.
        var openWith = new Button { Padding = new Thickness(8, 5, 8, 5), Content = CreateIcon("Icon.OpenWith", 13) };
        openWith.Bind(Button.CommandProperty, new Binding("OpenWithCommand"));
        openWith.Bind(Visual.IsVisibleProperty, new Binding("CanOpenWith"));
        BindResource(openWith, ToolTip.TipProperty, "home.open_with");
        BindResource(openWith, AutomationProperties.NameProperty, "home.open_with");
        actions.Children.Add(openWith);

        actions.Children.Add(CreateIconTextButton("OpenFolderCommand", "Icon.Folder", "home.open_folder"));

        var undo = CreateIconTextButton("UndoCommand", "Icon.Undo", "home.undo");
        undo.Bind(Visual.IsVisibleProperty, new Binding("CanUndo"));
        BindResource(undo, ToolTip.TipProperty, "home.undo_hint");
        actions.Children.Add(undo);

        // The 42-unit width plus the 12-unit right margin makes 54, which is the indent used by
        // the message, error and failure rows below so they line up with the details column.
        var thumbnailHost = new Panel { Width = 42, Height = 42, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(thumbnailHost, Dock.Left);
        header.Children.Add(thumbnailHost);

        var thumbnailFrame = new Border { ClipToBounds = true };
        BindResource(thumbnailFrame, Border.CornerRadiusProperty, "SoftRadiusSmall");
        BindResource(thumbnailFrame, Border.BackgroundProperty, "AccentSoftBrush");
        thumbnailHost.Children.Add(thumbnailFrame);

        var thumbnailContent = new Panel();
        thumbnailFrame.Child = thumbnailContent;

        // UniformToFill crops the image to fill the square; the frame's ClipToBounds keeps the
        // overflow and the rounded corners tidy.
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        thumbnailContent.Children.Add(thumbnail);

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        BindResource(badgeText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // Exactly one of image, badge text and check icon shows: the image when HasThumbnail is
        // true, the badge text when there is no thumbnail but HasBadgeText is true, and the check
        // icon when both are false.
        badgeText.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("!HasThumbnail"), new Binding("HasBadgeText") },
        });
        thumbnailContent.Children.Add(badgeText);

        var doneIcon = CreateIcon("Icon.Check", 15);
        BindResource(doneIcon, TemplatedControl.ForegroundProperty, "AccentStrongBrush");
        doneIcon.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("!HasThumbnail"), new Binding("!HasBadgeText") },
        });
        thumbnailContent.Children.Add(doneIcon);

        // A circle (radius 999 on an 18-unit square) pinned to the bottom-right corner; the -4
        // margins push it 4 units past the thumbnail's edge so it overlaps the corner.
        var statusBadge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(999),
            Margin = new Thickness(0, 0, -4, -4),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            BorderThickness = new Thickness(1),
        };
        BindResource(statusBadge, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(statusBadge, Border.BorderBrushProperty, "SubtleBorderBrush");
        thumbnailHost.Children.Add(statusBadge);

        var statusContent = new Panel();
        statusBadge.Child = statusContent;

        var successIcon = CreateIcon("Icon.Check", 10);
        BindResource(successIcon, TemplatedControl.ForegroundProperty, "SuccessBrush");
        // Success and alert icons depend on HasErrors with opposite polarity, so exactly one of
        // them is visible.
        successIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasErrors"));
        statusContent.Children.Add(successIcon);

        var alertIcon = CreateIcon("Icon.Alert", 10);
        BindResource(alertIcon, TemplatedControl.ForegroundProperty, "DangerBrush");
        alertIcon.Bind(Visual.IsVisibleProperty, new Binding("HasErrors"));
        statusContent.Children.Add(alertIcon);

        // Added last, so it takes the space between the thumbnail and the actions.
        var details = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        header.Children.Add(details);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(meta);

        // Capped at 420 units, so long detail text is trimmed and does not push the time off the
        // row.
        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        meta.Children.Add(detail);

        var separator = new TextBlock { Text = "·" };
        separator.Classes.Add("caption");
        meta.Children.Add(separator);

        var time = new TextBlock();
        time.Classes.Add("caption");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        meta.Children.Add(time);

        var message = new TextBlock { Margin = new Thickness(54, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        message.Classes.Add("caption");
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));
        body.Children.Add(message);

        // This row is shown by HasError, which is a different property from the HasErrors that
        // drives the status badge.
        var error = new TextBlock { Margin = new Thickness(54, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("caption");
        error.Classes.Add("danger");
        error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        body.Children.Add(error);

        // The failure bar docks Retry on the right and lets the toggle button fill the rest.
        var failureBar = new DockPanel { Margin = new Thickness(54, 0, 0, 0) };
        failureBar.Bind(Visual.IsVisibleProperty, new Binding("HasFailures"));
        body.Children.Add(failureBar);

        var retry = CreateIconTextButton("RetryCommand", "Icon.Refresh", "common.retry");
        DockPanel.SetDock(retry, Dock.Right);
        retry.Bind(Visual.IsVisibleProperty, new Binding("CanRetry"));
        failureBar.Children.Add(retry);

        var toggleFailures = new Button
        {
            Padding = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        toggleFailures.Classes.Add("ghost");
        toggleFailures.Bind(Button.CommandProperty, new Binding("ToggleFailuresCommand"));
        failureBar.Children.Add(toggleFailures);

        var chevron = CreateIcon("Icon.ChevronRight", 12);
        chevron.Classes.Add("chevron");
        chevron.Classes.Add("reading");
        // The "open" class follows IsFailuresExpanded, which lets styles for the chevron class
        // turn the arrow when the list is expanded.
        chevron.BindClass("open", new Binding("IsFailuresExpanded"), null!);

        var failureSummary = new TextBlock();
        failureSummary.Classes.Add("caption");
        failureSummary.Classes.Add("danger");
        failureSummary.Bind(TextBlock.TextProperty, new Binding("FailureSummary"));

        toggleFailures.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { chevron, failureSummary },
        };

        // The 60-unit left margin is the 54 indent plus the toggle button's 6-unit left padding,
        // so the failure names line up with the chevron.
        var failures = new ItemsControl
        {
            Margin = new Thickness(60, 0, 0, 2),
            ItemsPanel = CreateItemsPanelTemplate(),
            ItemTemplate = CreateItemTemplate(),
        };
        failures.Bind(ItemsControl.ItemsSourceProperty, new Binding("Failures"));
        // The list and the chevron state share IsFailuresExpanded, so the toggle command only has
        // to flip that one flag.
        failures.Bind(Visual.IsVisibleProperty, new Binding("IsFailuresExpanded"));
        body.Children.Add(failures);

        return card;
    }

    /// <summary>
    /// The command is bound by name against the item's data context; the label text comes from the
    /// resource key and follows changes to that resource.
    /// </summary>
    private Button CreateIconTextButton(string command, string iconKey, string textKey)
    {
        var button = new Button { Padding = new Thickness(10, 5, 10, 5) };
        button.Bind(Button.CommandProperty, new Binding(command));

        var label = new TextBlock();
        BindResource(label, TextBlock.TextProperty, textKey);

        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { CreateIcon(iconKey, 13), label },
        };
        return button;
    }

    /// <summary>
    /// The geometry is looked up once from the page's resource scope, not tracked. If the key is
    /// missing or does not hold a Geometry, Data stays null and the icon draws nothing.
    /// </summary>
    private PathIcon CreateIcon(string key, double size) => new()
    {
        Width = size,
        Height = size,
        Data = this.FindResource(key) as Geometry,
    };

    /// <summary>
    /// Binds to the resource observable rather than a one-time value, so the property updates when
    /// the resource behind the key changes, for example a theme brush.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
