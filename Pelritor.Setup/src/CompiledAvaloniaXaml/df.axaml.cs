/*
 * Builds a setup progress view as a two-row Grid: the top row shows either a SlideShow or an idle
 * panel with an icon and heading, and the bottom row shows a percentage, a status line and a
 * ShimmerBar. Every data binding goes through CreateBinding, which builds a compiled property path
 * read through INotifyPropertyChanged accessors and can negate the value. The SlideShow and the
 * idle panel bind visibility to the same source, one plain and one negated, so the two swap
 * places. Build_5 creates a DataTemplate for SetupViewModel whose content is built later by
 * Build_6.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pelritor.App.Controls;
using Pelritor.Setup.Controls;
using Pelritor.Setup.ViewModels;

namespace CompiledAvaloniaXaml
{
    public partial class df
    {
        private partial class XamlClosure_4
        {
            public static object Build_4(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                // "*,Auto" sizes the second row to the footer's content and gives all remaining
                // height to the first row.
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions("*,Auto"),
                    Margin = new Thickness(32, 0, 32, 26)
                };
                context.IntermediateRoot = root;

                var slides = new SlideShow
                {
                    Name = "Slides",
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 520,
                    MediaWidth = 304,
                    MediaHeight = 171,
                    AutoAdvance = TimeSpan.FromSeconds(6)
                };
                // Registering in the name scope is what lets "Slides" be looked up by name later;
                // setting Name alone does not add it.
                context.AvaloniaNameScope.Register("Slides", slides);
                slides.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.zt()));
                root.Children.Add(slides);

                var idlePanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 14
                };
                // Same source as the slides' visibility but negated, so for a boolean value
                // exactly one of the two panels is visible at a time.
                idlePanel.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.zt(), negate: true));
                root.Children.Add(idlePanel);

                // The bitmap is read from the embedded asset while the tree is built, so a missing
                // asset fails this whole build.
                var icon = new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://Pelritor.Setup/Assets/Icons/pelritor.png"))),
                    Width = 84,
                    Height = 84,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                idlePanel.Children.Add(icon);

                var heading = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                heading.Classes.Add("heading");
                heading.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.zw()));
                idlePanel.Children.Add(heading);

                var footer = new StackPanel
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Without SetRow the footer would default to row 0 and overlap the slides.
                Grid.SetRow(footer, 1);
                root.Children.Add(footer);

                var statusLine = new DockPanel();
                footer.Children.Add(statusLine);

                var percent = new TextBlock
                {
                    Margin = new Thickness(12, 0, 0, 0)
                };
                // The percent block is docked right and added before the status block, so the
                // status, added last, fills the remaining width.
                DockPanel.SetDock(percent, Dock.Right);
                percent.Classes.Add("caption");
                var percentBinding = CreateBinding(XamlIlHelpers.zz());
                // The format rounds to a whole number, for example 42.6 becomes "43%".
                percentBinding.StringFormat = "{0:0}%";
                percent.Bind(TextBlock.TextProperty, percentBinding);
                statusLine.Children.Add(percent);

                var status = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                status.Classes.Add("muted");
                status.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.aac()));
                statusLine.Children.Add(status);

                var bar = new ShimmerBar
                {
                    Name = "Bar"
                };
                context.AvaloniaNameScope.Register("Bar", bar);
                // Uses the same source as the percent text, so the bar and the number move
                // together.
                bar.Bind(ShimmerBar.ValueProperty, CreateBinding(XamlIlHelpers.zz()));
                // Resource observables re-apply the brushes if the named resources change, for
                // example on a theme switch.
                bar.Bind(ShimmerBar.TrackProperty, bar.GetResourceObservable("SurfaceAltBrush"));
                bar.Bind(ShimmerBar.FillProperty, bar.GetResourceObservable("AccentBrush"));
                footer.Children.Add(bar);

                return root;
            }

            /// <summary>
            /// With negate set, a Not step is added to the path before the property step, so the
            /// bound value is inverted.
            /// </summary>
            private static CompiledBinding CreateBinding(IPropertyInfo property, bool negate = false)
            {
                var builder = new CompiledBindingPathBuilder();
                if (negate)
                {
                    builder = builder.Not();
                }

                return new CompiledBinding(builder
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            public static unsafe object Build_5(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var dataTemplate = new DataTemplate();
                // PushParent and PopParent must stay paired; the template is the current parent
                // while its type and content are set.
                context.PushParent(dataTemplate);
                dataTemplate.DataType = typeof(SetupViewModel);
                // The content is not built here; the function pointer to Build_6 is wrapped in a
                // factory that runs when the template is instantiated.
                dataTemplate.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (IntPtr)(delegate*<IServiceProvider, object>)&Build_6, context);
                context.PopParent();
                return dataTemplate;
            }
        }
    }
}
