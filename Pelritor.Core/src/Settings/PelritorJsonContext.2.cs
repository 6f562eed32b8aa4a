/*
 * Supplies the serializer with ready-made metadata and writers for the settings types, so
 * System.Text.Json can read and write them without inspecting types at run time. Each public
 * type-info property caches its result on first use by calling Options.GetTypeInfo, which comes
 * back into this context's matching Create_ method. A Create_ method uses a converter registered
 * at run time if there is one, and otherwise builds collection metadata around an object creator
 * and a direct serialize handler. WatchRulePropInit describes WatchRule member by member, and
 * WatchRuleSerializeHandler writes those members in the same order. Trailing commas are accepted
 * when reading.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace Pelritor.Core.Settings
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(global::Pelritor.Core.Settings.AppSettings))]
    [JsonSerializable(typeof(global::Pelritor.Core.Settings.ThemeStyle))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Pelritor.Core.Presets.Preset>))]
    [JsonSerializable(typeof(global::Pelritor.Core.Presets.TranslateOptions))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Pelritor.Core.Profiles.ToolbarProfile>))]
    [JsonSerializable(typeof(PresetBundle))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>))]
    [JsonSerializable(typeof(global::Pelritor.Core.Settings.CustomTheme))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class PelritorJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the member table for WatchRule. Each slot pairs a property name with static
        /// getter and setter lambdas that cast the boxed object to WatchRule, so reading and
        /// writing members needs no reflection. Only AttributeProviderFactory reflects, and only
        /// when attributes are asked for. JsonPropertyName is null in every slot, so the camel-case
        /// policy in the options produces the JSON name from PropertyName. For example,
        /// "IncludeSubfolders" becomes "includeSubfolders".
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WatchRulePropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of slots filled below, which is twelve, indexes 0 to
            // 11. Adding a WatchRule member means growing this array and adding a slot; a slot
            // written past the end throws IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            // Slot 0 is Id, a string. The nullability flags set after CreatePropertyInfo apply to
            // it, as they do to every other string and list slot that has them.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                // Converter is null, so the converter comes from the options for the member's
                // type. This holds for every slot in this table.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Id,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds these values to the given options. From this point on, the
            // naming policy and ignore condition from the options apply to this member.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking get and set as not nullable matters only when the options enable
            // RespectNullableAnnotations. In that case, writing a null Id or reading "id": null
            // throws JsonException. Otherwise these flags change nothing.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Slot 1 is Enabled, a bool. A value type cannot hold null, so this slot sets no
            // nullability flags.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Enabled,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Enabled = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            // A missing "enabled" key on read leaves whatever value the WatchRule constructor gave
            // the property.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Slot 2 is Folder.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Folder,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Folder = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Folder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Folder follows the same rule as Id: it is declared non-nullable on both get and set.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Slot 3 is PresetId, a string.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).PresetId,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).PresetId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PresetId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("PresetId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // PresetId is registered with the same non-nullable get and set flags as Folder.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Slot 4 is IncludeSubfolders, a bool, set without nullability flags.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).IncludeSubfolders,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).IncludeSubfolders = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IncludeSubfolders",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("IncludeSubfolders", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Registered as is; a bool member needs no nullability settings.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Slot 5 is OutputFolder, the writable folder string. It is separate from
            // ResolvedOutputFolder in slot 10, which has no setter.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).OutputFolder,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).OutputFolder = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputFolder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("OutputFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // OutputFolder follows the same non-nullable get and set rule as the other string
            // slots.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // Slot 6 is Originals, typed AfterConversion. Its form in JSON is decided by the
            // metadata for AfterConversion, not by this slot.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelritor.Core.Watching.AfterConversion>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Originals,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Originals = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Originals",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Originals", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Pelritor.Core.Watching.AfterConversion), global::System.Array.Empty<global::System.Type>(), null),
            };
            // No nullability flags are set here, so the annotation checks described for Id never
            // apply to Originals.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Slot 7 is Include, a List<string>. When reading, the list is built from the JSON
            // array and assigned through the setter.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Include,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Include = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Include",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Include", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::System.String>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Include is registered with the same non-nullable get and set flags as the string
            // members.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            // Slot 8 is FileNamePattern, a string.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).FileNamePattern,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).FileNamePattern = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileNamePattern",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("FileNamePattern", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // FileNamePattern is registered with the same non-nullable get and set flags as the
            // other strings.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            // Slot 9 is Renames, a List<RenameStep>. Each element goes through the RenameStep
            // metadata.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Pelritor.Core.Presets.RenameStep>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).Renames,
                Setter = static (obj, value) => ((global::Pelritor.Core.Watching.WatchRule)obj).Renames = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Renames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("Renames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Pelritor.Core.Presets.RenameStep>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Renames is registered with the same non-nullable get and set flags as Include.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            // Slot 10 is ResolvedOutputFolder, which has a getter and no setter. The member is
            // written out, but an "resolvedOutputFolder" key in input JSON is not assigned back to
            // the object.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).ResolvedOutputFolder,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ResolvedOutputFolder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("ResolvedOutputFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Only the getter exists, so only IsGetNullable is set. No set-side check can apply.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;

            // Slot 11 is OriginalsFolder, which is read-only in the same way as slot 10.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pelritor.Core.Watching.WatchRule),
                Converter = null,
                Getter = static obj => ((global::Pelritor.Core.Watching.WatchRule)obj).OriginalsFolder,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OriginalsFolder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pelritor.Core.Watching.WatchRule).GetProperty("OriginalsFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Read-only member, registered with a get-side flag only, like slot 10.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;

            // The serializer keeps slot order as the member order of the metadata. That order
            // matches the write order in WatchRuleSerializeHandler.
            return properties;
        }

        /// <summary>
        /// Writes a WatchRule straight to the writer in a fixed order, using pre-encoded names from
        /// the PropName_ fields. Null strings and lists are left out, but booleans and Originals
        /// are always written. Example: Id "a", Enabled true, IncludeSubfolders false, with every
        /// other string and list null, writes
        /// {"id":"a","enabled":true,"includeSubfolders":false,"originals":…}.
        /// </summary>
        private void WatchRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelritor.Core.Watching.WatchRule? value)
        {
            // A null rule becomes the JSON literal null, so an enclosing array or property still
            // gets a valid value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Each getter is read once into a local, so the null test and the write see the same
            // value. This matters for computed getters like the two read-only folders.
            var __value_Id = value.Id;
            // A null Id drops the "id" key entirely rather than writing null. On reading, the key
            // is then absent and the constructor's value stays.
            if (__value_Id != null)
            {
                writer.WriteString(PropName_id, __value_Id);
            }
            // A bool has no null state, so "enabled" is written every time, including when it is
            // false.
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            // Folder is read once and written only when it is not null.
            var __value_Folder = value.Folder;
            if (__value_Folder != null)
            {
                writer.WriteString(PropName_folder, __value_Folder);
            }
            // PresetId is omitted when null, in the same way as Folder.
            var __value_PresetId = value.PresetId;
            if (__value_PresetId != null)
            {
                writer.WriteString(PropName_presetId, __value_PresetId);
            }
            // Always written, like "enabled".
            writer.WriteBoolean(PropName_includeSubfolders, value.IncludeSubfolders);
            // OutputFolder is omitted when null. ResolvedOutputFolder is checked and written on
            // its own further down.
            var __value_OutputFolder = value.OutputFolder;
            if (__value_OutputFolder != null)
            {
                writer.WriteString(PropName_outputFolder, __value_OutputFolder);
            }
            // The name is written first, and then JsonSerializer.Serialize writes the value
            // through the AfterConversion type info. Whatever converter that metadata carries
            // decides the form of the value.
            writer.WritePropertyName(PropName_originals);
            // Originals is not null-checked here. Whatever its value, this call receives it.
            JsonSerializer.Serialize(writer, value.Originals, AfterConversion);
            // Only a null list is skipped. An empty Include list is still written, as "include":
            // [].
            var __value_Include = value.Include;
            if (__value_Include != null)
            {
                writer.WritePropertyName(PropName_include);
                // List elements go through ListStringSerializeHandler, the same path that
                // dictionary values of type List<string> use below.
                ListStringSerializeHandler(writer, __value_Include);
            }
            // The pattern string is written as is; an empty string is kept because only null is
            // skipped.
            var __value_FileNamePattern = value.FileNamePattern;
            if (__value_FileNamePattern != null)
            {
                writer.WriteString(PropName_fileNamePattern, __value_FileNamePattern);
            }
            // Renames is null-checked the same way as Include. An empty list still appears as [].
            var __value_Renames = value.Renames;
            if (__value_Renames != null)
            {
                writer.WritePropertyName(PropName_renames);
                ListRenameStepSerializeHandler(writer, __value_Renames);
            }
            // Computed read-only values are written whenever they are not null. Saved files
            // therefore contain them even though reading never assigns them back.
            var __value_ResolvedOutputFolder = value.ResolvedOutputFolder;
            if (__value_ResolvedOutputFolder != null)
            {
                writer.WriteString(PropName_resolvedOutputFolder, __value_ResolvedOutputFolder);
            }
            // The same rule applies to OriginalsFolder: it is written when not null and ignored on
            // read.
            var __value_OriginalsFolder = value.OriginalsFolder;
            if (__value_OriginalsFolder != null)
            {
                writer.WriteString(PropName_originalsFolder, __value_OriginalsFolder);
            }
            // Closes the object opened above. Every early exit happens before WriteStartObject, so
            // start and end always pair up.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the type info on first access. The lookup goes through Options.GetTypeInfo, which
        /// resolves back into Create_DictionaryStringListString, and the result is cast to the
        /// typed form. There is no lock, so two threads racing may both do the lookup, and either
        /// result is stored.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>> DictionaryStringListString => _DictionaryStringListString ?? (_DictionaryStringListString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>)));

        /// <summary>
        /// Builds metadata for a string-keyed map whose values are lists of strings.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>> Create_DictionaryStringListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options hold a custom converter for this exact dictionary type, that
            // converter's type info is used. The built-in dictionary handling below is then
            // skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>> jsonTypeInfo))
            {
                // Without a custom converter, the metadata is described by an object creator and a
                // direct serialize handler.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>>
                {
                    // Reading starts from a new empty dictionary with the default comparer, so
                    // keys are case-sensitive: "Jpg" and "jpg" are separate entries.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>(),
                    SerializeHandler = DictionaryStringListStringSerializeHandler
                };

                // Key type string and value type List<string> are passed explicitly. The values
                // therefore use the list metadata, not a converter chosen at run time.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>, string, global::System.Collections.Generic.List<string>>(options, objectInfo);
                // Default number handling means no quoted-number reading or writing for this type.
                jsonTypeInfo.NumberHandling = default;
            }

            // Marks this context as the resolver that produced the metadata. Both the
            // custom-converter path and the built path return through this line.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the map as a JSON object, one property per entry, in the dictionary's enumeration
        /// order. Example: {"jpg": ["a","b"]} is written as "jpg" followed by the array produced by
        /// ListStringSerializeHandler.
        /// </summary>
        private void DictionaryStringListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>>? value)
        {
            // A null map is written as the literal null, not left out, because this handler writes
            // a value, not a property.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Collections.Generic.List<string>> entry in value)
            {
                // The key is written exactly as stored. This handler applies no naming policy to
                // keys, so "OutputFolder" stays "OutputFolder". Dictionary never holds a null key.
                writer.WritePropertyName(entry.Key);
                {
                    // Each value list is passed on whatever its content. The null test on entry
                    // values happens only inside ListStringSerializeHandler.
                    ListStringSerializeHandler(writer, entry.Value);
                }
            }
            // Closes the object opened above; a null map returned before it was opened.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same lazy cache as DictionaryStringListString, for a map from string to string.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString => _DictionaryStringString ?? (_DictionaryStringString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>)));

        /// <summary>
        /// Builds metadata for a plain string-to-string map.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A custom converter registered at run time for this type takes precedence over the
            // built metadata, as with the other dictionary.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
                {
                    // Reading fills a new empty dictionary whose default comparer treats keys as
                    // case-sensitive.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                // Both type arguments are string, so keys and values use the string metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                // Default number handling means numbers are neither read from nor written as
                // quoted strings.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the origin of the metadata, on both paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes each entry as a string property. Utf8JsonWriter.WriteString writes JSON null for
        /// a null value, so null entries stay in the output; the skip-null rule covers object
        /// members, not dictionary entries. Example: {"a": null} is written back as "a": null.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            // A null map becomes the literal null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
            {
                // The key is written verbatim, with no naming policy applied to it.
                writer.WriteString(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazy cache for the history list type info, filled the first time through
        /// Options.GetTypeInfo.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>> ListHistoryEntry => _ListHistoryEntry ?? (_ListHistoryEntry = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>)));

        /// <summary>
        /// Builds list metadata for history entries. Reading adds elements in JSON array order.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>> Create_ListHistoryEntry(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A custom converter for List<HistoryEntry> in the options replaces the built list
            // handling.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>> jsonTypeInfo))
            {
                var info = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>>
                {
                    // Reading always starts from a new empty list. An empty JSON array therefore
                    // yields an empty list, not null.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>(),
                    SerializeHandler = ListHistoryEntrySerializeHandler
                };

                // CreateListInfo ties element handling to the HistoryEntry metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryEntry>, global::Pelritor.Core.History.HistoryEntry>(options, info);
                // Default number handling: numbers are neither read from nor written as quoted
                // strings.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the origin of the metadata, as the other Create_ methods do.
            jsonTypeInfo.OriginatingResolver = this;
            // Either the custom-converter metadata or the built list metadata is returned; this
            // method never returns null.
            return jsonTypeInfo;
        }
    }
}
