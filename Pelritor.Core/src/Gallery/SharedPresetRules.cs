/*
 * Describes, as a tree of rule objects, what a shared presets bundle may contain. At the top is a
 * bundle with a pinned schema version, an optional language, up to twenty presets and one profile.
 * Each field name is paired with a rule that bounds its length, range, pattern or allowed names,
 * and enum-backed answers are read from the app's own enums through Enum<T>, so they follow those
 * enums. Fields that would carry local paths, passwords or the gallery marker are LeftOutRule
 * entries, each with its reason. Paths flattens any part of the tree into dotted paths that note
 * which entries are left out.
 */
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;

namespace Pelritor.Core.Gallery;

/// <summary>
/// The rules a presets bundle is checked against when it is opened from the
/// gallery, and so when one is made to share.
///
/// Every answer is chosen from a list – a job to do with it, a way to combine
/// pages, a place to put its result – and a number is kept within the range
/// Pelritor itself would set it to. A file on this may be handed to anyone, so
/// what it carries may not reach further than a choice Pelritor itself offers:
/// paths on one's own computer and passwords are left out.
/// </summary>
internal static class SharedPresetRules
{
    /// <summary>
    /// Used by BundleFields as the length limit of the presets list.
    /// </summary>
    public const int MaxPresets = 20;
    /// <summary>
    /// Used by BundleFields as the length limit of the profiles list, so a bundle carries at most
    /// one profile.
    /// </summary>
    public const int MaxProfiles = 1;
    /// <summary>
    /// 256 * 1024 works out to 262,144 bytes.
    /// </summary>
    public const int MaxBundleBytes = 256 * 1024;
    /// <summary>
    /// Sixteen levels. No rule in this class reads it.
    /// </summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// The answers of a preset's "kind" field, passed to EnumRule as they stand. Each entry is a
    /// name matched as a string, so one added here is accepted at once.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = ["Convert", "Group", "Tool", "CopyToFolder"];
    /// <summary>
    /// Its first entry is null, so null counts as one of the listed answers alongside the named
    /// tools.
    /// </summary>
    public static readonly IReadOnlyList<string?> Tools =
    [
        null, "crop", "clip", "image-edit", "hide", "annotate", "background", "metadata", "upscale",
    ];
    /// <summary>
    /// Built from OutputLocation's names at start-up, so a member added to that enum becomes an
    /// allowed "location" with no change here.
    /// </summary>
    public static readonly IReadOnlyList<string> Locations = System.Enum.GetNames<OutputLocation>();
    /// <summary>
    /// Bare placeholder names, with no surrounding syntax.
    /// </summary>
    public static readonly IReadOnlyList<string> Placeholders =
        ["name", "ext", "preset", "date", "time", "index"];

    /// <summary>
    /// Typed as long, like the values built for pagesPerSheet. It is passed as the third argument
    /// of icoSizes' item rule, and its Length of 10 also caps how many sizes that list may hold.
    /// </summary>
    private static readonly long[] IcoSizes = { 16, 20, 24, 32, 40, 48, 64, 96, 128, 256 };

    /// <summary>
    /// One instance shared by every on/off field, which works because it holds no per-field
    /// settings.
    /// </summary>
    private static readonly BoolRule Flag = new();   // true or false, nothing else
    /// <summary>
    /// Nine characters at most, checked against SharedText.HexColour. Where a field needs null, it
    /// gets a copy made with `with`, so this shared instance stays non-nullable.
    /// </summary>
    private static readonly StringRule Colour = new(9, SharedText.HexColour);

    // A backdrop behind a picture. The picture itself is a path on one's own
    // computer and is never taken from a file one did not make.
    private static readonly ObjectRule Backdrop = Obj(
        ("kind", Enum<BackdropKind>()), ("from", Colour), ("to", Colour), ("color", Colour),
        ("picture", new LeftOutRule("a picture of one's own is a path on one's computer")),
        ("pictureWritten", new LeftOutRule("belongs to a picture of one's own")),
        ("pictureLength", new LeftOutRule("belongs to a picture of one's own")),
        ("padding", new IntRule(0, 40)), ("corners", new IntRule(0, 20)),
        ("shadow", new IntRule(0, 100)), ("canvas", Enum<BackdropCanvas>()));

