using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Pelritor.App.Controls
{
    /// <summary>
    /// An animated image in the installer window: decodes a multi-frame picture with
    /// <see cref="AnimatedImageDecoder"/> and draws the current frame onto a <see cref="WriteableBitmap"/>
    /// the control paints.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Playing friendly.</b> The control only advances its frames while it is on screen. Out of sight —
    /// not visible, window minimized — it checks back every <see cref="PausedPoll"/> instead of drawing.
    /// </para>
    /// <para>
    /// <b>Native handles.</b> The decoder owns native codec handles, so the control gives them back as soon
    /// as it leaves the visual tree or its source changes.
    /// </para>
    /// </remarks>
    public sealed class AnimatedImage : Control
    {
        /// <summary>The image.</summary>
        public static readonly StyledProperty<Uri?> SourceProperty =
            AvaloniaProperty.Register<AnimatedImage, Uri?>(nameof(Source));

        /// <summary>How the image is fitted into the control.</summary>
        public static readonly StyledProperty<Stretch> StretchProperty =
            AvaloniaProperty.Register<AnimatedImage, Stretch>(nameof(Stretch), Stretch.Uniform);

        /// <summary>Whether the animation runs. Off, <see cref="PosterFrame"/> is shown.</summary>
        public static readonly StyledProperty<bool> AutoPlayProperty =
            AvaloniaProperty.Register<AnimatedImage, bool>(nameof(AutoPlay), defaultValue: true);

        /// <summary>The frame shown while the animation is off. Held back to the last frame.</summary>
        public static readonly StyledProperty<int> PosterFrameProperty =
            AvaloniaProperty.Register<AnimatedImage, int>(nameof(PosterFrame));

        /// <summary>
        /// How often a control that is out of sight looks for coming back into it. Coming back into view
        /// raises no event to restart on, so the condition is polled, and this interval says how long a
        /// restore takes to show.
        /// </summary>
        private static readonly TimeSpan PausedPoll = TimeSpan.FromMilliseconds(400);

        /// <summary>The decoder for <see cref="Source"/>, or <c>null</c> when nothing is loaded.</summary>
        private AnimatedImageDecoder? _decoder;

        /// <summary>The buffer the current frame is in, or <c>null</c> when nothing is loaded.</summary>
        private WriteableBitmap? _bitmap;

        /// <summary>Where the animation is. <c>null</c> when nothing is loaded.</summary>
        private FrameTimeline? _timeline;

        /// <summary>The clock that moves the animation, or <c>null</c> until it is.</summary>
        private DispatcherTimer? _timer;

        /// <summary>The clock's reading at the previous tick, for the time that has passed since.</summary>
        private TimeSpan _lastTick;

        /// <summary>Whether the control is in a visual tree, and so worth loading.</summary>
        private bool _attached;

        /// <summary>
        /// Which frame is in <see cref="_bitmap"/>, or -1 for none, so a frame already shown is not drawn
        /// again.
        /// </summary>
        private int _shown = -1;

        /// <summary>
        /// How the animation knows what time it is. The real thing is a stopwatch the animation starts with;
        /// a test replaces it with a reading it controls.
        /// </summary>
        internal Func<TimeSpan> Clock { get; set; }

        static AnimatedImage()
        {
            // Stretch changes both how much room the picture asks for and how it is drawn, so it
            // invalidates both measure and render.
            AffectsRender<AnimatedImage>(StretchProperty);
            AffectsMeasure<AnimatedImage>(StretchProperty);
        }

        /// <summary>Creates the animation and starts the clock that will read the time.</summary>
        public AnimatedImage()
        {
            // The stopwatch starts when the control is built. Only differences between readings
            // are used, so its starting point does not matter.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Clock = () => stopwatch.Elapsed;
            // Pinned left-to-right so that a right-to-left parent does not flip the picture.
            FlowDirection = FlowDirection.LeftToRight;
        }

        /// <summary>The image.</summary>
        public Uri? Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>How the image is fitted into the control.</summary>
        public Stretch Stretch
        {
            get => GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        /// <summary>Whether the animation runs.</summary>
        public bool AutoPlay
        {
            get => GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        /// <summary>
        /// The frame shown while the animation is off. Clamped to the picture, so a value too large is the
        /// last frame rather than none.
        /// </summary>
        public int PosterFrame
        {
            get => GetValue(PosterFrameProperty);
            set => SetValue(PosterFrameProperty, value);
        }

        /// <param name="e">The attachment.</param>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The flag is set before loading because later Source changes use it to decide whether
            // to load at once.
            _attached = true;
            Load();
        }

        /// <param name="e">The detachment.</param>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _attached = false;
            // Native codec handles go back on detach. Attaching again reopens Source through Load.
            Release();
        }

        /// <param name="change">What changed.</param>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == SourceProperty)
            {
                // Release must come first, because Load does nothing while a decoder is still
                // held.
                Release();
                if (_attached)
                {
                    Load();
                }

                // A new picture can have a different size, so layout is redone as well as the
                // drawing.
                InvalidateMeasure();
                InvalidateVisual();
            }
            else if (change.Property == AutoPlayProperty || change.Property == PosterFrameProperty)
            {
                // Either changes what is shown and whether the clock should run, so the animation is
                // rewound and the frame shown is settled before the clock is scheduled again: turning
                // AutoPlay off mid-animation must not leave a mid-flight frame standing.
                if (_timeline is { } tl)
                {
                    tl.Reset();
                    // A playing control restarts at frame 0. A stopped one shows the clamped
                    // poster frame.
                    ShowFrame(0, fresh: true);
                    if (!AutoPlay && Poster > 0)
                    {
                        ShowFrame(Poster);
                    }
                    // Rebaselines the clock so the time before the change is not charged to the
                    // first tick after it.
                    _lastTick = Clock();
                }

                Schedule();
            }
            else if (change.Property == IsVisibleProperty)
            {
                Schedule();
            }
        }

        /// <summary>
        /// Opens the picture and moves into whatever it should be doing.
        /// </summary>
        private void Load()
        {
            Uri? source = Source;
            // Opening only when nothing is held means an attach and a Source change arriving
            // together open the picture once.
            if (source is null || _decoder is not null)
            {
                return;
            }

            try
            {
                // The decoder keeps its own copy of the bytes, so the stream is closed right away.
                using Stream? stream = Open(source);
                // Open gives null for an unknown scheme or a missing asset, and that leaves the
                // control empty.
                _decoder = stream is not null ? AnimatedImageDecoder.Open(stream) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // A picture that cannot be opened leaves the control empty.
                _decoder = null;
            }

            if (_decoder is null)
            {
                return;
            }

            // The pixel buffer the control draws, in the layout the decoder writes: 32-bit BGRA with
            // premultiplied alpha.
            _bitmap = new WriteableBitmap(new PixelSize(_decoder.Width, _decoder.Height),
                new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
            // The timeline runs on the normalized durations, so a frame that gives no hold still
            // lasts 100 ms.
            _timeline = new FrameTimeline(_decoder.Durations, _decoder.RepetitionCount);

            // Frame 0 is always drawn from a cleared buffer first. A poster past 0 is then built
            // on top of it. If either draw fails, everything is released rather than left
            // half-loaded. A poster of 0 is not drawn twice.
            if (!ShowFrame(0, fresh: true) || (!AutoPlay && Poster > 0 && !ShowFrame(Poster)))
            {
                Release();
                return;
            }

            // Baseline for the first tick's elapsed time.
            _lastTick = Clock();
            Schedule();
        }

        /// <summary>
        /// Where the picture is. An embedded asset is an <c>avares</c> address, which the framework knows
        /// how to open; a file is the other place one can come from.
        /// </summary>
        /// <param name="source">The image.</param>
        private static Stream? Open(Uri source) => source.Scheme switch
        {
            // An asset can be missing, and Open throws for a missing one, so it is checked first.
            "avares" when AssetLoader.Exists(source) => AssetLoader.Open(source),
            "file" => File.OpenRead(source.LocalPath),
            _ => null,
        };

        /// <summary>Stops the clock and gives the codec's handle back.</summary>
        private void Release()
        {
            _timer?.Stop();
            _timer = null;
            _timeline = null;
            _decoder?.Dispose();
            _decoder = null;
            _bitmap?.Dispose();
            _bitmap = null;
            // -1 makes the next load draw its first frame even if it has the same index.
            _shown = -1;
        }

        /// <summary>The frame that is the picture when the animation is off — clamped to the last one.</summary>
        private int Poster => _decoder is { } dec ? Math.Clamp(PosterFrame, 0, dec.FrameCount - 1) : 0;

        /// <summary>
        /// Draws a frame into the buffer the control paints, and says whether it could.
        /// </summary>
        /// <param name="frame">The frame, counted from zero.</param>
        /// <param name="fresh">
        /// Throw out what the buffer holds before drawing, rather than building on it.
        /// </param>
        private bool ShowFrame(int frame, bool fresh = false)
        {
            if (_decoder is null || _bitmap is null)
            {
                return false;
            }

            // Skips a frame that is already drawn, unless fresh forces a rebuild.
            if (frame == _shown && !fresh)
            {
                return true;
            }

            bool drawn;
            using (ILockedFramebuffer locked = _bitmap.Lock())
            {
                // The decoder writes straight into the locked pixels. The lock is released before
                // the visual is invalidated.
                drawn = _decoder.Decode(frame, locked.Address, locked.RowBytes, fresh);
            }

            // After a failure nothing counts as shown, so the next request for any frame draws
            // again.
            _shown = drawn ? frame : -1;
            InvalidateVisual();
            return drawn;
        }

        /// <summary>Whether the clock should be moving the animation now.</summary>
        private bool ShouldPlay()
        {
            if (!AutoPlay || _decoder is not { IsAnimated: true } || _timeline is not { IsFinished: false } timeline)
            {
                return false;
            }

            return IsOnScreen();
        }

        /// <summary>
        /// Whether the control is where someone can see it — effectively visible, in a visible top-level
        /// that is not a minimized window.
        /// </summary>
        private bool IsOnScreen()
        {
            // A minimized window can still report itself visible, so minimizing is checked on its
            // own.
            return IsEffectivelyVisible
                && TopLevel.GetTopLevel(this) is { IsVisible: true } top
                && top is not Window { WindowState: WindowState.Minimized };
        }

        /// <summary>Decides what the animation should be doing next, and makes it so.</summary>
        /// <remarks>
        /// A timer that has nothing left to do is stopped, not left running.
        /// </remarks>
        private void Schedule()
        {
            // These are the same conditions ShouldPlay checks, apart from being on screen. When
            // the animation is off, still or finished, the timer is stopped rather than left
            // ticking.
            if (!AutoPlay || _decoder is not { IsAnimated: true } || _timeline is not { IsFinished: false } timeline)
            {
                _timer?.Stop();
                return;
            }

            // Out of sight the clock keeps polling slowly rather than stopping, since coming back into
            // view raises nothing to restart it on.
            TimeSpan poll = IsOnScreen() ? timeline.UntilNextFrame : PausedPoll;
            // An infinite wait from the timeline means no frame follows, so there is nothing to
            // wake for.
            if (poll == System.Threading.Timeout.InfiniteTimeSpan)
            {
                _timer?.Stop();
                return;
            }

            if (_timer is null)
            {
                // The timer and its handler are created once and reused. Scheduling again only
                // changes the interval, so handlers never pile up.
                _timer = new DispatcherTimer(DispatcherPriority.Render);
                _timer.Tick += (_, _) => Tick();
            }

            // Floor of 5 ms: a wait of 0 or 2 ms becomes 5 ms, so a very short hold cannot make
            // the timer spin.
            _timer.Interval = poll < TimeSpan.FromMilliseconds(5) ? TimeSpan.FromMilliseconds(5) : poll;
            _timer.Start();
        }

        /// <summary>What the clock does — time how much has passed, and perhaps move to the next frame.</summary>
        internal void Tick()
        {
            TimeSpan now = Clock();
            // Real elapsed time is used, not the interval, so a tick that fires late is charged
            // its full length.
            TimeSpan passed = now - _lastTick;
            // The baseline moves even while nothing plays, so time spent hidden is not counted
            // when play resumes.
            _lastTick = now;

            if (_timeline is { } tl && ShouldPlay() && tl.Advance(passed))
            {
                ShowFrame(tl.Frame);
            }

            // Rescheduled on every tick, because the next interval depends on the hold of the
            // frame now showing.
            Schedule();
        }

        /// <param name="availableSize">The space on offer.</param>
        protected override Size MeasureOverride(Size availableSize)
        {
            // With nothing loaded the control asks for no space.
            return _bitmap is { } bitmap ? Stretch.CalculateSize(availableSize, bitmap.Size) : default;
        }

        /// <param name="finalSize">The slot.</param>
        protected override Size ArrangeOverride(Size finalSize)
        {
            return _bitmap is { } bitmap ? Stretch.CalculateSize(finalSize, bitmap.Size) : finalSize;
        }

        /// <param name="context">The context.</param>
        public override void Render(DrawingContext context)
        {
            if (_bitmap is not { } bitmap || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            var bounds = new Rect(Bounds.Size);
            // Example: a 100×100 picture in a 200×100 control. Uniform gives scale 1, so it is
            // drawn 100×100 and centred. UniformToFill gives scale 2, so it is drawn 200×200.
            Vector scale = Stretch.CalculateScaling(Bounds.Size, bitmap.Size);
            var drawSize = bitmap.Size * scale;
            Rect destination = bounds.CenterRect(new Rect(drawSize));
            // Whatever overflows the control is cut away. In the UniformToFill example, 200×200
            // becomes 200×100.
            Rect clipped = destination.Intersect(bounds);

            // The cut is mapped back into picture pixels: 200×100 at scale 2 is the centred 100×50
            // of the picture, so nothing is squeezed.
            Rect sourceRect = new Rect(bitmap.Size)
                .CenterRect(new Rect(clipped.Size / scale));
            context.DrawImage(bitmap, sourceRect, clipped);
        }
    }
}
