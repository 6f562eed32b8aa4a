/*
 * Holds the COM declarations and helpers that the JPEG XR reader uses to reach the Windows Imaging
 * Component. CreateFactory starts the chain. The factory opens a decoder, the decoder hands out
 * frames, and a format converter built from the factory turns a frame into one of the listed pixel
 * formats before CopyPixels fills a caller's buffer. The interfaces are bound by vtable slot, not
 * by name. Each declared method therefore stands at its slot's position, and methods the reader
 * never calls are still listed to fill their slots. Every object obtained this way is handed back
 * through Release.
 */
using System.Runtime.InteropServices;

namespace Pelritor.Engines.Wic;

/// <summary>The Windows Imaging Component's COM declarations, as far as the JPEG XR reader uses them.</summary>
/// <remarks>A derived COM interface repeats its base's methods first, in vtable order.</remarks>
internal static class WicNative
{
    public const uint GenericRead = 0x80000000;
    public const int DecodeMetadataCacheOnDemand = 0;

    public static readonly Guid ImagingFactoryClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
    public static readonly Guid JpegXrDecoderClsid = new("a26cec36-234c-4950-ae16-e34aace71d0d");
    public static readonly Guid PixelFormat32bppBgra = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid PixelFormat128bppRgbaFloat = new("6fddc324-4e03-4bfe-b185-3d77768dc919");

    /// <summary>
    /// The `true` argument makes GetTypeFromCLSID throw when the class is not registered, instead
    /// of returning null.
    /// </summary>
    public static IWICImagingFactory CreateFactory() =>
        (IWICImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(ImagingFactoryClsid, true)!)!;

    /// <summary>
    /// Null and ordinary managed objects are skipped. For a COM wrapper, ReleaseComObject drops one
    /// reference held by the runtime wrapper.
    /// </summary>
    public static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Sequential layout keeps the four ints in declared order. This matches the rectangle that
    /// CopyPixels reads through its `ref` argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WicRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICImagingFactory
    {
        /// <summary>
        /// With default COM interop, each return value here maps to the native method's final out
        /// parameter, and a failing HRESULT is thrown as an exception.
        /// </summary>
        IWICBitmapDecoder CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string filename, IntPtr vendor,
            uint desiredAccess, int metadataOptions);
        /// <summary>
        /// These parameterless void methods only hold vtable places, so that CreateComponentInfo
        /// and CreateFormatConverter land in their own slots.
        /// </summary>
        void CreateDecoderFromStream();
        void CreateDecoderFromFileHandle();
        IWICComponentInfo CreateComponentInfo(ref Guid component);
        void CreateDecoder();
        void CreateEncoder();
        void CreatePalette();
        IWICFormatConverter CreateFormatConverter();
    }

    [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapDecoder
    {
        /// <summary>
        /// These nine entries fill the slots before GetFrameCount and GetFrame. If any entry were
        /// removed, GetFrame would call the wrong native method.
        /// </summary>
        void QueryCapability();
        void Initialize();
        void GetContainerFormat();
        void GetDecoderInfo();
        void CopyPalette();
        void GetMetadataQueryReader();
        void GetPreview();
        void GetColorContexts();
        void GetThumbnail();
        uint GetFrameCount();
        IWICBitmapFrameDecode GetFrame(uint index);
    }

    [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapSource
    {
        void GetSize(out uint width, out uint height);
        Guid GetPixelFormat();
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(IntPtr palette);
        void CopyPixels(ref WicRect rect, uint stride, uint bufferSize, IntPtr buffer);
    }

    [ComImport, Guid("3b16811b-6a43-4ec9-a813-3d930c13b940"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapFrameDecode
    {
        /// <summary>
        /// The first five methods repeat IWICBitmapSource in the same order, because a derived
        /// interface's vtable begins with its base's methods.
        /// </summary>
        void GetSize(out uint width, out uint height);
        Guid GetPixelFormat();
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(IntPtr palette);
        void CopyPixels(ref WicRect rect, uint stride, uint bufferSize, IntPtr buffer);
        void GetMetadataQueryReader();
        void GetColorContexts();
        void GetThumbnail();
    }

    [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICFormatConverter
    {
        void GetSize(out uint width, out uint height);
        Guid GetPixelFormat();
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(IntPtr palette);
        void CopyPixels(ref WicRect rect, uint stride, uint bufferSize, IntPtr buffer);
        /// <summary>
        /// Initialize follows the five source methods. Once a converter is initialized, CopyPixels
        /// delivers pixels in destinationFormat.
        /// </summary>
        void Initialize(IWICBitmapSource source, ref Guid destinationFormat, int dither, IntPtr palette,
            double alphaThresholdPercent, int paletteTranslate);
    }

    [ComImport, Guid("23bc3f0a-698b-4357-886b-f24d50671334"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICComponentInfo
    {
        void GetComponentType();
        void GetCLSID();
        void GetSigningStatus();
        void GetAuthor();
        void GetVendorGUID();
        void GetVersion();
        void GetSpecVersion();
        void GetFriendlyName();
    }

    [ComImport, Guid("a9db33a2-af5f-43c7-b679-74f5984b5aa4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICPixelFormatInfo2
    {
        /// <summary>
        /// The eight IWICComponentInfo methods come first, which puts SupportsTransparency and
        /// GetNumericRepresentation at the end of the vtable.
        /// </summary>
        void GetComponentType();
        void GetCLSID();
        void GetSigningStatus();
        void GetAuthor();
        void GetVendorGUID();
        void GetVersion();
        void GetSpecVersion();
        void GetFriendlyName();
        void GetFormatGUID();
        void GetColorContext();
        void GetBitsPerPixel();
        void GetChannelCount();
        void GetChannelMask();
        /// <summary>
        /// The native BOOL is four bytes, and this marshalling turns it into a managed bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        bool SupportsTransparency();
        int GetNumericRepresentation();
    }
}