    /// <summary>The names of an enum's answers, less the ones given.</summary>
    private static EnumRule Enum<T>(params T[] except) where T : struct, System.Enum
    {
        // Compares by name: each excepted value's ToString is its name when it is a defined
        // member. So Enum<HideStyle>() keeps every HideStyle name, and passing one member drops
        // just that name. The kept names stay in the order GetNames returns them.
        var names = System.Enum.GetNames<T>().Where(n => !except.Select(e => e.ToString()).Contains(n)).ToList();
        // The result is a fresh rule. Callers that add `with { Nullable = true }` therefore change
        // only their own copy.
        return new EnumRule(names);
    }

    /// <summary>
    /// Field names are matched case-sensitively, so "Kind" and "kind" would be two fields. A name
    /// repeated within one Obj call makes ToDictionary throw while the static fields are being
    /// built, and the class then cannot be used at all.
    /// </summary>
    private static ObjectRule Obj(params (string Name, ValueRule Rule)[] fields) =>
        new(fields.ToDictionary(f => f.Name, f => f.Rule, StringComparer.Ordinal));

    /// <summary>
    /// The whole preset shape, nested one object per section. Static initializers run in the order
    /// they appear, so Backdrop, Colour, Flag, Kinds and IcoSizes must all stay above this field.
    /// Moving one below it would hand null into the tree. Backdrop is used twice under "image",
    /// each time through `with`, which copies the record rather than altering the shared rule. The
    /// left-out entries in this tree are gallery, image.backdrop.picture* and
    /// image.backdropLook.picture*, pdf.password, media.clip.music.path, output.customFolder and
    /// output.keepFoldersFrom.
    /// </summary>
    public static readonly ObjectRule PresetFields = Obj(
        ("id", new StringRule(64, SharedText.Id)),
        ("name", new StringRule(80)),
        ("nameKey", new StringRule(80, SharedText.NameKey) { Nullable = true }),
        ("targetFormat", new StringRule(32, SharedText.Id)),
        ("kind", new EnumRule(Kinds)),
        ("tool", new StringRule(32, SharedText.Id) { Nullable = true }),
        ("subPresetIds", new ListRule(new StringRule(64, SharedText.Id), 6)),
        ("icon", new StringRule(48, SharedText.Id) { Nullable = true }),
        ("shortName", new StringRule(40) { Nullable = true }),
        ("show", Enum<LabelShow>() with { Nullable = true }),
        ("direction", Enum<LabelDirection>() with { Nullable = true }),
        ("askCompression", Flag),
        // what the app writes itself when this preset is one installed from the
        // gallery; nothing else may say one
        ("gallery", new LeftOutRule("set by the app on a preset installed from the gallery")),

        ("image", Obj(
            // the picture's own answers
            ("quality", new IntRule(1, 100)),
            ("maxSizeMb", new NumberRule(0, 10000)), ("maxSizeKeepsPixels", Flag), ("minSizeMb", new NumberRule(0, 10000)),
            ("resize", Enum<ResizeMode>()), ("rotation", Enum<ImageRotation>()), ("flip", Enum<ImageFlip>()),
            ("annotations", new ListRule(
                Obj(("kind", Enum<AnnotationKind>()), ("color", Colour), ("width", Enum<AnnotationWidth>()),
                    ("points", new ListRule(Obj(("x", new NumberRule(-1, 2)), ("y", new NumberRule(-1, 2))), 5000)),
                    ("text", new StringRule(500) { Nullable = true }),
                    ("number", new IntRule(-9999, 9999))),
                500) { Nullable = true }),
            ("annotationColor", Colour with { Nullable = true }), ("annotationWidth", Enum<AnnotationWidth>()),
            ("backdrop", Backdrop with { Nullable = true }), ("backdropLook", Backdrop with { Nullable = true }),
            ("resizePercent", new IntRule(1, 1000)),
            ("longEdge", new IntRule(1, 16384)), ("width", new IntRule(1, 16384)),
            ("customSize", Obj(
                ("width", new IntRule(1, 16384)), ("height", new IntRule(1, 16384)),
                ("lockAspect", Flag), ("shrinkOnly", Flag), ("unit", Enum<SizeUnit>()),
                ("dpi", new IntRule(1, 9600))) with { Nullable = true }),
            ("minShortEdge", new IntRule(1, 16384) { Nullable = true }), ("dpi", new IntRule(1, 9600) { Nullable = true }),
            ("keepMetadata", Flag), ("keepColorProfile", Flag), ("maxCompression", Flag), ("keepSourceQuality", Flag),
            ("grayscale", Flag), ("trimTransparent", Flag),
            ("removeBackground", Flag), ("backgroundTolerance", new IntRule(0, 100)), ("keepEnclosedBackground", Flag),
            ("background", Colour),
            ("tiffCompression", Enum<TiffCompression>()), ("multiPageTiff", Flag), ("webpLossless", Flag),
            ("joinIntoOne", Flag), ("joinDirection", Enum<ImageJoinDirection>()),
            ("joinFit", Enum<ImageJoinFit>()), ("joinGap", new IntRule(0, 1000)),
            ("joinBackground", new StringRule(16, SharedText.JoinBackground)),
            ("fitsTiff", Enum<FitsTiffMode>()), ("fitsDebayer", Flag),
            ("icoSizes", new ListRule(new IntRule(16, 256, IcoSizes), IcoSizes.Length)),
            ("hideStyle", Enum<HideStyle>()), ("hideStrength", new IntRule(1, 10)),
            ("hiddenAreas", new ListRule(
                Obj(("x", new NumberRule(0, 1)), ("y", new NumberRule(0, 1)),
                    ("width", new NumberRule(0, 1)), ("height", new NumberRule(0, 1)), ("style", Enum<HideStyle>() with { Nullable = true })),
                500) { Nullable = true }),
            ("animationSpeed", new NumberRule(0.1, 10)))),

        ("pdf", Obj(
            // the document's own answers
            ("mergeIntoSingle", Flag), ("sourceBookmarks", Flag), ("normalizeMergePaper", Flag),
            ("mergePaper", Enum<PdfSheetPaper>()), ("mergeOrientation", Enum<PdfSheetOrientation>()),
            ("pageSize", Enum<PdfPageSize>()), ("marginMm", new NumberRule(0, 200)),
            ("renderDpi", new IntRule(1, 2400)),
            ("pageRange", new StringRule(200, SharedText.PageRange)), ("askPageRange", Flag),
            ("splitPages", Flag), ("splitEvery", new IntRule(0, 9999)), ("splitParts", new IntRule(0, 9999)),
            ("rotation", Enum<PdfRotation>()),
            ("pagesPerSheet", new IntRule(0, 9, [0, 1, .. PdfOptions.SheetLayouts.Select(n => (long)n)])),
            ("sheetPaper", Enum<PdfSheetPaper>()), ("sheetOrientation", Enum<PdfSheetOrientation>()),
            ("sheetOrder", Enum<PdfSheetOrder>()),
            ("sheetMarginMm", new NumberRule(0, 200)), ("sheetGapMm", new NumberRule(0, 200)),
            ("sheetBorders", Flag),
            ("combinePages", Flag), ("trimPageMargins", Flag), ("splitTallImage", Flag),
            ("compression", Enum<PdfCompression>()), ("removeMetadata", Flag),
            ("compressWithGhostscript", Flag), ("watermark", new StringRule(100)), ("pageNumbers", Flag),
            ("password", new LeftOutRule("a password is never shared")), ("passwordLeftOut", Flag),
            ("ocr", Flag), ("ocrLanguage", new StringRule(64, SharedText.OcrLanguages)))),

        ("document", Obj(
            // the document's own kind of answers
            ("pdfA", Flag), ("leaveOutPictures", Flag))),

        ("media", Obj(
            ("quality", Enum<MediaQuality>()),
            ("maxHeight", new IntRule(0, 8640)),
            ("maxSizeMb", new NumberRule(0, 100000)), ("maxSizePercent", new IntRule(0, 100)),
            ("audioBitrateKbps", new IntRule(0, 1536)),
            ("removeAudio", Flag), ("cropFrame", new StringRule(16, SharedText.CropFrame)),
            ("audioChannels", new IntRule(0, 8)), ("audioSampleRate", new IntRule(0, 384000)),
            ("wavFormat", Enum<WavSampleFormat>()),
            ("videoCodec", Enum<VideoCodec>()), ("audioCodec", Enum<AudioCodec>()),
            ("hardwareEncoding", Flag), ("saveEveryFrame", Flag), ("extractMotionPhoto", Flag),
            ("caption", Flag), ("spokenLanguage", new StringRule(16, SharedText.SpokenLanguage)),
            ("livePhoto", Enum<LivePhotoKind>()), ("livePhotoStart", new NumberRule(0, 86400)),
            ("livePhotoLength", new NumberRule(0, 60)), ("livePhotoCover", new NumberRule(0, 60)),
            ("frameInterval", new IntRule(1, 86400)),
            ("ringtoneStart", new NumberRule(0, 86400)), ("ringtoneLength", new NumberRule(0, 600)),
            ("askRingtonePart", Flag), ("exactCut", Flag),
            ("splitEverySeconds", new IntRule(0, 86400)), ("splitParts", new IntRule(0, 1000)),
            ("clip", Obj(
                ("parts", new ListRule(Obj(
                    ("start", new NumberRule(0, 1_000_000)), ("end", new NumberRule(0, 1_000_000)),
                    ("blank", Flag), ("volume", new NumberRule(0, 2)), ("muted", Flag), ("speed", new NumberRule(0.25, 4))), 1000)),
                ("fadeIn", new NumberRule(0, 10)), ("fadeOut", new NumberRule(0, 10)),
                ("music", Obj(("path", new LeftOutRule("a sound of one's own is a path on one's computer")),
                    ("offset", new NumberRule(0, 1_000_000)), ("from", new NumberRule(0, 1_000_000)),
                    ("length", new NumberRule(0, 1_000_000)), ("volume", new NumberRule(0, 2)), ("fade", Flag))
                    with { Nullable = true }))
                    with { Nullable = true }),
            ("joinIntoOne", Flag), ("loopMusic", Flag),
            ("slideshow", Flag), ("slideSeconds", new NumberRule(0, 600)), ("crossfade", Flag),
            ("copyAudioWhenPossible", Flag), ("removeMetadata", Flag))),

        ("archive", Obj(
            ("isoFileSystem", Enum<IsoFileSystem>()), ("combineIntoOne", Flag), ("level", Enum<ArchiveLevel>()))),
        ("trace", Obj(
            ("mode", Enum<TracingMode>()), ("colors", new IntRule(2, 64)), ("detail", new IntRule(0, 100)))),
        ("cad", Obj(
            ("version", Enum<CadVersion>()), ("colors", Enum<CadColors>()))),
        ("gcode", Obj(
            ("view", Enum<GcodeView>()))),

        ("translate", Obj(("enabled", Flag), ("targetLanguage", new StringRule(16, SharedText.LanguageCode)),
            ("sourceLanguage", new StringRule(16, SharedText.LanguageCode)),
            ("model", new StringRule(100, SharedText.OllamaModel) { Nullable = true }))),
        ("upscale", Obj(
            ("enabled", Flag),
            ("model", new StringRule(80, SharedText.ModelId) { Nullable = true }),
            ("scale", new IntRule(1, 8)))),
        ("metadata", Obj(
            ("set", new MapRule(200, SharedText.MetadataField, MetadataValue)),
            ("remove", new ListRule(new StringRule(100, SharedText.MetadataField), 500)),
            ("removeLocation", Flag), ("removeAll", Flag)) with { Nullable = true }),

        ("output", Obj(
            // where the result goes and how, and which renames to match
            ("location", new EnumRule(Locations)), ("askEveryTime", Flag),
            ("subfolderName", new StringRule(64, SharedText.FileNamePattern)), ("subfolderOnlyForSeveralFiles", Flag),
            ("customFolder", new LeftOutRule("a folder is a path on one's own computer")),
            ("keepFoldersFrom", new LeftOutRule("a folder is a path on one's own computer")),
            ("fileNamePattern", new StringRule(120, SharedText.FileNamePattern)),
            ("renames", new ListRule(
                Obj(("kind", Enum<RenameKind>()), ("find", new StringRule(100)), ("replace", new StringRule(100, SharedText.RenameReplace)),
                    ("isBlank", Flag)), 10)),
            ("conflict", Enum<ConflictPolicy>()), ("keepDates", Flag), ("zipResult", Flag), ("onlyIfSmaller", Flag), ("replaceOriginal", Flag),
            ("trashOriginalAfterConvert", Flag), ("moveInsteadOfCopy", Flag))));

