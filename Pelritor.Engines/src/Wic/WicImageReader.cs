/*
 * Decodes the first frame of a picture through the Windows Imaging Component and returns it as an
 * 8-bit Magick.NET image. Read picks the decoding path from the source's numeric representation:
 * fixed- or floating-point pixels go to ToneMapped as 128-bit float RGBA, and all others go to
 * Bgra as 32-bit BGRA. The byte array either path returns feeds ReadPixels with the matching
 * channel order. Alpha and resolution are then adjusted, and every COM object is released in the
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ImageMagick;

namespace Pelritor.Engines.Wic;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WicImageReader
{
	/// <summary>
	/// At 16 bytes per float pixel, a 1024-wide picture gives 16384 bytes per line, so a band holds
	/// 256 lines.
	/// </summary>
	private const int BandBytes = 4194304; // 4 MiB of float pixels

	public static MagickImage Read(string path)
	{
		var factory = default(WicNative.IWICImagingFactory);
		var decoder = default(WicNative.IWICBitmapDecoder);
		var frame = default(WicNative.IWICBitmapFrameDecode);
		var info = default(WicNative.IWICComponentInfo);
		var converter = default(WicNative.IWICFormatConverter);

		try
		{
			factory = WicNative.CreateFactory();
			decoder = factory.CreateDecoderFromFilename(path, IntPtr.Zero, WicNative.GenericRead, WicNative.DecodeMetadataCacheOnDemand);

			if (decoder.GetFrameCount() == 0)
				throw new InvalidDataException("The file holds no picture.");

			frame = decoder.GetFrame(0);

			frame.GetSize(out uint width, out uint height);

			if (width == 0 || height == 0)
				throw new InvalidDataException("The picture is empty.");

			// The final byte array needs width × height × 4 entries. The long multiply keeps this
			// check from overflowing; for example, 40000 × 30000 × 4 = 4.8e9, which is rejected.
			if ((long)width * height * 4 > Array.MaxLength)
				throw new InvalidDataException($"A {width} × {height} picture is too large to convert.");

			var format = frame.GetPixelFormat();
			info = factory.CreateComponentInfo(ref format);

			// Fixed-point (4) or floating-point (5) pixels are treated as high dynamic range.
			var floating = ((WicNative.IWICPixelFormatInfo2)info).GetNumericRepresentation() is 4 or 5;

			converter = factory.CreateFormatConverter();
			var destination = floating ? WicNative.PixelFormat128bppRgbaFloat : WicNative.PixelFormat32bppBgra;
			converter.Initialize((WicNative.IWICBitmapSource)frame, ref destination, 0, IntPtr.Zero, 0, 0);

			var pixels = floating ? ToneMapped(converter, (int)width, (int)height) : Bgra(converter, (int)width, (int)height);

			var image = new MagickImage();
			// ToneMapped writes RGBA and Bgra writes BGRA, so the mapping must follow the same
			// floating flag.
			image.ReadPixels(pixels, new PixelReadSettings(width, height, StorageType.Char, floating ? PixelMapping.RGBA : PixelMapping.BGRA));

			if (!((WicNative.IWICPixelFormatInfo2)info).SupportsTransparency() || IsOpaque(pixels))
				image.Alpha(AlphaAction.Off);

			frame.GetResolution(out double dpiX, out double dpiY);

			// Density is set only when both values lie strictly between 0 and 100000; otherwise
			// the image keeps its default.
			if (dpiX is > 0 and < 100_000 && dpiY is > 0 and < 100_000)
				image.Density = new Density(dpiX, dpiY, DensityUnit.PixelsPerInch);

			return image;
		}
		catch (COMException comException)
		{
			throw new InvalidOperationException(comException.HResult == unchecked((int)0x88982F50)
				? "Windows can't read this file: it is not a JPEG XR picture, or Windows' JPEG XR codec is missing."
				: $"Windows couldn't decode this JPEG XR picture (0x{comException.HResult:X8}): {comException.Message}",
				comException);
		}
		finally
		{
			// Objects are released in reverse order of creation; any of them may still be
			// unassigned if an earlier step threw.
			WicNative.Release(converter);
			WicNative.Release(info);
			WicNative.Release(frame);
			WicNative.Release(decoder);
			WicNative.Release(factory);
		}
	}

	private static bool IsOpaque(byte[] pixels)
	{
		// Index 3 is the alpha byte of each 4-byte pixel in both the BGRA and the RGBA layouts.
		for (int i = 3; i < pixels.Length; i += 4)
			if (pixels[i] != 255)
				return false;

		return true;
	}

	private static byte[] Bgra(WicNative.IWICFormatConverter converter, int width, int height)
	{
		var pixels = GC.AllocateUninitializedArray<byte>(width * height * 4, pinned: true);

		var rect = new WicNative.WicRect { Width = width, Height = height };

		// The stride is width × 4 bytes, and the array is pinned so its address stays fixed during
		// the native copy.
		converter.CopyPixels(ref rect, (uint)(width * 4), (uint)pixels.Length, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0));

		return pixels;
	}

	// Reads the float frame band by band, keeping a half-precision copy and sampling luminance
	// and the brightest channel for the tone map.
	private static byte[] ToneMapped(WicNative.IWICFormatConverter converter, int width, int height)
	{
		int lineFloats = width * 4;
		// A 100000-wide line takes 1.6 MB, giving 2 lines per band. Width 300000 gives 0, which is
		// clamped up to 1, and the upper bound keeps a band no taller than the picture.
		int lines = Math.Clamp(BandBytes / (lineFloats * sizeof(float)), 1, height);
		var band = GC.AllocateUninitializedArray<float>(lines * lineFloats, pinned: true);

		// The tone map needs whole-picture statistics before any pixel is mapped, so the whole
		// frame is kept at half precision, using half the memory of floats.
		var source = GC.AllocateUninitializedArray<Half>(lineFloats * height, pinned: false);

		// pixelIndex runs on across bands, so luminance is sampled every step-th pixel of the
		// whole picture.
		long step = HdrToneMap.SampleStep((long)width * height);
		var luminance = new List<float>();
		float maxChannel = 0;
		long pixelIndex = 0;

		for (int line = 0; line < height; line += lines)
		{
			int count = Math.Min(lines, height - line);

			var rect = new WicNative.WicRect { Y = line, Width = width, Height = count };
			converter.CopyPixels(ref rect, (uint)(lineFloats * sizeof(float)), (uint)(count * lineFloats * sizeof(float)), Marshal.UnsafeAddrOfPinnedArrayElement(band, 0));

			// This places the band at its own lines within the full-frame copy.
			int offset = line * lineFloats;

			for (int i = 0; i < count * lineFloats; i += 4)
			{
				float r = band[i], g = band[i + 1], b = band[i + 2];

				maxChannel = Math.Max(maxChannel, HdrToneMap.MaxChannel(r, g, b));

				if (pixelIndex % step == 0)
					luminance.Add(HdrToneMap.Luminance(r, g, b));

				source[offset + i] = (Half)r;
				source[offset + i + 1] = (Half)g;
				source[offset + i + 2] = (Half)b;
				source[offset + i + 3] = (Half)band[i + 3];
				pixelIndex++;
			}
		}

		// The map can be built only here, after every band has added to the sampled luminance and
		// the maximum channel.
		var map = new HdrToneMap(HdrToneMap.ReferenceWhite(luminance), maxChannel);

		var pixels = GC.AllocateUninitializedArray<byte>(source.Length, pinned: false);

		for (int i = 0; i < source.Length; i += 4)
			map.Map((float)source[i], (float)source[i + 1], (float)source[i + 2], (float)source[i + 3], pixels.AsSpan(i, 4));

		return pixels;
	}
}
