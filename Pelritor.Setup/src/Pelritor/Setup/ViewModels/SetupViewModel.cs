/*
 * Drives the setup window through install, update and uninstall. The constructor fills the
 * observable fields from the initial choices and any previous install, and picks the starting
 * page. It also subscribes to language changes, so RefreshTexts rebuilds every shown string.
 * InstallAsync and UninstallAsync each move from their starting page to Progress and run the
 * ISetupRunner on a worker thread, posting progress back through the UI dispatcher. They then end
 * on a result or Failed page and set ExitCode. Closing goes out through CloseRequested, and folder
 * picking and clipboard copying go through delegates the view assigns.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Platform.Windows;
using Pelritor.Setup.Installation;
using Pelritor.Setup.Payload;
using Pelritor.App.Controls;

namespace Pelritor.Setup.ViewModels;

public sealed partial class SetupViewModel : ObservableObject {
	private readonly SetupTexts _texts;
	private readonly ISetupRunner _runner;
	private readonly PreviousInstall? _previous;
	/// <summary>
	/// Kept so that Choices and LaunchAndClose can copy the fields the window never edits through a
	/// `with` expression.
	/// </summary>
	private readonly InstallChoices _initial;
	private readonly long _neededSpace;
	/// <summary>
	/// Becomes true once the user switches language in the window, or when the caller passes it in;
	/// it is forwarded into InstallChoices.
	/// </summary>
	private bool _languagePicked;
	private InstallResult? _result;
	private SlideDeck? _deck;
	/// <summary>
	/// Makes Deck load at most once, even when the load yields null or is skipped for an uninstall.
	/// </summary>
	private bool _deckRead;
	private string? _logFile;
	private string _settingsFolder = "";

	/// <summary>
	/// RefreshTexts runs last, after Engines exists, because it writes each engine's Name and
	/// Detail and the selection summary.
	/// </summary>
	public SetupViewModel(SetupTexts texts, ISetupRunner runner, string version, InstallChoices initial, PreviousInstall? previous,
		IReadOnlyList<(EngineOffer Offer, bool Installed)> engines, bool modernMenuSupported, long neededSpace,
		bool uninstall = false, bool languagePicked = false) {
		_texts = texts;
		_runner = runner;
		_previous = previous;
		_initial = initial;
		_neededSpace = neededSpace;
		_languagePicked = languagePicked;
		Version = version;
		IsUninstall = uninstall;
		// An update needs a previous install and is never an uninstall, so IsFresh is true only
		// when both flags are false.
		IsUpdate = previous is not null && !uninstall;
		ModernMenuSupported = modernMenuSupported;

		Languages = SetupTexts.Languages.Select(l => new LanguageItem(l.Code, l.Label)).ToList();
		// Falls back to the first listed language when the current text language is not in the
		// list.
		_selectedLanguage = Languages.FirstOrDefault(l => l.Code == texts.Language) ?? Languages[0];

		_folder = initial.Folder;
		_contextMenu = initial.Tasks.ContextMenu;
		// The modern menu starts unchecked on systems without support, even if the initial choices
		// asked for it.
		_modernMenu = initial.Tasks.ModernMenu && modernMenuSupported;
		_startup = initial.Tasks.Startup;
		_cli = initial.Tasks.Cli;
		_desktopIcon = initial.Tasks.DesktopIcon;
		Engines = new ObservableCollection<EngineItem>(
			engines.Select(e => new EngineItem(e.Offer, e.Installed)));
		// Only changes to Selected rebuild the summary; name changes are handled by RefreshTexts
		// calling UpdateEngineSelection itself.
		foreach (var engine in Engines)
			engine.PropertyChanged += (_, e) => {
				if (e.PropertyName == nameof(EngineItem.Selected)) UpdateEngineSelection();
			};
		_page = uninstall ? SetupPage.Uninstall : SetupPage.Welcome;

		texts.LanguageChanged += (_, _) => RefreshTexts();
		RefreshTexts();
	}

	/// <summary>
	/// Stays 2 until a run finishes: 0 on success, 4 on a failed install, 1 on a failed uninstall.
	/// </summary>
	public int ExitCode { get; private set; } = 2;
	public string Version { get; }
	public bool IsUninstall { get; }
	public bool IsUpdate { get; }
	public bool IsFresh => !IsUpdate && !IsUninstall;
	public bool ModernMenuSupported { get; }
	public IReadOnlyList<LanguageItem> Languages { get; }
	public ObservableCollection<EngineItem> Engines { get; }
	public bool HasEngines => IsFresh && Engines.Any(e => !e.Installed);

	/// <summary>
	/// True when started with /S: no window, no questions, no showcase. The silent
	/// installer reads the result and says the same things the window would.
	/// </summary>
	public bool Silent { get; set; }

	/// <summary>The showcase the Setup payload carries, for the release being set up.</summary>
	public SlideDeck? Deck {
		// The first read loads the newest deck for this version; a version that does not parse is
		// compared as 0.0.0. Uninstall never loads one.
		get {
			if (!_deckRead && !IsUninstall)
				_deck = SlideDeck.Newest(SlideDeck.LoadAll("Pelritor.Setup"), null, SlideDeck.TryParseVersion(Version) ?? new Version(0, 0, 0));
			_deckRead = true;
			return _deck;
		}
	}

	public event EventHandler? CloseRequested;

	public Func<string, Task<string?>>? PickFolder { get; set; }
	public Func<string, Task>? CopyText { get; set; }

	/// <summary>
	/// Page drives the computed properties listed here, so the view refreshes them whenever the
	/// page changes.
	/// </summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsProgress), nameof(ShowShowcase), nameof(PrimaryText))]
	private SetupPage _page;

	[ObservableProperty] private bool _optionsOpen;
	[ObservableProperty] private LanguageItem _selectedLanguage;
	[ObservableProperty] private string _folder;
	[ObservableProperty] private bool _contextMenu;
	[ObservableProperty] private bool _modernMenu;
	[ObservableProperty] private bool _startup;
	[ObservableProperty] private bool _cli;
	[ObservableProperty] private bool _desktopIcon;
	[ObservableProperty] private bool _deleteSettings;
	[ObservableProperty] private string _welcomeText = "";
	[ObservableProperty] private string _spaceText = "";
	[ObservableProperty] private string _statusText = "";
	[ObservableProperty] private double _percent;
	[ObservableProperty] private string _progressTitle = "";
	[ObservableProperty] private string _doneTitle = "";
	[ObservableProperty] private string _doneText = "";
	[ObservableProperty] private string _warningText = "";
	[ObservableProperty] private string _errorTitle = "";
	[ObservableProperty] private string _errorText = "";
	[ObservableProperty] private string _uninstallText = "";
	[ObservableProperty] private string _uninstalledText = "";
	[ObservableProperty] private string _engineSelectionText = "";
	[ObservableProperty] private string _logText = "";
	[ObservableProperty] private string _settingsText = "";
	[ObservableProperty] private bool _copied;

	public bool IsProgress => Page == SetupPage.Progress;

	/// <summary>The graphics only earn their place while something is happening — and not when uninstalling.</summary>
	public bool ShowShowcase => IsProgress && !Silent && !IsUninstall && Deck is { Slides.Count: > 0 };

	public string PrimaryText => _texts[IsUpdate ? "installer.update" : "installer.install"];
	/// <summary>
	/// Mirrors ContextMenu; OnContextMenuChanged raises its change notification, because the modern
	/// menu depends on the classic one.
	/// </summary>
	public bool ModernMenuEnabled => ContextMenu;
	public LaunchRequest? Launch { get; private set; }
	public InstallResult? Result => _result;
	/// <summary>
	/// Setting LogFile or SettingsFolder rebuilds all texts, because LogText and SettingsText are
	/// formatted from them.
	/// </summary>
	public string? LogFile {
		get => _logFile;
		set {
			_logFile = value;
			RefreshTexts();
		}
	}
	public string SettingsFolder {
		get => _settingsFolder;
		set {
			_settingsFolder = value;
			RefreshTexts();
		}
	}
	public string Text(string key) => _texts[key];

	/// <summary>
	/// Rebuilds every language-dependent string from the current SetupTexts. It runs on language
	/// change, on LogFile or SettingsFolder assignment, and at the start of each run. An unknown
	/// previous version shows as "?".
	/// </summary>
	private void RefreshTexts() {
		WelcomeText = IsUpdate
			? _texts.Format("installer.welcome.update", _previous?.Version ?? "?", Version)
			: _texts.Format("installer.welcome.fresh", Version);
		SpaceText = _texts.Format("installer.options.space", Pelritor.Setup.Installation.Installer.FormatSize(_neededSpace));
		UninstallText = _texts.Format("installer.uninstall.text", Version);
		SettingsText = _texts.Format("installer.uninstall.settings_where", SettingsFolder);
		// LogText stays empty when no log file is set, so the copied details end in a blank part.
		LogText = LogFile is null ? "" : _texts.Format("installer.error.log", LogFile);
		foreach (var engine in Engines) {
			engine.Name = _texts[$"engines.package.{engine.Id}.name"];
			engine.Detail = engine.Installed
				? _texts["engines.state.installed"]
				: _texts.Format("engines.package.size", Pelritor.Setup.Installation.Installer.FormatSize(engine.Offer.DownloadSize), Pelritor.Setup.Installation.Installer.FormatSize(engine.Offer.InstalledSize));
		}
		// Runs after the engine names are rewritten, so the summary uses names in the new
		// language.
		UpdateEngineSelection();
		ErrorTitle = _texts[IsUninstall ? "installer.error.uninstall_title" : "installer.error.title"];
		ProgressTitle = _texts[IsUninstall ? "installer.uninstall.progress" : IsUpdate ? "installer.progress.update" : "installer.progress.install"];
		DoneTitle = _texts["installer.done.title"];
		OnPropertyChanged(nameof(PrimaryText));
	}

	private void UpdateEngineSelection() {
		// Joins selected names with commas: two selected engines "A" and "B" give "A, B"; none
		// selected gives the nothing-selected text.
		var names = Engines.Where(e => e.Selected).Select(e => e.Name).ToList();
		EngineSelectionText = names.Count == 0
			? _texts["setup.nothing_selected"]
			: _texts.Format("setup.selection", string.Join(", ", names));
	}

	partial void OnSelectedLanguageChanged(LanguageItem value) {
		// Ignores null and reselecting the current language, so only a real switch marks the
		// language as picked.
		if (value is null || value.Code == _texts.Language) return;
		_languagePicked = true;
		_texts.SetLanguage(value.Code);
	}

	partial void OnContextMenuChanged(bool value) => OnPropertyChanged(nameof(ModernMenuEnabled));

	[RelayCommand]
	private void ToggleOptions() => OptionsOpen = !OptionsOpen;

	[RelayCommand]
	private async Task BrowseAsync() {
		if (PickFolder is null) return;
		// A null answer means the picker was dismissed, and Folder keeps its value.
		var chosen = await PickFolder(Folder);
		// The chosen folder always ends in BellarenConverter: picking C:\Tools gives
		// C:\Tools\BellarenConverter, while picking a folder already named that (any case,
		// trailing slash or not) is kept as is.
		if (chosen is not null) Folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(chosen))
			.Equals("BellarenConverter", StringComparison.OrdinalIgnoreCase)
			? chosen : Path.Combine(chosen, "BellarenConverter");
	}

	[RelayCommand]
	private void Cancel() {
		// Cancel first just closes the options panel; it closes the window only on a second press.
		if (OptionsOpen) {
			OptionsOpen = false;
			return;
		}
		if (IsProgress) return; // never cancel a half-done install
		WindowClosing();
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The titlebar X counts as Cancel: no uninstall may happen without clicking the button that names it.</summary>
	public void WindowClosing() {
		// Result pages keep the code their run set; only the starting pages reset it to 2.
		if (Page is SetupPage.Welcome or SetupPage.Uninstall) ExitCode = 2;
	}

	[RelayCommand]
	private Task Install() => InstallAsync();

	[RelayCommand]
	private Task Uninstall() => UninstallAsync();

	[RelayCommand]
	private void LaunchAndClose() {
		// Updated instances run silently — the window already said everything.
		var launch = IsUpdate ? _result?.Launch : null;
		Launch = launch is not null
			? launch with {
				Arguments = Pelritor.Setup.Installation.Installer.LaunchArguments(_initial, true, true, _previous?.Version)
			}
			: _result?.Launch;
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	[RelayCommand]
	private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

	[RelayCommand]
	private async Task CopyDetailsAsync() {
		if (CopyText is null) return;
		await CopyText(ErrorText + "\r\n" + "\r\n" + LogText);
		Copied = true;
	}

	/// <summary>The window's answers as install choices; the caller merges them with Update.Decide.</summary>
	public InstallChoices Choices() {
		// The modern menu survives only with the classic menu on and support present; with
		// ContextMenu false it is false whatever ModernMenu says.
		var tasks = new SetupTasks(ContextMenu, ContextMenu && ModernMenu && ModernMenuSupported, Startup, Cli, DesktopIcon);
		return _initial with {
			Folder = Folder,
			Tasks = tasks,
			Engines = IsFresh
				? Engines.Where(e => e.Selected && !e.Installed).Select(e => e.Id).ToList()
				: new List<string>(),
			Language = _texts.Language,
			LanguagePicked = _languagePicked
		};
	}

	public async Task InstallAsync() {
		// The guard stops a second run, since Page turns to Progress before the first await.
		if (Page != SetupPage.Welcome) return;
		RefreshTexts();
		// Choices are captured before the worker starts, so edits made while it runs cannot reach
		// it.
		var choices = Choices();

		OptionsOpen = false;
		Page = SetupPage.Progress;
		Percent = 0;
		// Progress arrives on the worker thread and is posted to the UI thread, where ShowProgress
		// updates bound properties.
		var progress = new SyncProgress<SetupProgress>(p =>
			Dispatcher.UIThread.Post(() => ShowProgress(p)));
		_result = await Task.Run(() => _runner.Install(choices, progress));

		if (_result.Succeeded) {
			ExitCode = 0;
			Percent = 100;
			WarningText = string.Join("\r\n" + "\r\n", _result.Warnings.Select(WarningMessage));
			// Updates say "updated"; a fresh install without warnings says "done", and with
			// warnings leaves that part empty. An engines note is added when any were chosen.
			// Empty parts are dropped and the rest joined by blank lines.
			DoneText = string.Join("\r\n" + "\r\n", new[] {
				IsUpdate ? _texts["installer.done.updated"] : WarningText.Length > 0 ? "" : _texts["installer.done.text"],
				choices.Engines.Count > 0 ? _texts["installer.done.engines"] : ""
			}.Where(t => t.Length > 0));
			Page = SetupPage.Done;
		} else {
			ExitCode = 4;
			// The note depends on rollback. A rolled-back update gets rolled_back, a rolled-back
			// fresh install gets undone, and anything not rolled back gets nothing_changed.
			ErrorText = ErrorMessage(_result.Error!) + "\r\n" + "\r\n" + _texts[
				_result.RolledBack ? IsUpdate ? "installer.error.rolled_back" : "installer.error.undone"
				: "installer.error.nothing_changed"];
			Page = SetupPage.Failed;
		}
	}

	public async Task UninstallAsync() {
		if (Page != SetupPage.Uninstall) return;
		RefreshTexts();
		// Read before the worker starts, so the background run and the later message use the same
		// answer.
		var deleteSettings = DeleteSettings;
		Page = SetupPage.Progress;
		Percent = 0;
		var progress = new SyncProgress<SetupProgress>(p =>
			Dispatcher.UIThread.Post(() => ShowProgress(p)));
		var result = await Task.Run(() => _runner.Uninstall(deleteSettings, progress));

		if (result.Error is null) {
			ExitCode = 0;
			Percent = 100;
			// Each condition appends its own paragraph after a blank line; the settings-kept note
			// appears only when settings were not deleted.
			UninstalledText = _texts["installer.uninstall.done"]
				+ (result.DeletedAtRestart > 0 ? "\r\n" + "\r\n" + _texts["installer.uninstall.restart"] : "")
				+ (result.FilesLeftIn is { } folder ? "\r\n" + "\r\n" + _texts.Format("installer.uninstall.files_kept", folder) : "")
				+ (result.CleanupFailed ? "\r\n" + "\r\n" + _texts["installer.uninstall.cleanup_failed"] : "")
				+ (deleteSettings ? "" : "\r\n" + "\r\n" + _texts["installer.uninstall.settings_kept"]);
			Page = SetupPage.Uninstalled;
		} else {
			ExitCode = 1;
			ErrorText = ErrorMessage(result.Error);
			Page = SetupPage.Failed;
		}
	}

	private void ShowProgress(SetupProgress progress) {
		// A fraction of 0.4567 shows as 45.7 percent.
		Percent = Math.Round(progress.Fraction * 100, 1);
		// Any step not listed here, including new ones, shows the finishing status.
		StatusText = _texts[progress.Step switch {
			SetupStep.Verifying => "installer.status.verifying",
			SetupStep.Closing => "installer.status.closing",
			SetupStep.RemovingOld => "installer.status.removing_old",
			SetupStep.Copying => "installer.status.copying",
			SetupStep.ExplorerMenu => "installer.status.explorer_menu",
			SetupStep.RollingBack => "installer.status.rolling_back",
			SetupStep.Removing => "installer.status.removing",
			_ => "installer.status.finishing"
		}];
	}

	/// <summary>
	/// Both helpers pass the current texts, so messages follow the language chosen at that moment.
	/// </summary>
	public string WarningMessage(SetupWarning warning) => SetupMessages.Warning(_texts, warning);
	public string ErrorMessage(Exception error) => SetupMessages.Error(_texts, error);
}
