/*
 * Turns audio or video files into SRT subtitles or plain-text transcripts by running two external
 * tools. FFmpeg first re-encodes the input to a 16 kHz mono WAV in the step's work directory. The
 * whisper CLI then transcribes that WAV into an SRT file named from a random prefix. For text
 * output, that SRT is parsed and rewritten as a transcript. The tool and model are searched for
 * again on every status check and every conversion, and progress is reported in bands: 2% before
 * extraction, 10% after it, 10–98% from whisper's own output, and 100% at the end.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Subtitles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.Engines.Media;

public sealed partial class WhisperConverter : IConverter
{
    /// <summary>
    /// A run that shows no activity for this long is treated as stalled.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(5);

    private readonly ILogger _logger;

    /// <summary>
    /// Built once per instance from the format registry when the converter is constructed.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } = BuildEdges();

    /// <summary>
    /// A null logger is replaced by the no-op instance, so _logger is never null.
    /// </summary>
    public WhisperConverter(ILogger<WhisperConverter>? logger = null) =>
        _logger = logger ?? NullLogger<WhisperConverter>.Instance;

    public string Id => "whisper";
    public string DisplayName => "Whisper";
    public int MaxParallelism => 1;

    /// <summary>
    /// Each audio and each video format id gets one edge to "srt" and one to "txt", all with weight
    /// 10 and Caption set. For example, 3 audio and 2 video formats yield 5 SRT edges plus 5 TXT
    /// edges, 10 in all.
    /// </summary>
    private static IReadOnlyList<ConversionEdge> BuildEdges()
    {
        var audioFormats = FormatRegistry.Known
            .Where(f => f.Category == FormatCategory.Audio)
            .Select(f => f.Id)
            .ToList();
        var videoFormats = FormatRegistry.Known
            .Where(f => f.Category == FormatCategory.Video)
            .Select(f => f.Id)
            .ToList();

        var edges = new List<ConversionEdge>();

        // "Generate subtitles" — audio/video → SRT subtitles.
        edges.AddRange(audioFormats.Select(v => new ConversionEdge(v, "srt", 10) { Caption = true }));
        edges.AddRange(videoFormats.Select(a => new ConversionEdge(a, "srt", 10) { Caption = true }));

        // "Generate transcript" — audio/video → TXT transcription.
        edges.AddRange(audioFormats.Concat(videoFormats).Select(m => new ConversionEdge(m, "txt", 10) { Caption = true }));

        return edges;
    }

    /// <summary>
    /// The platform check comes first, so no disk search happens off Windows. The display name uses
    /// the model file name without its extension, so "ggml-base.bin" shows as "Whisper
    /// (ggml-base)".
    /// </summary>
    public EngineStatus GetStatus()
    {
        if (!OperatingSystem.IsWindows())
        {
            return EngineStatus.Unavailable("engine.reason.unsupported_platform");
        }

        var (cliPath, modelPath) = LocateTools();
        if (cliPath is null || modelPath is null)
        {
            return EngineStatus.Unavailable("engine.reason.not_installed");
        }

        var modelName = Path.GetFileNameWithoutExtension(modelPath);
        return EngineStatus.Available(cliPath, $"Whisper ({modelName})");
    }

    public static (string? CliPath, string? ModelPath) LocateTools()
    {
        var cliPath = LocateCli();
        // The CLI path is passed on so that a model sitting next to whichever executable was found
        // can also be picked up.
        var modelPath = LocateModel(cliPath);
        return (cliPath, modelPath);
    }

    /// <summary>
    /// Candidates are tried in order: own copy, then bundled, then system. The first path that
    /// exists on disk wins, and each helper may yield null.
    /// </summary>
    internal static string? LocateCli()
    {
        var own = EngineEnvironment.OwnProgram("whisper", "whisper-cli.exe");
        if (own is not null && File.Exists(own))
        {
            return own;
        }

        var bundled = EngineEnvironment.BundledProgram("whisper", "whisper-cli.exe");
        if (bundled is not null && File.Exists(bundled))
        {
            return bundled;
        }

        var system = EngineEnvironment.SystemProgram("whisper", "whisper-cli.exe");
        if (system is not null && File.Exists(system))
        {
            return system;
        }

        return null;
    }

    /// <summary>
    /// Folders are gathered in this order: bundled whisper-model, bundled whisper, own copy, CLI
    /// directory. Missing ones are skipped, and Distinct drops exact duplicate paths. The first
    /// folder with any hit wins. So a bundled folder holding only an unlisted .bin beats a
    /// preferred model in the CLI folder.
    /// </summary>
    internal static string? LocateModel(string? cliPath = null)
    {
        // 1. Check bundled folders first (Pelritor managed whisper-model or whisper folders)
        var searchFolders = new List<string>();
        var bundledModelFolder = EngineEnvironment.FindBundled("whisper-model");
        if (bundledModelFolder is not null && Directory.Exists(bundledModelFolder))
        {
            searchFolders.Add(bundledModelFolder);
        }

        var bundledWhisperFolder = EngineEnvironment.FindBundled("whisper");
        if (bundledWhisperFolder is not null && Directory.Exists(bundledWhisperFolder))
        {
            searchFolders.Add(bundledWhisperFolder);
        }

        var ownFolder = EngineEnvironment.OwnCopyFolder("whisper");
        if (ownFolder is not null && Directory.Exists(ownFolder))
        {
            searchFolders.Add(ownFolder);
        }

        if (!string.IsNullOrEmpty(cliPath))
        {
            var cliDir = Path.GetDirectoryName(cliPath);
            if (cliDir is not null && Directory.Exists(cliDir))
            {
                searchFolders.Add(cliDir);
            }
        }

        // Preferred priority models to search for in bundled folders
        string[] preferredModels = ["ggml-large-v3-turbo.bin", "ggml-base.bin", "ggml-small.bin", "ggml-tiny.bin"];

        foreach (var folder in searchFolders.Distinct())
        {
            foreach (var modelName in preferredModels)
            {
                var path = Path.Combine(folder, modelName);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // If none of the preferred ones found, find any .bin
            var anyBin = Directory.GetFiles(folder, "*.bin").FirstOrDefault();
            // When several unlisted .bin files exist, the one returned follows Directory.GetFiles
            // order.
            if (anyBin is not null)
            {
                return anyBin;
            }
        }

        return null;
    }

    public async Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The target format is rejected before any tool lookup or file work happens.
        if (step.To is not ("srt" or "txt"))
        {
            throw new InvalidOperationException(
                $"Whisper converter only produces SRT subtitles or plain text (requested '{step.To}').");
        }

        var (whisperCli, modelPath) = LocateTools();
        if (whisperCli is null || modelPath is null)
        {
            throw new InvalidOperationException(
                "Whisper engine or model was not found. Please download Whisper in Settings → Engines.");
        }

        // The located path is checked on disk again, because Locate can return a value whose file
        // is missing.
        var ffmpeg = FfmpegConverter.Locate();
        if (ffmpeg is null || !File.Exists(ffmpeg.Value.Ffmpeg))
        {
            throw new InvalidOperationException("FFmpeg was not found. Please install FFmpeg from Settings → Engines.");
        }
        var ffmpegPath = ffmpeg.Value.Ffmpeg;

        // Cancellation is also checked after extraction and after transcription, so each stage
        // stops at its boundary.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(0.02);

        // STEP 1: Extract/Convert audio track to 16kHz mono WAV format required by Whisper
        var audioWav = Path.Combine(step.WorkDirectory, $"whisper_audio_{Guid.NewGuid():N}.wav");
        // "-y" lets FFmpeg overwrite without prompting, which matters because "-nostdin" leaves it
        // no way to ask. The GUID in the file name keeps concurrent or repeated runs in one work
        // directory from colliding.
        var audioArgs = new[]
        {
            "-hide_banner", "-nostdin", "-nostats", "-v", "error", "-y",
            "-i", MediaInput.For(step.InputPath, step.From, step.WorkDirectory, step.Notice),
            "-vn",                      // No video
            "-ar", "16000",             // 16 kHz sampling rate
            "-ac", "1",                 // Mono channel
            "-progress", "pipe:1",      // Live progress reporting
            audioWav,
        };

        var audioResult = await FfmpegRunner.RunAsync(
            ffmpegPath, audioArgs, null, cancellationToken, StallTimeout);

        // Both a zero exit code and an existing WAV are required; either failure raises with
        // FFmpeg's stderr.
        if (audioResult.ExitCode != 0 || !File.Exists(audioWav))
        {
            throw new InvalidOperationException($"FFmpeg failed to extract audio: {audioResult.StandardError}");
        }

        progress?.Report(0.10);
        cancellationToken.ThrowIfCancellationRequested();

        // STEP 2: Run Whisper transcription on the audio file
        var outPrefix = Path.Combine(step.WorkDirectory, $"whisper_out_{Guid.NewGuid():N}");
        // A null, empty or whitespace language becomes "auto"; otherwise it is trimmed, so " de "
        // becomes "de".
        var language = string.IsNullOrWhiteSpace(step.Preset?.Media?.SpokenLanguage)
            ? "auto"
            : step.Preset!.Media!.SpokenLanguage!.Trim();

        // Threads are capped between 1 and 8: a 12-core machine passes "8", a 4-core one passes
        // "4".
        var threads = Math.Clamp(Environment.ProcessorCount, 1, 8).ToString(CultureInfo.InvariantCulture);
        var whisperArgs = new[]
        {
            "-m", modelPath,
            "-f", audioWav,
            "-osrt",                    // Output SRT file
            "-of", outPrefix,           // Set output base name
            "-l", language,             // Language hint or 'auto'
            "-t", threads,              // CPU threads
            "-sow",                     // Split subtitles on word boundaries
            "-pp",                      // Print progress
        };

        // There is no overall time limit, only the stall timeout. Every output line is handed to
        // ReportWhisperProgress.
        var whisperResult = await ProcessRunner.RunAsync(
            whisperCli,
            whisperArgs,
            Timeout.InfiniteTimeSpan,
            cancellationToken,
            null,
            null,
            line => ReportWhisperProgress(line, progress),
            StallTimeout);

        // Whisper writes the SRT file with the same base prefix
        var srtFile = outPrefix + ".srt";
        // The expected file name comes from the "-of" prefix plus ".srt". A missing file fails the
        // step even when the exit code is zero.
        if (!File.Exists(srtFile) || whisperResult.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Whisper failed to transcribe audio (exit code {whisperResult.ExitCode}): {whisperResult.StandardError}");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // STEP 3: Write the final output as SRT or TXT
        var output = step.Output.Allocate(step.To);
        // If no output slot is granted, an empty list is returned after transcription has already
        // run. The intermediate WAV and SRT stay in the work directory.
        if (output is null)
        {
            return [];
        }

        // If the SRT cannot be parsed, Transcript returns no bytes, so an empty .txt file is
        // written rather than an error raised.
        if (step.To == "txt")
        {
            var srtBytes = await File.ReadAllBytesAsync(srtFile, cancellationToken);
            var txtBytes = Transcript(srtBytes);
            await File.WriteAllBytesAsync(output, txtBytes, cancellationToken);
        }
        else
        {
            // Output SRT directly
            var srtText = await File.ReadAllTextAsync(srtFile, cancellationToken);
            // Encoding.UTF8 writes a byte order mark at the start of the output file.
            await File.WriteAllTextAsync(output, srtText, System.Text.Encoding.UTF8, cancellationToken);
        }

        progress?.Report(1.0);
        return [output];
    }

    /// <summary>
    /// The plain-text transcript of the SRT cues; empty when the SRT cannot be read.
    /// </summary>
    internal static byte[] Transcript(byte[] srt)
    {
        // Only InvalidDataException is turned into an empty result; any other exception from
        // reading or writing propagates.
        try
        {
            var document = SubtitleReader.Read("srt", srt);
            return SubtitleWriter.Write(document, "txt");
        }
        catch (InvalidDataException)
        {
            return [];
        }
    }

    private static void ReportWhisperProgress(string line, IProgress<double>? progress)
    {
        if (progress is null)
        {
            return;
        }

        // Whisper writes "  progress = 10%" or similar during processing
        var match = ProgressPercent().Match(line);
        // NumberStyles.None accepts bare digits only. For "progress = 45%", overall is 0.10 + 0.45
        // × 0.88 = 0.496. The regex allows up to 999, but values above 100 clamp to 100, giving
        // 0.98.
        if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pct))
        {
            // Linear mapping: ffmpeg took the first 10%, whisper covers 10% -> 98%
            var overall = 0.10 + (Math.Clamp(pct, 0, 100) / 100.0) * 0.88;
            progress.Report(overall);
        }
    }

    /// <summary>
    /// Spaces around "=" are optional, and only the first one to three digits before "%" are
    /// captured.
    /// </summary>
    [GeneratedRegex(@"progress\s*=\s*(\d{1,3})%")]
    private static partial Regex ProgressPercent();
}
