/*
 * Fills an Avalonia ResourceDictionary with six entries keyed "Setup.Welcome" through
 * "Setup.Uninstalled". None of them is built up front: each is built the first time it is looked
 * up, by a static Build method of XamlClosure_4. All six share one XAML context tied to the
 * StateViews.axaml resource URI. The one-argument overload creates an empty dictionary and hands
 * it to the two-argument overload, which can also fill a dictionary the caller already owns.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class df
    {
        public static unsafe void PopulateDefaultResources(global::System.IServiceProvider sp, global::Avalonia.Controls.ResourceDictionary @__that)
        {
            // The context holds the service provider, namespace info and base URI, and every
            // deferred factory below captures it, so later builds resolve against this state.
            var __context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(sp, new object[] { NamespaceInfoProvider.Singleton }, "avares://Pelritor.Setup/Views/StateViews.axaml");
            // Root and intermediate root both point at the target dictionary, so deferred content
            // resolves its root to it.
            __context.RootObject = @__that;
            __context.IntermediateRoot = @__that;
            {
                var __obj = (@__that);
                var obj = __obj;
                // This push must stay paired with PopParent below, and the entries added between
                // them see the dictionary as their parent.
                __context.PushParent(obj);
                if (obj is global::Avalonia.Controls.ResourceDictionary __dictionary)
                {
                    // The extra room covers the six keys added next; for example, a dictionary
                    // holding 3 entries is reserved for at least 9. Each entry stores a function
                    // pointer to an odd-numbered Build method, and that method is called only on
                    // lookup.
                    __dictionary.EnsureCapacity(__dictionary.Count + 6);
                }
                ((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Welcome")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_1, __context));((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Progress")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_3, __context));((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Done")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_5, __context));((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Failed")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_7, __context));((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Uninstall")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_9, __context));((global::Avalonia.Controls.ResourceDictionary)obj).AddDeferred(
                    ((object)("Setup.Uninstalled")),
                    global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>(
                        (global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_4.Build_11, __context));
                // The pop comes after all adds so the parent stack is balanced before name scope
                // handling.
                __context.PopParent();
                // The name scope is attached only when the root is a StyledElement.
                if (__obj is global::Avalonia.StyledElement __styledElement)
                {
                    global::Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
                }
                // Completing marks the name scope as finished, so name lookups no longer wait on
                // later registrations.
                __context.AvaloniaNameScope.Complete();
            }
        }

        /// <summary>
        /// Convenience form that creates, fills and returns a new dictionary.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary PopulateDefaultResources(global::System.IServiceProvider sp)
        {
            var @__that = new global::Avalonia.Controls.ResourceDictionary();
            PopulateDefaultResources(sp, @__that);
            return @__that;
        }
    }
}
