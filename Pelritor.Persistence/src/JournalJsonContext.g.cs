#nullable enable
#pragma warning disable CS0618

namespace Pelritor.Persistence
{
    internal sealed partial class JournalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ImageRotation> ImageRotation => _ImageRotation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ImageRotation>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.ImageRotation));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ImageRotation> Create_ImageRotation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.ImageRotation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.ImageRotation> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.ImageRotation), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.ImageRotation>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.ImageRotation>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaOptions> MediaOptions => _MediaOptions ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaOptions>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.MediaOptions));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaOptions> Create_MediaOptions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.MediaOptions>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaOptions> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelritor.Core.Presets.MediaOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Pelritor.Core.Presets.MediaOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MediaOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MediaOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelritor.Core.Presets.MediaOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MediaOptionsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.MediaQuality>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).Quality,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).Quality = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quality",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("Quality", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Presets.MediaQuality), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.MediaQuality>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).MaxHeight,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).MaxHeight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxHeight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("MaxHeight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioBitrateKbps,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioBitrateKbps = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AudioBitrateKbps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("AudioBitrateKbps", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).RemoveAudio,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).RemoveAudio = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemoveAudio",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("RemoveAudio", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioChannels,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioChannels = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AudioChannels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("AudioChannels", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioSampleRate,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioSampleRate = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AudioSampleRate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("AudioSampleRate", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.WavSampleFormat>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).WavFormat,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).WavFormat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WavFormat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("WavFormat", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Presets.WavSampleFormat), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.WavSampleFormat>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.VideoCodec>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).VideoCodec,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).VideoCodec = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VideoCodec",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("VideoCodec", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Presets.VideoCodec), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.VideoCodec>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Presets.AudioCodec>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioCodec,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).AudioCodec = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AudioCodec",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("AudioCodec", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Presets.AudioCodec), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelritor.Core.Presets.AudioCodec>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).HardwareEncoding,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).HardwareEncoding = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HardwareEncoding",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("HardwareEncoding", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).SaveEveryFrame,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).SaveEveryFrame = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SaveEveryFrame",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("SaveEveryFrame", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Presets.MediaOptions),
                Converter = null,
                Getter = static (obj) => ((global::Pelritor.Core.Presets.MediaOptions)obj).FrameInterval,
                Setter = static (obj, value) => ((global::Pelritor.Core.Presets.MediaOptions)obj).FrameInterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FrameInterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => ((global::System.Type)typeof(global::Pelritor.Core.Presets.MediaOptions)).GetProperty("FrameInterval", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info11);

            return properties;
        }

        private void MediaOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelritor.Core.Presets.MediaOptions? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_quality);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Quality, MediaQuality);
            writer.WriteNumber(PropName_maxHeight, value.MaxHeight);
            writer.WriteNumber(PropName_audioBitrateKbps, value.AudioBitrateKbps);
            writer.WriteBoolean(PropName_removeAudio, value.RemoveAudio);
            writer.WriteNumber(PropName_audioChannels, value.AudioChannels);
            writer.WriteNumber(PropName_audioSampleRate, value.AudioSampleRate);
            writer.WritePropertyName(PropName_wavFormat);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.WavFormat, WavSampleFormat);
            writer.WritePropertyName(PropName_videoCodec);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.VideoCodec, VideoCodec);
            writer.WritePropertyName(PropName_audioCodec);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AudioCodec, AudioCodec);
            writer.WriteBoolean(PropName_hardwareEncoding, value.HardwareEncoding);
            writer.WriteBoolean(PropName_saveEveryFrame, value.SaveEveryFrame);
            writer.WriteNumber(PropName_frameInterval, value.FrameInterval);

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaQuality> MediaQuality => _MediaQuality ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaQuality>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.MediaQuality));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaQuality> Create_MediaQuality(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.MediaQuality>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.MediaQuality> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.MediaQuality), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.MediaQuality>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.MediaQuality>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputLocation> OutputLocation => _OutputLocation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputLocation>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.OutputLocation));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputLocation> Create_OutputLocation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelritor.Core.Presets.OutputLocation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputLocation> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Pelritor.Core.Presets.OutputLocation), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Pelritor.Core.Presets.OutputLocation>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Pelritor.Core.Presets.OutputLocation>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputRule> OutputRule => _OutputRule ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelritor.Core.Presets.OutputRule>)Options.GetTypeInfo(typeof(global::Pelritor.Core.Presets.OutputRule));

    }
}
#pragma warning restore CS0618
