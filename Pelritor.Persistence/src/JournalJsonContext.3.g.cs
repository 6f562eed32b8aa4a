#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Dereference of a possibly null reference
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8616 // Nullability of reference types in initializer

namespace Pelritor.Persistence
{
    sealed partial class JournalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameStep> Create_RenameStep(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.RenameStep>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.RenameStep> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelritor.Core.Presets.RenameStep> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Pelritor.Core.Presets.RenameStep(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RenameStepPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.RenameStep).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = RenameStepSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelritor.Core.Presets.RenameStep>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RenameStepPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.RenameKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.RenameStep),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.RenameStep)obj).Kind,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.RenameStep)obj).Kind = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.RenameStep).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Pelritor.Core.Presets.RenameKind), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.RenameStep),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.RenameStep)obj).Find,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.RenameStep)obj).Find = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Find",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.RenameStep).GetProperty("Find", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.RenameStep),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.RenameStep)obj).Replace,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.RenameStep)obj).Replace = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Replace",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.RenameStep).GetProperty("Replace", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.RenameStep),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.RenameStep)obj).IsBlank,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBlank",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.RenameStep).GetProperty("IsBlank", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }
        private void RenameStepSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelritor.Core.Presets.RenameStep value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, RenameKind);
            var __value_find = value.Find;
            if (__value_find != null)
            {
                writer.WriteString(PropName_find, __value_find);
            }

            var __value_replace = value.Replace;
            if (__value_replace != null)
            {
                writer.WriteString(PropName_replace, __value_replace);
            }

            writer.WriteBoolean(PropName_isBlank, value.IsBlank);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ResizeMode> ResizeMode => _ResizeMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ResizeMode>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.ResizeMode));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ResizeMode> Create_ResizeMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.ResizeMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ResizeMode> jsonTypeInfo))
            {
                var converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.ResizeMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.ResizeMode>(), options, candidateConverterPropertyCanBeNull: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.ResizeMode>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TiffCompression> TiffCompression => _TiffCompression ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TiffCompression>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.TiffCompression));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TiffCompression> Create_TiffCompression(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.TiffCompression>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TiffCompression> jsonTypeInfo))
            {
                var converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.TiffCompression), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.TiffCompression>(), options, candidateConverterPropertyCanBeNull: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.TiffCompression>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingMode> TracingMode => _TracingMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingMode>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.TracingMode));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingMode> Create_TracingMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.TracingMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingMode> jsonTypeInfo))
            {
                var converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.TracingMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.TracingMode>(), options, candidateConverterPropertyCanBeNull: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.TracingMode>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingOptions> TracingOptions => _TracingOptions ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingOptions>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.TracingOptions));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingOptions> Create_TracingOptions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.TracingOptions>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.TracingOptions> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelritor.Core.Presets.TracingOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Pelritor.Core.Presets.TracingOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TracingOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.TracingOptions).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TracingOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelritor.Core.Presets.TracingOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TracingOptionsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.TracingMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.TracingOptions),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.TracingOptions)obj).Mode,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.TracingOptions)obj).Mode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.TracingOptions).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Pelritor.Core.Presets.TracingMode), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.TracingOptions),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.TracingOptions)obj).Colors,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.TracingOptions)obj).Colors = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Colors",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.TracingOptions).GetProperty("Colors", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.TracingOptions),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Presets.TracingOptions)obj).Detail,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.TracingOptions)obj).Detail = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Detail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.TracingOptions).GetProperty("Detail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            return properties;
        }
        private void TracingOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelritor.Core.Presets.TracingOptions value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_mode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, TracingMode);
            writer.WriteNumber(PropName_colors, value.Colors);
            writer.WriteNumber(PropName_detail, value.Detail);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.VideoCodec> VideoCodec => _VideoCodec ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.VideoCodec>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.VideoCodec));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.VideoCodec> Create_VideoCodec(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.VideoCodec>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.VideoCodec> jsonTypeInfo))
            {
                var converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.VideoCodec), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.VideoCodec>(), options, candidateConverterPropertyCanBeNull: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.VideoCodec>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.WatermarkOptions> WatermarkOptions => _WatermarkOptions ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.WatermarkOptions>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.WatermarkOptions));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.WatermarkOptions> Create_WatermarkOptions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.WatermarkOptions>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.WatermarkOptions> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelritor.Core.Presets.WatermarkOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Pelritor.Core.Presets.WatermarkOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WatermarkOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pelritor.Core.Presets.WatermarkOptions).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = WatermarkOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelritor.Core.Presets.WatermarkOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8601
#pragma warning restore CS8602
#pragma warning restore CS8603
#pragma warning restore CS8604
#pragma warning restore CS8616
