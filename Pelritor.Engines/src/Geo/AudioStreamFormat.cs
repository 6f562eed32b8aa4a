/*
 * Declares enumerations and two service contracts across several namespaces, with no behaviour of
 * its own. Each enum member gets an implicit integer from zero in declaration order. So the first
 * member is also what default(T) and an unset field hold, and inserting or reordering members
 * shifts every later value. ITextRecognizer and ITranslationService only fix call shapes, and
 * implementations supply availability, languages, recognition and translation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelritor.Engines.Geo
{
    // Enums

    internal enum ShapeKind
    {
        Point,
        Line,
        Polygon
    }
}

namespace Pelritor.Engines.Hwp.Hwpx
{
    // Enums

    internal enum HAlign
    {
        Left,
        Center,
        Right,
        Justify,
        Distribute
    }

    /// <summary>
    /// None is value 0, so a border style that is never assigned reads as None.
    /// </summary>
    internal enum HBorderStyle
    {
        None,
        Solid,
        Dash,
        Dot,
        DashDot,
        Double
    }

    internal enum HFieldKind
    {
        PageNumber,
        TotalPages
    }

    internal enum HLineSpacingKind
    {
        Percent,
        Fixed,
        AtLeast
    }

    internal enum HPageType
    {
        Both,
        Even,
        Odd
    }

    internal enum HShapeKind
    {
        Rectangle,
        Ellipse,
        Line
    }

    internal enum HTabKind
    {
        Left,
        Right,
        Center,
        Decimal
    }

    internal enum HVerticalAlign
    {
        Top,
        Center,
        Bottom
    }
}

namespace Pelritor.Engines.Infrastructure
{
    // Enums

    public enum EngineCopyStatus
    {
        /// <summary>
        /// NotInstalled is value 0 and therefore the default status. This enum is public, so
        /// renumbering it also affects code outside the assembly.
        /// </summary>
        NotInstalled,
        Installed,
        OwnCopy
    }

    public enum EngineInstallStage
    {
        Downloading,
        Copying,
        Unpacking
    }
}

namespace Pelritor.Engines.Magick
{
    internal enum TiffSampleKind
    {
        UInt8,
        UInt16,
        Float32
    }
}

namespace Pelritor.Engines.Media
{
    internal enum HardwareApi
    {
        Nvenc,
        Qsv,
        Amf,
        VideoToolbox,
        Vaapi
    }

    internal enum HardwareRateControl
    {
        Quality,
        Bitrate
    }

    internal enum HostPlatform
    {
        Windows,
        MacOS,
        Linux,
        Other
    }
}

namespace Pelritor.Engines.Ocr
{
    // Contracts
    internal interface ITextRecognizer
    {
        /// <summary>
        /// Takes the picture as a string plus the requested languages, returns recognized lines as
        /// OcrLine values, and lets the caller cancel through the token.
        /// </summary>
        bool IsAvailable { get; }
        IReadOnlyCollection<string> Languages { get; }
        IReadOnlyList<OcrLine> Recognize(string picture, IReadOnlyList<string> languages, CancellationToken cancellationToken);
    }
}

namespace Pelritor.Engines.Translation
{
    // Contracts
    public interface ITranslationService
    {
        /// <summary>
        /// Omitting fromLang passes the literal "auto". Omitting the token passes
        /// CancellationToken.None, which never signals cancellation.
        /// </summary>
        Task<string> TranslateTextAsync(string text, string toLang, string fromLang = "auto", CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes and returns lists, so one call covers several strings. It has the same defaults as
        /// TranslateTextAsync.
        /// </summary>
        Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> texts, string toLang, string fromLang = "auto", CancellationToken cancellationToken = default);
    }
}

namespace Pelritor.Engines.Office.Sheets
{
    // Enums

    internal enum CellAlign
    {
        General,
        Left,
        Center,
        Right
    }

    internal enum CellVerticalAlign
    {
        /// <summary>
        /// Bottom, not Top, is value 0 and so the default vertical alignment.
        /// </summary>
        Bottom,
        Center,
        Top
    }

    public enum SpreadsheetPageOrder
    {
        /// <summary>
        /// Source is the first member of each of the three public spreadsheet enums, so default(T)
        /// of each is Source.
        /// </summary>
        Source,
        DownThenOver,
        OverThenDown
    }

    public enum SpreadsheetPageOrientation
    {
        Source,
        Portrait,
        Landscape
    }

    public enum SpreadsheetScaleMode
    {
        Source,
        Percent,
        FitToPages
    }
}

namespace Pelritor.Engines.Subtitles
{
    internal enum MarkupKind
    {
        Text,
        LineBreak,
        Open,
        Close
    }
}

namespace Pelritor.Engines.Vector.Canvas
{
    // Enums

    internal enum CanvasNodeKind
    {
        Text,
        File,
        Link,
        Group
    }

    internal enum CanvasSide
    {
        /// <summary>
        /// Auto is value 0, so a side left unset reads as Auto.
        /// </summary>
        Auto,
        Top,
        Right,
        Bottom,
        Left
    }
}
