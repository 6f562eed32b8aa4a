/*
 * Builds the finished-uninstall page in code and returns its root Grid, which holds a centred
 * message column above a Close button. The name scope is attached to the root before any child is
 * added and is completed only after the button is registered. Captions and brushes come from
 * resource observables. The summary text and the button's command come from bindings on the
 * inherited data context.
 */
#pragma warning disable 1591
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pelritor.Setup.Controls;

namespace CompiledAvaloniaXaml {
    public partial class df
    {
        /// <summary>
        /// The page shown once an uninstall has finished.
        /// </summary>
        private partial class XamlClosure_4
        {
            public static object Build_12(IServiceProvider services)
            {
                var nameScope = new NameScope();
                var root = new Grid();
                NameScope.SetNameScope(root, nameScope);
                // The star row takes all height left over from the auto row, which fits the
                // button, so the message column centres in the space above the button.
                root.RowDefinitions.Add(new RowDefinition(new GridLength(1d, GridUnitType.Star)));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Zero top margin lets the centred column rise to the window's top edge, while 24
                // at the bottom keeps the button off the edge.
                root.Margin = new Thickness(32d, 0d, 32d, 24d);

                var completion = new StackPanel();
                root.Children.Add(completion);
                completion.VerticalAlignment = VerticalAlignment.Center;
                completion.Spacing = 8d;
                completion.MaxWidth = 480d;
                completion.HorizontalAlignment = HorizontalAlignment.Center;

                var checkBurst = new CheckBurst();
                completion.Children.Add(checkBurst);
                checkBurst.Width = 96d;
                checkBurst.Height = 96d;
                checkBurst.HorizontalAlignment = HorizontalAlignment.Center;
                // Resource observables keep both brushes in step when the resource they name
                // changes, for example on a theme switch.
                checkBurst.Bind(CheckBurst.FillProperty, checkBurst.GetResourceObservable("AccentBrush"));
                checkBurst.Bind(CheckBurst.MarkProperty, checkBurst.GetResourceObservable("OnAccentBrush"));

                var title = new TextBlock();
                completion.Children.Add(title);
                title.Classes.Add("title");
                title.FontSize = 22d;
                title.TextAlignment = TextAlignment.Center;
                title.TextWrapping = TextWrapping.Wrap;
                title.Bind(TextBlock.TextProperty, title.GetResourceObservable("installer.uninstall.done_title"));

                var summary = new TextBlock();
                completion.Children.Add(summary);
                summary.Classes.Add("muted");
                summary.TextAlignment = TextAlignment.Center;
                summary.TextWrapping = TextWrapping.Wrap;
                // A binding with no source resolves against the inherited DataContext, so the
                // summary stays empty until a data context supplies UninstallSummary.
                summary.Bind(TextBlock.TextProperty, new Binding("UninstallSummary"));

                var primaryButton = new Button();
                root.Children.Add(primaryButton);
                primaryButton.Name = "PrimaryButton";
                // Registering the button under its name lets code look it up through this name
                // scope.
                nameScope.Register("PrimaryButton", primaryButton);
                Grid.SetRow(primaryButton, 1);
                primaryButton.Classes.Add("big");
                primaryButton.Classes.Add("accent");
                primaryButton.MinWidth = 140d;
                primaryButton.HorizontalAlignment = HorizontalAlignment.Center;
                primaryButton.Bind(ContentControl.ContentProperty, primaryButton.GetResourceObservable("common.close"));
                primaryButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
                // IsDefault makes the Enter key press this button.
                primaryButton.IsDefault = true;

                // Completing the scope marks its registrations as finished, so it follows the only
                // Register call.
                nameScope.Complete();
                return root;
            }
        }
    }
}
#pragma warning restore 1591
