/*
 * Decides whether an uploaded preset bundle may be shared, and fills a PresetCheckResult with
 * every problem found plus facts about the bundle. The raw bytes go through three gates in order:
 * a size cap, a JSON parse walked field by field against the SharedPresetRules tree by Walker,
 * then typed deserialisation and cross-preset checks in CheckPresets. Each gate returns early once
 * the bundle can't go further, so later stages only see JSON that already matches the rules.
 * Derive summarises a deserialised bundle, together with the hash of the bytes as received,
 * whether or not CheckPresets found problems.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Gallery;

/// <summary>
/// Whether a <c>preset.json</c> may be shared.
/// </summary>
public static class SharedBundleCheck
{
	/// <summary>A shared bundle's file name.</summary>
	public const string FileName = "preset.json";

	/// <summary>
	/// The baseline version reported for every shared bundle.
	/// </summary>
	public const string BaselineVersion = "2.5.0";

	/// <summary>A bundle bigger than 256 KB is refused.</summary>
	public const int MaxBytes = 1 << 18;

	/// <summary>Checks <c>preset.json</c>; <see cref="PresetCheckResult.Ok"/> tells whether the server may take it.</summary>
	public static PresetCheckResult Check(ReadOnlySpan<byte> json) => Check(json, 20);

	/// <param name="maxPresets">A test gives a small bundle a small list, instead of building 21 presets.</param>
	internal static PresetCheckResult Check(ReadOnlySpan<byte> json, int maxPresets)
	{
		var result = new PresetCheckResult();
		// The size is checked on the raw span, so a byte-order mark counts toward the 262,144-byte
		// limit.
		if (json.Length > MaxBytes)
		{
			result.Add("bundle.too_large", FileName, "", $"is {json.Length:N0} bytes; a shared {FileName} may have at most {MaxBytes:N0}");
			return result;
		}

		// Of the bytes as they came, before a byte-order mark is dropped.
		var sha256 = Convert.ToHexStringLower(SHA256.HashData(json));

		// A UTF-8 byte-order mark is tolerated — the bundle is checked the same with and without it.
		if (json.StartsWith<byte>([0xEF, 0xBB, 0xBF])) json = json[3..];

		// The whole tree is checked by hand before anything is deserialised.
		JsonDocument document;
		// JsonDocument.Parse needs memory it can hold, so the span is copied to an array; depth is
		// capped at 16, and comments and trailing commas make the parse fail.
		try { document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 16, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false }); }
		catch (JsonException exception)
		{
			// The only way told apart here between a depth failure and other malformed JSON is the
			// exception message text.
			var tooDeep = exception.Message.Contains("maximum configured depth", StringComparison.OrdinalIgnoreCase);
			result.Add(tooDeep ? "bundle.too_deep" : "bundle.invalid_json", FileName, "", tooDeep ? $"nests deeper than {16} levels" : "is not valid JSON: " + FirstLine(exception.Message));
			return result;
		}

		using (document)
		{
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				result.Add("bundle.not_object", FileName, "", "must be a JSON object with \"presets\" (as Settings → General → Export writes it)");
				return result;
			}

			// A non-default maxPresets swaps only the presets list rule for one with the smaller
			// limit, keeping every other bundle field rule unchanged.
			var bundle = maxPresets == 20 ? SharedPresetRules.BundleFields : SharedPresetRules.BundleFields with
			{
				Fields = new Dictionary<string, ValueRule>(SharedPresetRules.BundleFields.Fields) { ["presets"] = new ListRule(SharedPresetRules.PresetFields, maxPresets) },
			};
			new Walker(result, FileName).Check(root, bundle, "");

			// The walker only checks fields that are present, so a missing or empty presets list
			// has to be caught separately.
			if (!root.TryGetProperty("presets", out var presets) || presets.ValueKind != JsonValueKind.Array || presets.GetArrayLength() == 0)
				result.Add("bundle.no_presets", FileName, "presets", "has no presets");

			// Deserialisation runs only on JSON that passed every structural rule; the document is
			// disposed when this block ends.
			if (!result.Ok) return result;
		}

		PresetBundle parsed;
		// A null result is turned into a JsonException so that it is reported through the same
		// catch as a read failure.
		try { parsed = JsonSerializer.Deserialize(json, PelritorJsonContext.Default.PresetBundle) ?? throw new JsonException("null"); }
		catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
		{ result.Add("bundle.invalid_json", FileName, "", "can't be read as a preset bundle: " + FirstLine(exception.Message)); return result; }

		CheckPresets(parsed, result);
		// Bundle is set only for a clean result, while Derived is filled for any bundle that
		// deserialised, even one with problems.
		if (result.Ok) result.Bundle = parsed;
		result.Derived = Derive(parsed, sha256);
		return result;
	}

	/// <summary>
	/// Checks what the field rules can't: unique ids, names, tool and target agreement with the
	/// kind, rename regexes, and references between presets and profiles.
	/// </summary>
	private static void CheckPresets(PresetBundle bundle, PresetCheckResult result)
	{
		var ids = new HashSet<string>(StringComparer.Ordinal);
		for (var index = 0; index < bundle.Presets.Count; index++)
		{
			var preset = bundle.Presets[index];
			var path = $"presets[{index}]";
			// The first preset with a given id keeps it; every later one is reported. The id set
			// is reused below for profile references, so those may name groups too.
			if (!ids.Add(preset.Id)) result.Add("preset.duplicate_id", FileName, path + ".id", "the id \"" + preset.Id + "\" is used by another preset in the file");

			// A name key stands in for a visible name, so only when both are missing is it
			// reported.
			if (string.IsNullOrWhiteSpace(preset.Name) && string.IsNullOrEmpty(preset.NameKey))
				result.Add("preset.no_name", FileName, path + ".name", "needs a name");

			if (preset.Kind == PresetKind.Tool)
			{
				if (!SharedPresetRules.Tools.Contains(preset.Tool))
					result.Add("preset.tool_not_allowed", FileName, path + ".tool", $"the tool \"{preset.Tool}\" can't be shared (allowed: {string.Join(", ", SharedPresetRules.Tools.Select(t => t ?? "crop").Distinct())})");
			}
			else if (preset.Tool != null) result.Add("preset.tool_not_allowed", FileName, path + ".tool", "only a preset of the kind Tool has a tool");

			if (preset.IsGroup)
			{
				if (preset.TargetFormat != "group") result.Add("preset.target_unknown", FileName, path + ".targetFormat", "a group's target is \"group\"");
			}
			else if (preset.IsCopyToFolder)
			{
				if (preset.TargetFormat != "copy-to-folder") result.Add("preset.target_unknown", FileName, path + ".targetFormat", "Copy to folder's target is \"copy-to-folder\"");
			}
			else if (preset.TargetFormat != "*" && (FormatRegistry.FindById(preset.TargetFormat) is null || preset.TargetFormat == "copy-to-folder"))
				result.Add("preset.target_unknown", FileName, path + ".targetFormat", $"\"{preset.TargetFormat}\" is not a format Pelritor writes");

			// Only a regular expression can be malformed.
			for (var index2 = 0; index2 < preset.Output.Renames.Count; index2++)
			{
				var rename = preset.Output.Renames[index2];
				// Plain renames are skipped; only a regex Find goes to
				// OutputPathResolver.RenameError.
				if (rename.Kind != RenameKind.Regex) continue;
				var problem = OutputPathResolver.RenameError(rename.Find);
				if (problem is not null) result.Add("output.rename_regex", FileName, $"{path}.output.renames[{index2}].find", "is not a valid regular expression: " + FirstLine(problem));
			}
		}

		// A group only fans out conversions and tools, never another group.
		var actions = bundle.Presets.Where(p => !p.IsGroup).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
		// The second pass runs after every id is known, so a group may name a preset that comes
		// later in the list.
		for (var index = 0; index < bundle.Presets.Count; index++)
		{
			var preset = bundle.Presets[index];
			if (!preset.IsGroup && preset.SubPresetIds.Count > 0) result.Add("preset.reference", FileName, $"presets[{index}].subPresetIds", "only a group fans out other presets");
			if (!preset.IsGroup) continue;
			foreach (var reference in preset.SubPresetIds.Where(id => !actions.Contains(id)))
				result.Add("preset.reference", FileName, $"presets[{index}].subPresetIds", $"\"{reference}\" is not a conversion or tool in this file");
		}

		for (var index = 0; index < bundle.Profiles.Count; index++)
		{
			var profile = bundle.Profiles[index];
			var path = $"profiles[{index}]";
			if (string.IsNullOrWhiteSpace(profile.Name) && string.IsNullOrEmpty(profile.NameKey))
				result.Add("profile.no_name", FileName, path + ".name", "needs a name");
			// Back preset ids may be null; Distinct reports a missing id once per profile even if
			// both lists name it.
			foreach (var reference in profile.PresetIds.Concat(profile.BackPresetIds ?? []).Where(id => !ids.Contains(id)).Distinct())
				result.Add("profile.reference", FileName, path + ".presetIds", $"\"{reference}\" is not a preset in this file");
			foreach (var extension in profile.Extensions.Where(e => FormatRegistry.FindByExtension(e) is null))
				result.Add("profile.extension_unknown", FileName, path + ".extensions", $"\"{extension}\" is not an extension Pelritor knows");
		}
	}

	/// <summary>
	/// Builds the listing summary: feature tags, sorted input and output formats, baseline version,
	/// counts, the hash, and warnings.
	/// </summary>
	private static PresetCheckDerived Derive(PresetBundle bundle, string sha256)
	{
		var features = new List<string>();
		// A group counts toward "convert", so a bundle of only groups still gets that tag.
		if (bundle.Presets.Any(p => p.Kind is PresetKind.Convert or PresetKind.Group)) features.Add("convert");
		if (bundle.Presets.Any(p => p.IsTool)) features.Add("tool");
		if (bundle.Profiles.Count > 0) features.Add("toolbar");

		// Extensions with no known format map to null and are dropped by OfType; for example "jpg"
		// and "jpeg" mapping to one format id yield it once.
		var input = bundle.Profiles.SelectMany(p => p.Extensions).Select(SharedPresetRules.FormatOfExtension)
			.OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
		// "*" is left out of the output list because it names no single format.
		var output = bundle.Presets.Where(p => p.Kind == PresetKind.Convert && p.TargetFormat != "*")
			.Select(p => p.TargetFormat).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
		return new(features, input, output, BaselineVersion, bundle.Presets.Count, bundle.Profiles.Count, sha256) { Warnings = SharedPresetWarnings.Of(bundle.Presets) };
	}

	/// <summary>
	/// Cuts at the first CR or LF, so "bad\nat 3" gives "bad"; text with no line break comes back
	/// whole.
	/// </summary>
	private static string FirstLine(string text) => text.IndexOfAny(['\r', '\n']) is var i && i >= 0 ? text[..i] : text;

	/// <summary>
	/// Walks a parsed JSON the way the rule describes it.
	/// </summary>
	internal sealed class Walker(PresetCheckResult result, string file)
	{
		/// <summary>
		/// Recursively checks one element against its rule, adding at most one problem per element,
		/// except objects and maps, which report each bad field. The path grows like
		/// "presets[2].output.renames[0].find".
		/// </summary>
		public void Check(JsonElement value, ValueRule rule, string path)
		{
			// Once the result is full, another problem wouldn't be shown anyway; the walk stops.
			if (result.Full) return;


			// A left-out rule is handled before the null check, so null, like every other empty
			// value, passes it.
			if (rule is LeftOutRule left)
			{
				if (!IsEmpty(value)) result.Add("field.left_out", file, path, "must be empty: " + left.Why);
				return;
			}

			// Null is settled here for every rule, so no case below has to handle it.
			if (value.ValueKind == JsonValueKind.Null)
			{
				if (!rule.Nullable) result.Add("field.type", file, path, "may not be null");
				return;
			}

			// Each rule type has a kind check first and a value check second; an element that
			// passes both matches no case and is accepted.
			switch (rule)
			{
				case ObjectRule obj:
					if (value.ValueKind != JsonValueKind.Object) { result.Add("field.type", file, path, "must be an object"); return; }
					// Two fields can't share a name; every repeat is reported.
					var seen = new HashSet<string>(StringComparer.Ordinal);
					foreach (var property in value.EnumerateObject())
					{
						// At the root the path is empty, so names start without a leading dot.
						var name = path.Length == 0 ? property.Name : path + "." + property.Name;
						if (!seen.Add(property.Name)) { result.Add("field.duplicate", file, name, "appears twice"); continue; }
						// Unknown fields are reported and not walked further.
						if (!obj.Fields.TryGetValue(property.Name, out var fieldRule)) { result.Add("field.unknown", file, name, "is not a field a shared preset may have"); continue; }
						Check(property.Value, fieldRule, name);
					}
					return;

				case BoolRule bool_ when value.ValueKind is not (JsonValueKind.True or JsonValueKind.False):
					result.Add("field.type", file, path, "must be true or false");
					return;
				// Only is null when both values are allowed.
				case BoolRule bool_ when bool_.Only is { } only && value.GetBoolean() != only:
					result.Add("field.not_allowed", file, path, $"must be {(only ? "true" : "false")} in a shared preset");
					return;

				case IntRule number when value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out _):
					result.Add("field.type", file, path, "must be a whole number");
					return;
				// Allowed narrows the range further; when present, the message lists the allowed
				// values instead of the range.
				case IntRule number when value.GetInt64() is var whole && (whole < number.Min || whole > number.Max || number.Allowed is { } allowed && !allowed.Contains(whole)):
					result.Add("field.range", file, path, number.Allowed is { } allowed2 ? "must be one of " + string.Join(", ", allowed2) : $"must be from {number.Min} to {number.Max}");
					return;

				// NaN and infinity are refused as numbers.
				case NumberRule number when value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var real) || !double.IsFinite(real):
					result.Add("field.type", file, path, "must be a number");
					return;
				case NumberRule number when value.GetDouble() is var real && (real < number.Min || real > number.Max):
					result.Add("field.range", file, path, FormattableString.Invariant($"must be from {number.Min} to {number.Max}"));
					return;

				case EnumRule names when value.ValueKind != JsonValueKind.String:
					result.Add("field.type", file, path, "must be a name, as a string");
					return;
				// Names match case-insensitively, so "Fast" passes for "fast".
				case EnumRule names when !names.Names.Contains(value.GetString(), StringComparer.OrdinalIgnoreCase):
					result.Add("field.value", file, path, $"\"{Shorten(value.GetString())}\" is not allowed (allowed: {string.Join(", ", names.Names)})");
					return;

				case StringRule text when value.ValueKind != JsonValueKind.String:
					result.Add("field.type", file, path, "must be a string");
					return;
				case StringRule text:
					var raw = value.GetString() ?? "";
					// Length is checked first; a string that is too long gets no content checks.
					if (raw.Length > text.MaxLength) { result.Add("text.length", file, path, $"is {raw.Length} characters long; at most {text.MaxLength}"); return; }


					// The shared text checks run before the rule's own check, and only the first
					// problem found is reported.
					if (SharedText.Common(raw) is { } common) { result.Add(common.Item1, file, path, common.Item2); return; }
					if (text.Check?.Invoke(raw) is { } problem) result.Add("field.value", file, path, "\"" + Shorten(raw) + "\" " + problem);
					return;

				case MapRule map when value.ValueKind != JsonValueKind.Object:
					result.Add("field.type", file, path, "must be an object");
					return;
				case MapRule map:
					var seenKeys = new HashSet<string>(StringComparer.Ordinal);
					foreach (var property in value.EnumerateObject())
					{
						var name = path + "." + property.Name;
						if (!seenKeys.Add(property.Name)) { result.Add("field.duplicate", file, name, "appears twice"); continue; }
						// Counted as it's read; once past the limit, the rest isn't checked.
						if (seenKeys.Count > map.MaxCount) { result.Add("field.range", file, path, $"has more than {map.MaxCount} fields"); return; }
						// A key that fails its check is reported and its value is not walked.
						if (map.KeyCheck(property.Name) is { } keyProblem) result.Add("field.value", file, name, "\"" + Shorten(property.Name) + "\" " + keyProblem);
						else Check(property.Value, map.ValueFor(property.Name), name);
					}
					return;

				case ListRule list when value.ValueKind != JsonValueKind.Array:
					result.Add("field.type", file, path, "must be a list");
					return;
				case ListRule list:
					var length = value.GetArrayLength();
					// An overlong list is refused before any item is walked.
					if (length > list.MaxCount) { result.Add("field.range", file, path, $"has {length} items; at most {list.MaxCount}"); return; }
					var index = 0;
					// Items are labelled from zero, so the third item's path ends in "[2]".
					foreach (var item in value.EnumerateArray()) Check(item, list.Item, path + "[" + index++ + "]");
					return;
			}
		}

		// null, false, 0, "", [] and {} count as empty.
		private static bool IsEmpty(JsonElement value) => value.ValueKind switch
		{
			JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null => true,
			JsonValueKind.String => value.GetString()!.Length == 0,
			JsonValueKind.Number => value.TryGetDouble(out var real) && real == 0,
			JsonValueKind.Array => value.GetArrayLength() == 0,
			JsonValueKind.Object => !value.EnumerateObject().Any(),
			_ => false,
		};

		/// <summary>
		/// Cuts text longer than 40 characters to its first 40 followed by an ellipsis; null gives
		/// an empty string.
		/// </summary>
		private static string Shorten(string? text) => text is { Length: > 40 } ? text[..40] + "…" : text ?? "";
	}
}
