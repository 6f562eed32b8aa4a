using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

/// The indicator's logic: what would running this preset make, and from which files — computed
/// once, when the tip opens. It answers "which files can I run this on", one line per kind of
/// file. Kinds the preset finishes directly come first, then the biggest section. Each line
/// holds the category, its first names and the rest as a count. `IsExpanded` swaps in every
/// name of every section; collapsing trims it back down. The footer shows only while collapsed.
/// `Reason` names the prerequisite for an unusable preset, spelled out.
public sealed partial class PresetFormatTip : ObservableObject
{
	private readonly Preset _preset;
	private readonly PresetAvailability _availability;
	private readonly Func<RoutePlanner> _planner;
	private readonly ILocalizer _loc;

	/// `planner` is reached for only when the composition is built: opening a chip is not the
	/// place to assemble every route between every pair of formats.
	public PresetFormatTip(Preset preset, PresetAvailability availability, Func<RoutePlanner> planner, ILocalizer loc)
	{
		_preset = preset;
		_availability = availability;
		_planner = planner;
		_loc = loc;
		_summaryRows = [];
		_fullRows = [];
	}

	public static PresetFormatTip Build(Preset preset, PresetAvailability availability, RoutePlanner planner, ILocalizer loc)
	{
		var result = new PresetFormatTip(preset, availability, () => planner, loc);
		result.EnsureBuilt();
		return result;
	}

	public void EnsureBuilt()
	{
		if (BuildCount > 0)
			return;
		BuildCount++;

		if (_preset.IsGroup)
			return; // a heading has no content, and none is asked of it
		if (_preset.IsCopyToFolder)
		{
			Title = _loc.DisplayName(_preset);
			AnyFile = _loc["toolbar.chip_tip.any_file"];
			MakesBefore = _loc[_preset.Output.MoveInsteadOfCopy ? "presets.move_hint" : "presets.copy_hint"];
			return;
		}

		if (_preset.PacksIntoOneArchive)
		{
			// Any combination of files goes in, but it comes out as ONE archive: the single
			// target below is the whole answer — there is no per-file composition to list.
			AnyFile = _loc["toolbar.chip_tip.any_file"];
		}
		else
		{
			var formats = _availability.UsableFormats(_preset, FormatRegistry.Known);
			if (formats.Count == 0)
			{
				Reason = _availability.Check(_preset, FormatRegistry.Known);
				return;
			}
			WorksWith = _loc.Format("toolbar.chip_tip.works_with", formats.Count);
			var routes = _planner();
			var sections = formats
				.GroupBy(f => f.Category)
				// The formats a conversion is most likely to want — the built-in presets' own
				// targets — sit at the top of each section.
				.Select(group => new
				{
					Category = group.Key,
					Formats = group.OrderByDescending(f => DefaultTargets.Contains(f.Id)).ToList(),
					// Step count travels with each section so the listing can prefer what
					// this preset finishes directly; a tool, or a pair with no route,
					// counts as one step.
					MinSteps = group.Min(f =>
					{
						if (_preset.IsTool)
							return 1;
						var route = routes.Plan(f.Id, _preset.TargetFormat == "*" ? f.Id : _preset.TargetFormat);
						return route?.Steps is { Count: > 0 } steps ? steps.Count : 1;
					}),
				})
				.OrderBy(g => g.MinSteps != 1) // the formats a preset finishes directly first
				.ThenByDescending(g => g.Formats.Count) // the biggest section leads
				.ThenBy(g => g.Category)
				.ToList();
			// The full list names every format of each section; the summary names the first
			// three per section, for at most six sections reached in under three steps, and
			// rolls the rest into a count.
			FullRows = sections
				.Select(g => Row(g.Category, g.Formats, g.Formats.Count))
				.ToList();
			var summary = sections.Where(g => g.MinSteps < 3).Take(6).ToList();
			SummaryRows = summary.Select(g => Row(g.Category, g.Formats, Math.Min(3, g.Formats.Count))).ToList();
			var moreCount = formats.Count - summary.Sum(g => g.Formats.Count);
			Footer = moreCount > 0
				? _loc.Format("toolbar.chip_tip.more_shift", moreCount)
				: summary.Any(g => g.Formats.Count > 3) ? _loc["toolbar.chip_tip.shift_all"] : null;
		}

		Title = _loc.DisplayName(_preset);
		if (_preset.TargetFormat == "*")
		{
			MakesBefore = _loc["toolbar.chip_tip.makes_same"];
			return;
		}
		// The before text reads up to where the target's name goes; a new folder has a pattern
		// of its own.
		var formatHere = FormatRegistry.Get(_preset.TargetFormat);
		var makesPattern = _loc[_preset.TargetFormat == "folder" ? "toolbar.chip_tip.makes_name" : "toolbar.chip_tip.makes"];
		var nameAt = makesPattern.IndexOf("{0}", StringComparison.Ordinal);
		MakesBefore = makesPattern[..nameAt];
		// The name sits in its own run between the before and after text, so it cannot be
		// reordered inside a right-to-left paragraph: wrap it here instead.
		MakesName = LocalizationService.LeftToRight(FormatLabels.Name(_loc, formatHere));
		MakesAfter = makesPattern[(nameAt + 3)..].Replace("{1}", FormatLabels.Category(_loc, formatHere.Category), StringComparison.Ordinal);
	}

