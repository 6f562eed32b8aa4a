using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Pelritor.App.Controls;

/// <summary>
/// Shows the slides of a deck one at a time: the slide's animation, its headline and its lead,
/// with a dot per slide. The what's-new window moves through it with its buttons; the setup
/// lets it move on by itself every <see cref="AutoAdvance"/>.
/// </summary>
public sealed class SlideShow : UserControl
{
    public static readonly StyledProperty<double> MediaWidthProperty =
        AvaloniaProperty.Register<SlideShow, double>(nameof(MediaWidth), 496);

    public static readonly StyledProperty<double> MediaHeightProperty =
        AvaloniaProperty.Register<SlideShow, double>(nameof(MediaHeight), 279);

    private readonly TextBlock _title = new() { FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Opacity = 0.8 };
    private readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
    private IReadOnlyList<Slide> _slides = [];
    private Func<string, string> _texts = key => key;
    private Func<string> _language = () => "en";
    private DispatcherTimer? _timer;
    private bool _playAnimations = true;

    public SlideShow()
    {
        Media.Bind(WidthProperty, this.GetObservable(MediaWidthProperty));
        Media.Bind(HeightProperty, this.GetObservable(MediaHeightProperty));
        Content = new StackPanel
        {
            Spacing = 10,
            Children = { new Border { ClipToBounds = true, CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Center, Child = Media }, _title, _text, _dots },
        };
        DetachedFromVisualTree += (_, _) => _timer?.Stop();
    }

    /// <summary>The animation of the current slide.</summary>
    public AnimatedImage Media { get; } = new();

    public double MediaWidth
    {
        get => GetValue(MediaWidthProperty);
        set => SetValue(MediaWidthProperty, value);
    }

    public double MediaHeight
    {
        get => GetValue(MediaHeightProperty);
        set => SetValue(MediaHeightProperty, value);
    }

    /// <summary>When set, the next slide comes after this long, and the first after the last.</summary>
    public TimeSpan? AutoAdvance { get; set; }

    /// <summary>Whether the animations play; off, each slide shows its poster frame.</summary>
    public bool PlayAnimations
    {
        get => _playAnimations;
        set
        {
            _playAnimations = value;
            Media.AutoPlay = value;
        }
    }

    public int Index { get; private set; }

    public bool IsFirst => Index == 0;

    public bool IsLast => Index >= _slides.Count - 1;

    /// <summary>Raised whenever another slide is shown.</summary>
    public event EventHandler? IndexChanged;

    /// <summary>
    /// Shows <paramref name="slides"/> from the first, reading texts through
    /// <paramref name="texts"/> and the language for the media through <paramref name="language"/>.
    /// </summary>
    public void Show(IReadOnlyList<Slide> slides, Func<string, string> texts, Func<string> language)
    {
        _slides = slides;
        _texts = texts;
        _language = language;
        _dots.Children.Clear();
        foreach (var _ in slides)
            _dots.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Brushes.Gray });
        _dots.IsVisible = slides.Count > 1;
        if (AutoAdvance is { } every && slides.Count > 1)
        {
            _timer?.Stop();
            _timer = new DispatcherTimer { Interval = every };
            _timer.Tick += (_, _) => GoTo(IsLast ? 0 : Index + 1);
            _timer.Start();
        }
        GoTo(0);
    }

    /// <summary>Reads the texts again, after the language changed.</summary>
    public void RefreshTexts()
    {
        if (Index >= _slides.Count)
            return;
        var slide = _slides[Index];
        _title.Text = _texts(slide.TitleKey);
        _text.Text = _texts(slide.TextKey);
        var media = slide.MediaFor(_language());
        if (Media.Source != media.Source)
            Media.Source = media.Source;
        Media.PosterFrame = media.PosterFrame;
    }

    /// <summary>Moves on; false at the last slide.</summary>
    public bool Next()
    {
        if (IsLast)
            return false;
        GoTo(Index + 1);
        return true;
    }

    /// <summary>Goes back; false at the first slide.</summary>
    public bool Previous()
    {
        if (IsFirst)
            return false;
        GoTo(Index - 1);
        return true;
    }

    private void GoTo(int index)
    {
        if (_slides.Count == 0)
            return;
        Index = Math.Clamp(index, 0, _slides.Count - 1);
        for (var i = 0; i < _dots.Children.Count; i++)
            _dots.Children[i].Opacity = i == Index ? 1 : 0.35;
        RefreshTexts();
        IndexChanged?.Invoke(this, EventArgs.Empty);
    }
}
