/*
 * Builds the Avalonia visual trees for an uninstall confirmation screen and a data template for
 * `SetupViewModel`. Each builder first creates a context from the given service provider, which
 * holds the name scope used while building. `Build_10` creates the primary button first and
 * registers it by name. It then nests that button inside a two-row grid whose text, commands and
 * checkbox state come from dynamic resources and data-context bindings. `Build_11` returns a
 * `DataTemplate` whose content is built later by `Build_12`.
 */
namespace CompiledAvaloniaXaml
{
    using System;
    using System.ComponentModel;
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    public partial class df
    {
        
        partial class XamlClosure_4
        {
            /// <summary>
            /// Returns a new `Grid` on every call, so each caller gets separate controls. The named
            /// bindings (`UninstallCommand`, `Description`, `DeleteData` and so on) resolve against
            /// whatever data context the grid inherits.
            /// </summary>
            public static object? Build_10(global::System.IServiceProvider sp)
            {
                var __context = CreateContext(sp);
                // The button is created before the tree so it can be registered by name and then
                // reused as the second child of the bottom button row. `IsDefault` lets the Enter
                // key invoke `UninstallCommand`.
                var primaryButton = new global::Avalonia.Controls.Button
                {
                    Name = "PrimaryButton",
                    Classes = 
                    {"big","accent"},
                    MinWidth = 160,
                    [!global::Avalonia.Controls.ContentControl.ContentProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("installer.uninstall.button"),
                    [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("UninstallCommand"),
                    IsDefault = true,
                };
                // Registering the button makes it findable as `PrimaryButton` through this
                // context's name scope.
                __context.AvaloniaNameScope.Register("PrimaryButton", primaryButton);
                var intermediateRoot = new global::Avalonia.Controls.Grid {
                    // Row 0 is star-sized and takes all height left after row 1, which is sized to
                    // its buttons. For example, with 300 px inside the margins and a 40 px button
                    // row, row 0 gets 260 px. The margin keeps 32 px at each side and 24 px at the
                    // bottom.
                    RowDefinitions = 
                    {new global::Avalonia.Controls.RowDefinition(new  Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star))
                    ,new global::Avalonia.Controls.RowDefinition(new  Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto))}
                    ,Margin = new global::Avalonia.Thickness(32, 0, 32, 24)
                    ,Children = 
                    {new global::Avalonia.Controls.StackPanel
                    {
                        // The content stack sets no `Grid.Row`, so it sits in row 0. It is centred
                        // there, capped at 500 px wide, and its four children are spaced 8 px
                        // apart.
                        Children = 
                        {new global::Avalonia.Controls.Image
                        {
                            // A new `Bitmap` is decoded from the packaged asset stream on each
                            // call.
                            Source = new global::Avalonia.Media.Imaging.Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri("avares://Pelritor.Setup/Assets/Icons/pelritor.png"))),
                            Width = 76,
                            Height = 76,
                            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                            Margin = new global::Avalonia.Thickness(0, 0, 0, 6),
                        }, new global::Avalonia.Controls.TextBlock
                        {
                            Classes = 
                            {"title"},
                            FontSize = 22,
                            TextAlignment = global::Avalonia.Media.TextAlignment.Center,
                            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("installer.uninstall.title"),
                        }, new global::Avalonia.Controls.TextBlock
                        {
                            Classes = 
                            {"muted"},
                            TextAlignment = global::Avalonia.Media.TextAlignment.Center,
                            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Description"),
                        }, new global::Avalonia.Controls.Border
                        {
                            Classes = 
                            {"card"},
                            Padding = new global::Avalonia.Thickness(14, 10, 14, 10),
                            Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
                            Child = new global::Avalonia.Controls.StackPanel
                            {
                                Spacing = 2,
                                Children = 
                                {new global::Avalonia.Controls.CheckBox
                                {
                                    Classes = 
                                    {"option"},
                                    Content = new global::Avalonia.Controls.TextBlock
                                    {
                                        // The checkbox label is a `TextBlock` fed by a dynamic
                                        // resource.
                                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("installer.uninstall.delete_settings"),
                                    },
                                    [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new global::Avalonia.Data.Binding("DeleteData"),
                                }, new global::Avalonia.Controls.TextBlock
                                {
                                    // The 28 px left margin lines the note up under the checkbox
                                    // label instead of under the box itself.
                                    Classes = 
                                    {"caption"},
                                    Margin = new global::Avalonia.Thickness(28, 0, 0, 0),
                                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("DeleteDataNote"),
                                }}
                            },
                        }}
                        ,Spacing = 8
                        ,MaxWidth = 500
                        ,HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
                        ,VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                    },new global::Avalonia.Controls.StackPanel
                    {
                        // The button row goes in row 1, with Cancel placed before the primary
                        // button, laid out horizontally 10 px apart and centred.
                        Children = 
                        {new global::Avalonia.Controls.Button
                        {
                            Classes = 
                            {"soft"},
                            [!global::Avalonia.Controls.ContentControl.ContentProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("common.cancel"),
                            [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("CancelCommand"),
                        }, primaryButton},
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                        Spacing = 10,
                        [global::Avalonia.Controls.Grid.RowProperty] = 1
                    }}
                }
                ;
                return intermediateRoot;
            }
            /// <summary>
            /// `unsafe` is needed to take the function pointer to `Build_12`.
            /// </summary>
            public static unsafe object? Build_11(global::System.IServiceProvider sp)
            {
                var __context = CreateContext(sp);
                // The template's content is not built here. The factory keeps the pointer to
                // `Build_12` together with this context, and each application of the template
                // calls `Build_12` to produce fresh controls.
                var intermediateRoot =new global::Avalonia.Markup.Xaml.Templates.DataTemplate {
                    // `DataType` restricts matching to data of type `SetupViewModel`.
                    DataType = typeof(global::Pelritor.Setup.ViewModels.SetupViewModel),
                    Content = 
                        Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_12, __context),
                 };
                return intermediateRoot;
            }
        }
    }
}
