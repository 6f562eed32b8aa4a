[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
public partial class CompiledXamlViews
{
    /// <summary>
    /// Creates a fresh Styles collection and passes it, together with the provider, to acb. The
    /// method then returns that same collection, so any changes acb makes to it are part of the
    /// result. A null provider is forwarded to acb unchanged.
    /// </summary>
    public static global::Avalonia.Styling.Styles BuildStyles(global::System.IServiceProvider a)
    {
         // The collection is created before acb runs. That way acb works on the very object this
         // method hands back, rather than on a separate copy.
         var xamlIlContext_c = new global::Avalonia.Styling.Styles();
        acb(a, xamlIlContext_c);
        return xamlIlContext_c;
    }
    internal partial class DefaultNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// Holds the shared instance of this namespace provider type. The field is public and not
        /// readonly, so any code that assigns it changes what every later reader gets.
        /// </summary>
        public static  global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        
        /// <summary>
        /// The static constructor runs once, before the first access to any static member of this
        /// class. So a normal read of Singleton returns the instance created here, unless other
        /// code has reassigned the field.
        /// </summary>
        static DefaultNamespaceInfoProvider()
        {
            Singleton = new DefaultNamespaceInfoProvider();
        }
    }
    
    internal partial class SetupNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// This instance is placed in the object array of every context that
        /// XamlClosure_1.CreateContext creates, next to the Setup.axaml URI.
        /// </summary>
        public static  global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        
        /// <summary>
        /// As with the other providers, the static constructor fills Singleton before its first
        /// read.
        /// </summary>
        static SetupNamespaceInfoProvider()
        {
            Singleton = new SetupNamespaceInfoProvider();
        }
    }
    /// <summary>
    /// Holds the geometry factories for Setup.axaml. Each Build_n first creates a context through
    /// CreateContext and then parses a path string. Each call returns a new StreamGeometry, not a
    /// shared one.
    /// </summary>
    class XamlClosure_1
    {
        /// <summary>
        /// The path "M1,1 L11,11 M11,1 L1,11" has two separate strokes: one from (1,1) to (11,11)
        /// and one from (11,1) to (1,11). They cross at (6,6) and draw an X within a 12 by 12 area.
        /// </summary>
        public static global::System.Object Build_1(global::System.IServiceProvider a)
        {
            // Creating the context asks the provider for a root object. A root that is not a
            // Styles makes this call throw before any path is parsed.
            var xamlIlContext_c = CreateContext(a);
// The string is parsed again on every call, so each caller receives its own geometry instance.
return global::Avalonia.Media.StreamGeometry.Parse("M1,1 L11,11 M11,1 L1,11");
        }
        /// <summary>
        /// Wraps the provider in a typed context that carries this class's namespace provider and
        /// the Setup.axaml resource URI. Every Build_n in this class goes through here first.
        /// </summary>
        public static global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Styling.Styles> CreateContext(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Styling.Styles>(a, new object[]{CompiledXamlViews.SetupNamespaceInfoProvider.Singleton}, "avares://Pelritor.Setup/Styles/Setup.axaml");
// A null provider is accepted. The context is still created and returned, but no root object is
// copied from a provider.
if(a!=null){var rootObjectProvider = a.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) as global::Avalonia.Markup.Xaml.IRootObjectProvider;
// If the provider does not offer IRootObjectProvider, the as cast gives null. The null-conditional
// access then leaves rootObject null, and the assignment below is skipped.
var rootObject = rootObjectProvider?.RootObject;
// This is a direct cast, unlike the as cast above. A root object of any type other than Styles
// throws InvalidCastException here instead of being ignored.
if (rootObject != null) xamlIlContext_c.RootObject = (global::Avalonia.Styling.Styles)rootObject;}
            return xamlIlContext_c;
        }
        /// <summary>
        /// Builds a context the same way as Build_1 before it parses.
        /// </summary>
        public static global::System.Object Build_2(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// One horizontal stroke from (1,6) to (11,6), across the middle of the same 12 by 12 area that
// Build_1 uses.
return global::Avalonia.Media.StreamGeometry.Parse("M1,6 L11,6");
        }
        public static global::System.Object Build_3(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// An open chevron from (1,1) down to (6,6) and back up to (11,1), so its point faces downward.
return global::Avalonia.Media.StreamGeometry.Parse("M1,1 L6,6 L11,1");
        }
        public static global::System.Object Build_4(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// The mirror of Build_3: from (1,6) up to (6,1) and down to (11,6), so the point faces upward.
return global::Avalonia.Media.StreamGeometry.Parse("M1,6 L6,1 L11,6");
        }
    }
    internal partial class SoftNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// This instance goes into every context that XamlClosure_2.CreateContext creates, next to
        /// the Soft.axaml URI.
        /// </summary>
        public static  global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        
        /// <summary>
        /// Runs once, before the first static access, and fills Singleton.
        /// </summary>
        static SoftNamespaceInfoProvider()
        {
            Singleton = new SoftNamespaceInfoProvider();
        }
    }
    /// <summary>
    /// Holds the Soft.axaml factories: brushes (Build_1 to Build_48), a font family (Build_49) and
    /// an easing (Build_50). Each one creates its own context first and then constructs a new
    /// object, so no result is shared between callers.
    /// </summary>
    class XamlClosure_2
    {
        public static global::System.Object Build_1(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Color.FromUInt32 reads the integer as packed ARGB, with alpha in the highest byte, then red,
// green and blue. Any value below 4278190080 has an alpha under 255, so the brush is partly
// transparent.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4294374897)};
        }
        /// <summary>
        /// Built the same way as XamlClosure_1.CreateContext. The two differ only in the namespace
        /// provider instance and the resource URI they carry; both produce a Styles-typed context.
        /// </summary>
        public static global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Styling.Styles> CreateContext(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Styling.Styles>(a, new object[]{CompiledXamlViews.SoftNamespaceInfoProvider.Singleton}, "avares://Pelritor.Setup/Styles/Soft.axaml");
// A null provider still yields a context, just one with no root object taken from the provider.
if(a!=null){var rootObjectProvider = a.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) as global::Avalonia.Markup.Xaml.IRootObjectProvider;
var rootObject = rootObjectProvider?.RootObject;
// A direct cast, so a non-Styles root object throws InvalidCastException rather than being
// skipped.
if (rootObject != null) xamlIlContext_c.RootObject = (global::Avalonia.Styling.Styles)rootObject;}
            return xamlIlContext_c;
        }
        public static global::System.Object Build_2(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// A new SolidColorBrush is allocated on each call. Changing a returned brush therefore does not
// affect brushes returned by earlier or later calls.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4294967295)};
        }
        public static global::System.Object Build_3(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4293914086)};
        }
        public static global::System.Object Build_4(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Small packed values like this one still follow the ARGB layout. Only the top byte decides
// opacity, so a low number can carry a low alpha together with a full colour.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(369098752)};
        }
        public static global::System.Object Build_5(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4280229405)};
        }
        public static global::System.Object Build_6(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4285229670)};
        }
        public static global::System.Object Build_7(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4291246649)};
        }
        public static global::System.Object Build_8(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(449264185)};
        }
        public static global::System.Object Build_9(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4279204442)};
        }
        public static global::System.Object Build_10(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(437221978)};
        }
        public static global::System.Object Build_11(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4288305932)};
        }
        public static global::System.Object Build_12(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(530209548)};
        }
        public static global::System.Object Build_13(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(315046457)};
        }
        public static global::System.Object Build_14(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4286543837)};
        }
        public static global::System.Object Build_15(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(780105693)};
        }
        public static global::System.Object Build_16(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(394229725)};
        }
        public static global::System.Object Build_17(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4284438950)};
        }
        public static global::System.Object Build_18(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4279637018)};
        }
        public static global::System.Object Build_19(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Uses the same packed value as Build_2, but the two methods return separate brush objects.
// Editing one leaves the other unchanged.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4294967295)};
        }
        public static global::System.Object Build_20(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Repeats Build_3's value as its own brush instance.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4293914086)};
        }
        public static global::System.Object Build_21(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4293321690)};
        }
        public static global::System.Object Build_22(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(687865856)};
        }
        public static global::System.Object Build_23(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(1023410176)};
        }
        public static global::System.Object Build_24(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Same value as Build_23. Each method still returns an independent brush.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(1023410176)};
        }
        public static global::System.Object Build_25(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4279966489)};
        }
        public static global::System.Object Build_26(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4280690212)};
        }
        public static global::System.Object Build_27(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4281413934)};
        }
        public static global::System.Object Build_28(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(486539263)};
        }
        public static global::System.Object Build_29(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4294045672)};
        }
        public static global::System.Object Build_30(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4289637540)};
        }
        public static global::System.Object Build_31(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4293957013)};
        }
        public static global::System.Object Build_32(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(653301141)};
        }
        public static global::System.Object Build_33(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4284336805)};
        }
        public static global::System.Object Build_34(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(643680933)};
        }
        public static global::System.Object Build_35(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4293893927)};
        }
        public static global::System.Object Build_36(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(653238055)};
        }
        public static global::System.Object Build_37(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Same value as Build_32, returned as a separate brush.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(653301141)};
        }
        public static global::System.Object Build_38(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Build_38 to Build_42 repeat the values of Build_14 to Build_18, one for one, each as a new
// brush.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4286543837)};
        }
        public static global::System.Object Build_39(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(780105693)};
        }
        public static global::System.Object Build_40(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(394229725)};
        }
        public static global::System.Object Build_41(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4284438950)};
        }
        public static global::System.Object Build_42(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4279637018)};
        }
        public static global::System.Object Build_43(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Build_43 and Build_44 repeat the values of Build_26 and Build_27.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4280690212)};
        }
        public static global::System.Object Build_44(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4281413934)};
        }
        public static global::System.Object Build_45(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(4282006070)};
        }
        public static global::System.Object Build_46(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(956301311)};
        }
        public static global::System.Object Build_47(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(1308622847)};
        }
        public static global::System.Object Build_48(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Same value as Build_47, as a separate instance.
return new global::Avalonia.Media.SolidColorBrush{Color=global::Avalonia.Media.Color.FromUInt32(1308622847)};
        }
        public static global::System.Object Build_49(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// The font family is built from the context's BaseUri and a comma-separated list of family names.
// The base URI lets resource-based font names resolve relative to this document. The
// comma-separated names form a fallback list for the font family.
return new global::Avalonia.Media.FontFamily(((global::Avalonia.Markup.Xaml.IUriContext)xamlIlContext_c).BaseUri, "Segoe UI, Malgun Gothic, Microsoft YaHei, sans-serif");
        }
        public static global::System.Object Build_50(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
// Returns a new BackEaseOut on each call. This easing curve briefly overshoots its end value
// before it settles.
return new global::Avalonia.Animation.Easings.BackEaseOut();
        }
    }
    internal partial class ThemeNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// Shared instance of the theme namespace provider. The static constructor below fills it
        /// before its first read.
        /// </summary>
        public static  global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        
        static ThemeNamespaceInfoProvider()
        {
            Singleton = new ThemeNamespaceInfoProvider();
        }
    }
    internal partial class StateViewsNamespaceInfoProvider : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// This instance is passed into every context that SetupViewFactory.CreateContext creates,
        /// next to the StateViews.axaml URI.
        /// </summary>
        public static  global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;
        
        static StateViewsNamespaceInfoProvider()
        {
            Singleton = new StateViewsNamespaceInfoProvider();
        }
    }
    partial class SetupViewFactory
    {
        /// <summary>
        /// Returns a DataTemplate for SetupViewModel data. The control tree is not built here; it
        /// is deferred through a pointer to BuildSetupView. The method is unsafe because it takes
        /// the address of that static method as a function pointer.
        /// </summary>
        public static unsafe global::System.Object Build_1(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = CreateContext(a);
var template = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
// PushParent here is balanced by PopParent after the template's members are set. The two calls
// must stay paired around that setup.
xamlIlContext_c.PushParent(template);
// DataType limits the template to data whose runtime type is SetupViewModel or a type derived from
// it.
template.DataType = typeof(global::Pelritor.Setup.ViewModels.SetupViewModel);
// The address of BuildSetupView is cast to nint and passed with the current context. This lets the
// helper call BuildSetupView later, when the template's content is needed, instead of building the
// controls now.
template.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&BuildSetupView, xamlIlContext_c);
xamlIlContext_c.PopParent();
            // Returned as object, so callers cast it to the template type they expect.
            return template;
        }
        /// <summary>
        /// Unlike the two closures, this context is typed to ResourceDictionary and bound to
        /// StateViews.axaml. Any root object the provider supplies must therefore be a
        /// ResourceDictionary.
        /// </summary>
        public static global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> CreateContext(global::System.IServiceProvider a)
        {
            var xamlIlContext_c = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(a, new object[]{CompiledXamlViews.StateViewsNamespaceInfoProvider.Singleton}, "avares://Pelritor.Setup/Views/StateViews.axaml");
// A null provider, or one without IRootObjectProvider, leaves the context without a root object.
if(a!=null){var rootObjectProvider = a.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) as global::Avalonia.Markup.Xaml.IRootObjectProvider;
var rootObject = rootObjectProvider?.RootObject;
// A direct cast: a root object of any other type throws InvalidCastException here.
if (rootObject != null) xamlIlContext_c.RootObject = (global::Avalonia.Controls.ResourceDictionary)rootObject;}
            return xamlIlContext_c;
        }
    }
}
