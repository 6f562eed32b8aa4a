/*
 * Stores conversion presets and reads their saved JSON in a way that does not fail on unknown
 * values. The lenient enum converters turn names or numbers they do not recognise into a fallback
 * value instead of throwing. A Preset combines a target format with option objects for each kind
 * of media, and its JSON-ignored predicates check those options against the format registry to
 * decide which special pipeline applies to a given source format. Clone deep-copies every option
 * object, and ForSharing builds on it so that a shared copy never changes the stored preset.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>
/// Reads strings by matching enum names without regard to case, and reads numbers only when they
/// fit in an Int32 and are defined members. Every other token, including a null, yields Unknown.
/// </summary>
public class LenientEnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
	protected virtual TEnum Unknown => default(TEnum);

	public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType == JsonTokenType.String)
		{
			string text = reader.GetString();
			// Matches the real member name first, so the Enum.Parse call below always gets an
			// exact name and cannot throw. For example, "MEDIUM" maps to Medium.
			string text2 = Enum.GetNames<TEnum>().FirstOrDefault((string n) => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
			if (text2 == null)
			{
				return Unknown;
			}
			return Enum.Parse<TEnum>(text2);
		}
		if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var value) && Enum.IsDefined((TEnum)Enum.ToObject(typeof(TEnum), value)))
		{
			return (TEnum)Enum.ToObject(typeof(TEnum), value);
		}
		return Unknown;
	}

	/// <summary>
	/// Writes the member name. An undefined value is written as its digits, and that string matches
	/// no name when read back, so it comes back as Unknown.
	/// </summary>
	public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
	{
		writer.WriteStringValue(value.ToString());
	}
}
public sealed class AnnotationKindJsonConverter : LenientEnumJsonConverter<AnnotationKind>
{
	protected override AnnotationKind Unknown => AnnotationKind.Unknown;
}
public sealed class PresetKindJsonConverter : LenientEnumJsonConverter<PresetKind>
{
	/// <summary>
	/// A saved kind that is not recognised loads as a group preset.
	/// </summary>
	protected override PresetKind Unknown => PresetKind.Group;
}
public sealed class ResizeModeJsonConverter : LenientEnumJsonConverter<ResizeMode>
{
	public override void Write(Utf8JsonWriter writer, ResizeMode value, JsonSerializerOptions options)
	{
		Utf8JsonWriter writer2 = writer;
		bool flag;
		// The unsigned subtraction is true only for underlying values 4 and 5, because values
		// below 4 wrap around to large numbers. Those two modes are saved as None, and reading
		// still uses the inherited lenient logic.
		if ((uint)(value - 4) <= 1u)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		writer2.WriteStringValue((flag ? ResizeMode.None : value).ToString());
	}
}
public sealed class Preset
{
	/// <summary>
	/// Each new preset gets a fresh id. Clone copies the id instead of making a new one.
	/// </summary>
	public string Id { get; set; } = NewId();

	public string Name { get; set; } = "";

	public string TargetFormat { get; set; } = "png";

	public ImageOptions Image { get; set; } = new ImageOptions();

	public PdfOptions Pdf { get; set; } = new PdfOptions();

	public DocumentOptions Document { get; set; } = new DocumentOptions();

	public MediaOptions Media { get; set; } = new MediaOptions();

	public ArchiveOptions Archive { get; set; } = new ArchiveOptions();

	public TracingOptions Trace { get; set; } = new TracingOptions();

	public CadOptions Cad { get; set; } = new CadOptions();

	public GcodeOptions Gcode { get; set; } = new GcodeOptions();

	public TranslateOptions Translate { get; set; } = new TranslateOptions();

	public UpscaleOptions Upscale { get; set; } = new UpscaleOptions();

	public MetadataEdits? Metadata { get; set; }

	/// <summary>The watermark stamped on the results; null stamps none.</summary>
	public WatermarkOptions? Watermark { get; set; }

	/// <summary>
	/// True only when edits exist and are not empty, so a null Metadata and an empty one mean the
	/// same thing.
	/// </summary>
	[JsonIgnore]
	public bool EditsMetadata
	{
		get
		{
			MetadataEdits? metadata = Metadata;
			if (metadata != null)
			{
				return !metadata.IsEmpty;
			}
			return false;
		}
	}

	public bool AskCompression { get; set; }

	public string? Icon { get; set; }

	public string? ShortName { get; set; }

	[JsonConverter(typeof(LabelShowJsonConverter))]
	public LabelShow? Show { get; set; }

	[JsonConverter(typeof(LabelDirectionJsonConverter))]
	public LabelDirection? Direction { get; set; }

	public OutputRule Output { get; set; } = new OutputRule();

	public List<string> SubPresetIds { get; set; } = new List<string>();

	public string? NameKey { get; set; }

	public string? Gallery { get; set; }

	[JsonConverter(typeof(PresetKindJsonConverter))]
	public PresetKind Kind { get; set; }

	[JsonIgnore]
	public bool IsGroup => Kind == PresetKind.Group;

	[JsonIgnore]
	public bool PacksIntoOneArchive
	{
		// Needs CombineIntoOne and a registered archive-category target. The "folder" and "iso"
		// targets are excluded, so they never pack files into one archive.
		get
		{
			if (Archive.CombineIntoOne)
			{
				FileFormat? fileFormat = FormatRegistry.FindById(TargetFormat);
				if (fileFormat != null && fileFormat.Category == FormatCategory.Archive && fileFormat.Id != "folder")
				{
					return fileFormat.Id != "iso";
				}
			}
			return false;
		}
	}

	public static readonly string[] TranslatorSourceFormats = new string[16]
	{
		"docx", "hwpx", "epub", "kepub", "mobi", "azw3", "azw", "prc", "fb2", "htmlz",
		"txtz", "md", "txt", "html", "srt", "vtt"
	};

	/// <summary>
	/// Looks only at the source format, compared in lower case, and never at the target format. A
	/// null sourceFormat would throw at ToLowerInvariant.
	/// </summary>
	public bool TranslatesDocument(string sourceFormat)
	{
		if (!Translate.Enabled)
		{
			return false;
		}
		return TranslatorSourceFormats.Contains(sourceFormat.ToLowerInvariant());
	}

	public bool SavesFramesOf(string sourceFormat)
	{
		// Checking MakesLivePhotoOf first gives live-photo output priority, so a video is never
		// split into frames when it becomes a live photo.
		if (Media.SaveEveryFrame && !MakesLivePhotoOf(sourceFormat) && Enumerable.Contains(MediaOptions.FrameTargets, TargetFormat))
		{
			return FormatRegistry.FindById(sourceFormat)?.Category == FormatCategory.Video;
		}
		return false;
	}

	public bool ExtractsMotionOf(string sourceFormat)
	{
		if (Enumerable.Contains(MediaOptions.MotionPhotoTargets, TargetFormat) && Enumerable.Contains(MediaOptions.MotionPhotoSources, sourceFormat))
		{
			// A "livp" source is extracted even when ExtractMotionPhoto is off, as long as both
			// the target list and the source list match.
			if (!Media.ExtractMotionPhoto)
			{
				return sourceFormat == "livp";
			}
			return true;
		}
		return false;
	}

	public bool MakesLivePhotoOf(string sourceFormat)
	{
		if (Enumerable.Contains(MediaOptions.LivePhotoTargets(Media.LivePhoto), TargetFormat))
		{
			return FormatRegistry.FindById(sourceFormat)?.Category == FormatCategory.Video;
		}
		return false;
	}

	public bool CaptionsVideo(string sourceFormat)
	{
		if (Media.Caption && Enumerable.Contains(MediaOptions.CaptionTargets, TargetFormat))
		{
			FormatCategory? category = FormatRegistry.FindById(sourceFormat)?.Category;
			FormatCategory? formatCategory = category.HasValue ? new FormatCategory?(category.GetValueOrDefault()) : null;
			FormatCategory valueOrDefault;
			// Accepts only source categories whose underlying values are 7 or 8. The unsigned
			// subtraction rules out every other value. CutsClipOf uses the same test.
			if (formatCategory.HasValue && (uint)((valueOrDefault = formatCategory.GetValueOrDefault()) - 7) <= 1u)
			{
				return true;
			}
		}
		return false;
	}

	public bool RecognizesTextOf(string sourceFormat)
	{
		// A PDF source qualifies by its id alone. Any other source qualifies only when it is
		// registered as an image.
		if (Pdf.Ocr && Enumerable.Contains(PdfOptions.OcrTargets, TargetFormat) && (sourceFormat == "pdf" || FormatRegistry.FindById(sourceFormat)?.Category == FormatCategory.Image))
		{
			return true;
		}
		return false;
	}

	[JsonIgnore]
	public bool JoinsIntoOneMedia
	{
		get
		{
			if (Media.JoinIntoOne || Media.Slideshow)
			{
				return Enumerable.Contains(MediaOptions.JoinTargets, TargetFormat);
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool JoinsImages
	{
		get
		{
			if (Image.JoinIntoOne)
			{
				// The "*" target counts as an image target here even though the registry lookup
				// would not find it.
				return TargetFormat == "*" || FormatRegistry.FindById(TargetFormat)?.Category == FormatCategory.Image;
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsTool
	{
		get
		{
			PresetKind kind = Kind;
			// True only when the kind's underlying value is 2 or 3.
			if ((uint)(kind - 2) > 1u)
			{
				return false;
			}
			return true;
		}
	}

	[JsonIgnore]
	public bool IsCopyToFolder => Kind == PresetKind.CopyToFolder;

	public const string NoIcon = "none";

	public const int MaxSubPresets = 6;

	public const string GroupTarget = "group";

	public const string CopyTarget = "copy-to-folder";

	public string? Tool { get; set; }

	public const string CropTool = "crop";

	public const string ClipTool = "clip";

	public const string ImageEditTool = "image-edit";

	public const string HideTool = "hide";

	public const string AnnotateTool = "annotate";

	public const string BackgroundTool = "background";

	public const string MetadataTool = "metadata";

	public const string UpscaleTool = "upscale";

	public const string PdfEditorTool = "pdf-editor";

	[JsonIgnore]
	public bool IsCropTool
	{
		get
		{
			// This check is narrower than the other tool checks: it needs Kind to equal Tool
			// exactly, and a null Tool counts as crop. A tool preset with no Tool name therefore
			// acts as a crop tool.
			if (Kind == PresetKind.Tool)
			{
				string tool = Tool;
				if (tool == null || tool == "crop")
				{
					return true;
				}
				return false;
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsClipTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "clip";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsImageEditTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "image-edit";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsHideTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "hide";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsAnnotateTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "annotate";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsBackgroundTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "background";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsMetadataTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "metadata";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsUpscaleTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "upscale";
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool IsPdfEditorTool
	{
		get
		{
			if (IsTool)
			{
				return Tool == "pdf-editor";
			}
			return false;
		}
	}

	public bool CutsClipOf(string sourceFormat)
	{
		// A clip applies only when Clip exists and has at least one part. An empty parts list
		// means no clip is cut.
		List<ClipPart>? parts = Media.Clip?.Parts;
		bool flag;
		if (parts == null)
		{
			flag = false;
		}
		else
		{
			int count = parts.Count;
			flag = count > 0;
		}
		bool flag2 = flag;
		if (flag2)
		{
			FormatCategory? category = FormatRegistry.FindById(sourceFormat)?.Category;
			FormatCategory? formatCategory = category.HasValue ? new FormatCategory?(category.GetValueOrDefault()) : null;
			FormatCategory valueOrDefault;
			if (formatCategory.HasValue && (uint)((valueOrDefault = formatCategory.GetValueOrDefault()) - 7) <= 1u)
			{
				return true;
			}
			return false;
		}
		return false;
	}

	public bool SplitsVideoOf(string sourceFormat)
	{
		// Splitting gives way to clipping, cropping and joining, so at most one of these ways of
		// restructuring a video runs. Both the target and the source must be registered video
		// formats.
		if (!Media.Splits || CutsClipOf(sourceFormat) || CropsVideo || JoinsIntoOneMedia)
		{
			return false;
		}
		if (FormatRegistry.FindById(TargetFormat)?.Category != FormatCategory.Video)
		{
			return false;
		}
		return FormatRegistry.FindById(sourceFormat)?.Category == FormatCategory.Video;
	}

	[JsonIgnore]
	public bool CropsVideo => VideoCrop.Crops(Media.CropFrame);

	public static string NewId()
	{
		// Takes the first 12 of the 32 hex digits from the hyphen-free form of a new GUID.
		return Guid.NewGuid().ToString("N").Substring(0, 12);
	}

	/// <summary>
	/// When there is no password it returns this same instance, not a copy, so a caller must not
	/// change the result expecting the original to stay unchanged. The mark flag records that the
	/// password was removed.
	/// </summary>
	public Preset WithoutPassword(bool mark)
	{
		if (Pdf.Password.Length == 0)
		{
			return this;
		}
		Preset obj = Clone();
		obj.Pdf.Password = "";
		obj.Pdf.PasswordLeftOut = mark;
		return obj;
	}

	/// <summary>
	/// The reference checks against this ensure Clone runs at most once and that the stored preset
	/// is never changed. The password, gallery, trash-original setting and backdrop pictures are
	/// all removed from the shared copy, and the password is removed without setting the mark flag.
	/// </summary>
	public Preset ForSharing()
	{
		Preset preset = WithoutPassword(mark: false);
		if (preset.Gallery != null || preset.Output.TrashOriginalAfterConvert)
		{
			preset = ((preset == this) ? Clone() : preset);
			preset.Gallery = null;
			preset.Output.TrashOriginalAfterConvert = false;
		}
		if (preset.Image.Backdrop?.Picture == null && preset.Image.BackdropLook?.Picture == null)
		{
			return preset;
		}
		preset = ((preset == this) ? Clone() : preset);
		preset.Image.ForgetBackdropPictures();
		return preset;
	}

	/// <summary>
	/// Every option object is copied through its own Clone, and SubPresetIds gets a new list, so
	/// changing the copy does not change the source. Id stays the same.
	/// </summary>
	public Preset Clone()
	{
		return new Preset
		{
			Id = Id,
			Name = Name,
			NameKey = NameKey,
			TargetFormat = TargetFormat,
			Image = Image.Clone(),
			Pdf = Pdf.Clone(),
			Document = Document.Clone(),
			Media = Media.Clone(),
			Archive = Archive.Clone(),
			Trace = Trace.Clone(),
			Cad = Cad.Clone(),
			Gcode = Gcode.Clone(),
			Translate = Translate.Clone(),
			Upscale = Upscale.Clone(),
			Metadata = ((Metadata != null) ? Metadata.Clone() : null),
			Watermark = Watermark?.Clone(),
			Output = Output.Clone(),
			Icon = Icon,
			ShortName = ShortName,
			Show = Show,
			Direction = Direction,
			AskCompression = AskCompression,
			Kind = Kind,
			Gallery = Gallery,
			Tool = Tool,
			SubPresetIds = SubPresetIds.ToList()
		};
	}
}
public sealed class HiddenArea
{
	public double X { get; set; }

	public double Y { get; set; }

	public double Width { get; set; }

	public double Height { get; set; }

	[JsonConverter(typeof(LenientEnumJsonConverter<HideStyle>))]
	public HideStyle? Style { get; set; }

	/// <summary>
	/// A memberwise copy is complete here because every property is a value type.
	/// </summary>
	public HiddenArea Clone()
	{
		return (HiddenArea)MemberwiseClone();
	}
}
public sealed class AnnotationPoint
{
	public double X { get; set; }

	public double Y { get; set; }

	public AnnotationPoint Clone()
	{
		return (AnnotationPoint)MemberwiseClone();
	}
}
public sealed class Annotation
{
	[JsonConverter(typeof(AnnotationKindJsonConverter))]
	public AnnotationKind Kind { get; set; }

	public string Color { get; set; } = "#E5484D";

	[JsonConverter(typeof(LenientEnumJsonConverter<AnnotationWidth>))]
	public AnnotationWidth Width { get; set; } = AnnotationWidth.Medium;

	/// <summary>
	/// The setter below keeps this list from ever being null.
	/// </summary>
	private List<AnnotationPoint> _points = new List<AnnotationPoint>();

	public List<AnnotationPoint> Points
	{
		get
		{
			return _points;
		}
		// A null list becomes an empty one, and null points are removed. The result is always a
		// new list, not the list that was passed in.
		set
		{
			_points = ((value == null) ? new List<AnnotationPoint>() : value.Where((AnnotationPoint point) => point != null).ToList());
		}
	}

	public string? Text { get; set; }

	public int Number { get; set; }

	public Annotation Clone()
	{
		// The memberwise copy would still share the point list with the original. Assigning Points
		// a list of cloned points separates the two.
		Annotation obj = (Annotation)MemberwiseClone();
		obj.Points = Points.Select((AnnotationPoint p) => p.Clone()).ToList();
		return obj;
	}
}
public sealed class BackdropOptions
{
	public const int MaxPadding = 40;

	public const int MaxCorners = 20;

	public const int MaxShadow = 100;

	[JsonConverter(typeof(LenientEnumJsonConverter<BackdropKind>))]
	public BackdropKind Kind { get; set; }

	public string From { get; set; } = "#8EC5FC";

	public string To { get; set; } = "#E0C3FC";

	public string Color { get; set; } = "#FFFFFF";

	public string? Picture { get; set; }

	public DateTime? PictureWritten { get; set; }

	public long? PictureLength { get; set; }

	[JsonConverter(typeof(LenientEnumJsonConverter<BackdropCanvas>))]
	public BackdropCanvas Canvas { get; set; }

	public int Padding { get; set; } = 12;

	public int Corners { get; set; } = 3;

	public int Shadow { get; set; } = 45;

	/// <summary>
	/// A shallow copy is enough because the properties are strings, values or nullable values.
	/// </summary>
	public BackdropOptions Clone()
	{
		return (BackdropOptions)MemberwiseClone();
	}

	/// <summary>
	/// Works on a copy and uses a fresh default instance to supply fallback colours. For example,
	/// Padding 55 becomes 40, Shadow -3 becomes 0, and an invalid To becomes "#E0C3FC". Picture and
	/// its size and time stamp are left unchecked.
	/// </summary>
	public BackdropOptions Clamped()
	{
		BackdropOptions backdropOptions = Clone();
		BackdropOptions backdropOptions2 = new BackdropOptions();
		backdropOptions.From = HexOr(backdropOptions.From, backdropOptions2.From);
		backdropOptions.To = HexOr(backdropOptions.To, backdropOptions2.To);
		backdropOptions.Color = HexOr(backdropOptions.Color, backdropOptions2.Color);
		backdropOptions.Padding = Math.Clamp(Padding, 0, 40);
		backdropOptions.Corners = Math.Clamp(Corners, 0, 20);
		backdropOptions.Shadow = Math.Clamp(Shadow, 0, 100);
		return backdropOptions;
	}

	private static string HexOr(string? text, string fallback)
	{
		// Trims whitespace and any leading '#' characters. Null is treated as empty, which then
		// falls back to the default colour.
		string text2 = (text ?? "").Trim().TrimStart('#');
		if (text2.Length == 3)
		{
			// Expands a three-digit colour by doubling each digit, so " #abc " becomes "aabbcc"
			// and is returned as "#AABBCC".
			text2 = string.Concat(text2.Select((char c) => new string(c, 2)));
		}
		// Only six hex digits are accepted. An eight-digit value with alpha, or any non-hex
		// character, returns the fallback.
		if (text2.Length != 6 || !text2.All(Uri.IsHexDigit))
		{
			return fallback;
		}
		return "#" + text2.ToUpperInvariant();
	}
}
