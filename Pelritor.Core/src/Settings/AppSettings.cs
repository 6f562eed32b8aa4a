using System.Text.Json.Serialization;
using Pelritor.Core.Presets;
using Pelritor.Core.Watching;

namespace Pelritor.Core.Settings;

/// <summary>The app's own settings, kept in settings.json in the data folder.</summary>
public sealed class AppSettings
{
	/// <summary>The version of this shape of the settings.</summary>
	public const int CurrentSchema = 94;

	public int SchemaVersion { get; set; } = CurrentSchema;

	/// <summary>The language of the interface; empty follows the system's.</summary>
	public string Language { get; set; } = "";

	public ThemeSettings Theme { get; set; } = new();

	public DonutSettings Donut { get; set; } = new();

	/// <summary>Where results go when a preset keeps them beside their source.</summary>
	public DefaultOutputSettings DefaultOutput { get; set; } = new();

	public BrowserDropSettings BrowserDrop { get; set; } = new();

	[JsonConverter(typeof(DropDockSettingsJsonConverter))]
	public DropDockSettings DropDock { get; set; } = new();

	public WindowBounds? Window { get; set; }

	/// <summary>The zoom of every window (the theme page's window size, Ctrl + wheel).</summary>
	public double UiZoom { get; set; } = 1;

	/// <summary>What closing the main window does; null asks.</summary>
	public CloseAction? CloseAction { get; set; }

	public List<TriggerGesture> Triggers { get; set; } = [];

	/// <summary>The programs (process names) under the pointer where triggers stay quiet.</summary>
	public List<string> TriggerExcludedApps { get; set; } = [];

	public List<WatchRule> WatchRules { get; set; } = [];

	/// <summary>The format fields (see FormatFields) the user turned off.</summary>
	public List<string> TurnedOffFields { get; set; } = [];

	public bool StartWithSystem { get; set; }

	public bool ContextMenuEnabled { get; set; }

	public bool FirstRunCompleted { get; set; }

	/// <summary>The version whose "what's new" the user has seen.</summary>
	public string? WhatsNewSeenVersion { get; set; }

	public bool KeepHistory { get; set; } = true;

	/// <summary>Give every result its source's dates, whatever the preset says.</summary>
	public bool KeepFileDates { get; set; }

	/// <summary>Copy dropped files into the data folder before converting them.</summary>
	public bool CollectDroppedFiles { get; set; }

	/// <summary>The converters in the order the user prefers them; earlier ones win a tie.</summary>
	public List<string> EnginePriority { get; set; } = [];

	/// <summary>Engine packages the user pointed at a copy of their own: package id → program path.</summary>
	public Dictionary<string, string> EngineOwnCopies { get; set; } = new(StringComparer.OrdinalIgnoreCase);

	public bool LibreOfficeForDocuments { get; set; }

	public bool LibreOfficeForSheets { get; set; }

	public bool LibreOfficeForSlides { get; set; }

	public bool LibreOfficeForHwp { get; set; }

	/// <summary>The Ollama model translation uses; null takes the first one installed.</summary>
	public string? PreferredOllamaModel { get; set; }

	/// <summary>The turned-off format fields, as a set.</summary>
	public IReadOnlySet<string> TurnedOffFieldSet() => TurnedOffFields.ToHashSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The preset as it runs: one that keeps its results beside their source takes the default
	/// output location instead.
	/// </summary>
	public Preset WithDefaultOutput(Preset preset)
	{
		if (preset.Output.AskEveryTime || preset.Output.Location != OutputLocation.SameFolder || DefaultOutput.Location == OutputLocation.SameFolder)
			return preset;
		var copy = preset.Clone();
		copy.Output.Location = DefaultOutput.Location;
		copy.Output.SubfolderName = DefaultOutput.SubfolderName;
		copy.Output.CustomFolder = DefaultOutput.CustomFolder;
		return copy;
	}
}
