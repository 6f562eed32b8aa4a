namespace Pelritor.Core.Formats;

/// <summary>
/// The kind of file a format is. Its lower-case name is the id of the format's field in
/// <see cref="FormatFields"/>. Video and Audio stand at 7 and 8.
/// </summary>
public enum FormatCategory
{
	Image,
	Vector,
	Pdf,
	Document,
	Spreadsheet,
	Presentation,
	Ebook,
	Video = 7,
	Audio = 8,
	Archive,
	Subtitle,
	Font,
	Model3D,
	Cad,
	Geo,
	Data,
	Animation,
}

/// <summary>How often a format turns up, from the everyday ones to the old ones.</summary>
public enum FormatGrade { Everyday, General, Specialist, Legacy }
