using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Pelritor.Core.History;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;

namespace Pelritor.Core.Settings;

/// <summary>
/// The user's data folder: settings.json, presets.json, profiles.json and history.json. It reads
/// them when made, keeps them in memory, and writes each back when asked. A file that is missing
/// or cannot be read starts empty (its broken copy is kept beside it).
/// </summary>
public sealed class UserDataStore
{
	// The environment variable that puts the data folder somewhere else (portable mode sets it).
	private const string DirectoryVariable = "PELRITOR_DATA_DIR";

	/// <summary>The most entries history.json keeps; older ones fall off.</summary>
	private const int MaxHistory = 500;

	private readonly ILogger<UserDataStore> _log;
	private readonly Lock _gate = new();
	private readonly List<HistoryEntry> _history;

	public UserDataStore(string directory, ILogger<UserDataStore> log)
	{
		_log = log;
		Directory = Path.GetFullPath(directory);
		System.IO.Directory.CreateDirectory(Directory);
		Settings = Read("settings.json", PelritorJsonContext.Default.AppSettings) ?? new AppSettings();
		Presets = Read("presets.json", PelritorJsonContext.Default.ListPreset) ?? [];
		Profiles = Read("profiles.json", PelritorJsonContext.Default.ListToolbarProfile) ?? [];
		_history = Read("history.json", PelritorJsonContext.Default.ListHistoryEntry) ?? [];
		Presets.RemoveAll(p => p is null);
		Profiles.RemoveAll(p => p is null);
		SettingsMigrations.AddBackFaces(Presets, Profiles);
	}

	/// <summary>The folder set by PELRITOR_DATA_DIR, or null when it is not set.</summary>
	public static string? OverrideDirectory => DirectoryFrom(Environment.GetEnvironmentVariable(DirectoryVariable));

	/// <summary>The data folder: the one set by PELRITOR_DATA_DIR, else "Pelritor" in the user's application data.</summary>
	public static string DefaultDirectory => OverrideDirectory
		?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Pelritor");

	/// <summary>The full path of a folder given as text, or null when the text is empty.</summary>
	public static string? DirectoryFrom(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()));

	public string Directory { get; }

	public AppSettings Settings { get; private set; }

	public List<Preset> Presets { get; }

	public List<ToolbarProfile> Profiles { get; }

	/// <summary>The preset with this id, or null.</summary>
	public Preset? FindPreset(string? id) =>
		id is null ? null : Presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

	public void SaveSettings() => Write("settings.json", Settings, PelritorJsonContext.Default.AppSettings);

	/// <summary>Writes the presets and the toolbars.</summary>
	public void SaveLibrary()
	{
		Write("presets.json", Presets, PelritorJsonContext.Default.ListPreset);
		Write("profiles.json", Profiles, PelritorJsonContext.Default.ListToolbarProfile);
	}

	/// <summary>Writes the donut's look, which lives in the settings.</summary>
	public void SaveDonutLook() => SaveSettings();

	/// <summary>Adds a finished job to the history and writes it, unless the user keeps none.</summary>
	public void AddHistory(HistoryEntry entry)
	{
		if (!Settings.KeepHistory)
			return;
		List<HistoryEntry> snapshot;
		lock (_gate)
		{
			_history.Insert(0, entry);
			if (_history.Count > MaxHistory)
				_history.RemoveRange(MaxHistory, _history.Count - MaxHistory);
			snapshot = [.. _history];
		}
		Write("history.json", snapshot, PelritorJsonContext.Default.ListHistoryEntry);
	}

	/// <summary>The finished jobs kept, newest first.</summary>
	public IReadOnlyList<HistoryEntry> History
	{
		get { lock (_gate) return [.. _history]; }
	}

	/// <summary>Writes the history after a kept entry changed (an undo).</summary>
	public void SaveHistory() => Write("history.json", History.ToList(), PelritorJsonContext.Default.ListHistoryEntry);

	/// <summary>Forgets every finished job and writes the empty history.</summary>
	public void ClearHistory()
	{
		lock (_gate)
			_history.Clear();
		Write("history.json", new List<HistoryEntry>(), PelritorJsonContext.Default.ListHistoryEntry);
	}

	private T? Read<T>(string name, JsonTypeInfo<T> type) where T : class
	{
		var path = Path.Combine(Directory, name);
		if (!File.Exists(path))
			return null;
		try
		{
			using var stream = File.OpenRead(path);
			return JsonSerializer.Deserialize(stream, type);
		}
		catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
		{
			_log.LogWarning(error, "Could not read {File}; starting it afresh", path);
			try
			{
				File.Copy(path, path + ".broken", overwrite: true);
			}
			catch (Exception copyError) when (copyError is IOException or UnauthorizedAccessException)
			{
				_log.LogWarning(copyError, "Could not keep a copy of {File}", path);
			}
			return null;
		}
	}

	// Written to a temporary file first, then moved over the old one, so a failed write leaves the old file whole.
	private void Write<T>(string name, T value, JsonTypeInfo<T> type)
	{
		var path = Path.Combine(Directory, name);
		var temporary = path + ".tmp";
		lock (_gate)
		{
			try
			{
				System.IO.Directory.CreateDirectory(Directory);
				File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, type));
				File.Move(temporary, path, overwrite: true);
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				_log.LogError(error, "Could not write {File}", path);
			}
		}
	}
}
