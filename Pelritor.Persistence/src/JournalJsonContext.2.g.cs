#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor.

namespace Pelritor.Persistence
{
    partial class JournalJsonContext
    {
        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Pelritor.Core.Presets.PresetKind"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.PresetKind> PresetKind
        {
            get => _PresetKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.PresetKind>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.PresetKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.PresetKind> Create_PresetKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.PresetKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.PresetKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.PresetKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.PresetKind>(), options, true);

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.PresetKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PresetPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Id,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Name,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).NameKey,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).NameKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NameKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("NameKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).TargetFormat,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).TargetFormat = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TargetFormat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("TargetFormat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.ImageOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Image,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Image = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Image",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Image", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.ImageOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.ImageOptions>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.PdfOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Pdf,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Pdf = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Pdf",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Pdf", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.PdfOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.PdfOptions>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.DocumentOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Document,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Document = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Document",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Document", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.DocumentOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.DocumentOptions>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.MediaOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Media,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Media = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Media",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Media", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.MediaOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.MediaOptions>(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.ArchiveOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Archive,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Archive = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Archive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Archive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.ArchiveOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.ArchiveOptions>(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.TracingOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Trace,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Trace = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Trace",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Trace", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.TracingOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.TracingOptions>(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.OutputRule>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Output,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Output = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Output",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Output", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.OutputRule), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.OutputRule>(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.WatermarkOptions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Watermark,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Watermark = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Watermark",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Watermark", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.WatermarkOptions), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.WatermarkOptions>(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.PresetKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::Pelritor.Core.Presets.PresetKind>)ExpandConverter(typeof(global::Pelritor.Core.Presets.PresetKind), new global::Pelritor.Core.Presets.PresetKindJsonConverter(), options, true),
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).Kind,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).Kind = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Pelritor.Core.Presets.PresetKind), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.PresetKind>(options, info12);

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.Preset)obj).SubPresetIds,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.Preset)obj).SubPresetIds = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SubPresetIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("SubPresetIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info13);
            properties[13].IsGetNullable = false;
            properties[13].IsSetNullable = false;

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.Preset),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsGroup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.Preset).GetProperty("IsGroup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info14);

            return properties;
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Pelritor.Core.Presets.RenameKind"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameKind> RenameKind
        {
            get => _RenameKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameKind>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.RenameKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameKind> Create_RenameKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.RenameKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.RenameKind), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.RenameKind>(), options, true);

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.RenameKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Pelritor.Core.Presets.RenameStep"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameStep> RenameStep
        {
            get => _RenameStep ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameStep>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.RenameStep));
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor.