	[ObservableProperty]
	private string? title;

	/// The text before the target format's name, the first part of the target line.
	[ObservableProperty]
	private string? makesBefore;
	/// The target format's own name, with one text run each side of it.
	[ObservableProperty]
	private string? makesName;
	/// The text after the target format's name, with the format's category filled in.
	[ObservableProperty]
	private string? makesAfter;
	/// "Works with N formats." — the total the per-category rows below add up to.
	[ObservableProperty]
	private string? worksWith;
	/// Only for presets that take any file — copying to a folder, packing into one archive:
	/// there are no by-category lines for them.
	[ObservableProperty]
	private string? anyFile;
	/// Why this preset can't run in this build, when no known format is usable.
	[ObservableProperty]
	private string? reason;
	[ObservableProperty]
	private string? ordinaryConversionNotice;

	/// The rows when nothing asks for the whole list — at most three names per section.
	[ObservableProperty]
	private IReadOnlyList<PresetFormatTipRow> _summaryRows;

	/// The rows when the whole list is asked for — every name of every section.
	[ObservableProperty]
	private IReadOnlyList<PresetFormatTipRow> _fullRows;

	partial void OnSummaryRowsChanged(IReadOnlyList<PresetFormatTipRow> value) => OnPropertyChanged(nameof(Rows));

	partial void OnFullRowsChanged(IReadOnlyList<PresetFormatTipRow> value) => OnPropertyChanged(nameof(Rows));

	/// True only for a composition with something more to show.
	public bool CanExpand => Footer != null;
	private bool isExpanded;
	public bool IsExpanded
	{
		get => isExpanded;
		set
		{
			if (SetProperty(ref isExpanded, value && CanExpand))
			{
				OnPropertyChanged(nameof(Rows));
				OnPropertyChanged(nameof(ShowFooter));
			}
		}
	}

	/// What the table draws right now: `SummaryRows` while collapsed, `FullRows` once expanded.
	public IReadOnlyList<PresetFormatTipRow> Rows => IsExpanded ? FullRows : SummaryRows;

	/// "and N more" when the summary leaves formats out, or a hint that SHIFT shows every name
	/// when only names were cut; null when the summary is already complete.
	[ObservableProperty]
	private string? footer;

	partial void OnFooterChanged(string? value)
	{
		OnPropertyChanged(nameof(CanExpand));
		OnPropertyChanged(nameof(ShowFooter));
	}

	/// The footer shows only while the list is collapsed.
	public bool ShowFooter => Footer != null && !IsExpanded;

	/// How many times this tooltip's contents were built: `EnsureBuilt` builds them once.
	internal int BuildCount { get; private set; }

	/// Every target format a built-in convert preset makes.
	private static readonly HashSet<string> DefaultTargets = BuiltInData.CreatePresets()
		.Where(p => !p.IsGroup && p.Kind == PresetKind.Convert && p.TargetFormat is not ("*" or "folder"))
		.Select(p => p.TargetFormat)
		.ToHashSet();

	/// The first `count` names, then the remaining formats as a single count.
	private string Names(IReadOnlyList<FileFormat> formats, int count)
	{
		var names = LocalizationService.LeftToRight(string.Join(_loc["toolbar.chip_tip.name_separator"],
			formats.Take(count).Select(f => FormatLabels.Name(_loc, f))));
		return count < formats.Count ? _loc.Format("toolbar.chip_tip.names_more", names, formats.Count - count) : names;
	}

	private PresetFormatTipRow Row(FormatCategory category, IReadOnlyList<FileFormat> formats, int count)
		=> new(_loc.Format("toolbar.chip_tip.kind", FormatLabels.Category(_loc, category), formats.Count), Names(formats, count));
}

/// One line of the tip: a kind of file with its count, and the names of its formats.
public sealed record PresetFormatTipRow(string Kind, string Names);
