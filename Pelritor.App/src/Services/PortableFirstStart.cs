/*
 * Asks up to two first-start questions in portable mode, before the main window exists. The first
 * question offers to copy settings, presets, profiles, history and engines from the installed
 * copy's folders into the portable data directory. One Selection object is shared by the dialog's
 * checkboxes and the copy, so the copy uses whatever the user ticked last. The second question
 * offers to remove integration entries owned by this executable, and a marker file in the
 * destination keeps it from being asked again. AskAsync builds both dialogs and returns a task
 * that yields true only after the accept action finishes, and false when the window is closed in
 * any other way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

internal static class PortableFirstStart
{
    internal const string CleanupDecisionFile = ".portable-cleanup-decided";

    public static async Task RunAsync()
    {
        // Nothing is offered unless portable mode is on and a data directory is known.
        if (!PortableMode.IsEnabled || PortableMode.DataDirectory is not { } destination) return;

        var source = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelritor");
        if (PortableImport.CanOffer(source, destination))
        {
            var engines = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pelritor", "engines");
            // Engines start ticked only when the installed engines folder exists.
            var selection = new PortableImport.Selection { Engines = Directory.Exists(engines) };

            // Walking the engine directory is the one slow part of sizing the offer, so it runs
            // off the UI thread.
            var engineBytes = await Task.Run(() => PortableImport.EngineSize(engines));

            // A false answer means the window was closed without a finished copy. A failed copy
            // keeps the window open, so only a close counts as a decline.
            if (!await AskAsync(
                string.Format(CultureInfo.CurrentCulture,
                    LocalizationService.EarlyText("portable.import_prompt"), source, destination),
                async progress =>
                {
                    // The copy runs on the thread pool. Its progress reports reach the bar through
                    // the Progress instance that AskAsync created on the UI thread.
                    await Task.Run(() => PortableImport.Copy(source, engines, destination, progress, selection));
                },
                determinate: true,
                acceptText: LocalizationService.EarlyText("portable.import_existing"),
                declineText: LocalizationService.EarlyText("portable.start_fresh"),
                sourcePath: source,
                destinationPath: destination,
                selection: selection,
                enginesPath: engines,
                engineBytes: engineBytes))
            {
                // A decline is a decision as well as an answer. Remember it so the
                // next start does not ask the same question again on every launch.
                PortableImport.Decline(destination);
            }
        }

        // Offer once to remove the integration entries owned by this executable.
        var executable = Environment.ProcessPath;
        // When the executable path cannot be found, there is nothing to match owned entries
        // against, so the cleanup offer is skipped.
        if (executable is not null)
        {
            // The cleanup dialog ignores the progress reporter and shows an indeterminate bar. An
            // exception from the removal leaves that dialog open with the error, just as a failed
            // import does.
            await OfferCleanupAsync(
                destination,
                hasOwnedEntries: () => PortableIntegrationCleanup.HasOwnedEntries(executable),
                remove: () => PortableIntegrationCleanup.RemoveOwnedEntriesAsync(executable),
                ask: remove => AskAsync(
                    LocalizationService.EarlyText("portable.cleanup_prompt"),
                    _ => remove()));
        }
    }

    /// <summary>
    /// Offers removal of the owned integration at most once per portable destination. Skips the
    /// question and records nothing when no owned state exists. The decision file is written
    /// only after an answer.
    /// </summary>
    internal static async Task OfferCleanupAsync(
        string destination,
        Func<bool> hasOwnedEntries,
        Func<Task> remove,
        Func<Func<Task>, Task<bool>> ask)
    {
        var decision = Path.Combine(destination, CleanupDecisionFile);
        // The marker is checked first, so the owned-entry scan never runs once a decision has been
        // recorded.
        if (File.Exists(decision) || !hasOwnedEntries()) return;
        var removed = await ask(remove);
        // If the app exits while the question is still open, no marker is written and the question
        // comes back on the next start.
        File.WriteAllText(decision, removed ? "completed" : "declined");
    }

    /// <summary>
    /// Shows one small window before the main window exists and waits for the answer.
    /// </summary>
    internal static Task<bool> AskAsync(
        string message, Func<IProgress<double>, Task> accept, bool determinate = false,
        Action<Window>? shown = null, string? acceptText = null, string? declineText = null,
        string? sourcePath = null, string? destinationPath = null,
        PortableImport.Selection? selection = null, string? enginesPath = null,
        long? engineBytes = null)
    {
        // Whichever of a successful accept or the Closed event comes first sets the result. After
        // a successful accept, the later Closed event's TrySetResult(false) does nothing.
        var answer = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = "Pelritor",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var text = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var yes = new Button { Content = acceptText ?? LocalizationService.EarlyText("common.ok"), Classes = { "accent" } };
        var no = new Button { Content = declineText ?? LocalizationService.EarlyText("common.cancel") };
        var progress = new ProgressBar
        {
            IsIndeterminate = !determinate,
            IsVisible = false,
            Minimum = 0,
            Maximum = 100,
            ShowProgressText = determinate,
            ProgressTextFormat = "{1:0}%"
        };
        var reporter = new Progress<double>(value => progress.Value = value);
        var busy = false;
        List<CheckBox> choices = [];
        CheckBox? enginesChoice = null;

        void Update()
        {
            // Accept stays disabled while the action runs, and also when a selection is present
            // and reports Any as false.
            yes.IsEnabled = !busy && (selection is null || selection.Any);
        }

        var panel = new StackPanel { Margin = new Thickness(28), Spacing = 20 };
        // The import layout is used only when both paths are given. Otherwise the dialog shows
        // just the message, the bar and the buttons.
        if (sourcePath is not null && destinationPath is not null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.EarlyText("portable.import_existing"),
                FontSize = 22,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            });
            text.Text = LocalizationService.EarlyText("portable.import_summary");
            panel.Children.Add(text);

            // A missing selection is replaced with defaults here, so the checkbox handlers always
            // have an object to write to.
            selection ??= new PortableImport.Selection();
            var choicePanel = new StackPanel { Spacing = 2 };
            choice("portable.choose_settings", selection.Settings, value => selection.Settings = value);
            choice("portable.choose_presets", selection.Presets, value => selection.Presets = value);
            choice("portable.choose_profiles", selection.Profiles, value => selection.Profiles = value);
            choice("portable.choose_history", selection.History, value => selection.History = value);
            // The engines box is disabled when an engines path is given but that folder does not
            // exist.
            enginesChoice = new CheckBox
            {
                Content = LocalizationService.EarlyText("portable.choose_engines"),
                IsChecked = selection.Engines,
                IsEnabled = enginesPath is null || Directory.Exists(enginesPath)
            };
            if (engineBytes is { } sizedEngines)
            {
                // The engine size is shown next to its label.
                enginesChoice.Content += sizedEngines >= 1073741824L
                    ? $" ({sizedEngines / 1073741824.0:N1} GB)"
                    : $" ({sizedEngines / 1048576.0:N1} MB)";
            }
            enginesChoice.IsCheckedChanged += (_, _) =>
            {
                selection.Engines = enginesChoice.IsChecked == true;
                Update();
            };
            choices.Add(enginesChoice);
            choicePanel.Children.Add(enginesChoice);
            panel.Children.Add(choicePanel);
            panel.Children.Add(new TextBlock
            {
                Text = "* " + LocalizationService.EarlyText("portable.profile_dependencies"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.8
            });
            Update();

            var paths = new StackPanel { Spacing = 10 };
            paths.Children.Add(new SelectableTextBlock { Text = sourcePath, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            paths.Children.Add(new TextBlock { Text = "↓", FontSize = 20 });
            paths.Children.Add(new SelectableTextBlock
            {
                Text = destinationPath,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            });
            panel.Children.Add(new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Avalonia.Media.Brushes.Gray,
                Child = paths
            });
            panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.EarlyText("portable.import_next"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.EarlyText("portable.fresh_next"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.8
            });

            void choice(string key, bool selected, Action<bool> changed)
            {
                var label = LocalizationService.EarlyText(key);
                // The asterisk ties the profiles label to the footnote under the checkboxes.
                if (key == "portable.choose_profiles") label += " *";
                var checkbox = new CheckBox { Content = label, IsChecked = selected };
                checkbox.IsCheckedChanged += (_, _) =>
                {
                    changed(checkbox.IsChecked == true);
                    Update();
                };
                choices.Add(checkbox);
                choicePanel.Children.Add(checkbox);
            }
        }
        else
        {
            panel.Children.Add(text);
        }
        panel.Children.Add(progress);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { no, yes }
        });
        window.Content = panel;

        // Closing the window through this button fires Closed, which completes the task with
        // false.
        no.Click += (_, _) => window.Close();
        yes.Click += async (_, _) =>
        {
            // While the action runs, the buttons and checkboxes are locked, so the selection
            // cannot change under the copy.
            busy = true;
            Update();
            no.IsEnabled = false;
            foreach (var choice in choices) choice.IsEnabled = false;
            progress.IsVisible = true;
            try
            {
                await accept(reporter);
                // busy must be cleared before Close, because the Closing handler cancels any close
                // while busy is true.
                busy = false;
                answer.TrySetResult(true);
                window.Close();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // The window stays open with the reason, so the user can retry or cancel.
                text.Text = message + "\n\n" + error.Message;
                busy = false;
                yes.IsEnabled = no.IsEnabled = true;
                foreach (var choice in choices) choice.IsEnabled = true;
                // The loop above turned the engines box back on unconditionally, so its folder
                // check is repeated here.
                if (enginesChoice is not null) enginesChoice.IsEnabled = enginesPath is null
                    || Directory.Exists(enginesPath);
                // Accept was enabled unconditionally above. Update disables it again when nothing
                // is selected.
                Update();
                progress.IsVisible = false;
            }
        };
        // The close button turns into a no-op while the copy runs, so the window
        // cannot be left behind mid-import.
        window.Closing += (_, e) => e.Cancel = busy;
        // Closed also covers a close from the title bar. Because of the Closing guard, that close
        // can only happen while no action is running.
        window.Closed += (_, _) => answer.TrySetResult(false);
        window.Show();
        // The callback receives the window only after it has been shown.
        shown?.Invoke(window);
        return answer.Task;
    }
}
