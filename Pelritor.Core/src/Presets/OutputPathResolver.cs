using System.Globalization;
using System.Text.RegularExpressions;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>
/// Works out the path a result is written to from the preset's output rule: the folder, the name
/// its pattern and renames give, and what to do when that name is taken.
/// </summary>
public static class OutputPathResolver
{
	/// <summary>What the placeholders of a name pattern stand for, for one source.</summary>
	/// <param name="Source">The source file or folder.</param>
	/// <param name="PresetName">The preset's name as shown.</param>
	/// <param name="Index">The file's number in the run, from 1.</param>
	/// <param name="Time">When the run started.</param>
	/// <param name="SourceIsFolder">The source is a folder, so its whole name is {name}.</param>
	public sealed record Tokens(string Source, string PresetName, int Index, DateTime Time, bool SourceIsFolder = false)
	{
		/// <summary>The source's name without its extension (a folder's whole name).</summary>
		public string Name => SourceIsFolder
			? Path.GetFileName(Path.TrimEndingDirectorySeparator(Source))
			: FormatRegistry.NameWithoutExtension(Source);

		/// <summary>The source's extension, without its dot.</summary>
		public string Extension => SourceIsFolder ? "" : FormatRegistry.ExtensionOf(Source);
	}

	private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

	private static readonly Regex Placeholder = new(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);

	/// <summary>The pattern with {name}, {ext}, {preset}, {date}, {time} and {index} filled in; an empty pattern is {name}.</summary>
	public static string ExpandPattern(string? pattern, Tokens tokens)
	{
		if (string.IsNullOrWhiteSpace(pattern))
			pattern = "{name}";
		return Placeholder.Replace(pattern, match => match.Groups[1].Value.ToLowerInvariant() switch
		{
			"name" => tokens.Name,
			"ext" => tokens.Extension,
			"preset" => tokens.PresetName,
			"date" => tokens.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			"time" => tokens.Time.ToString("HH-mm-ss", CultureInfo.InvariantCulture),
			"index" => tokens.Index.ToString(CultureInfo.InvariantCulture),
			_ => match.Value,
		});
	}

	/// <summary>The name with each rename step run over it in turn; a blank step or a broken expression is passed over.</summary>
	public static string Rename(string name, IEnumerable<RenameStep>? renames)
	{
		foreach (var step in renames ?? [])
		{
			if (step.IsBlank)
				continue;
			if (step.Kind == RenameKind.Regex)
			{
				if (RenameError(step.Find) is not null)
					continue;
				try
				{
					name = Regex.Replace(name, step.Find, step.Replace ?? "", RegexOptions.CultureInvariant, RegexTimeout);
				}
				catch (RegexMatchTimeoutException)
				{
				}
			}
			else
			{
				name = name.Replace(step.Find, step.Replace ?? "", StringComparison.OrdinalIgnoreCase);
			}
		}
		return name;
	}

	/// <summary>What is wrong with a regular expression a rename step finds with, or null when it reads.</summary>
	public static string? RenameError(string find)
	{
		try
		{
			_ = new Regex(find, RegexOptions.CultureInvariant, RegexTimeout);
			return null;
		}
		catch (ArgumentException error)
		{
			return error.Message;
		}
	}

	/// <summary>The name made safe for a file system: no separators or reserved characters, no dots or spaces at the ends; <paramref name="fallback"/> when nothing is left.</summary>
	public static string Sanitize(string name, string fallback)
	{
		var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
		var clean = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.').Trim();
		return clean.Length == 0 || clean == ".." ? fallback : clean;
	}

	/// <summary>
	/// The path the result with this extension is written to, or null when the name is taken and
	/// the rule says to skip. <paramref name="exists"/> tells whether a path is taken.
	/// </summary>
	public static string? Resolve(OutputRule rule, Tokens tokens, string extension, Func<string, bool> exists)
	{
		var source = Path.GetFullPath(tokens.Source);
		var sourceFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source)) ?? "";
		var folder = rule.Location switch
		{
			OutputLocation.Subfolder => Path.Combine(sourceFolder, Sanitize(ExpandPattern(rule.SubfolderName, tokens), "converted")),
			OutputLocation.CustomFolder when !string.IsNullOrWhiteSpace(rule.CustomFolder) => Path.Combine(rule.CustomFolder, KeptFolders(rule.KeepFoldersFrom, sourceFolder)),
			_ => sourceFolder,
		};
		var name = Sanitize(Rename(ExpandPattern(rule.FileNamePattern, tokens), rule.Renames), tokens.Name);
		var dot = extension.Length == 0 ? "" : "." + extension.TrimStart('.');
		var path = Path.Combine(folder, name + dot);
		if (!exists(path) || rule.Conflict == ConflictPolicy.Overwrite)
			return path;
		if (rule.Conflict == ConflictPolicy.Skip)
			return null;
		for (var n = 2; ; n++)
		{
			var candidate = Path.Combine(folder, $"{name} ({n}){dot}");
			if (!exists(candidate))
				return candidate;
		}
	}

	// The part of the source's folder below the kept root, when the source is under it.
	private static string KeptFolders(string? root, string sourceFolder)
	{
		if (string.IsNullOrWhiteSpace(root))
			return "";
		var relative = Path.GetRelativePath(Path.GetFullPath(root), sourceFolder);
		return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? "" : relative;
	}
}
