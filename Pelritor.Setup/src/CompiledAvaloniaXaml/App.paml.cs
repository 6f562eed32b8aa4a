/*
 * Builds the styles for the setup window's stylesheet in code, filling a caller-supplied Styles
 * object rather than parsing markup at run time. The entry method first registers four lazily
 * built resources, then appends one Style per visual role, such as text sizes, cards, window
 * chrome buttons, pill and link buttons, a sliding sheet and reduced-motion overrides. Small
 * helpers compose the selectors and setters. A single XamlIlContext is shared by every step, and
 * its parent stack must stay balanced: each push is matched by a pop before the next style is
 * added, with the root popped last.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class df
    {
        /// <summary>
        /// Fills rootInstance in place and returns nothing. Styles are appended in source order,
        /// and later matching styles take precedence in Avalonia, so the open-sheet and
        /// reduced-motion styles near the end can override the sheet and button styles above them.
        /// </summary>
        public static unsafe void acb(IServiceProvider param, Styles rootInstance)
        {
            // The context carries the service provider, the resource URI and the root object, and
            // deferred resources and dynamic-resource lookups resolve through it.
            XamlIlContext.Context<Styles> context = new XamlIlContext.Context<Styles>(param, new object[] { dh.Singleton }, "avares://Pelritor.Setup/Styles/Setup.axaml");
            context.RootObject = rootInstance;
            context.IntermediateRoot = rootInstance;
            // The root is pushed first and popped only after the last style, so every nested push
            // during construction sits above it.
            context.PushParent(rootInstance);

            // Reserves room for exactly the four deferred entries added below, so the dictionary
            // does not grow one entry at a time.
            if (rootInstance.Resources is ResourceDictionary preallocated)
                preallocated.EnsureCapacity(preallocated.Count + 4);
            // A direct cast, so a Resources object of any other dictionary type throws
            // InvalidCastException here rather than being skipped.
            ResourceDictionary resources = (ResourceDictionary)rootInstance.Resources;
            // AddDeferred stores a factory instead of an object, so the entry is built on first
            // lookup of its key, using the captured context.
            resources.AddDeferred("Setup.Close", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_1.Build_1, context));
            resources.AddDeferred("Setup.Minimize", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_1.Build_2, context));
            resources.AddDeferred("Setup.ChevronDown", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_1.Build_3, context));
            resources.AddDeferred("Setup.ChevronUp", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_1.Build_4, context));

            // OfClass matches the exact type, so a subclass of TextBlock carrying the class
            // "title" is not matched.
            Style title = new Style { Selector = OfClass(typeof(TextBlock), "title") };
            title.Add(Set(TextBlock.FontSizeProperty, 26d));
            title.Add(Set(TextBlock.FontWeightProperty, FontWeight.Bold));
            rootInstance.Add(title);

            Style heading = new Style { Selector = OfClass(typeof(TextBlock), "heading") };
            heading.Add(Set(TextBlock.FontSizeProperty, 17d));
            heading.Add(Set(TextBlock.FontWeightProperty, FontWeight.Bold));
            rootInstance.Add(heading);

            Style headings = new Style();
            // Or matches a TextBlock with either class, so one setter covers both h1 and h2
            // without a style for each.
            headings.Selector = Selectors.Or(new System.Collections.Generic.List<Selector> { OfClass(typeof(TextBlock), "h1"), OfClass(typeof(TextBlock), "h2") });
            headings.Add(Set(TextBlock.FontWeightProperty, FontWeight.Bold));
            rootInstance.Add(headings);

            Style card = new Style();
            // Styles that contain a resource setter are pushed so that the dynamic resource sees
            // the style as its parent. Styles with only literal setters, such as title, skip the
            // push.
            context.PushParent(card);
            card.Selector = OfClass(typeof(Border), "setupcard");
            card.Add(ResourceSetter(context, Border.CornerRadiusProperty, "SoftRadiusLarge"));
            // Two comma-separated shadows are layered, each given as x offset, y offset, blur,
            // spread and color: a wide one 10 down with blur 30, and a tight one 2 down with blur
            // 8.
            card.Add(Set(Border.BoxShadowProperty, BoxShadows.Parse("0 10 30 0 #33000000, 0 2 8 0 #1A000000")));
            card.Add(ResourceSetter(context, Border.BorderBrushProperty, "SubtleBorderBrush"));
            card.Add(Set(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));
            card.Add(Set(Visual.ClipToBoundsProperty, true));
            // Pops the card style so the stack again ends at the root before the next style is
            // built.
            context.PopParent();
            rootInstance.Add(card);

            // Sets a fixed 34 by 28 size with zero padding and border for the title-bar buttons.
            // Content is centered so the icon sits in the middle of that box.
            Style chrome = new Style { Selector = OfClass(typeof(Button), "chrome") };
            chrome.Add(Set(Layoutable.WidthProperty, 34d));
            chrome.Add(Set(Layoutable.HeightProperty, 28d));
            chrome.Add(Set(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));
            chrome.Add(Set(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
            chrome.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)));
            chrome.Add(Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            chrome.Add(Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            chrome.Add(Set(InputElement.FocusableProperty, true));
            rootInstance.Add(chrome);

            Style chromePath = new Style();
            context.PushParent(chromePath);
            // Descendant plus OfType matches any Path nested at any depth inside a chrome Button,
            // which is how the icon strokes get their color and width.
            chromePath.Selector = Selectors.OfType(Selectors.Descendant(OfClass(typeof(Button), "chrome")), typeof(Path));
            chromePath.Add(ResourceSetter(context, Shape.StrokeProperty, "TextSecondaryBrush"));
            chromePath.Add(Set(Shape.StrokeThicknessProperty, 1.4));
            chromePath.Add(Set(Shape.StrokeLineCapProperty, PenLineCap.Round));
            context.PopParent();
            rootInstance.Add(chromePath);

            Style closeHoverPresenter = new Style();
            context.PushParent(closeHoverPresenter);
            // Reaches into the control template of a hovered close chrome button and targets only
            // the ContentPresenter named PART_ContentPresenter, so the danger background fills the
            // presenter rather than the Button's own Background.
            closeHoverPresenter.Selector = Selectors.Name(Selectors.OfType(Selectors.Template(CloseButtonHover()), typeof(ContentPresenter)), "PART_ContentPresenter");
            closeHoverPresenter.Add(ResourceSetter(context, ContentPresenter.BackgroundProperty, "DangerBrush"));
            context.PopParent();
            rootInstance.Add(closeHoverPresenter);

            // Pairs with the presenter style above, so on hover the icon stroke changes along with
            // the background.
            Style closeHoverPath = new Style { Selector = Selectors.OfType(Selectors.Descendant(CloseButtonHover()), typeof(Path)) };
            closeHoverPath.Add(Set(Shape.StrokeProperty, new ImmutableSolidColorBrush(uint.MaxValue)));
            rootInstance.Add(closeHoverPath);

            // Large primary buttons: at least 200 wide and 46 high, with 28 horizontal and 10
            // vertical padding and bold 15-point text.
            Style big = new Style { Selector = OfClass(typeof(Button), "big") };
            big.Add(Set(Layoutable.MinWidthProperty, 200d));
            big.Add(Set(Layoutable.MinHeightProperty, 46d));
            big.Add(Set(TemplatedControl.PaddingProperty, new Thickness(28d, 10d, 28d, 10d)));
            big.Add(Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)));
            big.Add(Set(TemplatedControl.FontSizeProperty, 15d));
            big.Add(Set(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            big.Add(Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            big.Add(Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            rootInstance.Add(big);

            // Same shape as big but narrower, at a 120 minimum width with 22 horizontal padding,
            // and with regular-weight 14-point text.
            Style soft = new Style { Selector = OfClass(typeof(Button), "soft") };
            soft.Add(Set(Layoutable.MinWidthProperty, 120d));
            soft.Add(Set(Layoutable.MinHeightProperty, 46d));
            soft.Add(Set(TemplatedControl.PaddingProperty, new Thickness(22d, 10d, 22d, 10d)));
            soft.Add(Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)));
            soft.Add(Set(TemplatedControl.FontSizeProperty, 14d));
            soft.Add(Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            soft.Add(Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            rootInstance.Add(soft);

            Style link = new Style();
            context.PushParent(link);
            link.Selector = OfClass(typeof(Button), "link");
            link.Add(Set(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
            link.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)));
            link.Add(Set(TemplatedControl.PaddingProperty, new Thickness(10d, 6d, 10d, 6d)));
            // Foreground comes from the Setup.LinkBrush resource, the same key used by the link
            // icon strokes and pill text, so all three change together when that resource changes.
            link.Add(ResourceSetter(context, TemplatedControl.ForegroundProperty, "Setup.LinkBrush"));
            link.Add(Set(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            context.PopParent();
            rootInstance.Add(link);

            Style linkPath = new Style();
            context.PushParent(linkPath);
            linkPath.Selector = Selectors.OfType(Selectors.Descendant(OfClass(typeof(Button), "link")), typeof(Path));
            linkPath.Add(ResourceSetter(context, Shape.StrokeProperty, "Setup.LinkBrush"));
            linkPath.Add(Set(Shape.StrokeThicknessProperty, 1.6));
            linkPath.Add(Set(Shape.StrokeLineCapProperty, PenLineCap.Round));
            linkPath.Add(Set(Shape.StrokeJoinProperty, PenLineJoin.Round));
            context.PopParent();
            rootInstance.Add(linkPath);

            Style pill = new Style();
            context.PushParent(pill);
            pill.Selector = OfClass(typeof(Border), "pill");
            pill.Add(Set(Border.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)));
            pill.Add(Set(Decorator.PaddingProperty, new Thickness(9d, 2d, 9d, 2d)));
            pill.Add(ResourceSetter(context, Border.BackgroundProperty, "AccentSoftBrush"));
            pill.Add(Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            context.PopParent();
            rootInstance.Add(pill);

            Style pillText = new Style();
            context.PushParent(pillText);
            // Child, unlike Descendant, matches only a TextBlock that is the direct child of the
            // pill Border, so text nested deeper inside a pill keeps its own style.
            pillText.Selector = Selectors.OfType(Selectors.Child(OfClass(typeof(Border), "pill")), typeof(TextBlock));
            pillText.Add(Set(TextBlock.FontSizeProperty, 12d));
            pillText.Add(Set(TextBlock.FontWeightProperty, FontWeight.Bold));
            pillText.Add(ResourceSetter(context, TextBlock.ForegroundProperty, "Setup.LinkBrush"));
            context.PopParent();
            rootInstance.Add(pillText);

            // The sheet starts translated 460 pixels downward. Because RenderTransform has a 380
            // ms CubicEaseOut transition, switching between that offset and no transform animates
            // rather than jumps.
            Style sheet = new Style();
            context.PushParent(sheet);
            sheet.Selector = OfClass(typeof(Border), "sheet");
            sheet.Add(ResourceSetter(context, Border.BackgroundProperty, "SurfaceBrush"));
            sheet.Add(ResourceSetter(context, Border.CornerRadiusProperty, "SoftRadiusLarge"));
            // The negative y offset of -6 casts the shadow upward, above the sheet's top edge.
            sheet.Add(Set(Border.BoxShadowProperty, BoxShadows.Parse("0 -6 24 0 #26000000")));
            // TransformSetter parses the CSS-like string into a render transform. Here it is a
            // pure vertical translation of 460px.
            sheet.Add(TransformSetter(context, "translateY(460px)"));
            // A fresh Transitions collection is built for this style and assigned through a
            // setter, so every matching Border gets the transition.
            Transitions sheetTransitions = new Transitions();
            sheetTransitions.Add(new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(380),
                Easing = Easing.Parse("CubicEaseOut")
            });
            sheet.Add(Set(Animatable.TransitionsProperty, sheetTransitions));
            context.PopParent();
            rootInstance.Add(sheet);

            Style openSheet = new Style();
            context.PushParent(openSheet);
            // Matches a sheet Border that also carries the open class. Adding open changes the
            // target transform from translateY(460px) to none, and the transition slides the sheet
            // up; removing open slides it back down.
            openSheet.Selector = Selectors.Class(OfClass(typeof(Border), "sheet"), "open");
            openSheet.Add(TransformSetter(context, "none"));
            context.PopParent();
            rootInstance.Add(openSheet);

            Style option = new Style { Selector = OfClass(typeof(CheckBox), "option") };
            option.Add(Set(Layoutable.MarginProperty, new Thickness(0d, 1d, 0d, 1d)));
            rootInstance.Add(option);

            // Lets long option labels wrap inside a CheckBox with class option instead of running
            // past its width.
            Style optionText = new Style { Selector = Selectors.OfType(Selectors.Descendant(OfClass(typeof(CheckBox), "option")), typeof(TextBlock)) };
            optionText.Add(Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            rootInstance.Add(optionText);

            Style clip = new Style();
            context.PushParent(clip);
            clip.Selector = OfClass(typeof(Border), "clip");
            clip.Add(ResourceSetter(context, Border.CornerRadiusProperty, "SoftRadius"));
            clip.Add(Set(Visual.ClipToBoundsProperty, true));
            clip.Add(Set(Border.BoxShadowProperty, BoxShadows.Parse("0 6 22 0 #22000000")));
            clip.Add(ResourceSetter(context, Border.BackgroundProperty, "SurfaceBrush"));
            context.PopParent();
            rootInstance.Add(clip);

            // Outlines a warning box with a 1-pixel border using the WarningBrush resource, on the
            // SurfaceBrush background, with 12 by 8 padding.
            Style warning = new Style();
            context.PushParent(warning);
            warning.Selector = OfClass(typeof(Border), "warning");
            warning.Add(ResourceSetter(context, Border.BackgroundProperty, "SurfaceBrush"));
            warning.Add(ResourceSetter(context, Border.BorderBrushProperty, "WarningBrush"));
            warning.Add(Set(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));
            warning.Add(ResourceSetter(context, Border.CornerRadiusProperty, "SoftRadiusSmall"));
            warning.Add(Set(Decorator.PaddingProperty, new Thickness(12d, 8d, 12d, 8d)));
            context.PopParent();
            rootInstance.Add(warning);

            // Inside a Window with class reduced-motion, sheet Borders get null Transitions. Being
            // added after the sheet style, this wins, so toggling open moves the sheet instantly.
            Style reducedSheet = new Style { Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(ReducedMotionWindow()), typeof(Border)), "sheet") };
            reducedSheet.Add(Set(Animatable.TransitionsProperty, null));
            rootInstance.Add(reducedSheet);

            // Is matches Button and types derived from it, unlike OfType, so every button-derived
            // control inside a reduced-motion window loses its transitions.
            Style reducedButton = new Style { Selector = Selectors.Is(Selectors.Descendant(ReducedMotionWindow()), typeof(Button)) };
            reducedButton.Add(Set(Animatable.TransitionsProperty, null));
            rootInstance.Add(reducedButton);

            Style reducedPressed = new Style();
            context.PushParent(reducedPressed);
            // OfType here matches only the exact Button type while it has the :pressed
            // pseudo-class, forcing an identity transform so a pressed button is not moved or
            // scaled.
            reducedPressed.Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(ReducedMotionWindow()), typeof(Button)), ":pressed");
            reducedPressed.Add(TransformSetter(context, "none"));
            context.PopParent();
            rootInstance.Add(reducedPressed);

            // Matches the push of the root at the start and leaves the parent stack empty.
            context.PopParent();
            if ((object)rootInstance is StyledElement styledElement)
                NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Passing null as the previous selector starts a fresh chain, so the result matches the
        /// type anywhere in the tree, filtered by one style class.
        /// </summary>
        private static Selector OfClass(Type type, string className)
        {
            return Selectors.Class(Selectors.OfType(null, type), className);
        }

        /// <summary>
        /// Chains three conditions, so all of them are required: a Button with classes chrome and
        /// close that is currently under the pointer.
        /// </summary>
        private static Selector CloseButtonHover()
        {
            return Selectors.Class(Selectors.Class(OfClass(typeof(Button), "chrome"), "close"), ":pointerover");
        }

        /// <summary>
        /// Shared by the three reduced-motion styles, so the class name lives in one place.
        /// </summary>
        private static Selector ReducedMotionWindow()
        {
            return OfClass(typeof(Window), "reduced-motion");
        }

        /// <summary>
        /// Builds a literal setter. The value is fixed when the style is built and does not follow
        /// resource changes.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object? value)
        {
            return new Setter { Property = property, Value = value };
        }

        /// <summary>
        /// Builds a setter whose value is a dynamic resource reference. The bound value updates
        /// when the resource named by resourceKey changes, for example on a theme switch.
        /// </summary>
        private static Setter ResourceSetter(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string resourceKey)
        {
            Setter setter = new Setter();
            // The setter is pushed so that ProvideValue can find it as the immediate parent. The
            // pop below restores the stack, which must happen even though the setter is returned.
            context.PushParent(setter);
            setter.Property = property;
            DynamicResourceExtension extension = new DynamicResourceExtension(resourceKey);
            // The target property is set only for the ProvideValue call.
            context.ProvideTargetProperty = XamlIlHelpers.wu();
            setter.Value = extension.ProvideValue(context);
            // Cleared at once so a later conversion using the same context does not see a stale
            // target property.
            context.ProvideTargetProperty = null;
            context.PopParent();
            return setter;
        }

        /// <summary>
        /// Always targets RenderTransform. The caller supplies only the transform text, such as
        /// "translateY(460px)" or "none".
        /// </summary>
        private static Setter TransformSetter(XamlIlContext.Context<Styles> context, string transform)
        {
            Setter setter = new Setter();
            context.PushParent(setter);
            setter.Property = Visual.RenderTransformProperty;
            // The conversion runs with the invariant culture, so the pixel numbers in the string
            // parse the same under any system locale.
            setter.Value = (ITransform?)new TransformConverter().ConvertFrom(context, CultureInfo.InvariantCulture, transform);
            context.PopParent();
            return setter;
        }
    }
}
