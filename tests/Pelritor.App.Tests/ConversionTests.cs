/*
 * Runs ConversionService from a real AppHost against files made in a fresh temporary folder and
 * checks what lands on disk. The tests cover output placement and naming under an output rule,
 * cancellation, and the job journal and history file. They also cover folder-to-zip and
 * zip-to-folder, shapefile companions, live photo output, and saving browser drops. Start builds a
 * new service container over its own data folder for each test. Png writes a small solid picture
 * to use as a source.
 */
using System.IO.Compression;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Web;
using Pelritor.Persistence;

namespace Pelritor.App.Tests;

public class ConversionTests
{
    private static (ConversionService Service, string Data, string Files) Start()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-conv-" + Guid.NewGuid().ToString("N"));
        var files = Path.Combine(root, "files");
        Directory.CreateDirectory(files);
        // The data folder is returned as well because one test reopens jobs.db and history.json
        // inside it.
        var services = AppHost.Build(Path.Combine(root, "data"));
        return (services.GetRequiredService<ConversionService>(), Path.Combine(root, "data"), files);
    }

    private static string Png(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".png");
        // A 32 × 24 teal picture; it only needs to be a valid PNG.
        using var image = new MagickImage(MagickColors.Teal, 32, 24);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    /// <summary>
    /// The default rule puts outputs in a subfolder named "out". A caller's rule replaces it whole,
    /// so a rule that sets only Conflict keeps OutputRule's default location.
    /// </summary>
    private static Preset ToJpeg(OutputRule? rule = null) =>
        new() { Name = "JPEG", TargetFormat = "jpg", Output = rule ?? new OutputRule { Location = OutputLocation.Subfolder, SubfolderName = "out" } };

    [Fact]
    public async Task Two_pngs_become_jpegs_at_the_output_rules_place()
    {
        var (service, _, files) = Start();
        var sources = new[] { Png(files, "a"), Png(files, "b") };

        var job = await service.RunAsync(ToJpeg(), sources);

        Assert.Equal(JobState.Completed, job.State);
        foreach (var name in new[] { "a", "b" })
        {
            // Expected path: files/out/a.jpg, which is the subfolder from ToJpeg's default rule
            // plus the source's base name with the target extension.
            var output = Path.Combine(files, "out", name + ".jpg");
            Assert.Contains(output, job.Outputs);
            // Reading the header proves the bytes are JPEG and not a PNG under a new name.
            Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(output).Format);
        }
    }

    [Fact]
    public async Task A_taken_name_is_renamed_by_the_rule()
    {
        var (service, _, files) = Start();
        var source = Png(files, "a");
        var taken = Path.Combine(files, "a.jpg");
        // Occupying a.jpg forces the Rename policy to pick another name: the output becomes "a
        // (2).jpg" and the existing file keeps its "mine" content.
        File.WriteAllText(taken, "mine");

        var job = await service.RunAsync(ToJpeg(new OutputRule { Conflict = ConflictPolicy.Rename }), [source]);

        Assert.Equal([Path.Combine(files, "a (2).jpg")], job.Outputs);
        Assert.Equal("mine", File.ReadAllText(taken));
    }

    [Fact]
    public async Task A_cancelled_job_leaves_no_output()
    {
        var (service, _, files) = Start();
        var source = Png(files, "a");
        using var cancel = new CancellationTokenSource();
        // Cancels from inside FileChanged as soon as the file reports Running, so cancellation
        // lands during the conversion rather than before the job starts.
        service.FileChanged += (_, file) => { if (file.State == FileState.Running) cancel.Cancel(); };

        var job = await service.RunAsync(ToJpeg(), [source], cancel.Token);

        Assert.Equal(JobState.Cancelled, job.State);
        // Passes when out was never created, and also when it exists but is empty.
        Assert.False(Directory.Exists(Path.Combine(files, "out")) && Directory.EnumerateFileSystemEntries(Path.Combine(files, "out")).Any());
    }

    [Fact]
    public async Task The_job_is_kept_across_a_restart()
    {
        var (service, data, files) = Start();
        var job = await service.RunAsync(ToJpeg(), [Png(files, "a")]);

        // Opens the journal database apart from the service, as a restarted program would; Single
        // also proves exactly one job was recorded.
        using var journal = new SqliteJobJournal(Path.Combine(data, "jobs.db"));
        var stored = Assert.Single(journal.ReadRecent());
        Assert.Equal(job.Id, stored.Id);
        // The job id must also appear in history.json in the same data folder.
        Assert.Contains(job.Id, File.ReadAllText(Path.Combine(data, "history.json")));
    }

    [Fact]
    public async Task A_file_whose_extension_is_not_its_format_id_converts()
    {
        var (service, _, files) = Start();
        var source = Path.Combine(files, "a.jpeg");
        // The PNG bytes now carry a .jpeg name, so the format has to come from the content; the
        // output is checked to be PNG.
        File.Move(Png(files, "a"), source);

        var job = await service.RunAsync(new Preset { Name = "PNG", TargetFormat = "png" }, [source]);

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal(MagickFormat.Png, new MagickImageInfo(Assert.Single(job.Outputs)).Format);
    }

    [Fact]
    public async Task A_folder_is_packed_into_a_zip_named_after_it()
    {
        var (service, _, files) = Start();
        // The ".d" in the folder name checks that the zip keeps the whole folder name
        // ("pack.d.zip") instead of treating ".d" as an extension to replace.
        var folder = Directory.CreateDirectory(Path.Combine(files, "pack.d")).FullName;
        File.WriteAllText(Path.Combine(folder, "note.txt"), "hi");

        var job = await service.RunAsync(new Preset { Name = "ZIP", TargetFormat = "zip" }, [folder]);

        Assert.Equal([Path.Combine(files, "pack.d.zip")], job.Outputs);
        using var zip = ZipFile.OpenRead(Path.Combine(files, "pack.d.zip"));
        // Entry paths are relative to the folder, so the folder's own name is not a level inside
        // the archive.
        Assert.Equal("note.txt", Assert.Single(zip.Entries).FullName);
    }

    [Fact]
    public async Task A_zip_is_unpacked_into_a_folder()
    {
        var (service, _, files) = Start();
        var content = Directory.CreateDirectory(Path.Combine(files, "content")).FullName;
        File.WriteAllText(Path.Combine(content, "note.txt"), "hi");
        ZipFile.CreateFromDirectory(content, Path.Combine(files, "a.zip"));

        // A target format of "folder" unpacks the archive; the single output is the folder that
        // holds the extracted entries.
        var job = await service.RunAsync(new Preset { Name = "Unpack", TargetFormat = "folder" }, [Path.Combine(files, "a.zip")]);

        Assert.Equal(JobState.Completed, job.State);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(Assert.Single(job.Outputs), "note.txt")));
    }

    [Fact]
    public async Task A_shapefiles_companion_files_land_beside_it()
    {
        var (service, _, files) = Start();
        var source = Path.Combine(files, "spot.geojson");
        File.WriteAllText(source, """{"type":"Feature","properties":{"name":"x"},"geometry":{"type":"Point","coordinates":[1,2]}}""");

        var job = await service.RunAsync(new Preset { Name = "Shapefile", TargetFormat = "shp" }, [source]);

        Assert.Equal(JobState.Completed, job.State);
        // Five files share the base name spot: the .shp and its companions. Their extensions are
        // stripped of the dot and sorted before comparing.
        Assert.Equal(["cpg", "dbf", "prj", "shp", "shx"], job.Outputs.Select(o => Path.GetExtension(o)[1..]).Order());
        Assert.All(job.Outputs, o => Assert.Equal(Path.Combine(files, "spot"), Path.ChangeExtension(o, null)));
    }

    [Fact]
    public async Task A_live_photos_movie_passes_over_the_source_it_is_made_from()
    {
        var (service, _, files) = Start();
        var source = Path.Combine(files, "clip.mov");
        // Makes a real two-second 160 × 120 test movie with ffmpeg's lavfi test source; Locate()
        // is dereferenced with !, so this test needs ffmpeg to be found.
        await System.Diagnostics.Process.Start(Pelritor.Engines.Media.FfmpegConverter.Locate()!.Value.Ffmpeg,
            ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=2", "-pix_fmt", "yuv420p", source])
            .WaitForExitAsync(TestContext.Current.CancellationToken);
        var original = File.ReadAllBytes(source);

        var job = await service.RunAsync(new Preset { Name = "Live Photo", TargetFormat = "jpg", Media = { LivePhoto = LivePhotoKind.Apple } }, [source]);

        Assert.Equal(JobState.Completed, job.State);
        // The source .mov must be unchanged byte for byte. Because clip.mov is taken, the paired
        // still and movie are both named "clip (2)".
        Assert.Equal(original, File.ReadAllBytes(source));
        Assert.Equal([Path.Combine(files, "clip (2).jpg"), Path.Combine(files, "clip (2).mov")], job.Outputs.Order());
    }

    [Fact]
    public async Task A_browser_drop_from_this_machine_is_refused_unless_allowed_then_kept_in_the_folder_set()
    {
        // Uses TestApp services, whose browser-drop settings the test changes between drops.
        var (services, files) = TestApp.StartServices();
        var service = services.GetRequiredService<ConversionService>();
        var settings = services.GetRequiredService<UserDataStore>().Settings.BrowserDrop;
        var asked = 0;
        // The local server counts requests in asked, which shows whether an address was fetched at
        // all.
        var (server, address) = TestApp.Serve(_ => { asked++; return "text"u8.ToArray(); });
        using var _ = server;
        var picture = File.ReadAllBytes(Png(files, "picture"));
        // Each call builds a new drop: two items given by address on this machine and one picture
        // carried as bytes.
        WebDrop Drop() => new([.. new[] { "a.txt", "b.txt" }.Select(name => WebDropItem.FromAddress(name, new Uri($"{address}/{name}"))),
            WebDropItem.FromBytes("c.png", picture)], WebDrop.DefaultWorkRoot);
        var refused = new List<string>();

        // The addresses are reported and skipped; the picture after them is still saved and converts.
        var kept = Assert.Single(await service.SaveBrowserFilesAsync(Drop(), (path, _) => refused.Add(path)));
        // Both address items are reported to the callback and neither is fetched, since asked
        // stays 0.
        Assert.Equal(2, refused.Count);
        Assert.Equal(0, asked);
        // No file is left at any refused item's reported path.
        Assert.DoesNotContain(refused, File.Exists);
        Assert.Equal(JobState.Completed, (await service.RunAsync(ToJpeg(), [kept])).State);

        // With a folder set, the kept picture is saved in it as c.png; the two addresses are still
        // refused, which brings the count to 4.
        settings.Folder = Path.Combine(files, "drops");
        Assert.Equal(Path.Combine(settings.Folder, "c.png"), Assert.Single(await service.SaveBrowserFilesAsync(Drop(), (path, _) => refused.Add(path))));
        Assert.Equal(4, refused.Count);

        settings.AllowLocalNetwork = true;
        // Once AllowLocalNetwork is on, any refusal would throw from the callback and fail the
        // test; the two text items come first in the result, in drop order.
        var saved = await service.SaveBrowserFilesAsync(Drop(), (_, ex) => throw ex);
        Assert.Equal([Path.Combine(settings.Folder, "a.txt"), Path.Combine(settings.Folder, "b.txt")], saved.Take(2));
        Assert.All(saved.Take(2), path => Assert.Equal("text", File.ReadAllText(path)));
    }
}