    /// <summary>
    /// A profile ties up to 400 extensions to at most 12 preset ids, with an optional second list
    /// of up to 12 ids. Its labelScale is bounded to 0.8–1.6. Like PresetFields, it must be
    /// declared before BundleFields, which reads it.
    /// </summary>
    public static readonly ObjectRule ProfileFields = Obj(
        ("id", new StringRule(64, SharedText.Id)), ("name", new StringRule(80)), ("nameKey", new StringRule(80, SharedText.NameKey) { Nullable = true }),
        ("extensions", new ListRule(new StringRule(16, SharedText.Extension), 400)),
        ("isFallback", Flag),
        ("presetIds", new ListRule(new StringRule(64, SharedText.Id), 12)),
        ("backPresetIds", new ListRule(new StringRule(64, SharedText.Id), 12) { Nullable = true }),
        ("labelShow", Enum<LabelShow>() with { Nullable = true }), ("labelScale", new NumberRule(0.8, 1.6)));

    /// <summary>
    /// IntRule(1, 1) pins schemaVersion to exactly 1, while settingsSchema may be null or fall
    /// anywhere from 1 to 94. The language check is a lambda that returns null when the code is in
    /// SharedPresetFolderCheck.Languages and a message otherwise.
    /// </summary>
    public static readonly ObjectRule BundleFields = Obj(
        ("schemaVersion", new IntRule(1, 1)),
        ("settingsSchema", new IntRule(1, 94) { Nullable = true }),
        ("language", new StringRule(16, code => SharedPresetFolderCheck.Languages.Contains(code) ? null : "is not a language of Pelritor's") { Nullable = true }),
        ("presets", new ListRule(PresetFields, MaxPresets)),
        ("profiles", new ListRule(ProfileFields, MaxProfiles)));

