using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;

namespace Pelritor.Core.Localization;

/// <summary>Helpers to format localized strings consistently across the app.</summary>
public static class LocalizerExtensions
{
	/// <summary>
	/// The verdict for a file, a file that came out under the minimum size, and any
	/// notice the conversion tool passed up, as text.
	/// </summary>
	/// <remarks>
	/// <see cref="FileResult.NoticeDetail"/> is the tool's own description of what happened,
	/// and it goes behind the reason that gives it a meaning.
	/// </remarks>
	public static string Notice(this ILocalizer loc, FileResult file)
	{
		if (file.NoticeKey is null)
			return file.UnderMinimumSize ? loc["notice.under_min_size"] : string.Empty;

		string? reason = file.NoticeReasonKey is { } key ? loc[key] : null;
		if (!string.IsNullOrWhiteSpace(file.NoticeDetail))
			reason = reason is null ? file.NoticeDetail : reason + ": " + file.NoticeDetail;

		string notice = reason is null ? loc[file.NoticeKey] : loc[file.NoticeKey] + " (" + reason + ")";
		return file.UnderMinimumSize ? loc.Format("notice.with_under_min_size", notice, loc["notice.under_min_size"]) : notice;
	}

	/// <summary>
	/// The text to show for this preset: its own name when it has one, otherwise the
	/// translation of its name key, otherwise the target format it was built for.
	/// </summary>
	public static string DisplayName(this ILocalizer loc, Preset preset)
	{
		if (!string.IsNullOrWhiteSpace(preset.Name))
			return preset.Name;

		return preset.NameKey is not null ? loc[preset.NameKey] : preset.TargetFormat.ToUpperInvariant();
	}

	/// <summary>
	/// The short name for <paramref name="preset"/> on a donut segment.
	/// </summary>
	/// <remarks>
	/// An explicit short name wins. The name in a preset's own `name` field replaces
	/// whatever `nameKey` points at and has no translation behind it, and a localization
	/// file can carry a `.donut` variant of the key, which is where the layout is allowed
	/// to differ from the ring's.
	/// </remarks>
	public static string DonutName(this ILocalizer loc, Preset preset)
	{
		if (!string.IsNullOrWhiteSpace(preset.ShortName))
			return preset.ShortName.Trim();

		if (!string.IsNullOrWhiteSpace(preset.Name) || preset.NameKey is null)
			return loc.DisplayName(preset);

		string donutKey = preset.NameKey + ".donut";
		string donut = loc[donutKey];
		return donut != donutKey ? donut : loc.DisplayName(preset);
	}

	/// <summary>
	/// The short name for <paramref name="preset"/> on a ring segment.
	/// </summary>
	public static string RingName(this ILocalizer loc, Preset preset)
	{
		if (!string.IsNullOrWhiteSpace(preset.ShortName))
			return preset.ShortName.Trim();

		if (!string.IsNullOrWhiteSpace(preset.Name) || preset.NameKey is null)
			return loc.DisplayName(preset);

		string shortKey = preset.NameKey + ".short";
		string shortName = loc[shortKey];
		return shortName != shortKey ? shortName : loc.DisplayName(preset);
	}

	/// <summary>
	/// The text to show for this toolbar profile: its own name when it has one, otherwise the
	/// translation of its name key, otherwise its id.
	/// </summary>
	public static string DisplayName(this ILocalizer loc, ToolbarProfile profile)
	{
		if (!string.IsNullOrWhiteSpace(profile.Name))
			return profile.Name;

		return profile.NameKey is not null ? loc[profile.NameKey] : profile.Id;
	}
}
