using Microsoft.Extensions.Logging;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Archives;
using Pelritor.Engines.Data;
using Pelritor.Engines.Email;
using Pelritor.Engines.Fonts;
using Pelritor.Engines.Gcode;
using Pelritor.Engines.Geo;
using Pelritor.Engines.Hwp;
using Pelritor.Engines.Magick;
using Pelritor.Engines.Media;
using Pelritor.Engines.Metadata;
using Pelritor.Engines.Models3D;
using Pelritor.Engines.Ocr;
using Pelritor.Engines.Ofd;
using Pelritor.Engines.Office;
using Pelritor.Engines.Pdf;
using Pelritor.Engines.Signed;
using Pelritor.Engines.Subtitles;
using Pelritor.Engines.Text;
using Pelritor.Engines.Vector;
using Pelritor.Engines.Translation;
using Pelritor.Engines.Upscale;
using Pelritor.Engines.Wic;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Every converter of the engines part, created once for the program's catalogue.</summary>
public static class EngineRegistry
{
    /// <remarks>The order is the default priority: the first converter that claims a conversion runs it.</remarks>
    public static IReadOnlyList<IConverter> CreateAll(EngineEnvironment environment, ILoggerFactory loggerFactory) =>
    [
        new MagickImageConverter(),
        new WicImageConverter(),
        new FfmpegConverter(loggerFactory.CreateLogger<FfmpegConverter>()),
        new WhisperConverter(loggerFactory.CreateLogger<WhisperConverter>()),
        new DataConverter(),
        new GeoConverter(loggerFactory.CreateLogger<GeoConverter>()),
        new ModelConverter(loggerFactory.CreateLogger<ModelConverter>()),
        new ImageTo3DConverter(),
        new FontConverter(),
        new SubtitleConverter(),
        new GcodeConverter(loggerFactory.CreateLogger<GcodeConverter>()),
        new VectorConverter(),
        new PdfSharpConverter(),
        new PdfSlidesConverter(),
        new PdfTablesConverter(),
        new LibreOfficeConverter(),
        new DocumentTablesConverter(),
        new EmlConverter(),
        new WeasyPrintConverter(),
        new FolderIsoConverter(),
        new SevenZipConverter(),
        new ExifToolConverter(),
        new P7mConverter(),
        new VisionConverter(),
        new TesseractConverter(),
        new UpscalerConverter(),
        new TranslatorConverter(loggerFactory.CreateLogger<TranslatorConverter>()),
        new HwpxConverter(),
        new OfdConverter(),
    ];
}
