using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Pelritor.App.Controls
{
    /// <summary>
    /// Decodes a multi-frame picture, such as an animated WebP or GIF, into frames the window can paint.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>What the codec carries with it.</b> The codec is a native handle the collector never sees:
    /// dispose the decoder (or its <see cref="AnimatedImage"/>) when the thing it draws into goes.
    /// </para>
    /// </remarks>
    public sealed class AnimatedImageDecoder : IDisposable
    {
        /// <summary>The largest picture accepted, in pixels.</summary>
        private const long MaxPicture = 16777216;

        /// <summary>The picture's bytes — the codec draws from this for as long as it exists.</summary>
        private SKData? _data;

        /// <summary>The codec. <c>null</c> once disposed.</summary>
        private SKCodec? _codec;

        /// <summary>What each frame needs from before it, by frame. Empty for a still.</summary>
        private readonly SKCodecFrameInfo[] _frames;

        /// <summary>
        /// How long each frame holds, in milliseconds, after <see cref="NormalizeDuration"/>. A still has a
        /// single entry of zero.
        /// </summary>
        private readonly int[] _durations;

        /// <summary>
        /// Which frame is in the drawing buffer, or -1 for none. A frame is only drawn on top of what is
        /// already there when the frame it builds on is in the buffer.
        /// </summary>
        private int _inBuffer = -1;

        private AnimatedImageDecoder(SKData data, SKCodec codec)
        {
            // The codec reads from these bytes, so they stay alive until Dispose.
            _data = data;
            _codec = codec;
            Width = codec.Info.Width;
            Height = codec.Info.Height;
            // A picture of one frame is treated as a still, with no frame table at all.
            _frames = codec.FrameCount > 1 ? codec.FrameInfo : Array.Empty<SKCodecFrameInfo>();
            _durations = _frames.Length == 0
                ? new[] { 0 }
                : _frames.Select(f => NormalizeDuration(f.Duration)).ToArray();
            // One frame has nothing to repeat, so whatever the codec reports is ignored.
            RepetitionCount = _frames.Length > 1 ? codec.RepetitionCount : 0;
        }

        /// <summary>Opens a picture's bytes, or <c>null</c> when they are not one or it is too large.</summary>
        public static AnimatedImageDecoder? Open(Stream stream)
        {
            // The stream's bytes are copied in here, so the caller can close it straight away.
            SKData? data = SKData.Create(stream);
            if (data is null)
            {
                return null;
            }

            SKCodec? codec = SKCodec.Create(data);
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0
                || (long)codec.Info.Width * codec.Info.Height > MaxPicture)
            {
                // On rejection nothing has passed to a decoder yet, so both the codec and the
                // bytes are freed here.
                codec?.Dispose();
                data.Dispose();
                return null;
            }

            return new AnimatedImageDecoder(data, codec);
        }

        /// <summary>The picture's width, in pixels.</summary>
        public int Width { get; }

        /// <summary>The picture's height, in pixels.</summary>
        public int Height { get; }

        /// <summary>How many frames the animation holds — at least one.</summary>
        public int FrameCount => _durations.Length;

        /// <summary>Whether the picture moves — more than one frame.</summary>
        public bool IsAnimated => FrameCount > 1;

        /// <summary>
        /// How often the animation repeats, as the codec reports it; zero for a still.
        /// </summary>
        public int RepetitionCount { get; }

        /// <summary>How long each frame holds, in milliseconds.</summary>
        public IReadOnlyList<int> Durations => _durations;

        /// <summary>What a frame is to be drawn into: the picture, 32-bit BGRA, premultiplied.</summary>
        public SKImageInfo Info => new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);

        /// <summary>
        /// How long a frame should hold, made of what the format says. Ten milliseconds or less is taken
        /// to mean the frame does not say, and shows for 100 ms; anything else holds at least 20 ms.
        /// </summary>
        /// <param name="milliseconds">What the frame says.</param>
        public static int NormalizeDuration(int milliseconds) => milliseconds > 10 ? Math.Max(20, milliseconds) : 100;

        /// <summary>
        /// Decodes one frame into a drawing buffer the picture exactly fits.
        /// </summary>
        /// <param name="frame">The frame, counted from zero.</param>
        /// <param name="pixels">The buffer's first pixel.</param>
        /// <param name="rowBytes">What one row of the buffer is, in bytes. At least four per pixel.</param>
        /// <param name="freshBuffer">
        /// Forget what the buffer holds before drawing on it, so the frame is built up from scratch.
        /// </param>
        /// <returns>
        /// Whether the frame was decoded. On failure the buffer may hold part of it.
        /// </returns>
        public bool Decode(int frame, nint pixels, int rowBytes, bool freshBuffer = false)
        {
            ObjectDisposedException.ThrowIf(_codec is null, this);
            ArgumentOutOfRangeException.ThrowIfNegative(frame);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, FrameCount);
            // The width check assumes four bytes per pixel, which is the BGRA layout of Info.
            if (pixels == nint.Zero || rowBytes < Width * 4)
            {
                throw new ArgumentException("The buffer is too small for the picture.", nameof(rowBytes));
            }

            if (freshBuffer)
            {
                // A fresh buffer holds nothing known, so no frame can be built on what it holds.
                _inBuffer = -1;
            }

            if (frame == _inBuffer)
            {
                return true;
            }

            if (_frames.Length == 0)
            {
                // A still is drawn whole onto a cleared buffer.
                return Draw(0, -1, pixels, rowBytes);
            }

            // Walk back through the frames each one requires until one needs nothing or is already in the
            // buffer, then draw forward from there.
            var back = new Stack<int>();
            int next = frame;
            while (true)
            {
                back.Push(next);
                int required = _frames[next].RequiredFrame;
                // Example: frame 5 needs 4, which needs 2, which needs nothing. With 4 already in
                // the buffer only 5 is drawn. With an empty buffer, 2, 4 and 5 are drawn in that
                // order.
                if (required < 0 || required == _inBuffer)
                {
                    break;
                }

                next = required;
            }

            while (back.TryPop(out int drawn))
            {
                // Each frame is drawn on top of the frame it requires. The first failure stops the
                // walk, because later frames would build on a bad buffer.
                if (!Draw(drawn, _frames[drawn].RequiredFrame, pixels, rowBytes))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws one frame on top of the frame it builds on, and says whether it succeeded.
        /// </summary>
        /// <param name="frame">The frame, counted from zero.</param>
        /// <param name="prior">The frame the drawing builds on, or -1.</param>
        /// <param name="pixels">The buffer's first pixel.</param>
        /// <param name="rowBytes">What one row of the buffer is, in bytes.</param>
        private bool Draw(int frame, int prior, nint pixels, int rowBytes)
        {
            // With no frame to build on, the drawing starts from a transparent buffer.
            if (prior < 0)
            {
                using SKPixmap cleared = new SKPixmap(Info, pixels, rowBytes);
                // Cleared first, because the codec only paints what the frame covers.
                cleared.Erase(SKColors.Transparent);
            }

            // Frame options apply only with a frame table. A still uses the defaults.
            SKCodecOptions options = _frames.Length != 0 ? new SKCodecOptions(frame, prior) : default;
            SKCodecResult result = _codec!.GetPixels(Info, pixels, rowBytes, options);

            // A full decode, or one that stopped short on incomplete input, counts as drawn. Anything else
            // leaves the buffer's contents unknown.
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                // Marking the buffer unknown stops a later frame from building on this one.
                _inBuffer = -1;
                return false;
            }

            _inBuffer = frame;
            return true;
        }

        /// <summary>Gives the native codec and its bytes back.</summary>
        public void Dispose()
        {
            _codec?.Dispose();
            _codec = null;
            _data?.Dispose();
            _data = null;
            // A reused buffer after dispose is not taken to hold a frame.
            _inBuffer = -1;
        }
    }
}
