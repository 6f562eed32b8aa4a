/*
 * Reaches the COM object behind Explorer's desktop folder view and hands it to a callback. Use
 * creates ShellWindows by CLSID and finds the desktop window. It then asks that window for its
 * top-level browser, takes the browser's active shell view and gets the view's background object
 * as IDispatch. Every object acquired on the way is fully released in the finally block, even when
 * a step throws. The callback therefore must not keep the object it receives after it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pelritor.Platform.Windows;

/// <summary>
///     Explorer's desktop shell view, reached through <c>ShellWindows</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DesktopShellView
{
    /// <summary><c>CSIDL_DESKTOP</c>, the virtual desktop folder.</summary>
    private const int CSIDL_DESKTOP = 0;

    /// <summary><c>SWC_DESKTOP</c>, the windows class of the shell's desktop-hosting window.</summary>
    private const int SWC_DESKTOP = 8;

    /// <summary><c>SWFO_NEEDDISPATCH</c>, which returns the window as an <c>IDispatch</c> we can query for the browser.</summary>
    private const int SWFO_NEEDDISPATCH = 1;

    /// <summary><c>SVGIO_BACKGROUND</c>, the shell view's background object: the folder itself.</summary>
    private const uint SVGIO_BACKGROUND = 0;

    /// <summary>IID_IDispatch.</summary>
    private static readonly Guid IID_IDispatch = new("00020400-0000-0000-C000-000000000046");

    /// <summary><c>IShellView</c>, of which only <c>GetItemObject</c> is used.</summary>
    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        /// <summary>
        /// These empty methods only hold vtable slots, so that GetItemObject lands at its native
        /// position. Their signatures do not match the native ones, so they must never be called.
        /// </summary>
        void GetWindow();

        void ContextSensitiveHelp();

        void TranslateAccelerator();

        void EnableModeless();

        void UIActivate();

        void Refresh();

        void CreateViewWindow();

        void DestroyViewWindow();

        void GetCurrentInfo();

        void AddPropertySheetPages();

        void SaveViewState();

        void SelectItem();

        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetItemObject(uint item, ref Guid riid);
    }

    /// <summary><c>IShellWindows</c>, reduced to <c>FindWindowSW</c>.</summary>
    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IShellWindows
    {
        /// <summary>
        /// These are placeholders that keep FindWindowSW at its slot in the dual interface. They
        /// must not be called.
        /// </summary>
        void get_Count();

        void Item();

        void _NewEnum();

        void Register();

        void RegisterPending();

        void Revoke();

        void OnNavigate();

        void OnActivated();

        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW(ref object location, ref object locationRoot, int windowClass,
            out int hwnd, int options);
    }

    /// <summary>Runs <paramref name="use" /> on Explorer's desktop shell view, releasing every COM object in between.</summary>
    public static T Use<T>(Func<object, T> use)
    {
        // With throwOnError set, an unregistered CLSID throws instead of returning null.
        var shellWindowsType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"), throwOnError: true)!;

        // The variables are declared outside the try so the finally block can release whatever was
        // obtained before a failure.
        object? shellWindows = null, window = null, browser = null, view = null, background = null;
        try
        {
            shellWindows = Activator.CreateInstance(shellWindowsType)
                ?? throw new InvalidOperationException("ShellWindows is not available.");

            // The ref parameters need variables, so the desktop CSIDL is boxed here.
            var location = (object)CSIDL_DESKTOP;
            object? optional = null;
            window = ((IShellWindows)shellWindows).FindWindowSW(ref location, ref optional!, SWC_DESKTOP, out _,
                         SWFO_NEEDDISPATCH)
                   ?? throw new InvalidOperationException("Explorer's desktop window was not found.");

            var stopLevel = ShellInterop.SID_STopLevelBrowser;
            var iid = typeof(ShellInterop.IShellBrowser).GUID;
            browser = ((ShellInterop.IServiceProvider)window).QueryService(ref stopLevel, ref iid);
            view = ((ShellInterop.IShellBrowser)browser).QueryActiveShellView();
            var riid = IID_IDispatch;
            background = ((IShellView)view).GetItemObject(SVGIO_BACKGROUND, ref riid);
            // The background object is released as soon as use returns.
            return use(background);
        }
        finally
        {
            // Objects are released in reverse order of acquisition. OfType drops the ones never
            // reached, IsComObject skips non-COM objects, and Distinct releases a wrapper held by
            // two variables only once.
            foreach (var obj in new[] { background, view, browser, window, shellWindows }.OfType<object>()
                         .Where(Marshal.IsComObject)
                         .Distinct(ReferenceEqualityComparer.Instance))
            {
                Marshal.FinalReleaseComObject(obj);
            }
        }
    }
}
