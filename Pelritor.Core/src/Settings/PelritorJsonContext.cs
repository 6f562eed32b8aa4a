/*
 * Lets System.Text.Json read and write the app settings, themes, presets, toolbar profiles, preset
 * bundles and history from metadata declared ahead of time. For each type it keeps three members:
 * a private cache field, a Create_ method that builds the JsonTypeInfo for a given options
 * instance, and a public property that fetches that info through Options and stores it in the
 * field on first read. Every Create_ method first uses a converter registered on the options at
 * run time, and only builds the default value or object metadata when there is none. It then
 * records this context as the originating resolver. Warning CS1591 is turned off because the
 * public accessors carry no XML documentation.
 */
#pragma warning disable CS1591

namespace Pelritor.Core.Settings
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Pelritor.Core.Conversion;
    using global::Pelritor.Core.History;
    using global::Pelritor.Core.Presets;
    using global::Pelritor.Core.Profiles;
    using global::Pelritor.Core.Watching;

    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(ThemeStyle))]
    [JsonSerializable(typeof(List<Preset>))]
    [JsonSerializable(typeof(TranslateOptions))]
    [JsonSerializable(typeof(List<ToolbarProfile>))]
    [JsonSerializable(typeof(PresetBundle))]
    [JsonSerializable(typeof(List<HistoryEntry>))]
    [JsonSerializable(typeof(CustomTheme))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class PelritorJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Combines instance members of both public and non-public visibility, so a reflection
        /// lookup using this value sees private fields and properties as well as public ones.
        /// </summary>
        private const System.Reflection.BindingFlags InstanceMemberBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Cache for the bool metadata. It stays null until the Boolean property is first read, and
        /// every later read returns the stored instance.
        /// </summary>
        private JsonTypeInfo<bool> _Boolean;

        /// <summary>
        /// Builds bool metadata for the options passed in. That argument, not this context's
        /// Options, decides whether a run-time converter replaces the built-in one.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {

            JsonTypeInfo<bool> jsonTypeInfo;
            // If the options carry a custom bool converter added at run time, the out value
            // already wraps it and the built-in BooleanConverter is skipped. This lets a caller
            // change how a type is written without touching the context.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
            // Set on both branches, so even metadata built around a run-time converter reports
            // this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool> Boolean
        {
            get
            {
                // Goes through Options.GetTypeInfo instead of calling Create_Boolean directly, so
                // the result is the instance that the options cache holds. The cast is needed
                // because GetTypeInfo returns the untyped base class.
                return this._Boolean ?? (this._Boolean = (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
            }
        }

        private JsonTypeInfo<bool?> _NullableBoolean;

        /// <summary>
        /// Same three-step pattern as Create_Boolean, applied to bool?.
        /// </summary>
        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {

            JsonTypeInfo<bool?> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out jsonTypeInfo))
            {
                // A bool? has no converter of its own here. GetNullableConverter wraps the bool
                // converter resolved from the options, so a run-time bool converter also shapes
                // bool? values, and a JSON null reads back as null.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options);
    jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool?> NullableBoolean
        {
            get
            {
                return this._NullableBoolean ?? (this._NullableBoolean = (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
            }
        }

        private JsonTypeInfo<double> _Double;

        /// <summary>
        /// Double values use the library's built-in number converter unless the options register
        /// their own.
        /// </summary>
        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {

            JsonTypeInfo<double> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double> Double
        {
            get
            {
                return this._Double ?? (this._Double = (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double)));
            }
        }

        private JsonTypeInfo<double?> _NullableDouble;

        private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
        {

            JsonTypeInfo<double?> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out jsonTypeInfo))
            {
                // As with bool?, the wrapped converter comes from the options. A double? holding
                // 2.5 is written exactly as the double 2.5 would be, and a null value reads back
                // as null.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<double>(options);
    jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double?> NullableDouble
        {
            get
            {
                return this._NullableDouble ?? (this._NullableDouble = (JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?)));
            }
        }

        private JsonTypeInfo<JobState> _JobState;

        /// <summary>
        /// Enums such as JobState are value types written as one JSON token, so they get value
        /// metadata rather than object metadata.
        /// </summary>
        private JsonTypeInfo<JobState> Create_JobState(JsonSerializerOptions options)
        {

            JsonTypeInfo<JobState> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<JobState>(options, out jsonTypeInfo))
            {
                // The enum is written by member name rather than by number, in line with
                // UseStringEnumConverter on the context. JsonStringEnumConverter<JobState> is a
                // converter factory, and ExpandConverter turns it into the concrete converter that
                // JobState needs under these options.
                JsonConverter converter = ExpandConverter(typeof(JobState), new JsonStringEnumConverter<JobState>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<JobState>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<JobState> JobState
        {
            get
            {
                return this._JobState ?? (this._JobState = (JsonTypeInfo<JobState>)Options.GetTypeInfo(typeof(JobState)));
            }
        }

        private JsonTypeInfo<HistoryEntry> _HistoryEntry;

        /// <summary>
        /// Describes HistoryEntry as a JSON object rather than a single value. Instances are made
        /// with the parameterless constructor and then filled property by property, because no
        /// parameterized-constructor creator or constructor parameter metadata is supplied.
        /// </summary>
        private JsonTypeInfo<HistoryEntry> Create_HistoryEntry(JsonSerializerOptions options)
        {

            JsonTypeInfo<HistoryEntry> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<HistoryEntry>(options, out jsonTypeInfo))
            {
                // PropertyMetadataInitializer is a callback, so HistoryEntryPropInit runs only
                // when the serializer first needs the property list. It captures the options
                // passed to this method, not this context's Options. The constructor lookup asks
                // for a parameterless instance constructor of any visibility.
                JsonObjectInfoValues<HistoryEntry> objectInfo = new JsonObjectInfoValues<HistoryEntry>()
                {
                    ObjectCreator = () => new HistoryEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => HistoryEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(HistoryEntry).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = HistoryEntrySerializeHandler
                };
                // SerializeHandler lets writing go straight through HistoryEntrySerializeHandler
                // when the options allow that path. Reading does not use that handler and relies
                // on the object metadata built here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<HistoryEntry>(options, objectInfo);
                // Leaves number handling unset for this type, so the options-wide setting governs
                // its numeric properties.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<HistoryEntry> HistoryEntry
        {
            get
            {
                // Follows the same lazy pattern as Boolean. The first read creates the
                // HistoryEntry metadata through the options, and later reads reuse the field.
                return this._HistoryEntry ?? (this._HistoryEntry = (JsonTypeInfo<HistoryEntry>)Options.GetTypeInfo(typeof(HistoryEntry)));
            }
        }

        /// <summary>
        /// Cache fields for every other type the root types reach: nested option classes, enums,
        /// lists, dictionaries and primitives. Each stays null until its accessor first reads it
        /// from Options, and each is filled by a matching Create_ method.
        /// </summary>
        private JsonTypeInfo<HistoryFailure> _HistoryFailure;
        private JsonTypeInfo<HistoryOutput> _HistoryOutput;
        private JsonTypeInfo<Annotation> _Annotation;
        private JsonTypeInfo<AnnotationKind> _AnnotationKind;
        private JsonTypeInfo<AnnotationPoint> _AnnotationPoint;
        private JsonTypeInfo<AnnotationWidth> _AnnotationWidth;
        private JsonTypeInfo<ArchiveLevel> _ArchiveLevel;
        private JsonTypeInfo<ArchiveOptions> _ArchiveOptions;
        private JsonTypeInfo<AudioCodec> _AudioCodec;
        private JsonTypeInfo<BackdropCanvas> _BackdropCanvas;
        private JsonTypeInfo<BackdropKind> _BackdropKind;
        private JsonTypeInfo<BackdropOptions> _BackdropOptions;
        private JsonTypeInfo<CadColors> _CadColors;
        private JsonTypeInfo<CadOptions> _CadOptions;
        private JsonTypeInfo<CadVersion> _CadVersion;
        private JsonTypeInfo<ClipEdit> _ClipEdit;
        private JsonTypeInfo<ClipMusic> _ClipMusic;
        private JsonTypeInfo<ClipPart> _ClipPart;
        private JsonTypeInfo<ConflictPolicy> _ConflictPolicy;
        private JsonTypeInfo<CustomImageSize> _CustomImageSize;
        private JsonTypeInfo<DocumentOptions> _DocumentOptions;
        private JsonTypeInfo<FitsTiffMode> _FitsTiffMode;
        private JsonTypeInfo<GcodeOptions> _GcodeOptions;
        private JsonTypeInfo<GcodeView> _GcodeView;
        private JsonTypeInfo<HiddenArea> _HiddenArea;
        private JsonTypeInfo<HideStyle> _HideStyle;
        /// <summary>
        /// HideStyle? gets its own cache next to HideStyle because Nullable&lt;HideStyle&gt; is a
        /// separate type with its own metadata. LabelDirection? and LabelShow? below are handled
        /// the same way.
        /// </summary>
        private JsonTypeInfo<HideStyle?> _NullableHideStyle;
        private JsonTypeInfo<ImageFlip> _ImageFlip;
        private JsonTypeInfo<ImageJoinDirection> _ImageJoinDirection;
        private JsonTypeInfo<ImageJoinFit> _ImageJoinFit;
        private JsonTypeInfo<ImageOptions> _ImageOptions;
        private JsonTypeInfo<ImageRotation> _ImageRotation;
        private JsonTypeInfo<IsoFileSystem> _IsoFileSystem;
        private JsonTypeInfo<LabelDirection> _LabelDirection;
        private JsonTypeInfo<LabelDirection?> _NullableLabelDirection;
        private JsonTypeInfo<LabelShow> _LabelShow;
        private JsonTypeInfo<LabelShow?> _NullableLabelShow;
        private JsonTypeInfo<LivePhotoKind> _LivePhotoKind;
        private JsonTypeInfo<MediaOptions> _MediaOptions;
        private JsonTypeInfo<MediaQuality> _MediaQuality;
        private JsonTypeInfo<MetadataEdits> _MetadataEdits;
        private JsonTypeInfo<OutputLocation> _OutputLocation;
        private JsonTypeInfo<OutputRule> _OutputRule;
        private JsonTypeInfo<PdfCompression> _PdfCompression;
        private JsonTypeInfo<PdfOptions> _PdfOptions;
        private JsonTypeInfo<PdfPageSize> _PdfPageSize;
        private JsonTypeInfo<PdfRotation> _PdfRotation;
        private JsonTypeInfo<PdfSheetOrder> _PdfSheetOrder;
        private JsonTypeInfo<PdfSheetOrientation> _PdfSheetOrientation;
        private JsonTypeInfo<PdfSheetPaper> _PdfSheetPaper;
        private JsonTypeInfo<Preset> _Preset;
        private JsonTypeInfo<PresetKind> _PresetKind;
        private JsonTypeInfo<RenameKind> _RenameKind;
        private JsonTypeInfo<RenameStep> _RenameStep;
        private JsonTypeInfo<ResizeMode> _ResizeMode;
        private JsonTypeInfo<SizeUnit> _SizeUnit;
        private JsonTypeInfo<TiffCompression> _TiffCompression;
        private JsonTypeInfo<TracingMode> _TracingMode;
        private JsonTypeInfo<TracingOptions> _TracingOptions;
        private JsonTypeInfo<TranslateOptions> _TranslateOptions;
        private JsonTypeInfo<UpscaleOptions> _UpscaleOptions;
        private JsonTypeInfo<VideoCodec> _VideoCodec;
        private JsonTypeInfo<WavSampleFormat> _WavSampleFormat;
        private JsonTypeInfo<ToolbarProfile> _ToolbarProfile;
        private JsonTypeInfo<AppSettings> _AppSettings;
        private JsonTypeInfo<BrowserDropSettings> _BrowserDropSettings;
        private JsonTypeInfo<CloseAction> _CloseAction;
        private JsonTypeInfo<CustomTheme> _CustomTheme;
        private JsonTypeInfo<DefaultOutputSettings> _DefaultOutputSettings;
        private JsonTypeInfo<DonutFace> _DonutFace;
        private JsonTypeInfo<DonutSettings> _DonutSettings;
        private JsonTypeInfo<ModifierKeys> _ModifierKeys;
        private JsonTypeInfo<PresetBundle> _PresetBundle;
        private JsonTypeInfo<ThemeMode> _ThemeMode;
        private JsonTypeInfo<ThemeSettings> _ThemeSettings;
        private JsonTypeInfo<ThemeStyle> _ThemeStyle;
        private JsonTypeInfo<TriggerGesture> _TriggerGesture;
        private JsonTypeInfo<TriggerKind> _TriggerKind;
        private JsonTypeInfo<TriggerMouseButton> _TriggerMouseButton;
        private JsonTypeInfo<TriggerScope> _TriggerScope;
        private JsonTypeInfo<WindowBounds> _WindowBounds;
        private JsonTypeInfo<AfterConversion> _AfterConversion;
        private JsonTypeInfo<WatchRule> _WatchRule;
        /// <summary>
        /// Collection metadata is cached per closed generic type. A Dictionary&lt;string,
        /// List&lt;string&gt;&gt; therefore relies on the List&lt;string&gt; metadata further down
        /// for its values.
        /// </summary>
        private JsonTypeInfo<Dictionary<string, List<string>>> _DictionaryStringListString;
        private JsonTypeInfo<Dictionary<string, string>> _DictionaryStringString;
        /// <summary>
        /// List&lt;HistoryEntry&gt; is the root for a whole history file, while the HistoryEntry
        /// metadata above describes each element. The same split holds for List&lt;Preset&gt; and
        /// List&lt;ToolbarProfile&gt;.
        /// </summary>
        private JsonTypeInfo<List<HistoryEntry>> _ListHistoryEntry;
        private JsonTypeInfo<List<HistoryFailure>> _ListHistoryFailure;
        private JsonTypeInfo<List<HistoryOutput>> _ListHistoryOutput;
        private JsonTypeInfo<List<Annotation>> _ListAnnotation;
        private JsonTypeInfo<List<AnnotationPoint>> _ListAnnotationPoint;
        private JsonTypeInfo<List<ClipPart>> _ListClipPart;
        private JsonTypeInfo<List<HiddenArea>> _ListHiddenArea;
        private JsonTypeInfo<List<Preset>> _ListPreset;
        private JsonTypeInfo<List<RenameStep>> _ListRenameStep;
        private JsonTypeInfo<List<ToolbarProfile>> _ListToolbarProfile;
        private JsonTypeInfo<List<TriggerGesture>> _ListTriggerGesture;
        private JsonTypeInfo<List<WatchRule>> _ListWatchRule;
        private JsonTypeInfo<List<int>> _ListInt32;
        private JsonTypeInfo<List<string>> _ListString;
        /// <summary>
        /// By default, DateTime values use the library's ISO 8601 text form. DateTime? is again a
        /// separate cache that wraps the plain DateTime converter.
        /// </summary>
        private JsonTypeInfo<DateTime> _DateTime;
        private JsonTypeInfo<DateTime?> _NullableDateTime;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<int?> _NullableInt32;
        private JsonTypeInfo<long> _Int64;
        private JsonTypeInfo<long?> _NullableInt64;
        /// <summary>
        /// Shared by every string-typed member and every List&lt;string&gt; element reached from
        /// the root types, so one run-time string converter would affect all of them.
        /// </summary>
        private JsonTypeInfo<string> _String;
    }
}
