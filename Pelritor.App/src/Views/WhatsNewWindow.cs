using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Localization;

namespace Pelritor.App.Views;

/// <summary>
/// Parle de ce qui est nouveau apres une mise a jour, avec des slides animees.
/// </summary>
public partial class WhatsNewWindow : Window
{
    /// <summary>
    /// Both fields stay null when the parameterless constructor is used alone, so ShowTexts and
    /// UpdateButtons return early in that case.
    /// </summary>
    private readonly ILocalizer _loc;
    private readonly SlideDeck _deck;

    /// <summary>Charge par AvaloniaXamlLoader ; utilise aussi par l'apercu UI.</summary>
    public WhatsNewWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so Slides, Header and the buttons exist
    /// before they are wired up here.
    /// </summary>
    public WhatsNewWindow(SlideDeck deck, ILocalizer loc) : this()
    {
        _deck = deck;
        _loc = loc;

        Motion.Track(this);
        UiZoom.Track(this);
        Slides.PlayAnimations = Motion.Enabled;
        Slides.IndexChanged += (_, _) => UpdateButtons();
        // Texts are passed as lookups rather than strings, so RefreshTexts can pull them again in
        // the current language.
        Slides.Show(deck.Slides, key => loc[key], () => loc.Language);

        // Runs after Show so the slide texts and button states exist when the title and buttons
        // are filled in.
        ShowTexts();
        Motion.Changed += OnMotionChanged;
        loc.LanguageChanged += OnLanguageChanged;
        // Unsubscribing on Closed stops the motion and language handlers from touching this window
        // once it is gone.
        Closed += (_, _) =>
        {
            Motion.Changed -= OnMotionChanged;
            loc.LanguageChanged -= OnLanguageChanged;
        };

        Header.PointerPressed += OnHeaderPressed;
        Opened += (_, _) => PrimaryButton.Focus();
    }

    internal SlideShow SlideShow => Slides;

    private void ShowTexts()
    {
        if (_loc is null || _deck is null) return;
        Title = HeaderText.Text = _loc.Format("whats_new.title", _deck.DisplayVersion);
        Slides.RefreshTexts();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (_loc is null) return;
        PreviousButton.Opacity = Slides.IsFirst ? 0 : 1; // espace garde pour ne pas bouger le bouton
        PreviousButton.IsEnabled = !Slides.IsFirst;
        PrimaryButton.Content = Slides.IsLast ? _loc["whats_new.done"] : _loc["whats_new.next"];
    }

    private void OnMotionChanged(object? sender, EventArgs e)
        => Slides.PlayAnimations = Motion.Enabled;

    private void OnLanguageChanged(object? sender, EventArgs e) => ShowTexts();

    private void OnPrevious(object? sender, RoutedEventArgs e) => Slides.Previous();

    private void OnPrimary(object? sender, RoutedEventArgs e)
    {
        if (!Slides.Next()) Close(); // derniere slide : Terminer
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by the base class are left alone.
        if (e.Handled) return;
        var rtl = FlowDirection == FlowDirection.RightToLeft;
        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
                // Comparing the key with the flow direction swaps the arrows: Right in
                // left-to-right gives true != false, so Next; Right in right-to-left gives true !=
                // true, so Previous; Left in right-to-left gives Next.
                if (e.Key == Key.Right != rtl)
                    Slides.Next();
                else
                    Slides.Previous();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Only a left-button press starts a window drag.
    /// </summary>
    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Pas sur un bouton : sur GTK le drag demarre depuis le bouton lacherait le clic de fermeture.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && e.Source is not Avalonia.Controls.Button)
            BeginMoveDrag(e);
    }

}
