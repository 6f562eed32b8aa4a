/*
 * Builds the setup failure screen in code as a two-row grid. The star row centres a column holding
 * the badge, title, scrollable error text and caption, and the auto row holds the buttons. Text
 * comes from bindings to StatusText, ErrorDetail and ProgressDetail on the inherited data context,
 * and labels come from resource lookups on each control. The copy button stacks two labels whose
 * visibility is bound to ErrorCopied and its negation, so exactly one of them shows. The second
 * method wraps a separate builder in a data template for SetupViewModel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Pelritor.Setup.ViewModels;

namespace CompiledAvaloniaXaml;

public partial class CompiledXamlViews
{
    private partial class SetupViewFactory
    {
        public static object BuildSetupView2(IServiceProvider serviceProvider)
        {
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(0, GridUnitType.Auto)
                },
                Margin = new Thickness(32, 0, 32, 24)
            };
            // The name scope is attached to root so that "PrimaryButton", registered further down,
            // can be found by name from this tree.
            var nameScope = new NameScope();
            NameScope.SetNameScope(root, nameScope);

            var content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(content);

            var badge = new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(32, 32, 32, 32),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(badge);
            // The background is bound to a resource observable rather than set once, so it follows
            // the DangerBrush found from the badge's place in the tree, including after it is
            // attached.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("DangerBrush"));
            badge.Child = new TextBlock
            {
                Text = "!",
                FontSize = 34,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var title = new TextBlock
            {
                Classes = { "title" },
                FontSize = 22,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("StatusText"));

            // MaxHeight caps the box at 120, so longer error text scrolls vertically. With
            // horizontal scrolling disabled, the text wraps at the viewer's width instead of
            // growing sideways.
            var detailScroller = new ScrollViewer
            {
                MaxHeight = 120,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            content.Children.Add(detailScroller);
            var detail = new SelectableTextBlock
            {
                Classes = { "muted" },
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            detailScroller.Content = detail;
            // SelectableTextBlock derives from TextBlock, so the TextBlock text property applies.
            // It lets the user select and copy the error text.
            detail.Bind(TextBlock.TextProperty, new Binding("ErrorDetail"));

            var caption = new TextBlock
            {
                Classes = { "caption" },
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            content.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new Binding("ProgressDetail"));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };
            // Row 1 is auto-sized, so the buttons take only their own height at the bottom and the
            // star row above gets the rest, where the content is centred.
            Grid.SetRow(actions, 1);
            root.Children.Add(actions);

            var copyButton = new Button { Classes = { "soft" } };
            actions.Children.Add(copyButton);
            copyButton.Bind(Button.CommandProperty, new Binding("CopyErrorCommand"));

            // A Panel places both labels in the same cell. Which one the user sees depends only on
            // the visibility bindings below.
            var copyContent = new Panel();
            copyButton.Content = copyContent;

            var copyLabel = new TextBlock();
            copyContent.Children.Add(copyLabel);
            copyLabel.Bind(TextBlock.TextProperty, copyLabel.GetResourceObservable("installer.error.copy"));
            // The "!" negates the value: while ErrorCopied is false this label shows, and once it
            // turns true the "copied" label replaces it.
            copyLabel.Bind(Visual.IsVisibleProperty, new Binding("!ErrorCopied"));

            var copiedLabel = new TextBlock();
            copyContent.Children.Add(copiedLabel);
            copiedLabel.Bind(TextBlock.TextProperty, copiedLabel.GetResourceObservable("installer.error.copied"));
            copiedLabel.Bind(Visual.IsVisibleProperty, new Binding("ErrorCopied"));

            // IsDefault lets the Enter key invoke this button, and with it PrimaryCommand.
            var primaryButton = new Button
            {
                Name = "PrimaryButton",
                Classes = { "big", "accent" },
                MinWidth = 140,
                IsDefault = true
            };
            actions.Children.Add(primaryButton);
            nameScope.Register("PrimaryButton", primaryButton);
            primaryButton.Bind(ContentControl.ContentProperty, primaryButton.GetResourceObservable("common.close"));
            primaryButton.Bind(Button.CommandProperty, new Binding("PrimaryCommand"));

            return root;
        }

        public static object BuildSetupTemplate2(IServiceProvider serviceProvider)
        {
            // Each time the template builds for a SetupViewModel, it ignores both lambda arguments
            // and calls Build_10 with the captured provider. The cast to Control throws if that
            // result is not a Control.
            return new FuncDataTemplate<SetupViewModel>((_, _) => (Control)Build_10(serviceProvider));
        }
    }
}
