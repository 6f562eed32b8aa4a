using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Platform;
using Pelritor.Platform.Windows;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>Whether Pelritor is running elevated, and restarting it without administrator rights through Explorer.</summary>
public sealed partial class ElevationService : ObservableObject
{
	private readonly ILogger<ElevationService> _log;
	private readonly Func<string, string?> _relaunch;
	private readonly Action _releaseInstance;
	private readonly Action _reacquireInstance;
	private readonly Action _shutdown;
	[ObservableProperty] public partial bool RestartFailed { get; set; }

	public ElevationService(ILogger<ElevationService> log)
		: this(log, Program.Elevation, RelaunchThroughShell, Program.ReleaseInstance, Program.ReacquireInstance, App.Quit)
	{
	}

	/// <param name="relaunch">Relaunches an executable through Explorer; returns the failure text, null when it was accepted.</param>
	internal ElevationService(ILogger<ElevationService> log, ElevationState state, Func<string, string?> relaunch,
		Action releaseInstance, Action reacquireInstance, Action shutdown)
	{
		_log = log;
		State = state;
		_relaunch = relaunch;
		_releaseInstance = releaseInstance;
		_reacquireInstance = reacquireInstance;
		_shutdown = shutdown;
	}

	public ElevationState State { get; }

	public bool ShellCannotReachPelritor => State.ShellCannotReachPelritor;

	/// <summary>Starts Pelritor again without elevation, through Explorer, then closes this one. The single-instance guard is released
	///	before the launch, so the relaunched Pelritor is accepted as the new owner. On failure the release is undone (this process keeps
	///	working as before) and <see cref="RestartFailed"/> is set.</summary>
	/// <param name="executable">Pelritor.exe's path; null uses the current process path.</param>
	public bool RestartWithoutAdministratorRights(string? executable = null)
	{
		executable ??= Environment.ProcessPath;

		if (string.IsNullOrEmpty(executable))
		{
			_log.LogWarning("Restart without administrator rights: the path of Pelritor.exe is unknown");
			RestartFailed = true;
			return false;
		}

		_log.LogInformation("Restarting without administrator rights through Explorer");
		_releaseInstance();

		if (_relaunch(executable) is not { } error)
		{
			RestartFailed = false;
			_shutdown();
			return true;
		}

		_log.LogWarning("Restart without administrator rights failed: {Error}", error);
		_reacquireInstance();
		RestartFailed = true;
		return false;
	}

	/// <returns>The failure text, null when Explorer accepted the request.</returns>
	private static string? RelaunchThroughShell(string executable)
		=> Elevation.RelaunchThroughShell(executable, "", out string? failure) ? null : failure ?? "unknown error";
}
