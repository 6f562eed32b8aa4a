/*
 * The choices a preset's options are made of. Value 0 of each is what LenientEnumJsonConverter
 * reads a saved name it does not know as. Where the parts spell one choice two ways, the second
 * spelling is an alias of the first (same value), so both read and compare alike, until every
 * caller uses the first.
 */
namespace Pelritor.Core.Presets;

/// <summary>What a preset does. Values 2 and 3 are the ones <see cref="Preset.IsTool"/> counts.</summary>
public enum PresetKind { Convert, Group, Tool, CopyToFolder }

/// <summary>How a picture is resized. Custom and Original (4 and 5) are saved as None: a custom size lives in CustomSize.</summary>
public enum ResizeMode { None, Percent, LongEdge, Width, Custom, Original }

public enum ImageRotation { None, Rotate90, Rotate180, Rotate270 }

public enum ImageFlip { None, Horizontal, Vertical }

public enum MediaQuality { Balanced, High, Small, Source, Standard = Balanced }

public enum OutputLocation { SameFolder, Subfolder, CustomFolder }

/// <summary>What happens when the output's name is taken: a new name, writing over it, or no output.</summary>
public enum ConflictPolicy { Rename, Overwrite, Skip }

public enum AnnotationKind { Unknown, Pen, Arrow, Box, Highlight, Text, Number }

public enum AnnotationWidth { Default, Thin, Medium, Thick }

public enum HideStyle { Blur, Pixelate, Box, Pixelated = Pixelate }

public enum BackdropKind { Gradient, Color, Picture, Image = Picture }

public enum BackdropCanvas { Auto, Square, Landscape, Portrait }

public enum SizeUnit { Pixels, Millimetres, Centimetres, Inches, Centimeters = Centimetres }

public enum LivePhotoKind { None, Android, Apple }

public enum VideoCodec { Default, Hevc, HevcHardware, Av1 }

public enum AudioCodec { Default, Alac }

public enum ClipPieceState { Kept, Removed, Hidden, Blank }

public enum PdfCompression { None, Light, Medium, Strong }

public enum PdfSheetPaper { A4, Letter, A3, Source, CurrentPage }

public enum PdfSheetOrientation { Auto, Portrait, Landscape }

public enum PdfSheetOrder { Horizontal, Vertical }

public enum PdfPageSize { A4 }

public enum PdfRotation { Rotate0, Rotate90, Rotate180, Rotate270 }

public enum FitsTiffMode { Auto, Stretched }

public enum GcodeView { Thumbnail, Isometric }

public enum IsoFileSystem { Iso9660, Udf }

public enum ArchiveLevel { Normal }

public enum TiffCompression { Lzw }

public enum TracingMode { Color, BlackAndWhite }

public enum CadVersion { R14 }

public enum CadColors { Layers }

public enum WavSampleFormat { Default }

public enum ImageJoinDirection { SideBySide, TopToBottom }

public enum ImageJoinFit { Auto, None, Stretch, ToFill = Stretch }

public enum LabelShow { Text, Icon, IconAndText, Either }

public enum LabelDirection { Straight, Out, Ring, Plane, Along, Across }

/// <summary>Which kind of compression a preset asks about when it runs.</summary>
public enum CompressionKind { Image, Video, Audio, Pdf }
