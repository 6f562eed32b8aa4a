/*
 * Reports a fatal startup message and always returns 1. The message is first written to standard
 * error. On Windows it is then shown through Elevation.ShowWarning. On other systems a minimal
 * Avalonia app starts, and its only window shows the text with a close button.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using Avalonia.Media;
using Pelritor.App.Services;
using Pelritor.Platform.Windows;

namespace Pelritor.App;

/// <summary>Reports a startup failure on the console and in a message window.</summary>
internal static class PortableStartupFailure
{
	public static int Show(string message)
	{
		Console.Error.WriteLine(message);
		if (OperatingSystem.IsWindows())
		{
			Elevation.ShowWarning(message);
			return 1;
		}

		// StartWithClassicDesktopLifetime blocks until the window closes, because
		// OnMainWindowClose shuts the app down at that point.
		try
		{
			AppBuilder.Configure(() => new FailureApplication(message))
				.UsePlatformDetect()
				.StartWithClassicDesktopLifetime([], ShutdownMode.OnMainWindowClose);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// If the window cannot be shown, the error is also written to standard error. An
			// OutOfMemoryException is left to propagate.
			Console.Error.WriteLine(ex.Message);
		}

		return 1;
	}

	private sealed class FailureApplication(string message) : Application
	{
		/// <summary>
		/// Without a theme, Avalonia controls have no templates and the window would show nothing.
		/// </summary>
		public override void Initialize()
			=> Styles.Add(new FluentTheme());

		public override void OnFrameworkInitializationCompleted()
		{
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				var close = new Button
				{
					Content = LocalizationService.EarlyText("common.close"),
					HorizontalAlignment = HorizontalAlignment.Right
				};
				var window = new Window
				{
					Title = "Pelritor",
					Width = 520,
					SizeToContent = SizeToContent.Height,
					CanResize = false,
					Content = new StackPanel
					{
						Margin = new Thickness(24),
						Spacing = 18,
						Children =
						{
							new TextBlock
							{
								Text = message,
								TextWrapping = TextWrapping.Wrap
							},
							close
						}
					}
				};
				// The handler is attached after the window is built because the lambda captures
				// the window.
				close.Click += (_, _) => window.Close();
				// The classic desktop lifetime shows MainWindow on start. Closing it ends the app.
				lifetime.MainWindow = window;
			}

			base.OnFrameworkInitializationCompleted();
		}
	}
}
