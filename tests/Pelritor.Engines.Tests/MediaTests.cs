/*
 * Drives FfmpegConverter and the watermark post-processor on inputs generated by the ffmpeg
 * command-line tool from its lavfi test sources, then checks the results with ffprobe. Make writes
 * an input into the temporary folder, and Clip builds a video with a tone. Probe and Seconds read
 * back codec names and durations. Run starts a program, collects its output and fails the test
 * with its error text on a non-zero exit code. Convert gives each call a fresh output folder and a
 * shared work folder.
 */
using System.Diagnostics;
using System.Globalization;
using ImageMagick;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Media;
using Pelritor.Engines.Watermarks;

namespace Pelritor.Engines.Tests;

public sealed class MediaTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-media-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task AWavBecomesAnMp3()
    {
        // A 2-second 440 Hz tone stored as 16-bit PCM.
        var wav = Make("tone.wav", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-c:a", "pcm_s16le");

        var mp3 = (await Convert(wav, "wav", "mp3", new Preset { TargetFormat = "mp3" })).Single();

        Assert.Equal("mp3", Probe(mp3, "stream=codec_name"));
        // With precision 1 both values are rounded to one decimal place, so a duration of 2.04
        // passes but 2.06 does not.
        Assert.Equal(2, Seconds(mp3), 1);
    }

    [Fact]
    public async Task AnMp4BecomesWebmSmallerAtASmallerQuality()
    {
        var mp4 = Clip("clip.mp4", 2);
        var high = new Preset { TargetFormat = "webm" };
        high.Media.Quality = MediaQuality.High;
        var small = new Preset { TargetFormat = "webm" };
        small.Media.Quality = MediaQuality.Small;

        // The same clip is converted at both quality levels so that the two file sizes can be
        // compared.
        var good = (await Convert(mp4, "mp4", "webm", high)).Single();
        var little = (await Convert(mp4, "mp4", "webm", small)).Single();

        // "v:0" and "a:0" select the first video and the first audio stream, so each probe returns
        // one codec name.
        Assert.Equal("vp9", Probe(little, "stream=codec_name", "v:0"));
        Assert.Equal("opus", Probe(little, "stream=codec_name", "a:0"));
        Assert.True(new FileInfo(little).Length < new FileInfo(good).Length);
    }

    [Fact]
    public async Task TwoClipsJoinIntoOne()
    {
        var first = Clip("first.mp4", 1);
        var second = Clip("second.mp4", 2);
        var joined = Path.Combine(_folder, "joined.mp4");
        var preset = new Preset { TargetFormat = "mp4" };
        preset.Media.JoinIntoOne = true;

        // Joining takes a list of inputs and an explicit output path, so it calls JoinAsync
        // directly instead of going through Convert.
        await new FfmpegConverter().JoinAsync([first, second], joined, "mp4", preset, Work(), null, CancellationToken.None);

        // Clips of 1 and 2 seconds give 3 seconds when joined.
        Assert.Equal(3, Seconds(joined), 1);
        Assert.Equal("aac", Probe(joined, "stream=codec_name", "a:0"));
    }

    [Fact]
    public async Task TwoClipsAtAnAddressJoinIntoOne()
    {
        var clip = File.ReadAllBytes(Clip("served.mp4", 1));
        // Binding to port 0 lets the system pick a free port, which is read and then released so
        // that HttpListener can take it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new System.Net.HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // The background loop serves the same clip bytes for every request path, with the length
        // set, until the listener stops.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.ContentLength64 = clip.Length;
                await context.Response.OutputStream.WriteAsync(clip);
                context.Response.Close();
            }
        });
        var joined = Path.Combine(_folder, "joined-url.mp4");
        var preset = new Preset { TargetFormat = "mp4" };
        preset.Media.Quality = MediaQuality.Source;

        await new FfmpegConverter().JoinAsync([$"http://127.0.0.1:{port}/a.mp4", $"http://127.0.0.1:{port}/b.mp4"],
            joined, "mp4", preset, Work(), null, CancellationToken.None);

        // Two 1-second clips joined give 2 seconds.
        Assert.Equal(2, Seconds(joined), 1);
    }

    [Fact]
    public async Task EveryFrameOfAClipIsSaved()
    {
        var mp4 = Clip("frames.mp4", 1);
        var preset = new Preset { TargetFormat = "png" };
        preset.Media.SaveEveryFrame = true;

        // With frames set, the single output is a folder that holds the frames.
        var folder = (await Convert(mp4, "mp4", "png", preset, frames: true)).Single();

        // A 1-second clip at 10 frames a second gives 10 pictures.
        Assert.Equal(10, Directory.GetFiles(folder, "*.png").Length);
    }

    [Fact]
    public async Task AMotionPhotoIsMadeAndItsVideoTakenBackOut()
    {
        var mp4 = Clip("moment.mp4", 3);
        var make = new Preset { TargetFormat = "jpg" };
        make.Media.LivePhoto = LivePhotoKind.Android;
        // Only 2 seconds of the 3-second clip are kept as the motion part.
        make.Media.LivePhotoLength = 2;

        var photo = (await Convert(mp4, "mp4", "jpg", make, livePhoto: true)).Single();
        Assert.EndsWith(".MP.jpg", photo);

        var take = new Preset { TargetFormat = "mp4" };
        take.Media.ExtractMotionPhoto = true;
        // Taking the video back out of the photo needs the motionPhoto flag on the step.
        var video = (await Convert(photo, "jpg", "mp4", take, motionPhoto: true)).Single();

        Assert.Equal("h264", Probe(video, "stream=codec_name", "v:0"));
        Assert.Equal(2, Seconds(video), 1);
    }

    [Fact]
    public async Task ACutKeepsOnlyItsRange()
    {
        var mp4 = Clip("long.mp4", 4);
        var preset = new Preset { TargetFormat = "mp4" };
        // The range from 1 to 2.5 seconds is 1.5 seconds long.
        preset.Media.Clip = ClipEdit.Of(new ClipRange(1, 2.5));
        preset.Media.ExactCut = true;

        var cut = (await Convert(mp4, "mp4", "mp4", preset)).Single();

        Assert.Equal(1.5, Seconds(cut), 1);
    }

    [Fact]
    public async Task ASizeLimitKeepsTheVideoUnderIt()
    {
        // Heavy per-frame noise encoded at CRF 10 makes the input large, which the 200,000-byte
        // check below confirms.
        var noisy = Make("noisy.mp4", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=3,noise=alls=80:allf=t",
            "-c:v", "libx264", "-crf", "10", "-pix_fmt", "yuv420p");
        var preset = new Preset { TargetFormat = "mp4" };
        preset.Media.Quality = MediaQuality.High;
        // 0.1 MB is 104,857.6 bytes; the check allows 5% over that (about 110,100 bytes) and needs
        // at least 10,000 bytes, so an empty or broken file fails.
        preset.Media.MaxSizeMb = 0.1;

        var small = (await Convert(noisy, "mp4", "mp4", preset)).Single();

        Assert.True(new FileInfo(noisy).Length > 200_000);
        Assert.InRange(new FileInfo(small).Length, 10_000, 0.1 * 1024 * 1024 * 1.05);
    }

    [Fact]
    public async Task AWatermarkIsStampedOnAPicture()
    {
        var png = Path.Combine(_folder, "page.png");
        using (var white = new MagickImage(MagickColors.White, 400, 300))
            white.Write(png, MagickFormat.Png);
        // Opaque black text with no rotation gives a clear dark mark on the white page.
        var options = new WatermarkOptions { Enabled = true, Text = "Draft", Opacity = 1, Color = "#000000", Rotation = 0 };

        // The picture is changed in place at the same path, so it is reopened from png below.
        await new WatermarkPostProcessor().ProcessAsync(png, "png", options, CancellationToken.None);

        using var stamped = new MagickImage(png);
        Assert.Equal(400u, stamped.Width);
        // A red-channel minimum well below mid-range shows that dark pixels were drawn on the
        // white page; the width check shows the picture was not resized.
        Assert.True(stamped.Statistics().GetChannel(PixelChannel.Red)!.Minimum < 128);
    }

    private async Task<IReadOnlyList<string>> Convert(string input, string from, string to, Preset preset,
        bool frames = false, bool motionPhoto = false, bool livePhoto = false)
    {
        var output = Directory.CreateDirectory(Path.Combine(_folder, "out-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        // The three flags become the step's FrameSequence, MotionPhoto and LivePhoto options.
        var step = new ConversionStep(input, from, to, preset, new FolderOutput(output, Path.GetFileNameWithoutExtension(input)),
            Work(), FrameSequence: frames, MotionPhoto: motionPhoto, LivePhoto: livePhoto);
        return await new FfmpegConverter().ConvertAsync(step, new Progress<double>(), CancellationToken.None);
    }

    private string Work() => Directory.CreateDirectory(Path.Combine(_folder, "work")).FullName;

    /// <summary>A small test picture with a tone, at ten frames a second.</summary>
    private string Clip(string name, int seconds) => Make(name,
        "-f", "lavfi", "-i", $"testsrc=size=160x120:rate=10:duration={seconds}",
        "-f", "lavfi", "-i", $"sine=frequency=330:duration={seconds}",
        "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");

    private string Make(string name, params string[] arguments)
    {
        var path = Path.Combine(_folder, name);
        // -y overwrites an existing file, and the output path goes last, after the caller's
        // arguments.
        Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", .. arguments, path]);
        return path;
    }

    private static double Seconds(string path) =>
        double.Parse(Probe(path, "format=duration"), CultureInfo.InvariantCulture);

    private static string Probe(string path, string entries, string? stream = null) =>
        Run("ffprobe", ["-v", "error", .. stream is null ? Array.Empty<string>() : ["-select_streams", stream],
            "-show_entries", entries, "-of", "default=noprint_wrappers=1:nokey=1", path]).Trim();

    private static string Run(string program, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        // Both outputs are read to their end before the exit code is read, so the code is final by
        // the time it is checked.
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return output;
    }
}
