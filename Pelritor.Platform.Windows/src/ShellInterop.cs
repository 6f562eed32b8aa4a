using System.Runtime.InteropServices;

namespace Pelritor.Platform.Windows;

/// <summary>The shell's COM interfaces for reaching an Explorer window's browser, of which only the members called are real.</summary>
internal static class ShellInterop
{
    /// <summary>SID_STopLevelBrowser, the service of a window's top-level shell browser.</summary>
    public static readonly Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");

    /// <summary>The COM <c>IServiceProvider</c>.</summary>
    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IServiceProvider
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid service, ref Guid riid);
    }

    /// <summary><c>IShellBrowser</c>, with <c>IOleWindow.GetWindow</c> first; the slots between keep their places.</summary>
    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellBrowser
    {
        [PreserveSig]
        int GetWindow(out nint window);

        void ContextSensitiveHelp();

        void InsertMenusSB();

        void SetMenuSB();

        void RemoveMenusSB();

        void SetStatusTextSB();

        void EnableModelessSB();

        void TranslateAcceleratorSB();

        void BrowseObject();

        void GetViewStateStream();

        void GetControlWindow();

        void SendControlMsg();

        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryActiveShellView();
    }
}
