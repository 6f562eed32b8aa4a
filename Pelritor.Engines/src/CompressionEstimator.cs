/*
 * Predicts the total output size of a file set under a preset's compression without converting
 * every file. ReadAsync walks the files once. It sorts each file into a compression kind, records
 * its size and reads sample data for up to a per-kind number of non-empty files: a centre tile for
 * images, probed stream info for video and audio. EstimateAsync applies a CompressionChoice to the
 * preset and measures or computes each sampled file's result. It then scales the unsampled bytes
 * of each kind by that kind's sampled ratio. Per-entry caches and the image tiles are shared
 * state, so estimates and Dispose are serialized through one gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Magick;
using Pelritor.Engines.Media;
using Pelritor.Engines.Pdf;
using ImageMagick;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.Engines;

/// <summary>
/// Predicts how large a set of files will be after the compression a preset asks for,
/// by compressing a sample of each kind and scaling the result to the rest.
/// </summary>
public sealed class CompressionEstimator : IDisposable
{
    /// <summary>Side of the centre crop an image is estimated from.</summary>
    internal const int TileSide = 640;

    private readonly Preset _preset;
    private readonly List<Entry> _entries;
    private readonly ILogger _logger;
    /// <summary>
    /// Held by both EstimateAsync and Dispose, so at most one estimate touches the entries' tiles
    /// and caches at a time, and tiles are never disposed while an estimate reads them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>How many files of a kind are actually compressed for the estimate.</summary>
    internal static int SampledFiles(CompressionKind kind) => kind switch
    {
        CompressionKind.Image => 12,
        CompressionKind.Pdf => 4,
        _ => 40,
    };

    private CompressionEstimator(Preset preset, List<Entry> entries, ILogger logger)
    {
        _preset = preset;
        _entries = entries;
        _logger = logger;
    }

    public int FileCount => _entries.Count;

    public long SourceBytes => _entries.Sum(e => e.Bytes);

    /// <summary>
    /// Sizes every file and reads the samples: a tile of each sampled image and the
    /// probed streams of each sampled video or audio file.
    /// </summary>
    public static Task<CompressionEstimator> ReadAsync(IReadOnlyList<string> files, Preset preset, ILogger? logger = null, CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            logger ??= NullLogger.Instance;
            var entries = new List<Entry>();
            var sampled = new Dictionary<CompressionKind, int>();
            string? ffprobe = null;
            var ffprobeLooked = false;
            foreach (var path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Files for which KindOf yields no kind are dropped entirely and count in neither
                // FileCount nor SourceBytes.
                if (AskedCompression.KindOf(preset, path) is not { } kind)
                    continue;

                // A missing file is kept with 0 bytes. The check below then keeps it from being
                // sampled.
                var entry = new Entry(path, kind, File.Exists(path) ? new FileInfo(path).Length : 0L);
                entries.Add(entry);
                // Example: with 15 non-empty images, the first 12 are sampled and the last 3 are
                // only sized.
                if (sampled.GetValueOrDefault(kind) >= SampledFiles(kind) || entry.Bytes == 0)
                    continue;

                // The slot is taken before reading, so a failed read still uses up one of the
                // kind's samples.
                sampled[kind] = sampled.GetValueOrDefault(kind) + 1;
                entry.Sampled = true;
                try
                {
                    switch (kind)
                    {
                        case CompressionKind.Image:
                            entry.Tile = ReadTile(path, preset.Image, out entry.PixelFactor);
                            break;
                        case CompressionKind.Video or CompressionKind.Audio:
                            // The ffprobe location is looked up at most once per call, even when
                            // it is not found.
                            if (!ffprobeLooked)
                            {
                                ffprobe = FfmpegConverter.Locate()?.Item2;
                                ffprobeLooked = true;
                            }
                            // Without ffprobe, Media stays null. VideoBytes and AudioBytes then
                            // return null, so the file is counted with the unsampled bytes.
                            if (ffprobe != null)
                                entry.Media = await MediaInfo.ProbeAsync(ffprobe, MediaInput.For(path, null, null, null), cancellationToken);
                            break;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    logger.LogInformation(ex, "Could not read {File} to estimate its compressed size", Path.GetFileName(path));
                    // A failed read leaves the file's bytes to be scaled by the kind's ratio
                    // instead of measured.
                    entry.Sampled = false;
                }
            }
            return new CompressionEstimator(preset, entries, logger);
        }, cancellationToken);

    /// <summary>Estimated total output size for a compression choice, or null when it cannot be told.</summary>
    public async Task<long?> EstimateAsync(CompressionChoice choice, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The gate stays held until the background estimate ends, including when it throws or
            // is cancelled.
            return await Task.Run(() => Estimate(choice, cancellationToken), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private long? Estimate(CompressionChoice choice, CancellationToken cancellationToken)
    {
        var preset = AskedCompression.Apply(_preset, choice);
        long total = 0;
        var any = false;
        foreach (var group in _entries.GroupBy(e => e.Kind))
        {
            long sampledSource = 0;
            long sampledResult = 0;
            long unsampled = 0;
            foreach (var entry in group)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A sampled file whose estimate comes back null is treated like an unsampled one.
                if (entry.Sampled && EstimateOne(entry, preset, cancellationToken) is { } bytes)
                {
                    sampledSource += entry.Bytes;
                    sampledResult += bytes;
                    continue;
                }
                unsampled += entry.Bytes;
            }
            // If any kind has no successful sample, the whole estimate is null rather than a
            // partial total.
            if (sampledSource == 0)
                return null;
            any = true;
            // Example: samples of 40 MB that compress to 10 MB give a ratio of 0.25, so 20 MB of
            // unsampled files add 5 MB, for 15 MB in all.
            total += sampledResult + (long)Math.Round(unsampled * ((double)sampledResult / sampledSource));
        }
        // any is false only when there are no entries at all.
        return any ? total : null;
    }

    private long? EstimateOne(Entry entry, Preset preset, CancellationToken cancellationToken)
    {
        try
        {
            // Every kind other than Image, Video and Audio is estimated as a PDF.
            return entry.Kind switch
            {
                CompressionKind.Image => ImageBytes(entry, preset),
                CompressionKind.Video => VideoBytes(entry, preset),
                CompressionKind.Audio => AudioBytes(entry, preset),
                _ => PdfBytes(entry, preset.Pdf.Compression, cancellationToken),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            _logger.LogInformation(ex, "Could not estimate the compressed size of {File}", Path.GetFileName(entry.Path));
            return null;
        }
    }

    /// <summary>
    /// Reads the first frame and crops it to its centre <see cref="TileSide"/> square;
    /// <paramref name="pixelFactor"/> scales the tile's pixels to the resized output's.
    /// </summary>
    internal static MagickImage ReadTile(string path, ImageOptions options, out double pixelFactor)
    {
        // Only the first frame is decoded, so a multi-frame file is estimated from that frame
        // alone.
        var image = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
        try
        {
            double width = image.Width;
            double height = image.Height;
            var scale = ImageEncoder.ResizeScale(width, height, options);
            var quality = image.Quality;
            var format = image.Format;
            // An image no larger than the tile in either direction is kept whole. Otherwise the
            // crop is centred, and each side is capped at TileSide.
            if (width > TileSide || height > TileSide)
            {
                var tileWidth = (uint)Math.Min(width, TileSide);
                var tileHeight = (uint)Math.Min(height, TileSide);
                image.Crop(new MagickGeometry((int)((width - tileWidth) / 2), (int)((height - tileHeight) / 2), tileWidth, tileHeight));
                image.ResetPage();
                // Quality and format are restored to the values read from the source, because
                // ImageBytes copies them onto its encoded clone.
                image.Quality = quality;
                image.Format = format;
            }
            // Output pixels divided by tile pixels. Example: 4000×3000 at scale 0.5 cropped to
            // 640×640 gives 12,000,000 × 0.25 / 409,600 ≈ 7.32. An uncropped image gets scale².
            pixelFactor = width * height * scale * scale / ((double)image.Width * image.Height);
            return image;
        }
        catch
        {
            // The caller never receives the image on failure, so it is freed here.
            image.Dispose();
            throw;
        }
    }

    private long? ImageBytes(Entry entry, Preset preset)
    {
        var tile = entry.Tile;
        if (tile is null)
            return null;

        // A target of "*" keeps the source's own format, detected from the path, or an empty id
        // when detection fails.
        var target = preset.TargetFormat != "*" ? preset.TargetFormat : FormatRegistry.Detect(entry.Path)?.Id ?? "";
        var quality = preset.Image.Quality;
        // The cache is keyed by quality alone, so a later estimate at the same quality reuses the
        // byte count without re-encoding.
        if (!entry.ImageCache.TryGetValue(quality, out var bytes))
        {
            var options = preset.Image.Clone();
            // Resizing is switched off here because PixelFactor already scales the tile's bytes to
            // the resized size.
            options.Resize = ResizeMode.None;
            options.CustomSize = null;
            options.MinShortEdge = null;
            // The tile is encoded from a clone, so it stays unchanged for later estimates.
            using var encoded = (MagickImage)tile.Clone();
            encoded.Quality = tile.Quality;
            encoded.Format = tile.Format;
            ImageEncoder.ApplyOptions(encoded, options, target);
            long written = encoded.ToByteArray(ImageEncoder.OutputFormat(target, options, entry.Path).Item1).Length;
            var encodedPixels = (double)encoded.Width * encoded.Height;
            // Bytes per encoded pixel times tile pixels times PixelFactor. Example: 50,000 bytes
            // for a 640×640 tile with factor 7.32 gives about 366,000.
            bytes = (long)Math.Round(written * entry.PixelFactor * ((double)tile.Width * tile.Height) / encodedPixels);
            entry.ImageCache[quality] = bytes;
        }
        // A MaxSizeMb of zero or less passes a limit of 0.
        var limit = preset.Image.MaxSizeMb > 0 ? SizeLimit.Bytes(preset.Image.MaxSizeMb) : 0L;
        return AskedCompression.Result(entry.Bytes, bytes, limit, preset.Output.OnlyIfSmaller);
    }

    private static long? VideoBytes(Entry entry, Preset preset)
    {
        var media = preset.Media;
        var target = preset.TargetFormat;
        // Needs a video stream, a positive duration (the negated test also rejects NaN) and a
        // known video target.
        if (entry.Media is not { Video: { } video, Duration: { } duration } info
            || !(duration.TotalSeconds > 0)
            || !MediaEncoding.VideoTargets.TryGetValue(target, out var spec))
            return null;

        long bytes;
        // When the stream can be copied, the output is taken to be the source size.
        if (MediaEncoding.CanCopyVideo(target, video, media))
        {
            bytes = entry.Bytes;
        }
        else
        {
            var codec = MediaCodecs.Effective(target, media.VideoCodec);
            // Any codec other than the two HEVC variants is priced with the h264 bitrate.
            var encoder = codec is VideoCodec.Hevc or VideoCodec.HevcHardware ? "hevc" : "h264";
            // Bitrates are summed over every audio track. A track with no bitrate adds 0.
            var audioKbps = media.RemoveAudio
                ? 0
                : info.AudioTracks.Sum(track => MediaEncoding.AudioKbps(MediaEncoding.AudioEncoder(target, spec.AudioCodec, media), media, track.Channels).GetValueOrDefault());
            bytes = AskedCompression.MediaBytes(duration.TotalSeconds, HardwareVideo.BitrateKbps(encoder, media.Quality, video, media.MaxHeight) + audioKbps);
        }
        return AskedCompression.Result(entry.Bytes, bytes, SizeLimit.ForVideo(media, entry.Bytes), preset.Output.OnlyIfSmaller);
    }

    private static long? AudioBytes(Entry entry, Preset preset)
    {
        var media = preset.Media;
        if (entry.Media is not { Audio: { } audio, Duration: { } duration }
            || !(duration.TotalSeconds > 0)
            || !MediaEncoding.AudioTargets.TryGetValue(preset.TargetFormat, out var spec)
            || MediaEncoding.AudioKbps(MediaEncoding.AudioEncoder(preset.TargetFormat, spec.AudioCodec, media), media, audio.Channels) is not { } kbps)
            return null;

        // Audio passes no size limit to Result.
        return AskedCompression.Result(entry.Bytes, AskedCompression.MediaBytes(duration.TotalSeconds, kbps), 0L, preset.Output.OnlyIfSmaller);
    }

    private static long? PdfBytes(Entry entry, PdfCompression level, CancellationToken cancellationToken)
    {
        // With no compression, the source size is returned directly, without going through Result.
        if (level == PdfCompression.None)
            return entry.Bytes;

        if (!entry.PdfCache.TryGetValue(level, out var bytes))
        {
            // The whole document is opened, compressed and saved for real, then cached per level,
            // so each level is paid for once per file.
            using var document = PdfSharpConverter.OpenForChanges(entry.Path, cancellationToken);
            PdfCompressor.Compress(document, level, true, cancellationToken);
            // Only the size is needed, so the save goes to a stream that keeps no bytes.
            using var counter = new CountingStream();
            document.Save(counter, false);
            bytes = counter.Length;
            entry.PdfCache[level] = bytes;
        }
        // PDFs always pass true for OnlyIfSmaller, unlike images and media, which use the preset's
        // setting.
        return AskedCompression.Result(entry.Bytes, bytes, 0L, true);
    }

    public void Dispose()
    {
        // Blocks until a running estimate finishes before freeing the tiles.
        _gate.Wait();
        try
        {
            foreach (var entry in _entries)
            {
                entry.Tile?.Dispose();
                entry.Tile = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One file found by ReadAsync. Sampled, Tile, PixelFactor and Media are filled in while
    /// reading, and the caches are filled during estimates.
    /// </summary>
    private sealed class Entry
    {
        public bool Sampled;
        public MagickImage? Tile;
        /// <summary>
        /// A factor of 1 leaves encoded bytes unscaled until ReadTile sets it.
        /// </summary>
        public double PixelFactor;
        public MediaInfo? Media;

        public Entry(string path, CompressionKind kind, long bytes)
        {
            Path = path;
            Kind = kind;
            Bytes = bytes;
            PixelFactor = 1d;
            ImageCache = new Dictionary<int, long>();
            PdfCache = new Dictionary<PdfCompression, long>();
        }

        public string Path { get; }
        public CompressionKind Kind { get; }
        public long Bytes { get; }
        public Dictionary<int, long> ImageCache { get; }
        public Dictionary<PdfCompression, long> PdfCache { get; }
    }

    /// <summary>A write-only stream that only counts the bytes written to it.</summary>
    private sealed class CountingStream : Stream
    {
        /// <summary>
        /// The furthest position ever written, so rewriting earlier bytes does not grow it.
        /// </summary>
        private long _length;

        public override bool CanRead => false;
        /// <summary>
        /// Seeking is reported as supported, but Seek only moves Position and touches no data.
        /// </summary>
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get; set; }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// SeekOrigin.End is taken relative to the furthest write.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            var position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => Position + offset,
                _ => _length + offset,
            };
            return Position = position;
        }

        public override void SetLength(long value) => _length = value;

        /// <summary>
        /// The buffer is never read. Example: writing 100 bytes, seeking to 10 and writing 20
        /// leaves Length at 100.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Position += count;
            _length = Math.Max(_length, Position);
        }
    }
}
