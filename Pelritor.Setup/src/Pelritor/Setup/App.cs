using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;
using Pelritor.App.Services;
using Pelritor.Setup.ViewModels;
using Pelritor.Setup.Views;

namespace Pelritor.Setup;

/// <summary>
/// The installer application: it opens the setup window on the setup viewmodel.
/// </summary>
public sealed class App : Application
{
    /// <summary>The viewmodel the setup flow runs on.</summary>
    internal static SetupViewModel? Model { get; set; }

    /// <summary>The installer's own texts (language and the logo drawn in it).</summary>
    internal static SetupTexts? Texts { get; set; }

    /// <summary>Whether the setup window runs silently.</summary>
    internal static bool Silent { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Without texts the look is never applied, and the window uses the theme's defaults.
        if (Texts is { } texts)
        {
            ApplyLook(this, texts);
        }

        // With no model no window is opened.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && Model is { } model)
        {
            // Closing the setup window ends the process even if other windows remain open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new SetupWindow(model, Silent);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Aligns the installer to the running app — its look and its texts.</summary>
    internal static void ApplyLook(Application app, SetupTexts texts)
    {
        var res = app.Resources;

        // The installer looks like the file manager: purple accent, rounded corners.
        SoftPalette.ApplyAccent(res, Color.Parse("#7F77DD"));
        SoftPalette.ApplyCornerRadius(res, 16);
        // Font, flow direction and texts depend on the language, so they are grouped to be rerun
        // on each change; accent and corners stay fixed.
        void Apply()
        {
            res["AppFontFamily"] = FontFamily.Parse(SoftPalette.SystemFontFamilies(texts.Language));
            SoftPalette.ApplyFlowDirection(res, texts.Language);
            texts.Publish(res);
        }

        Apply();
        // The handler is never removed, so texts keeps the resource dictionary and closure alive
        // for the app's life; calling ApplyLook twice on the same texts would apply every change
        // twice.
        texts.LanguageChanged += (_, _) => Apply();
    }
}
