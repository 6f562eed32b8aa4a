/*
 * Builds in code the controls for two data templates: a batch tile that shows a thumbnail or
 * extension label with status styling and badges, and a wrapping text block for items without a
 * preview. Each builder returns a new control tree whose bindings resolve against the data context
 * that the template host assigns. No state is shared between calls. Brushes and icons come from
 * resource observables, so they update when the resources change.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pelritor.App.Views;

public partial class CropOverlayWindow : Window
{
    private partial class XamlClosure_10
    {
        /// <summary>
        /// Returns a panel in which the bordered tile sits first and three badge dots are stacked
        /// above it. The tile's classes follow the item's flags, so styles can restyle it by state.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var insigniaPanel = new Panel();
            // The tooltip and the accessible name both bind to FileName, so hover text and screen
            // reader text match.
            insigniaPanel.Bind(ToolTip.TipProperty, new Binding("FileName"));
            insigniaPanel.Bind(AutomationProperties.NameProperty, new Binding("FileName"));

            var tile = new Border();
            tile.Classes.Add("tile");
            // While a bound flag is true its class stays on the tile, and it is removed when the
            // flag turns false.
            tile.BindClass("current", new Binding("IsCurrent"), null);
            tile.BindClass("skipped", new Binding("IsSkipped"), null);
            tile.BindClass("failed", new Binding("IsFailed"), null);
            insigniaPanel.Children.Add(tile);

            var tileContent = new Panel();
            tile.Child = tileContent;

            var insigniaText = new TextBlock
            {
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            insigniaText.Bind(TextBlock.TextProperty, new Binding("Extension"));
            insigniaText.Bind(TextBlock.ForegroundProperty, insigniaText.GetResourceObservable("TextSecondaryBrush"));
            // The leading "!" negates the value, so the extension label appears only when no
            // thumbnail is present.
            insigniaText.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
            tileContent.Children.Add(insigniaText);

            // The image is added after the label, so it draws on top. UniformToFill keeps the
            // picture's aspect ratio while covering the tile.
            var thumbImage = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            thumbImage.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            tileContent.Children.Add(thumbImage);

            // Each badge is added after the tile, so it overlays it; its size and placement come
            // from the "badge-dot" style. Each badge's visibility follows only its own flag, so
            // nothing here stops two badges from showing at once.
            var doneBadge = new Border();
            doneBadge.Classes.Add("badge-dot");
            doneBadge.Bind(Border.BackgroundProperty, doneBadge.GetResourceObservable("AccentBrush"));
            doneBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
            insigniaPanel.Children.Add(doneBadge);

            var checkIcon = new PathIcon
            {
                Width = 7.0,
                Height = 7.0
            };
            checkIcon.Bind(PathIcon.DataProperty, checkIcon.GetResourceObservable("Icon.Check"));
            checkIcon.Bind(TemplatedControl.ForegroundProperty, checkIcon.GetResourceObservable("OnAccentBrush"));
            doneBadge.Child = checkIcon;

            var skippedBadge = new Border();
            skippedBadge.Classes.Add("badge-dot");
            skippedBadge.Bind(Border.BackgroundProperty, skippedBadge.GetResourceObservable("TextSecondaryBrush"));
            skippedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSkipped"));
            insigniaPanel.Children.Add(skippedBadge);

            // This 6 by 1.5 bar, drawn in the surface brush on the secondary-text dot, forms a
            // dash.
            var skippedBar = new Border
            {
                Width = 6.0,
                Height = 1.5
            };
            skippedBar.Bind(Border.BackgroundProperty, skippedBar.GetResourceObservable("SurfaceBrush"));
            skippedBadge.Child = skippedBar;

            var failedBadge = new Border();
            failedBadge.Classes.Add("badge-dot");
            failedBadge.Bind(Border.BackgroundProperty, failedBadge.GetResourceObservable("DangerBrush"));
            failedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            insigniaPanel.Children.Add(failedBadge);

            var failedGlyph = new TextBlock
            {
                Text = "!",
                FontSize = 9.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            failedGlyph.Bind(TextBlock.ForegroundProperty, failedGlyph.GetResourceObservable("SurfaceBrush"));
            failedBadge.Child = failedGlyph;

            return insigniaPanel;
        }

        /// <summary>
        /// Returns the fallback for items without a preview.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var thumbFallback = new TextBlock
            {
                FontSize = 12.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                TextWrapping = TextWrapping.Wrap
            };
            // A binding with no path binds to the whole data context, and wrapping lets long
            // labels break across lines.
            thumbFallback.Bind(TextBlock.TextProperty, new Binding());
            thumbFallback.Bind(TextBlock.ForegroundProperty, thumbFallback.GetResourceObservable("TextSecondaryBrush"));
            return thumbFallback;
        }
    }
}
