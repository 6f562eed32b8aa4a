using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Win32;
using Pelritor.Setup.Installation;
using Pelritor.Setup.Payload;
using Pelritor.Setup.Platform;
using Pelritor.Setup.ViewModels;
using Process = System.Diagnostics.Process;

namespace Pelritor.Setup;

/// <summary>
/// Pelritor setup. The same program installs, updates and uninstalls.
/// An uninstaller started inside its own install folder copies itself into the
/// temporary folder first and continues from there, because Windows refuses to
/// delete a running file.
/// Exit codes: 0 ok, 1/2 cancelled or failed, 4 fatal.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		// This runs before anything that might load native libraries; the finally block undoes it
		// through RemoveAfterExit.
		NativeLibraries.Guard();

		// Components run helpers without a working directory. A sibling
		// DLL in Pelritor's own folder must not win that lookup.
		// Only Windows has a system folder; the sandbox run elsewhere keeps its working directory.
		if (OperatingSystem.IsWindows())
			Environment.CurrentDirectory = Environment.SystemDirectory;
		NativeMethods.QuietErrors();
		var options = SetupOptions.Parse(args);
		var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "uninstall.exe");
		var sandbox = options.Sandbox is { } folder ? Path.GetFullPath(folder) : null;
		var paths = sandbox is null ? SetupPaths.Real() : SetupPaths.Sandbox(sandbox);
		Directory.CreateDirectory(paths.Temp);
		var start = SetupStart.Of(exe, options.Uninstall);
		var payload = start.Payload;
		var uninstaller = start.Mode == StartMode.Uninstall;
		var log = new SetupLog(options.LogFile
			?? SetupLog.DefaultFile(paths.Temp, uninstaller ? "Pelritor-Uninstall" : "Pelritor-Setup"));
		log.Info($"{(uninstaller ? "Uninstaller" : "Setup")} {SetupInfo.Version}"
			+ $"{(payload is null ? "" : " with Pelritor " + payload.Manifest.Version)}: {exe} {SetupOptions.Join(args)}; "
			+ $"administrator: {NativeMethods.IsElevated()}; "
			+ $"Windows {Environment.OSVersion.Version} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}"
			+ (sandbox is null ? "" : $"; sandbox {sandbox}"));
		foreach (var arg in options.Unknown)
			log.Warn("Unknown argument ignored: " + arg);
		foreach (var arg in options.Ignored)
			log.Info("Accepted, changes nothing: " + arg);
		foreach (var name in SetupTasks.UnknownNames(options.Tasks).Concat(SetupTasks.UnknownNames(options.MergeTasks)))
			log.Warn("Unknown task ignored: " + name);

		var texts = new SetupTexts(options.Language ?? "auto");
		try
		{
			// Setup needs 64-bit Windows 10 1809 or later; only a sandbox run goes on elsewhere.
			if (!IsSupportedWindows() && (OperatingSystem.IsWindows() || sandbox is null))
			{
				log.Error("Windows is too old or not 64-bit");
				Tell(options, texts["installer.error.windows"], NativeMethods.MB_ICONERROR);
				return 1;
			}
			if (start.Mode == StartMode.Damaged)
			{
				log.Error("Damaged payload: " + start.Problem);
				Tell(options, texts["installer.error.damaged"], NativeMethods.MB_ICONERROR);
				return 1;
			}
			if (start.Mode == StartMode.Incomplete)
			{
				log.Error("Incomplete download: " + start.Problem);
				Tell(options, texts["installer.error.incomplete"], NativeMethods.MB_ICONERROR);
				return 1;
			}
			return uninstaller ? Uninstall(args, options, exe, paths, sandbox, log, texts)
				: Install(args, options, exe, payload, paths, sandbox, log, texts);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			log.Error("Setup failed: " + ex);
			Tell(options, texts.Format("installer.error.unexpected", ex.Message), NativeMethods.MB_ICONERROR);
			return 4;
		}
		finally
		{
			payload?.Dispose();
			NativeLibraries.RemoveAfterExit(log);
		}
	}

	private static bool IsSupportedWindows() =>
		Environment.OSVersion.Version.Build >= 17763
		&& System.Runtime.InteropServices.RuntimeInformation.OSArchitecture is
			System.Runtime.InteropServices.Architecture.X64 or
			System.Runtime.InteropServices.Architecture.Arm64;

	private static int Install(string[] args, SetupOptions options, string exe, SetupPayload? payload,
		SetupPaths paths, string? sandbox, SetupLog log, SetupTexts texts)
	{
		// Without /ALLUSERS or /CURRENTUSER Pelritor is installed for the current user only.
		var requested = options.Scope ?? InstallScope.User;
		// A machine-wide install needs rights. /PORTABLE writes no registry entry
		// and no folder outside the one next to it.
		if (!options.Portable && sandbox is null && requested == InstallScope.Machine && !NativeMethods.IsElevated())
		{
			// The elevated child re-reads the payload from the same exe, so this process lets go
			// of it before waiting; the launch file carries Pelritor's command line back here.
			payload!.Dispose();
			return RunElevated(exe, args, log,
				Path.Combine(Path.GetTempPath(), $"Pelritor-Setup-{Guid.NewGuid():N}.launch"));
		}
		var context = CreateContext(sandbox, paths, log);
		// A portable install never looks up a previous install, so it always gets the folder next
		// to the exe or /DIR.
		var previous = options.Portable ? null : PreviousInstall.Find(context.Registry, requested);
		if (options.Language is null && previous?.Language is { } language)
			texts.SetLanguage(language);
		// An update stays in the folder it was installed in, whatever the command
		// line said.
		var folder = previous?.Folder
			?? (options.Directory is { } dir ? Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir)) : null)
			?? (options.Portable ? Path.Combine(Path.GetDirectoryName(exe)!, "BellarenConverter") : paths.DefaultInstallFolder(requested));
		if (previous is not null
			&& options.Directory is { } asked
			&& !Path.GetFullPath(Environment.ExpandEnvironmentVariables(asked))
				.TrimEnd('\\').Equals(previous.Folder, StringComparison.OrdinalIgnoreCase))
			log.Warn($"/DIR={asked} ignored: Pelritor is installed in {previous.Folder}, which an update keeps");

		var canModernMenu = context.System.ExplorerMenuSupported
			&& requested == InstallScope.Machine && !options.Portable;
		var defaults = previous is null
			? SetupTasks.FromCommandLine(options.Tasks, options.MergeTasks)
			: UpdateTasks(previous.CurrentTasks(context.Registry, context.System, paths), options);
		// The modern Explorer menu is only offered for a machine-wide, non-portable install on a
		// system that supports it.
		var tasks = canModernMenu ? defaults : defaults with { ModernMenu = false };

		var marker = payload!.Manifest.EngineMarker;
		// During an update no engines are offered, so the list stays empty.
		var engines = previous is null ? payload.Manifest.Engines.Select(e => (e, Installed: EngineInstalled(e, paths, marker))).ToList()
			: ([]);
		var choices = new InstallChoices(folder, requested, tasks,
			[.. engines.Where(e => e.e.Suggested && !e.Installed).Select(e => e.e.Id)],
			texts.Language, options.Language is not null, options.NoIcons,
			options.Portable, options.ForceCloseApplications);
		var runner = new SetupRunner(context, payload, previous, null, null, null);

		InstallResult? result;
		int exitCode;
		LaunchRequest? launch;
		if (options.Ui == SetupUi.VerySilent)
		{
			result = runner.Install(choices, new SyncProgress<SetupProgress>(_ => { }));
			exitCode = result.Succeeded ? 0 : 4;
			launch = result.Launch;
		}
		else
		{
			var model = new SetupViewModel(texts, runner, payload.Manifest.Version, choices, previous,
				engines, canModernMenu, payload.Manifest.TotalSize + payload.Offset, false,
				options.Language is not null) { LogFile = log.File };
			RunWindow(model, texts, silent: options.Ui == SetupUi.Silent, paths, log);
			result = model.Result;
			exitCode = model.ExitCode;
			// A silent run shows no final page, so Pelritor starts whenever the install asked for
			// it.
			launch = options.Ui == SetupUi.Silent ? result?.Launch : model.Launch;
		}
		// A very silent run may still show this message if options allow messages.
		if (result is { Succeeded: false } && options.IsSilent)
			// A silent install that failed still says why.
			Tell(options, SetupMessages.Error(texts, result.Error)
				+ "\r\n\r\n" + log.File, NativeMethods.MB_ICONERROR);
		if (result is { Succeeded: true } && options.Ui == SetupUi.Silent)
			foreach (var warning in result.Warnings.OfType<RuntimeWarning>())
				Tell(options, SetupMessages.Warning(texts, warning), NativeMethods.MB_ICONWARNING);
		if (result is { Succeeded: true } && launch is not null)
		{
			if (options.NoLaunch || sandbox is not null)
				log.Info($"Not starting Pelritor ({(sandbox is null ? "/NOLAUNCH" : "sandbox")}): {launch.Executable} {launch.Arguments}");
			else
				StartPelritor(launch, options.LaunchFile, log);
		}
		log.Info($"Exit code {exitCode}");
		return exitCode;
	}

	/// <summary>
	/// An update keeps the tasks the install has, unless the command line names
	/// tasks; then only the command-line tool and the Desktop icon follow it.
	/// </summary>
	private static SetupTasks UpdateTasks(SetupTasks current, SetupOptions options)
	{
		if (options.Tasks is null && options.MergeTasks is null)
			return current;
		var cli = options.Tasks is null
			? SetupTasks.FromCommandLine(current.ToInnoString(), options.MergeTasks)
			: SetupTasks.FromCommandLine(options.Tasks, options.MergeTasks);
		// Only Cli and DesktopIcon come from the command line; every other task keeps its current
		// value. With only MergeTasks given, they merge into the tasks the install has now.
		return current with { Cli = cli.Cli, DesktopIcon = cli.DesktopIcon };
	}

	/// <summary>
	/// An engine counts as installed when each of its marker folders holds the marker file.
	/// </summary>
	private static bool EngineInstalled(EngineOffer engine, SetupPaths paths, string marker) =>
		marker.Length > 0 && engine.MarkerFolders.Count > 0
		&& engine.MarkerFolders.All(folder => File.Exists(Path.Combine(paths.EnginesFolder, folder, marker)));

	private static int Uninstall(string[] args, SetupOptions options, string exe, SetupPaths paths,
		string? sandbox, SetupLog log, SetupTexts texts)
	{
		// /DIR lets a copied uninstaller work on an install folder other than its own.
		var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.Directory ?? Path.GetDirectoryName(exe)!));
		var record = InstallRecord.Read(folder);
		// Without a record this is not an install folder, and nothing in it is deleted.
		if (record is null)
		{
			log.Error("No uninstall.json in " + folder);
			Tell(options, texts.Format("installer.uninstall.not_installed", folder), NativeMethods.MB_ICONERROR);
			return 1;
		}
		var context = CreateContext(sandbox, paths, log, seeOtherAccounts: true);
		if (options.Language is null)
		{
			// The language the install has on record, not the one Windows has now.
			var onRecord = context.Registry.Get(PreviousInstall.HiveOf(record.Scope),
				"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{33CA73A2-34B6-4281-92C0-2C72FE741E11}_is1",
				"Pelritor Setup: Language")?.Text;
			if (onRecord is not null)
				texts.SetLanguage(onRecord);
		}
		// Machine-wide files and registry hives need administrator rights; the
		// sandbox needs none.
		var needsRights = record.Scope == InstallScope.Machine && sandbox is null && !NativeMethods.IsElevated();

		var exeFolder = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(exe)!);
		if (exeFolder.Equals(folder, StringComparison.OrdinalIgnoreCase))
		{
			if (needsRights)
				return RunElevated(exe, [.. args.Where(a => !HasName(a, "/FIRSTPHASE")), "/FIRSTPHASE=" + Environment.ProcessId], log);
			var copy = CopyUninstaller(exe, paths, NativeMethods.IsElevated());
			var work = Path.GetDirectoryName(copy)!;
			log.Info("Continuing from " + copy);
			var released = Path.Combine(work, "released");
			int phaseCode;
			// Holding the copy open keeps anyone from writing over it while it runs.
			using (new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read))
				phaseCode = RunAndWait(copy, SecondPhaseArgs(args, folder, log.File,
					[Environment.ProcessId, .. options.FirstPhase]), elevated: false, log,
					until: () => File.Exists(released));
			// Exit code 2 means administrator rights were declined, so the second phase never ran
			// and nothing else removes the copy's folder.
			if (phaseCode == 2)
				TryDeleteFolder(work);
			return phaseCode;
		}
		if (needsRights)
			return RunElevated(exe, args, log);

		// A copy running from its own Pelritor-Uninstall- folder removes that folder
		// afterwards; any other copy uses a new trash folder in Temp.
		var improved = Path.GetFileName(exeFolder).StartsWith("Pelritor-Uninstall-", StringComparison.OrdinalIgnoreCase);
		var trash = improved ? Path.Combine(exeFolder, "trash") : Path.Combine(paths.Temp,
			$"Pelritor-Uninstall-{Guid.NewGuid():N}");
		// Only a copy made by CopyUninstaller releases the first phase, because the "released"
		// file must land in the folder the first phase is polling. The operator is a
		// non-short-circuit "&", with the same result here.
		var runner = new SetupRunner(context, null, null, folder, record, trash) { ReleaseFirstPhase = options.FirstPhase.Count > 0 & improved
				? () => ReleaseFirstPhase(exeFolder, options.FirstPhase, log) : null };
		int Fail(Exception error)
		{
			Tell(options, SetupMessages.Error(texts, error), NativeMethods.MB_ICONERROR);
			return 1;
		}
		int code;
		if (options.Ui == SetupUi.VerySilent)
		{
			code = runner.Uninstall(false, new SyncProgress<SetupProgress>(_ => { })).Error is { } failed
				? Fail(failed) : 0;
		}
		else
		{
			var model = new SetupViewModel(texts, runner, record.Version,
				new InstallChoices(folder, record.Scope, SetupTasks.Defaults, [], texts.Language, false, false, false, true),
				null, [], false, 0, true, false)
				{ LogFile = log.File, SettingsFolder = paths.SettingsFolder };
			RunWindow(model, texts, silent: options.Ui == SetupUi.Silent, paths, log);
			code = model.ExitCode;
			if (code == 1 && options.IsSilent)
				Tell(options, model.ErrorText, NativeMethods.MB_ICONERROR);
		}
		// This runs after the window closes, so the uninstaller and any files moved to trash are
		// no longer in use.
		CleanUpAfterExit(improved ? exeFolder : trash, context.System, log);
		log.Info($"Exit code {code}");
		return code;
	}

	/// <summary>
	/// A copy of the running uninstaller in a new folder outside the install folder.
	/// An elevated copy goes into the system's temporary folder, which only
	/// SYSTEM, administrators and the owner may read.
	/// </summary>
	internal static string CopyUninstaller(string exe, SetupPaths paths, bool elevated)
	{
		var temp = elevated ? paths.SystemTemp : paths.Temp;
		Directory.CreateDirectory(temp);
		var folder = Path.Combine(temp, $"Pelritor-Uninstall-{Guid.NewGuid():N}");
		// The SDDL gives full access to SYSTEM and administrators and only read and execute to the
		// owner, so the unelevated user cannot replace the copy an elevated process will run.
		NativeMethods.CreateNewFolder(folder, elevated ? "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;OW)" : null);
		var copy = Path.Combine(folder, "uninstall.exe");
		File.Copy(exe, copy);
		return copy;
	}

	/// <summary>
	/// The command line of the second phase: every argument the first one got,
	/// except those the second phase sets itself.
	/// </summary>
	internal static IEnumerable<string> SecondPhaseArgs(string[] args, string folder, string logFile, IEnumerable<int> firstPhase) =>
		args.Where(a => !HasName(a, "/DIR") && !HasName(a, "/LOG") && !HasName(a, "/UNINSTALL") && !HasName(a, "/FIRSTPHASE"))
			.Concat(["/UNINSTALL", "/DIR=" + folder, "/LOG=" + logFile, "/FIRSTPHASE=" + string.Join(',', firstPhase)]);

	/// <summary>
	/// Lets the first uninstallers (process ids in /FIRSTPHASE) end by writing the
	/// "released" file, then waits up to 30 seconds for them to exit.
	/// </summary>
	private static void ReleaseFirstPhase(string temp, IReadOnlyList<int> processIds, SetupLog log)
	{
		var processes = new List<Process>();
		foreach (var id in processIds)
		{
			// An id whose process has already exited throws ArgumentException and is skipped.
			try { processes.Add(Process.GetProcessById(id)); }
			catch (ArgumentException) { }
		}
		try
		{
			// With no first phase still running, no "released" file is written.
			if (processes.Count == 0)
				return;
			File.WriteAllText(Path.Combine(temp, "released"), "0");
			var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
			foreach (var process in processes)
			{
				try
				{
					// Every process shares the one 30-second deadline, so the total wait never
					// goes over 30 seconds.
					var slice = deadline - DateTime.UtcNow;
					if (!process.WaitForExit(slice > TimeSpan.Zero ? slice : TimeSpan.Zero))
						log.Warn($"The first uninstaller (process {process.Id}) did not end");
				}
				catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
				{
					log.Warn($"Could not wait for the first uninstaller (process {process.Id}): {ex.Message}");
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			log.Warn("Could not release the first uninstaller: " + ex.Message);
		}
		finally
		{
			foreach (var process in processes)
				process.Dispose();
		}
	}

	/// <summary>
	/// The real registry and system, or for a sandbox a private registry file and
	/// a system that writes nothing outside the sandbox.
	/// </summary>
	private static SetupContext CreateContext(string? sandbox, SetupPaths paths, SetupLog log, bool seeOtherAccounts = false)
	{
		if (sandbox is null)
			return new SetupContext(new WindowsRegistry(), new WindowsSetupSystem(log, seeOtherAccounts), paths, log, Sandbox: false);
		return new SetupContext(new MemoryRegistry(Path.Combine(sandbox, "registry.json")),
			new SandboxSetupSystem(log, paths.SettingsFolder), paths, log, Sandbox: true);
	}

	private static void RunWindow(SetupViewModel model, SetupTexts texts, bool silent, SetupPaths paths, SetupLog log)
	{
		// Avalonia renders and shows windows through native code wherever setup runs.
		NativeLibraries.Unpack(paths, NativeMethods.IsElevated(), log);
		App.Model = model;
		App.Texts = texts;
		App.Silent = silent;
		// Rendering is software-only with a redirection surface, so setup does not depend on the
		// GPU driver.
		BuildAvaloniaApp().StartWithClassicDesktopLifetime([]);
	}

	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>().UsePlatformDetect()
			.With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software], CompositionMode = [Win32CompositionMode.RedirectionSurface] })
			.LogToTrace(LogEventLevel.Warning);

	/// <summary>
	/// Runs the setup elevated, which UAC only allows while showing its own window.
	/// </summary>
	private static int RunElevated(string exe, string[] args, SetupLog log, string? launchFile = null)
	{
		// The caller's /LOG and /LAUNCHFILE are replaced, so the elevated half writes to this log
		// and this launch file.
		var arguments = args.Where(a => !HasName(a, "/LAUNCHFILE") && !HasName(a, "/LOG"))
			.Concat(launchFile is null ? [] : ["/LAUNCHFILE=" + launchFile])
			.Append("/LOG=" + log.File);
		log.Info("Asking for administrator rights");
		var code = RunAndWait(exe, arguments, elevated: true, log);
		// The elevated half may leave Pelritor's command line in the launch file,
		// so that Pelritor starts with this process' rights.
		if (launchFile is not null && File.Exists(launchFile))
		{
			try
			{
				var lines = File.ReadAllLines(launchFile);
				// The file is deleted before its contents are used, so the same command line is
				// never started twice.
				File.Delete(launchFile);
				// Only an existing file named Pelritor.exe is started from what the elevated half
				// wrote.
				if (lines.Length >= 1 && Path.GetFileName(lines[0]).Equals("Pelritor.exe", StringComparison.OrdinalIgnoreCase)
					&& File.Exists(lines[0]))
					Start(new LaunchRequest(lines[0], lines.Length > 1 ? lines[1] : ""), log);
				else
					log.Warn("Not starting what " + launchFile + " names");
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				log.Warn("Could not read " + launchFile + ": " + ex.Message);
			}
		}
		return code;
	}

	/// <returns>2 when the person declined administrator rights.</returns>
	/// <param name="until">When it succeeds while the process runs, the wait is over.</param>
	private static int RunAndWait(string exe, IEnumerable<string> args, bool elevated, SetupLog log,
		Func<bool>? until = null)
	{
		var info = new System.Diagnostics.ProcessStartInfo(exe, SetupOptions.Join(args))
		{
			UseShellExecute = elevated, // elevation goes through the shell
			WorkingDirectory = Environment.SystemDirectory,
		};
		if (elevated)
			info.Verb = "runas";
		try
		{
			using var process = Process.Start(info);
			if (process is null)
				return 1;
			// The 100 ms loop polls "until" while the child runs.
			while (!process.WaitForExit(100))
			{
				// The second phase may run on after it released this one.
				if (until?.Invoke() == true)
				{
					log.Info(Path.GetFileName(exe) + " is done with this one");
					// Returning 0 here means the second phase took over, even though it is still
					// running.
					return 0;
				}
			}
			log.Info($"{Path.GetFileName(exe)} ended with exit code {process.ExitCode}");
			return process.ExitCode;
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == NativeMethods.ERROR_CANCELLED)
		{
			log.Info("Administrator rights declined");
			// ERROR_CANCELLED means the UAC prompt was declined; callers treat 2 as a cancel, not
			// a failure.
			return 2;
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			log.Error("Could not start " + exe + ": " + ex.Message);
			return 1;
		}
	}

	private static bool HasName(string arg, string name) =>
		arg.Equals(name, StringComparison.OrdinalIgnoreCase)
		|| arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Starts Pelritor after the install: through the launch file the unelevated
	/// Setup reads when there is one, else as the signed-in user when Setup is
	/// elevated, else with Setup's own rights.
	/// </summary>
	private static void StartPelritor(LaunchRequest launch, string? launchFile, SetupLog log)
	{
		if (launchFile is not null)
		{
			try
			{
				// The first line is the executable and the second is the arguments, which is the
				// layout RunElevated reads back.
				File.WriteAllLines(launchFile, [launch.Executable, launch.Arguments]);
				log.Info("Pelritor starts from the unelevated Setup: " + launch.Arguments);
				return;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				log.Warn("Could not write " + launchFile + ": " + ex.Message);
			}
		}
		if (NativeMethods.IsElevated())
		{
			// An elevated setup starts Pelritor as the signed-in user, so the application does not
			// run with administrator rights.
			if (NativeMethods.StartAsShellUser(launch.Executable, launch.Arguments,
				Path.GetDirectoryName(launch.Executable)!, out var error))
			{
				log.Info("Started Pelritor as the signed-in user: " + launch.Arguments);
				return;
			}
			log.Warn("Could not start Pelritor as the signed-in user (" + error + "); starting it with Setup's rights");
		}
		Start(launch, log);
	}

	private static void Start(LaunchRequest launch, SetupLog log)
	{
		try
		{
			using var process = Process.Start(new System.Diagnostics.ProcessStartInfo(launch.Executable, launch.Arguments)
			{
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName(launch.Executable)!,
			});
			log.Info("Started Pelritor: " + launch.Arguments);
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			log.Warn("Could not start Pelritor: " + ex.Message);
		}
	}

	/// <summary>
	/// An uninstaller cannot delete itself while it runs. Its files are marked for
	/// deletion at restart, and a detached helper removes the folder once this
	/// process has exited.
	/// </summary>
	private static void CleanUpAfterExit(string folder, ISetupSystem system, SetupLog log)
	{
		if (!Directory.Exists(folder))
			return;
		foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
			system.DeleteAtRestart(file);
		system.DeleteAtRestart(folder);
		try
		{
			using var cleanup = Process.Start(new System.Diagnostics.ProcessStartInfo(
				Path.Combine(Environment.SystemDirectory, "cmd.exe"),
				"/d /c ping -n 4 127.0.0.1 >nul & rd /s /q \"" + folder + "\"")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Environment.SystemDirectory,
			});
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			log.Warn("Could not clean up " + folder + ": " + ex.Message);
		}
	}

	private static void TryDeleteFolder(string folder)
	{
		try
		{
			// A leftover folder is acceptable, so a failed delete is ignored.
			Directory.Delete(folder, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}

	private static void Tell(SetupOptions options, string text, uint icon)
	{
		// A setup run by another program must not sit waiting on a message box
		// nobody sees.
		if (options.CanShowMessages)
			NativeMethods.MessageBox(0, text, "Pelritor Setup", NativeMethods.MB_OK | icon | NativeMethods.MB_SETFOREGROUND);
	}
}
