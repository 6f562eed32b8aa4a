using System.Runtime.Versioning;

namespace Pelritor.Core.Platform;

/// <summary>
/// The folder the app keeps its own files under.
/// </summary>
public static class WorkFolders
{
	/// <summary>
	/// The app's folder, found once and kept for the rest of the run.
	/// </summary>
	public static string Root => RootFolder.Value;

	private static readonly Lazy<string> RootFolder = new(FindRoot);

	/// <summary>
	/// On Windows a folder under %TEMP%; elsewhere the user's cache home, made private,
	/// and failing that a fresh folder in the temp folder.
	/// </summary>
	private static string FindRoot()
	{
		if (OperatingSystem.IsWindows())
			return Path.Combine(Path.GetTempPath(), "Pelritor");

		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string? root = UnixRoot(Environment.GetEnvironmentVariable("XDG_CACHE_HOME"), home, OperatingSystem.IsMacOS());
		if (root != null)
		{
			try
			{
				MakePrivate(root);
				return root;
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				// No room at home after all; the temp folder will have to do.
			}
		}

		try
		{
			return Directory.CreateTempSubdirectory("Pelritor-").FullName;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// No temp folder either: hand back a path anyway and let the write that
			// needs it report the failure.
			return root ?? Path.Combine(Path.GetTempPath(), "Pelritor-" + Guid.NewGuid().ToString("N"));
		}
	}

	// XDG_CACHE_HOME overrides ~/.cache, but only when it names an absolute folder; a
	// relative one would move with every working folder. Macs keep caches under
	// ~/Library/Caches. An empty variable is the same as an unset one.
	internal static string? UnixRoot(string? cacheHome, string? home, bool macOS)
	{
		if (!macOS && Path.IsPathFullyQualified(cacheHome ?? ""))
			return Path.Combine(cacheHome!, "pelritor");

		if (!Path.IsPathFullyQualified(home ?? ""))
			return null;

		return macOS
			? Path.Combine(home!, "Library", "Caches", "Pelritor")
			: Path.Combine(home!, ".cache", "pelritor");
	}

	// UnixFileMode is POSIX permission bits, which Windows does not have, and the check
	// names the attribute so it knows that too.
	[UnsupportedOSPlatform("windows")]
	internal static void MakePrivate(string folder)
	{
		Directory.CreateDirectory(folder, OwnerOnly);
		if ((File.GetUnixFileMode(folder) & ~OwnerOnly) != 0)
			File.SetUnixFileMode(folder, OwnerOnly);
	}

	// The cache holds files the app later uses, so nobody but the owner may read or
	// write it.
	private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
}
