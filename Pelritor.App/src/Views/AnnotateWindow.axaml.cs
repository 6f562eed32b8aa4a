/*
 * The annotate window: the canvas draws the marks; a text mark asks for its words, which are typed
 * into an editor put over the picture where the mark goes (Enter places them, Escape drops them).
 * Closing the window any way disposes the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class AnnotateWindow : Window
{
    private AnnotationCanvas.TextRequest? _typing;

    public AnnotateWindow() => InitializeComponent();

    public AnnotateWindow(AnnotateViewModel vm) : this()
    {
        DataContext = vm;
        Motion.Track(this);
        UiZoom.Track(this);
        vm.CloseRequested += Close;
        Closed += (_, _) => vm.Dispose();
        Canvas.TextRequested += (_, request) => StartTyping(request);
        TextEditor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { EndTyping(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { EndTyping(false); e.Handled = true; }
        };
        TextEditor.LostFocus += (_, _) => EndTyping(true);
    }

    private void StartTyping(AnnotationCanvas.TextRequest request)
    {
        if (DataContext is not AnnotateViewModel vm) return;
        _typing = request;
        Canvas.TypingIndex = request.Index;
        Avalonia.Controls.Canvas.SetLeft(TextEditor, request.Screen.X);
        Avalonia.Controls.Canvas.SetTop(TextEditor, request.Screen.Y);
        TextEditor.FontSize = Math.Max(12, request.FontSize);
        TextEditor.Text = request.Index >= 0 ? vm.Marks.Marks[request.Index].Text : "";
        TextEditor.IsVisible = true;
        TextEditor.Focus();
    }

    private void EndTyping(bool keep)
    {
        if (_typing is not { } request || DataContext is not AnnotateViewModel vm) return;
        _typing = null;
        TextEditor.IsVisible = false;
        Canvas.TypingIndex = -1;
        if (!keep) return;
        var text = TextEditor.Text ?? "";
        if (request.Index >= 0) vm.EditText(request.Index, text);
        else vm.AddText(request.At, text);
    }
}
