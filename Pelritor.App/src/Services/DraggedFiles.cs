using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Pelritor.Core.Platform;
using Pelritor.Core.Web;
using Pelritor.Platform.MacOS;

namespace Pelritor.App.Services;

/// <summary>What a drag carries: the local paths to act on (empty when the drag offers nothing local) and, when the source is a
/// browser, an annotation of how the web items relate to those paths.</summary>
internal sealed record DraggedItems(IReadOnlyList<string> Files, WebDrop? Web)
{
	public static DraggedItems None { get; } = new(Array.Empty<string>(), null);
}

/// <summary>
/// What a drag carries, with deliberately low-level inspection: besides Avalonia's
/// <see cref="DataTransferExtensions.TryGetFiles"/>, platform formats that carry a list of file paths
/// are read straight off the data transfer.
/// </summary>
internal static partial class DraggedFiles
{
	/// <summary>Whether a drag carries something this app can accept a drop of: local files, or something a
	/// browser dragged (a link, an image); the web path materialises or ignores at drop time.</summary>
	public static bool Offered(IDataTransfer data)
	{
		return data.Contains(DataFormat.File)
			|| data.Items.Any(item => item.Formats.Any(IsFilenames))
			|| BrowserDrags.MayOffer(data);
	}

	public static DraggedItems Read(IDataTransfer data, bool forDrop)
	{
		if (BrowserDrags.Read(data, forDrop) is { } web)
		{
			return new DraggedItems(web.Placeholders, web);
		}

		IReadOnlyList<string> local = Local(data);

		return local.Count > 0 ? new DraggedItems(local, null) : DraggedItems.None;
	}

	/// <param name="resolveShortcuts">Optionally maps the collected paths (such as resolving shortcuts) before they are checked;
	/// without it the paths pass through.</param>
	internal static IReadOnlyList<string> Local(IDataTransfer data, Func<string, bool> exists, Func<IReadOnlyList<string>, IReadOnlyList<string>>? resolveShortcuts = null)
	{
		IReadOnlyList<string> Shortcuts(IReadOnlyList<string> paths) => resolveShortcuts?.Invoke(paths) ?? paths;

		static IReadOnlyList<string> Cleaned(IReadOnlyList<string> paths, Func<string, bool> exists)
		{
			return paths.Select(Path.TrimEndingDirectorySeparator)
				.Where(path => exists(path) && !IsRoot(path))
				.Distinct(FileSystemPaths.Comparer)
				.ToList();
		}

		// Files the platform exposes through Avalonia, reduced to those with a local path.
		IReadOnlyList<string> fromFiles = Cleaned(Shortcuts((data.TryGetFiles() ?? [])
			.Select(item => item.TryGetLocalPath())
			.OfType<string>()
			.ToList()), exists);

		if (fromFiles.Count > 0)
		{
			return fromFiles;
		}

		// Otherwise the path lists carried by platform file-name formats.
		return Cleaned(Shortcuts(Filenames(data).ToList()), exists);
	}

	internal static bool IsRoot(string path)
	{
		return string.Equals(Path.GetPathRoot(path), path, FileSystemPaths.Comparison);
	}

	/// <summary>Every format the drag offers, for diagnostics: distinguishing "non-local drag" from "format we didn't look".</summary>
	public static string Describe(IDataTransfer data) => data.Formats.Count == 0
		? "nothing"
		: string.Join(", ", data.Formats.Select(format => format.Identifier).Distinct());

	private static IEnumerable<string> Filenames(IDataTransfer data)
	{
		return data.Items.SelectMany(item =>
			item.Formats.Where(IsFilenames).SelectMany(format => item.TryGetRaw(format) switch
			{
				byte[] bytes => PasteboardPaths.FromPropertyList(bytes),
				string text => PasteboardPaths.FromPropertyList(text),
				_ => []
			}));
	}

	/// <summary>A platform format that the pasteboard reader recognises as carrying a list of file paths.</summary>
	private static bool IsFilenames(DataFormat format)
	{
		return format.Kind == DataFormatKind.Platform && PasteboardPaths.IsFilenamesType(format.Identifier);
	}
}
