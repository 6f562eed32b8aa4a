using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Pelritor.App.Controls;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Magick;
using Pelritor.Engines.Pdf;
using ImageMagick;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>How a crop turned out.</summary>
public enum CropStatus { Success, SkippedExists, Failed }

/// <summary>A crop's outcome: where it was written, or the error key and detail of why not.</summary>
public sealed record CropResult(CropStatus Status, string? OutputPath, string? ErrorKey = null, string? ErrorDetail = null);

/// <summary>
/// Loads a preview with the source resolution and crops a single local file, writing the result through the preset's output rules.
/// </summary>
public static class CropService
{
	/// <summary>Read settings for an input path: PDFs and other raw formats use an explicit Magick coder.</summary>
	private static MagickReadSettings CreateReadSettings(string inputPath)
	{
		string extension = Path.GetExtension(inputPath).TrimStart('.').ToLowerInvariant();
		MagickReadSettings settings = new();

		if (ImageEncoder.ExplicitCoder.Contains(extension))
		{
			settings.Format = ImageEncoder.ToMagickFormat(extension);
		}

		return settings;
	}

	/// <summary>A cropper can hold one rectangle, not an animation's many frames: animated PNG files and multi-frame images are
	/// refused up front.</summary>
	private static void EnsureNotAnimated(string inputPath)
	{
		if (inputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (inputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && Apng.IsAnimated(inputPath))
		{
			throw new NotSupportedException("Animated PNG files cannot be cropped interactively.");
		}

		MagickReadSettings settings = CreateReadSettings(inputPath);
		int frames = (settings.Format != MagickFormat.Unknown
			? MagickImageInfo.ReadCollection(inputPath, settings).ToList()
			: MagickImageInfo.ReadCollection(inputPath).ToList()).Count;

		if (frames > 1)
		{
			throw new NotSupportedException("Multi-frame / animated images cannot be cropped interactively.");
		}
	}

	/// <summary>Loads a preview bitmap plus the source resolution for <paramref name="inputPath"/>, no pixel data retained. A PDF
	/// previews as its first page rendered at up to 2560 pixels on the long side.</summary>
	public static async Task<(Bitmap Preview, int OriginalWidth, int OriginalHeight)> LoadPreviewAsync(string inputPath)
	{
		return await Task.Run(() =>
		{
			if (inputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
			{
				PdfPagePreview preview = PdfPageTools.Preview(inputPath, 0, 2560);
				using MemoryStream stream = new(preview.Png);
				return (new Bitmap(stream), preview.Width, preview.Height);
			}

			EnsureNotAnimated(inputPath);

			MagickReadSettings settings = CreateReadSettings(inputPath);

			using MagickImage image = settings.Format != MagickFormat.Unknown
				? new MagickImage(inputPath, settings)
				: new MagickImage(inputPath);

			if (settings.Format == MagickFormat.Dds)
			{
				DdsChannelOrder.Correct(inputPath, image);
			}

			image.AutoOrient();
			int fullWidth = (int)image.Width;
			int fullHeight = (int)image.Height;

			if (image.Width > 2560 || image.Height > 2560)
			{
				image.Resize(new MagickGeometry(2560, 2560) { Greater = true });
			}

			using MemoryStream ms = new();
			image.Write(ms, MagickFormat.Png);
			ms.Position = 0;

			return (new Bitmap(ms), fullWidth, fullHeight);
		});
	}

	/// <summary>Crops <paramref name="inputPath"/> to the given rectangle and writes it through the preset's output-path resolver.
	/// <paramref name="originalWidth"/>/<paramref name="originalHeight"/> are the full source dimensions shown by the previewer: a PDF
	/// crop is expressed as fractions of those dimensions.</summary>
	public static async Task<CropResult> CropFileAsync(
		string inputPath, int x, int y, int width, int height, Preset preset, UserDataStore store, ILocalizer loc,
		ILogger? log = null, int? originalWidth = null, int? originalHeight = null, CropQuad? corners = null)
	{
		return await Task.Run(() =>
		{
			try
			{
				EnsureNotAnimated(inputPath);

				string extension = Path.GetExtension(inputPath).TrimStart('.');
				Preset resolved = store.Settings.WithDefaultOutput(preset);

				OutputPathResolver.Tokens tokens = new(
					inputPath,
					loc.DisplayName(resolved),
					1,
					DateTime.Now);

				string? outputPath = OutputPathResolver.Resolve(
					resolved.Output,
					tokens,
					extension,
					File.Exists);

				if (outputPath is null)
				{
					log?.LogInformation("Skipping crop of {Input} as conflict policy resolved to null (file exists)", inputPath);
					return new CropResult(CropStatus.SkippedExists, null, ErrorKey: "toast.skipped", ErrorDetail: Path.GetFileName(inputPath));
				}

				string? outputDirectory = Path.GetDirectoryName(outputPath);

				if (!string.IsNullOrEmpty(outputDirectory))
				{
					Directory.CreateDirectory(outputDirectory);
				}

				if (extension.Equals("pdf", StringComparison.OrdinalIgnoreCase))
				{
					double pageWidth = Math.Max(1, originalWidth ?? x + width);
					double pageHeight = Math.Max(1, originalHeight ?? y + height);

					PdfPageTools.CropAll(
						inputPath,
						outputPath,
						x: x / pageWidth,
						y: y / pageHeight,
						width: width / pageWidth,
						height: height / pageHeight);

					PreserveDates(inputPath, outputPath, resolved, store, log);

					return new CropResult(CropStatus.Success, outputPath, null, null);
				}

				MagickReadSettings settings = CreateReadSettings(inputPath);

				using (MagickImage image = settings.Format != MagickFormat.Unknown
					? new MagickImage(inputPath, settings)
					: new MagickImage(inputPath))
				{
					if (settings.Format == MagickFormat.Dds)
					{
						DdsChannelOrder.Correct(inputPath, image);
					}

					// Coordinates refer to the displayed (EXIF-oriented) pixels, as CropPreview reports them.
					image.AutoOrient();

					if (corners is { } rotated)
					{
						PixelRect? axisAligned = CropMath.AxisAlignedRect(rotated, (int)image.Width, (int)image.Height);

						if (axisAligned is { } rect)
						{
							image.Crop(new MagickGeometry(rect.X, rect.Y, (uint)rect.Width, (uint)rect.Height));
							image.ResetPage();
						}
						else
						{
							Straighten(image, rotated);
						}
					}
					else
					{
						int cropX = Math.Clamp(x, 0, Math.Max(0, (int)image.Width - 1));
						int cropY = Math.Clamp(y, 0, Math.Max(0, (int)image.Height - 1));
						uint cropWidth = (uint)Math.Clamp(width, 1, Math.Max(1, (int)image.Width - cropX));
						uint cropHeight = (uint)Math.Clamp(height, 1, Math.Max(1, (int)image.Height - cropY));

						image.Crop(new MagickGeometry(cropX, cropY, cropWidth, cropHeight));
						image.ResetPage();
					}

					IExifProfile? exif = image.GetExifProfile();

					if (exif is not null && exif.ThumbnailLength > 0)
					{
						exif.RemoveThumbnail();
						image.SetProfile(exif);
					}

					image.Write(outputPath);
				}

				PreserveDates(inputPath, outputPath, resolved, store, log);

				return new CropResult(CropStatus.Success, outputPath, null, null);
			}
			catch (NotSupportedException ex)
			{
				log?.LogInformation(ex, "Not cropping {File}", inputPath);
				return new CropResult(CropStatus.Failed, null, "error.unsupported_source");
			}
			catch (Exception ex)
			{
				log?.LogError(ex, "Failed to crop {File}", inputPath);
				return new CropResult(CropStatus.Failed, null, "error.conversion_failed", ex.Message);
			}
		});
	}

	/// <summary>Flattens a quadrilateral to its straightened extent with one perspective distortion; pixels outside the source
	/// repeat the nearest edge.</summary>
	private static void Straighten(MagickImage image, CropQuad quad)
	{
		PixelSize extent = CropMath.PerspectiveSize(quad, (int)image.Width, (int)image.Height);
		uint imageWidth = image.Width;
		uint imageHeight = image.Height;
		uint destinationWidth = (uint)extent.Width;
		uint destinationHeight = (uint)extent.Height;

		image.VirtualPixelMethod = VirtualPixelMethod.Edge;

		DistortSettings settings = new(DistortMethod.Perspective)
		{
			Viewport = new MagickGeometry(0, 0, destinationWidth, destinationHeight)
		};

		image.Distort(
			settings,
			quad.TopLeft.X * imageWidth, quad.TopLeft.Y * imageHeight, 0, 0,
			quad.TopRight.X * imageWidth, quad.TopRight.Y * imageHeight, destinationWidth, 0,
			quad.BottomRight.X * imageWidth, quad.BottomRight.Y * imageHeight, destinationWidth, destinationHeight,
			quad.BottomLeft.X * imageWidth, quad.BottomLeft.Y * imageHeight, 0, destinationHeight);

		image.ResetPage();
	}

	private static void PreserveDates(string inputPath, string outputPath, Preset preset, UserDataStore store, ILogger? log)
	{
		if (!preset.Output.KeepDates && !store.Settings.KeepFileDates)
		{
			return;
		}

		try
		{
			File.SetCreationTimeUtc(outputPath, File.GetCreationTimeUtc(inputPath));
			File.SetLastWriteTimeUtc(outputPath, File.GetLastWriteTimeUtc(inputPath));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			log?.LogDebug(ex, "Could not preserve file timestamps for {Path}", outputPath);
		}
	}
}
