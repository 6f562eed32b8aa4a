using System;
using Avalonia.Threading;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

/// <summary>
/// Writes a ring look to the file store a short delay after the last change; <see cref="Flush"/> writes a pending change at once.
/// </summary>
internal static class DonutLookSave
{
	internal static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(600);

	private static DispatcherTimer? _timer;
	private static UserDataStore? _store;

	public static void Schedule(UserDataStore store)
	{
		if (_store is { } pending && pending != store)
		{
			Flush();
		}

		_store = store;

		if (_timer is null)
		{
			_timer = new DispatcherTimer { Interval = Delay };
			_timer.Tick += (_, _) => Flush();
		}

		_timer.Stop();
		_timer.Start();
	}

	public static void Flush()
	{
		DispatcherTimer? timer = _timer;

		if (timer is not { IsEnabled: true })
		{
			return;
		}

		timer.Stop();
		_store?.SaveDonutLook();
	}

	internal static bool IsPending => _timer is { IsEnabled: true };
}
