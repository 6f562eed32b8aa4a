using System.IO.Compression;
using System.Xml;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Microsoft.Extensions.Logging;
using ImageMagick;

namespace Pelritor.Engines.Media;

/// <summary>Finds the still and the motion video of a Live Photo or Motion Photo.</summary>
internal static class LivePhotoSource
{
    // A motion video runs a few seconds; 512 MiB is a generous cap.
    private const long MaxVideoBytes = 512L << 20;
    // An iPhone still is a few megabytes; 64 MiB caps a compression bomb.
    private const long MaxImageBytes = 64L << 20;
    // A LIVP holds one photo and one movie; more than this is not ours.
    private const int MaxPackageEntries = 16;
    private static readonly string[] MovieExtensions = [".mov", ".mp4"];
    private static readonly string[] StillExtensions = [".jpg", ".jpeg", ".heic", ".heif"];

    /// <summary>Copies the motion video into the work directory and returns it, with the companion
    /// movie's path when the video was found beside the still.</summary>
    public static async Task<(string Video, string? CompanionDirectory)> ExtractAsync(
        string input, string from, string workDirectory, ILogger logger, CancellationToken ct)
    {
        string? reason = null;

        // The motion video sits inside the file: the package's movie or the Motion Photo's
        // embedded video.
        try
        {
            if (from == "livp")
            {
                var video = await CopyPackageVideoAsync(input, workDirectory, logger, ct);
                return (video, null);
            }

            var embedded = await CopyEmbeddedAsync(input, workDirectory, ct);
            if (embedded is not null)
            {
                return (embedded, null);
            }
        }
        catch (Exception exception) when (Unreadable(exception))
        {
            reason = exception.Message;
        }

        // A still's motion lives beside it: Apple's .mov, found by the Live Photo identifier each
        // carries; unrelated media in the folder fails that test and is not taken.
        try
        {
            if (from is "jpg" or "heic")
            {
                var companion = PairedMovie(input);
                if (companion is not null)
                {
                    return (await CopyFileAsync(companion, workDirectory, ct), companion);
                }
            }
        }
        catch (Exception exception) when (Unreadable(exception))
        {
            reason ??= exception.Message;
        }

        // No reason means plain stills: nothing here was odd enough to say why.
        if (reason is not null)
        {
            logger.LogInformation("{File}: no motion video ({Reason})", input, reason);
        }
        throw new ConversionRefusedException("error.no_motion_photo", null);
    }

    // A broken motion video just means there is none to take: a plain still is a fine answer.
    private static bool Unreadable(Exception ex) => ex is InvalidDataException or XmlException or EndOfStreamException;

    /// <summary>The package's picture, with the format it is stored in.</summary>
    public static (byte[] Bytes, string From) ReadStill(string livp)
    {
        using var zip = ZipFile.OpenRead(livp);
        var photo = Single(zip, StillExtensions, "photo");
        if (photo.Length <= 0 || photo.Length > MaxImageBytes)
        {
            throw new InvalidDataException("The Live Photo's picture is empty or too large.");
        }
        var bytes = new byte[photo.Length];
        using (var stream = photo.Open())
        {
            stream.ReadExactly(bytes);
        }
        var extension = Path.GetExtension(photo.Name).ToLowerInvariant();
        return (bytes, extension is ".heic" or ".heif" ? "heic" : "jpg");
    }