    /// <summary>
    /// What a metadata field a preset sets may hold: a personal field is left
    /// out, any other holds a short list of texts.
    /// </summary>
    private static ValueRule MetadataValue(string field)
    {
        if (SharedText.IsPersonalField(field))
            return new LeftOutRule("names, places and copyright owners are personal data; a shared preset may only remove this field");

        // Any other field may hold up to 50 texts, each at most 500 characters long.
        return new ListRule(new StringRule(500), 50);
    }

    /// <summary>
    /// Every answer a rule holds, as dotted paths, and whether it is left out.
    /// </summary>
    public static IEnumerable<(string Path, bool LeftOut)> Paths(ObjectRule rule, string prefix = "")
    {
        // Walks depth-first and yields each field's own path before the paths beneath it. For
        // example, image's annotations list yields "image.annotations", then
        // "image.annotations[].kind", and later "image.annotations[].points[].x". A prefix passed
        // in is put before every path.
        foreach (var (name, field) in rule.Fields)
        {
            // The prefix already ends in "." or "[].", so plain concatenation gives a well-formed
            // path.
            var path = prefix + name;

            // Left out is decided only by the rule's type, so a nullable copy of an ordinary rule
            // still reports false.
            yield return (path, field is LeftOutRule);

            // a list of objects is the same rule around the items – what those
            // items may hold has to answer to the same left-out answers as one
            // on its own
            var objects = field is ListRule { Item: ObjectRule within } ? within
                : field is ObjectRule on ? on : null;
            // Only an object, or a list whose item is an object, has named fields to descend into.
            // Lists of strings or numbers, and every other rule, end the walk here.
            if (objects is null) continue;

            // "[]." marks a step through each list item, while "." marks a step into a plain
            // object. Nullable copies made with `with` are the same types, so they are descended
            // into too.
            foreach (var sub in Paths(objects, path + (field is ListRule ? "[]." : ".")))
                yield return sub;
        }
    }

    /// <summary>What the file it is the output of is called, from its extension.</summary>
    internal static string? FormatOfExtension(string extension) => FormatRegistry.FindByExtension(extension)?.Id;
}
