/*
 * Builds the setup window around a SetupViewModel and keeps it in step with the model. The window
 * hands the model delegates for picking a folder and copying text, and listens to its property
 * changes. Each time Page changes, it swaps the pane in Host for one built from the resource named
 * "Setup." plus the page. The _closing flag tells closes the code starts itself (the model's
 * CloseRequested, or the end of a silent run) apart from user closes; user closes are refused
 * while IsProgress holds and are otherwise reported to the model. In silent mode the window runs
 * install or uninstall as soon as it opens, raises SilentFinished and closes itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.Core;
using Pelritor.Setup.Controls;
using Pelritor.Setup.ViewModels;

namespace Pelritor.Setup.Views;

public partial class SetupWindow : Window
{
    private readonly SetupViewModel _model;
    /// <summary>
    /// Set just before every Close the code calls itself, so the Closing handler lets that close
    /// through even while progress is showing.
    /// </summary>
    private bool _closing;

    public event EventHandler? SilentFinished;

    /// <summary>For the XAML loader; a window without a model shows nothing.</summary>
    public SetupWindow() : this(null!, false)
    {
    }

    public SetupWindow(SetupViewModel model, bool silent)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;

        // The parameterless constructor lands here with a null model, so none of the wiring runs
        // and the window stays empty.
        if (model is null)
            return;

        model.Silent = silent;

        if (!SetupMotion.Enabled)
        {
            Classes.Add("reduced-motion");
        }
        else
        {
            // Panes cross-fade only when motion is enabled; with reduced motion only the
            // "reduced-motion" class is added, for styles to match.
            Host.PageTransition = new CrossFade(TimeSpan.FromMilliseconds(320));
        }

        model.PickFolder = PickFolderAsync;
        // Clipboard can be null; a completed task is then returned, so code that awaits the copy
        // does not fail.
        model.CopyText = text => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
        model.CloseRequested += (_, _) =>
        {
            _closing = true;
            Close();
        };

        model.PropertyChanged += OnModelChanged;

        // The title bar doubles as the grab strip; chrome buttons still win.
        TitleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        Closing += (_, e) =>
        {
            if (_closing)
                return;

            // A user close during progress is cancelled; otherwise the model is told through
            // WindowClosing and the close goes ahead.
            if (model.IsProgress)
                e.Cancel = true;
            else
                model.WindowClosing();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Escape acts as the cancel command, and marking it handled stops the key from
                // going further.
                model.CancelCommand.Execute(null);
                e.Handled = true;
            }
        };

        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();

        // Shows the first page now, because OnModelChanged only reacts to later changes of Page.
        ShowState();

        // Silent executes the work at once and quits with its status.
        Opened += async (_, _) =>
        {
            if (silent)
            {
                if (model.IsUninstall)
                    await model.UninstallAsync();
                else
                    await model.InstallAsync();

                // Raised after the install or uninstall has finished and before the window closes.
                SilentFinished?.Invoke(this, EventArgs.Empty);
                _closing = true;
                Close();
            }
            else
            {
                FocusPrimary();
            }
        };
    }

    public Control? State => Host.Content as Control;

    private void ApplyTheme()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        // Links use AccentBrush in the dark theme and AccentStrongBrush in the light one; if the
        // application has no such resource, the current Setup.LinkBrush stays.
        if (Avalonia.Application.Current?.FindResource(
                dark ? "AccentBrush" : "AccentStrongBrush") is { } link)
            Resources["Setup.LinkBrush"] = link;
        Backdrop.Intensity = dark ? 0.22 : 0.3;
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SetupViewModel.Page):
                ShowState();
                break;
            case nameof(SetupViewModel.OptionsOpen):
                // Opening the options moves focus to LanguageBox, and closing them returns focus
                // to the primary button.
                if (_model.OptionsOpen)
                    LanguageBox.Focus();
                else
                    FocusPrimary();
                break;
            case nameof(SetupViewModel.SelectedLanguage):
                // Only a SlideShow named Slides on the current pane is refreshed; pages without
                // one skip this.
                Find<SlideShow>("Slides")?.RefreshTexts();
                break;
        }
    }

    private void ShowState()
    {
        // The page value P looks up the key "Setup.P". If the resource is missing, or the template
        // builds no Control, the previous pane stays shown.
        if (this.FindResource("Setup." + _model.Page) is not IDataTemplate template)
            return;
        if (template.Build(_model) is not Control pane)
            return;

        pane.DataContext = _model;
        Host.Content = pane;
        ShowSlides();
        FocusPrimary();
    }

    private T? Find<T>(string name) where T : Control
    {
        var state = State;
        // Searches only the logical tree of the current pane and gives null when no pane is shown.
        return state?.GetLogicalDescendants().OfType<T>()
            .FirstOrDefault(c => c.Name == name);
    }

    /// <summary>Shows the slide deck; with motion enabled each new slide
    /// fades in.</summary>
    private void ShowSlides()
    {
        if (!_model.ShowShowcase || _model.Deck is not { } deck)
            return;
        if (Find<SlideShow>("Slides") is not { } slides)
            return;

        slides.PlayAnimations = false;

        if (SetupMotion.Enabled)
        {
            slides.Media.Transitions =
            [
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(450)
                }
            ];
            // Each slide change drops the opacity of Media to 0 and posts the return to 1 at
            // Render priority, so the DoubleTransition fades it in over 450 ms.
            slides.IndexChanged += (_, _) =>
            {
                slides.Media.Opacity = 0;
                Dispatcher.UIThread.Post(() => slides.Media.Opacity = 1,
                    DispatcherPriority.Render);
            };
        }

        // Passes a function rather than the code itself, so the slides read whatever language is
        // selected each time they ask.
        slides.Show(deck.Slides, _model.Text, () => _model.SelectedLanguage.Code);
    }

    private void FocusPrimary()
    {
        if (_model.OptionsOpen)
            return;
        // Posted at Loaded priority, so the search runs after the pane has been attached and
        // loaded and can find its button.
        Dispatcher.UIThread.Post(() =>
            Find<Button>("PrimaryButton")?.Focus(), DispatcherPriority.Loaded);
    }

    private void OnMinimize(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private async Task<string?> PickFolderAsync(string current)
    {
        IStorageFolder? start = null;
        try
        {
            var candidate = current;
            // Walks up to the nearest folder that exists. For example, if C:\Apps\Pelritor is
            // missing but C:\Apps exists, the picker starts at C:\Apps; past the root
            // GetDirectoryName gives null and no start folder is suggested.
            while (!string.IsNullOrEmpty(candidate) && !Directory.Exists(candidate))
                candidate = Path.GetDirectoryName(candidate);
            if (!string.IsNullOrEmpty(candidate))
                start = await StorageProvider.TryGetFolderFromPathAsync(candidate);
        }
        catch (Exception ex)
            when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            SuggestedStartLocation = start,
            Title = Title
        });

        // A cancelled picker gives null, and so does a chosen folder that has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