    /// <summary>A Motion Photo buries its video in its own file; an iPhone Live Photo does not.</summary>
    private static async Task<string?> CopyEmbeddedAsync(string input, string workDirectory, CancellationToken ct)
    {
        await using var source = File.OpenRead(input);
        var video = MotionPhoto.FindVideo(source);
        if (video is null)
        {
            return null;
        }
        if (video.Value.Length > MaxVideoBytes)
        {
            throw new InvalidDataException("Motion Photo video exceeds 512 MiB.");
        }
        var copy = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".mp4");
        await using var target = File.Create(copy);
        source.Position = video.Value.Start;
        await MovieBoxes.CopyRangeAsync(source, target, video.Value.Length, ct);
        return copy;
    }

    /// <summary>The motion video Apple wrote next to the still, recognised by the identifier
    /// inside each file as well as by the name. Null where the still carries no identifier.</summary>
    private static string? PairedMovie(string input)
    {
        string? id;
        try
        {
            id = AppleLivePhoto.ImageIdentifier(input);
        }
        catch (MagickException)
        {
            return null;
        }
        if (id is null)
        {
            return null;
        }
        var full = Path.GetFullPath(input);
        var name = Path.GetFileNameWithoutExtension(full);
        var movies = Directory.EnumerateFiles(Path.GetDirectoryName(full)!)
            .Where(p => Path.GetExtension(p).Equals(".mov", StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileNameWithoutExtension(p).Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Several movies sharing the still's name leave the pairing ambiguous; refuse rather than
        // pick one of them.
        return movies.Count == 1 && id.Equals(AppleLivePhoto.MovieIdentifier(movies[0]), StringComparison.OrdinalIgnoreCase)
            ? movies[0] : null;
    }

    private static async Task<string> CopyPackageVideoAsync(string path, string workDirectory, ILogger logger, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(path);
        var movie = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".mov");
        await CopyEntryAsync(Single(zip, MovieExtensions, "video"), movie, MaxVideoBytes, ct);
        string? imageId = null;
        var stills = Entries(zip, StillExtensions);
        if (stills.Count == 1 && stills[0].Length > 0 && stills[0].Length <= MaxImageBytes)
        {
            var image = Path.Combine(workDirectory, Guid.NewGuid().ToString("N")+ Path.GetExtension(stills[0].Name).ToLowerInvariant());
            await CopyEntryAsync(stills[0], image, MaxImageBytes, ct);
            try
            {
                imageId = AppleLivePhoto.ImageIdentifier(image);
            }
            catch (MagickException)
            {
            }
            File.Delete(image);
        }
        string? movieId = null;
        try
        {
            movieId = AppleLivePhoto.MovieIdentifier(movie);
        }
        catch (InvalidDataException)
        {
        }
        if (imageId is null || movieId is null || !imageId.Equals(movieId, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogWarning("{File}: the photo's and video's Live Photo identifiers don't match ({Image} / {Movie}); taking the package's video", path, imageId ?? "none", movieId ?? "none");
        }
        return movie;
    }

    private static List<ZipArchiveEntry> Entries(ZipArchive zip, string[] extensions)
    {
        if (zip.Entries.Count > MaxPackageEntries)
        {
            throw new InvalidDataException("A LIVP holds a photo and its video, not this many files.");
        }
        return zip.Entries.Where(e => e.Name.Length > 0
            && !e.Name.StartsWith("._", StringComparison.Ordinal)
            && !e.FullName.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)
            && extensions.Contains(Path.GetExtension(e.Name).ToLowerInvariant())).ToList();
    }

    private static ZipArchiveEntry Single(ZipArchive zip, string[] extensions, string what)
    {
        var entries = Entries(zip, extensions);
        if (entries.Count != 1)
        {
            throw new InvalidDataException($"A LIVP must contain exactly one {what}.");
        }
        return entries[0];
    }

    private static async Task CopyEntryAsync(ZipArchiveEntry entry, string target, long limit, CancellationToken ct)
    {
        if (entry.Length <= 0 || entry.Length > limit)
        {
            throw new InvalidDataException("Live Photo archive entry is empty or too large.");
        }
        await using var source = entry.Open();
        await using var output = File.Create(target);
        await MovieBoxes.CopyRangeAsync(source, output, entry.Length, ct);
    }

    /// <summary>Copies the companion movie as-is into the work directory.</summary>
    private static async Task<string> CopyFileAsync(string path, string workDirectory, CancellationToken ct)
    {
        await using var source = File.OpenRead(path);
        if (source.Length <= 0 || source.Length > MaxVideoBytes)
        {
            throw new InvalidDataException("The Live Photo video is empty or too large.");
        }
        var copy = Path.Combine(workDirectory, Guid.NewGuid().ToString("N") + ".mov");
        await using var target = File.Create(copy);
        await MovieBoxes.CopyRangeAsync(source, target, source.Length, ct);
        return copy;
    }
}
