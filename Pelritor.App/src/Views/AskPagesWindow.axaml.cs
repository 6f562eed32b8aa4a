using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.ViewModels;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Engines.Pdf;

namespace Pelritor.App.Views;

public partial class AskPagesWindow : Window
{
    public AskPagesWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, false);
        // Typing the range is how you'd use this dialog, so focus it as it opens.
        Opened += (_, _) => { RangeBox.Focus(); RangeBox.SelectAll(); };
    }

    public PageChoice? Result { get; private set; }

    /// <summary>Asks the pages of each PDF among <paramref name="files"/> one after another; each PDF runs with its
    /// answer, the other files with the preset. Null when the user cancelled.</summary>
    public static async Task<IReadOnlyList<(IReadOnlyList<string> Files, Preset Preset)>?> AskAsync(Preset preset, IReadOnlyList<string> files)
    {
        var pdfs = files.Where(AskedPages.IsPdf).ToList();
        var runs = new List<(IReadOnlyList<string>, Preset)>();
        for (var i = 0; i < pdfs.Count; i++)
        {
            int? pages;
            try { pages = PdfPageTools.PageCount(pdfs[i]); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { pages = null; }
            var window = new AskPagesWindow { DataContext = new AskPagesViewModel(pdfs[i], pages, preset, AppHost.Get<ILocalizer>(), i, pdfs.Count) };
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
            if (window.Result is not { } choice) return null;
            runs.Add(([pdfs[i]], AskedPages.Apply(preset, choice.Range, choice.SplitPages, choice.SplitEvery, choice.SplitParts)));
        }
        var others = files.Except(pdfs).ToList();
        if (others.Count > 0) runs.Add((others, preset));
        return runs;
    }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AskPagesViewModel vm) return;
        var c = vm.Result();
        if (c is null) return; // invalid range — the status line says why
        Result = c;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
