/*
 * Builds the installer's welcome screen as a control tree in code, and a data template for
 * SetupViewModel. BuildSetupView makes a two-row Grid: the upper star row holds a centered stack
 * with the icon, the title beside a version pill, a subtitle and two buttons, and the lower auto
 * row holds a license caption. Texts and commands are bound by path to the inherited data context,
 * while localized strings and the chevron shape come from resource lookups by key.
 * BuildSetupTemplate returns a template whose content is created later through a function pointer.
 */
#pragma warning disable CS1591
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pelritor.Setup.ViewModels;

namespace CompiledAvaloniaXaml
{
    public partial class CompiledXamlViews
    {
        private partial class SetupViewFactory
        {
            /// <summary>
            /// The services argument is not read here. The bindings set no Source, so they resolve
            /// only once the root gets a DataContext, usually inherited from its host.
            /// </summary>
            public static object BuildSetupView(IServiceProvider services)
            {
                // The star row takes all leftover height, so the centered stack sits mid-screen.
                // The auto row shrinks to the caption's height.
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(new GridLength(1, GridUnitType.Star)),
                        new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    }
                };
                // The scope is attached to the root so that name lookups from any descendant can
                // find PrimaryButton.
                var nameScope = new NameScope();
                NameScope.SetNameScope(root, nameScope);

                // MaxWidth 470 caps how wide the wrapped subtitle can grow. The 24-pixel side
                // margins keep text off the window edges when the window is narrow.
                var content = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 6,
                    MaxWidth = 470,
                    Margin = new Thickness(24, 0, 24, 0)
                };
                root.Children.Add(content);

                // The PNG is read synchronously from the Pelritor.Setup assembly's avares
                // resources. If the asset is absent, AssetLoader.Open throws and the whole view
                // fails to build.
                var icon = new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://Pelritor.Setup/Assets/Icons/pelritor.png"))),
                    Width = 96,
                    Height = 96,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                content.Children.Add(icon);

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10
                };
                content.Children.Add(header);

                // Unlike the other texts, the title is a fixed literal rather than a resource key.
                var title = new TextBlock { Text = "BellarenConverter" };
                title.Classes.Add("title");
                header.Children.Add(title);

                var versionPill = new Border();
                versionPill.Classes.Add("pill");
                header.Children.Add(versionPill);

                var versionText = new TextBlock();
                versionPill.Child = versionText;
                // Version is read from the data context and shown inside the pill border.
                versionText.Bind(TextBlock.TextProperty, new Binding("Version"));

                var subtitle = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                subtitle.Classes.Add("muted");
                content.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("SubtitleText"));

                // A Name alone is not enough for lookup. The Register call below adds the button
                // to the scope.
                var primaryButton = new Button
                {
                    Name = "PrimaryButton",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 2)
                };
                content.Children.Add(primaryButton);
                nameScope.Register("PrimaryButton", primaryButton);
                primaryButton.Classes.Add("big");
                primaryButton.Classes.Add("accent");
                primaryButton.Bind(ContentControl.ContentProperty, new Binding("PrimaryActionText"));
                primaryButton.Bind(Button.CommandProperty, new Binding("PrimaryActionCommand"));
                // With IsDefault set, pressing Enter in the hosting window runs
                // PrimaryActionCommand.
                primaryButton.IsDefault = true;

                var optionsButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                optionsButton.Classes.Add("link");
                content.Children.Add(optionsButton);
                // This button has no bound Content. What it shows is the text-and-chevron panel
                // assigned next.
                optionsButton.Bind(Button.CommandProperty, new Binding("SecondaryActionCommand"));

                var optionsContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                optionsButton.Content = optionsContent;

                var optionsText = new TextBlock();
                optionsContent.Children.Add(optionsText);
                // A resource observable pushes a new value whenever the keyed resource changes.
                // Lookup walks up from this control, so the key resolves only once the control is
                // in a tree that holds it.
                optionsText.Bind(TextBlock.TextProperty, optionsText.GetResourceObservable("installer.options.title"));

                var chevron = new Path
                {
                    Width = 12,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center
                };
                optionsContent.Children.Add(chevron);
                // The chevron geometry is looked up by key and drawn inside a 12 by 8 box.
                chevron.Bind(Path.DataProperty, chevron.GetResourceObservable("Setup.ChevronUp"));

                var licenseText = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(24, 0, 24, 16),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                root.Children.Add(licenseText);
                // Placing the caption in row 1 pins it below the centered content, at the bottom
                // of the screen.
                Grid.SetRow(licenseText, 1);
                licenseText.Classes.Add("caption");
                licenseText.Bind(TextBlock.TextProperty, licenseText.GetResourceObservable("installer.welcome.license"));

                return root;
            }

            /// <summary>
            /// The unsafe modifier is required to take the address of a static method as a function
            /// pointer.
            /// </summary>
            public static unsafe object BuildSetupTemplate(IServiceProvider services)
            {
                var template = new DataTemplate
                {
                    DataType = typeof(SetupViewModel)
                };
                // The address of BuildSetupTemplateContent is cast to nint and passed with
                // services. The template's content is therefore deferred rather than built here.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)&BuildSetupTemplateContent, services);
                return template;
            }
        }
    }
}
