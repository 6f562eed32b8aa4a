/*
 * Supplies System.Text.Json metadata and a direct writer for history entries. A lazily cached
 * type-info property serves history failures. A property builder describes each of the fifteen
 * entry members to the metadata-driven path, with a typed getter, a setter, nullability flags and
 * a reflection hook for attributes. The serialize handler writes an entry straight to a
 * Utf8JsonWriter in the same member order. It skips null reference members and hands nested values
 * to the context's other handlers and type infos. The builder's array indexes and the handler's
 * write order both follow one fixed sequence, so a new member has to be added to both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Pelritor.Core.Settings;
internal sealed partial class PelritorJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The serialization metadata for <see cref="global::Pelritor.Core.History.HistoryFailure" />.
    /// </summary>
    public JsonTypeInfo<global::Pelritor.Core.History.HistoryFailure> HistoryFailure => _HistoryFailure ??= (JsonTypeInfo<global::Pelritor.Core.History.HistoryFailure>)Options.GetTypeInfo(typeof(global::Pelritor.Core.History.HistoryFailure));
    /// <summary>
    /// Builds the per-property metadata array for HistoryEntry from the options it is given. Every
    /// slot pairs a name with a static getter and setter that cast the boxed object to
    /// HistoryEntry, so passing any other type fails at that cast. Value-type members such as
    /// FinishedAt, State and the two booleans carry no nullability flags.
    /// </summary>
    private static JsonPropertyInfo[] HistoryEntryPropInit(JsonSerializerOptions options)
    {
        // The fixed length of 15 must equal the number of infoN blocks below. A new member needs a
        // larger size and the next free index, or it throws out of range or leaves a null slot.
        var properties = new JsonPropertyInfo[15];
        // JobId uses no custom converter and keeps its CLR name as PropertyName, with
        // JsonPropertyName null, so no attribute overrides the wire name here. The factory looks
        // up the property by exact name, instance binding of either visibility, string return type
        // and no index parameters, and runs only when attributes are requested.
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).JobId,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).JobId = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "JobId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("JobId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        // CreatePropertyInfo binds these values to the options, so the options' naming policy and
        // converters apply to this slot.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marking the getter and setter non-nullable lets options that respect nullable
        // annotations reject a null JobId on write and a JSON null on read. The value! in the
        // setter only silences the nullable warning and does not stop a null from being assigned.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new JsonPropertyInfoValues<global::System.DateTime>
        {
            // FinishedAt is a DateTime value type, so it needs no null-forgiving setter and no
            // nullability flags.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).FinishedAt,
            Setter = static (obj, value) => ((global::Pelritor.Core.History.HistoryEntry)obj).FinishedAt = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FinishedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("FinishedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(System.DateTime), Array.Empty<Type>(), null)
        };
        // Slot 1 must stay in step with the handler, which writes FinishedAt second.
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // PresetId follows the same non-nullable string pattern as JobId.
        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).PresetId,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).PresetId = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PresetId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("PresetId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        // Slot 2, flagged non-nullable on both get and set just below.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        // PresetName is a non-nullable string like PresetId.
        var info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).PresetName,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).PresetName = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PresetName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("PresetName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        // Slot 3, with both nullability flags cleared just below.
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;
        // PresetNameKey is a string too, but it gets no nullability flags, so a null is accepted
        // here even when the options enforce annotations.
        var info4 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).PresetNameKey,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).PresetNameKey = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PresetNameKey",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("PresetNameKey", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        // Slot 4 keeps the default nullability, unlike slots 2 and 3.
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new JsonPropertyInfoValues<global::Pelritor.Core.Conversion.JobState>
        {
            // State is typed as JobState, and the null Converter leaves its wire format to
            // whatever the options resolve for that type.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).State,
            Setter = static (obj, value) => ((global::Pelritor.Core.History.HistoryEntry)obj).State = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "State",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("State", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Conversion.JobState), Array.Empty<Type>(), null)
        };
        // Slot 5, matching the handler's use of the JobState type info.
        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
        var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
        {
            // Sources is described as a nullable List<string> but flagged non-nullable below, so
            // options that enforce annotations reject a JSON null for it.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Sources,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).Sources = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Sources",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Sources", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), Array.Empty<Type>(), null)
        };
        // Slot 6, with the non-nullable flags set after creation because the values object carries
        // none.
        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;
        // Outputs mirrors Sources: a string list flagged non-nullable on both get and set.
        var info7 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Outputs,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).Outputs = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Outputs",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Outputs", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), Array.Empty<Type>(), null)
        };
        // Slot 7, flagged just below.
        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
        properties[7].IsGetNullable = false;
        properties[7].IsSetNullable = false;
        // WatchRuleId is a string with no nullability flags, so null stays allowed.
        var info8 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).WatchRuleId,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).WatchRuleId = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WatchRuleId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("WatchRuleId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        // Slot 8 keeps the default nullability.
        properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
        var info9 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryFailure>?>
        {
            // Failures holds HistoryFailure items, whose metadata comes from the cached
            // HistoryFailure type info above when the options resolve element types.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Failures,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).Failures = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Failures",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Failures", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryFailure>), Array.Empty<Type>(), null)
        };
        // Slot 9, flagged non-nullable just below.
        properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
        properties[9].IsGetNullable = false;
        properties[9].IsSetNullable = false;
        var info10 = new JsonPropertyInfoValues<global::Pelritor.Core.Presets.Preset?>
        {
            // Preset is nullable and gets no flags, so both null on write and a JSON null on read
            // pass under enforced annotations.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Preset,
            Setter = static (obj, value) => ((global::Pelritor.Core.History.HistoryEntry)obj).Preset = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Preset",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Preset", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::Pelritor.Core.Presets.Preset), Array.Empty<Type>(), null)
        };
        // Slot 10 keeps the default nullability.
        properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
        var info11 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
        {
            // Errors is another string list flagged non-nullable like Sources and Outputs.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Errors,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).Errors = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Errors",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Errors", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), Array.Empty<Type>(), null)
        };
        // Slot 11, flagged just below.
        properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
        properties[11].IsGetNullable = false;
        properties[11].IsSetNullable = false;
        var info12 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryOutput>?>
        {
            // Undoable holds HistoryOutput items and, like the other lists, is flagged
            // non-nullable below.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Undoable,
            Setter = static (obj, value) =>
            {
                ((global::Pelritor.Core.History.HistoryEntry)obj).Undoable = value!;
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Undoable",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Undoable", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::Pelritor.Core.History.HistoryOutput>), Array.Empty<Type>(), null)
        };
        // Slot 12, flagged just below.
        properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);
        properties[12].IsGetNullable = false;
        properties[12].IsSetNullable = false;
        // OriginalsInTrash is a bool, so it always has a value and needs no flags.
        var info13 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).OriginalsInTrash,
            Setter = static (obj, value) => ((global::Pelritor.Core.History.HistoryEntry)obj).OriginalsInTrash = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OriginalsInTrash",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("OriginalsInTrash", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(bool), Array.Empty<Type>(), null)
        };
        // Slot 13, matching the handler's second-to-last write.
        properties[13] = JsonMetadataServices.CreatePropertyInfo(options, info13);
        // Undone is the last member and also a plain bool.
        var info14 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelritor.Core.History.HistoryEntry),
            Converter = null,
            Getter = static obj => ((global::Pelritor.Core.History.HistoryEntry)obj).Undone,
            Setter = static (obj, value) => ((global::Pelritor.Core.History.HistoryEntry)obj).Undone = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Undone",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelritor.Core.History.HistoryEntry).GetProperty("Undone", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(bool), Array.Empty<Type>(), null)
        };
        // Slot 14 fills the array; with all fifteen slots set, none is left null.
        properties[14] = JsonMetadataServices.CreatePropertyInfo(options, info14);
        // The caller receives the filled array, and the options only reach it through the infos
        // created above.
        return properties;
    }
    /// <summary>
    /// Writes one entry without going through per-property metadata. Members come out in the
    /// builder's slot order. Reference members are written only when non-null, while value-type
    /// members are always written. For example, an entry whose reference members are all null
    /// yields exactly five members: finish time, state and the two booleans.
    /// </summary>
    private void HistoryEntrySerializeHandler(Utf8JsonWriter writer, global::Pelritor.Core.History.HistoryEntry? value)
    {
        // A null entry becomes a JSON null literal instead of an empty object.
        if (value is null)
        {
            // The return that follows keeps the handler from opening an object after the null has
            // been written.
            writer.WriteNullValue();
            return;
        }

        // Every path that reaches here must end at WriteEndObject, or the writer is left inside an
        // unclosed object.
        writer.WriteStartObject();
        // Reading each property once into a local means a getter is called a single time for both
        // the null test and the write.
        var jobId = value.JobId;
        // A null JobId is left out of the object rather than written as null. The nullability
        // flags on slot 0 are not checked on this path.
        if (jobId != null)
        {
            writer.WriteString(PropName_jobId, jobId);
        }
        // The DateTime overload writes an ISO 8601 round-trip string whose suffix depends on the
        // value's Kind: UTC adds Z and local adds an offset.
        writer.WriteString(PropName_finishedAt, value.FinishedAt);
        var presetId = value.PresetId;
        if (presetId != null)
        {
            writer.WriteString(PropName_presetId, presetId);
        }
        var presetName = value.PresetName;
        if (presetName != null)
        {
            writer.WriteString(PropName_presetName, presetName);
        }
        // PresetNameKey is skipped when null, which matches its lack of non-nullable flags.
        var presetNameKey = value.PresetNameKey;
        if (presetNameKey != null)
        {
            writer.WriteString(PropName_presetNameKey, presetNameKey);
        }
        // The name has to be written before the value, because the JobState serialize call below
        // writes only a value.
        writer.WritePropertyName(PropName_state);
        // The JobState type info decides how the state is encoded, so the handler inherits
        // whatever format that info uses.
        JsonSerializer.Serialize(writer, value.State, JobState);
        // Sources and Outputs below go through the context's string-list writer, and a null list
        // omits both the name and the value.
        var sources = value.Sources;
        if (sources != null)
        {
            // The property name is written here because the list writer emits only the array.
            writer.WritePropertyName(PropName_sources);
            ListStringSerializeHandler(writer, sources);
        }
        var outputs = value.Outputs;
        if (outputs != null)
        {
            writer.WritePropertyName(PropName_outputs);
            ListStringSerializeHandler(writer, outputs);
        }
        var watchRuleId = value.WatchRuleId;
        if (watchRuleId != null)
        {
            writer.WriteString(PropName_watchRuleId, watchRuleId);
        }
        // Failures are delegated to the HistoryFailure list writer and skipped entirely when the
        // list is null.
        var failures = value.Failures;
        if (failures != null)
        {
            writer.WritePropertyName(PropName_failures);
            ListHistoryFailureSerializeHandler(writer, failures);
        }
        // Preset is written only when present, so a null preset never appears as a JSON null.
        var preset = value.Preset;
        if (preset != null)
        {
            writer.WritePropertyName(PropName_preset);
            // This goes through the context's Preset type info rather than a direct handler, so
            // its settings govern the nested object.
            JsonSerializer.Serialize(writer, preset, Preset);
        }
        var errors = value.Errors;
        if (errors != null)
        {
            writer.WritePropertyName(PropName_errors);
            ListStringSerializeHandler(writer, errors);
        }
        // Undoable uses the HistoryOutput list writer and follows the same omit-on-null rule.
        var undoable = value.Undoable;
        if (undoable != null)
        {
            writer.WritePropertyName(PropName_undoable);
            ListHistoryOutputSerializeHandler(writer, undoable);
        }
        // Both booleans are value types and are always written, including false.
        writer.WriteBoolean(PropName_originalsInTrash, value.OriginalsInTrash);
        // Undone is written last, matching slot 14 in the builder.
        writer.WriteBoolean(PropName_undone, value.Undone);
        // This closes the object opened at the start and balances the writer's depth for the
        // caller.
        writer.WriteEndObject();
    }
}
