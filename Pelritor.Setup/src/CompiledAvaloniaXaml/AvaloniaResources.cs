/*
 * Builds Avalonia UI objects in code: one finished control tree and one data template. Build_6
 * makes a two-row grid. The upper row holds a centered column with a check graphic, a headline, a
 * description and an error box. The lower row holds a close button and a primary button. Text,
 * commands and visibility come from data-context bindings, while brushes and button labels come
 * from resource lookups. Build_7 returns a DataTemplate for SetupViewModel whose content is a
 * deferred factory around Build_8, pushing the template as parent on the shared context while it
 * is configured.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Pelritor.Setup.Controls;
using Pelritor.Setup.ViewModels;

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AvaloniaResources
    {
        private partial class XamlClosure_4
        {
            /// <summary>
            /// Returns the grid as a plain object. The bindings are by property name, so they
            /// resolve against whatever DataContext the grid inherits once it is placed in a tree.
            /// </summary>
            public static object Build_6(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                // The star row takes all remaining height and the auto row sizes to the buttons,
                // so the buttons stay at the bottom edge.
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(1.0, GridUnitType.Star),
                        new RowDefinition(0.0, GridUnitType.Auto)
                    },
                    Margin = new Thickness(32.0, 0.0, 32.0, 24.0)
                };

                var content = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 8.0,
                    MaxWidth = 500.0,
                    Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
                };
                // No row is set here, so the column falls in row 0 by default.
                root.Children.Add(content);

                var checkBurst = new CheckBurst
                {
                    Width = 88.0,
                    Height = 88.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                content.Children.Add(checkBurst);
                // A resource observable is used instead of a one-time lookup, so the brush follows
                // later changes to the resource, such as a theme swap.
                checkBurst.Bind(CheckBurst.FillProperty, checkBurst.GetResourceObservable("AccentBrush"));
                checkBurst.Bind(CheckBurst.MarkProperty, checkBurst.GetResourceObservable("OnAccentBrush"));

                var headline = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                headline.Classes.Add("title");
                content.Children.Add(headline);
                headline.Bind(TextBlock.TextProperty, new Binding(nameof(SetupViewModel.Headline), BindingMode.OneWay));

                var description = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                description.Classes.Add("muted");
                content.Children.Add(description);
                description.Bind(TextBlock.TextProperty, new Binding(nameof(SetupViewModel.Description), BindingMode.OneWay));

                var errorBorder = new Border
                {
                    Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
                };
                errorBorder.Classes.Add("warning");
                content.Children.Add(errorBorder);
                // The border shows only when Error is neither null nor empty. For example, an
                // Error of "" hides it. The same path feeds the text inside it further down.
                errorBorder.Bind(Visual.IsVisibleProperty, new Binding(nameof(SetupViewModel.Error), BindingMode.OneWay)
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });

                // Error text taller than 84 units scrolls vertically. With horizontal scrolling
                // disabled, the text is held to the box width and its wrapping takes effect.
                var errorScroller = new ScrollViewer
                {
                    MaxHeight = 84.0,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                errorBorder.Child = errorScroller;

                var errorText = new SelectableTextBlock
                {
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap
                };
                errorScroller.Content = errorText;
                errorText.Bind(TextBlock.TextProperty, new Binding(nameof(SetupViewModel.Error), BindingMode.OneWay));

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10.0
                };
                // Puts the buttons in the auto-sized bottom row.
                Grid.SetRow(buttons, 1);
                root.Children.Add(buttons);

                var closeButton = new Button();
                closeButton.Classes.Add("soft");
                buttons.Children.Add(closeButton);
                closeButton.Bind(ContentControl.ContentProperty, closeButton.GetResourceObservable("common.close"));
                closeButton.Bind(Button.CommandProperty, new Binding(nameof(SetupViewModel.CloseCommand), BindingMode.OneWay));

                var primaryButton = new Button
                {
                    Name = "PrimaryButton"
                };
                // Setting Name alone does not add the button to the name scope. Registering it
                // lets name-based lookups find it.
                context.AvaloniaNameScope.Register("PrimaryButton", primaryButton);
                primaryButton.Classes.Add("big");
                primaryButton.Classes.Add("accent");
                buttons.Children.Add(primaryButton);
                primaryButton.Bind(ContentControl.ContentProperty, primaryButton.GetResourceObservable("installer.done.launch"));
                primaryButton.Bind(Button.CommandProperty, new Binding(nameof(SetupViewModel.LaunchAndCloseCommand), BindingMode.OneWay));
                // As the default button, it runs its command when Enter is pressed.
                primaryButton.IsDefault = true;

                return root;
            }

            public static unsafe object Build_7(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var template = new DataTemplate();
                // The template stays parent on the context until PopParent, so anything resolved
                // while setting it up sees the template.
                context.PushParent(template);
                template.DataType = typeof(SetupViewModel);
                // Content is a factory, not a built control, so Build_8 runs each time the
                // template creates content. Taking Build_8's address as a function pointer is why
                // the method is unsafe.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_8, context);
                context.PopParent();
                return template;
            }
        }
    }
}
