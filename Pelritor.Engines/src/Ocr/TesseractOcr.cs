/*
 * Turns one local PNG, JPEG, BMP or single-page TIFF into a UTF-8 text file by running the
 * Tesseract executable. RecognizeAsync checks paths, sizes and language files, and creates a
 * private staging folder beside the output. It then re-encodes the image there as a white-backed
 * 300 DPI PNG, runs the engine with its text on standard output, and writes that text to a staged
 * file. The destination checks run again just before a move that refuses to replace anything, and
 * the staging folder is always deleted on the way out.
 */
using System.Text;
using System.Text.RegularExpressions;
using Pelritor.Core.Platform;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;
using ImageMagick;

namespace Pelritor.Engines.Ocr;

public sealed record TesseractOcrOptions(
    string InputPath,
    string OutputPath,
    string ExecutablePath,
    string TessdataDirectory)
{
    /// <summary>
    /// A plus-joined list of Tesseract language codes; each code needs a matching .traineddata file
    /// in TessdataDirectory.
    /// </summary>
    public string Languages { get; init; } = "spa+eng";
}

public sealed record TesseractOcrResult(
    string OutputPath,
    int CharacterCount,
    string Languages);

public sealed partial class TesseractOcr
{
    internal const long MaximumInputBytes = 128L * 1024 * 1024;
    /// <summary>
    /// 40 million pixels; for example 8000x5000 passes and 8001x5000 is rejected in NormalizeImage.
    /// </summary>
    internal const long MaximumPixels = 40L * 1000 * 1000;
    internal const long MaximumTextBytes = 8L * 1024 * 1024;
    internal static readonly TimeSpan RecognitionTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// No byte-order mark, and throwing on invalid input, so text with unpaired surrogates fails
    /// instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false,true);
    private readonly OcrProcessRunner _run;

    /// <summary>
    /// Caps OpenMP at two threads in the child process through OMP_THREAD_LIMIT, so one recognition
    /// cannot take every core.
    /// </summary>
    public TesseractOcr()
        : this((executable,arguments,timeout,token,workDirectory)=>ProcessRunner.RunAsync(
            executable,arguments,timeout,token,workDirectory,new Dictionary<string,string>{["OMP_THREAD_LIMIT"]="2"}))
    { }

    /// <summary>
    /// Lets another runner be injected in place of the real process launch.
    /// </summary>
    internal TesseractOcr(OcrProcessRunner run) { _run = run; }

    public async Task<TesseractOcrResult> RecognizeAsync(TesseractOcrOptions options,CancellationToken cancellationToken)
    {
        string input=LocalPath(options.InputPath),output=LocalPath(options.OutputPath);
        // Reading the Length of a missing input throws FileNotFoundException, so a missing image
        // never gets past this line.
        if(new FileInfo(input).Length>MaximumInputBytes || !File.Exists(options.ExecutablePath) || !Directory.Exists(options.TessdataDirectory)) throw new FileNotFoundException("OCR engine, tessdata folder or input file is missing.");
        ValidateLanguages(options.Languages,options.TessdataDirectory);
        // The parent folder's resolved physical path is captured once so EnsureDestination can
        // later detect a folder that was swapped or re-linked.
        string physicalParent=PathSafety.ResolveExistingDirectory(Path.GetDirectoryName(output)!);
        EnsureDestination(input,output,physicalParent);

        string staging=Files.CreateSibling(Path.GetDirectoryName(output)!,".pelritor.ocr_","");
        string? normalized=null;
        try
        {
            byte[] inputBytes=await ReadBoundedAsync(input,MaximumInputBytes,cancellationToken);
            // Only the first 12 bytes, or fewer for a shorter file, are needed for the signature
            // checks.
            MagickFormat format=SourceFormat(input,inputBytes.AsSpan(0,Math.Min(inputBytes.Length,12)));
            normalized=Path.Combine(staging,"source.png");
            // Magick decoding is CPU-bound, so it runs on the thread pool.
            await Task.Run(()=>NormalizeImage(inputBytes,format,normalized!,cancellationToken),cancellationToken);
            // Tesseract arguments: the normalized image, "stdout" so the text goes to standard
            // output, the language list, a fixed 300 DPI matching the density set in
            // NormalizeImage, and the txt config.
            var result=await _run(options.ExecutablePath,[normalized!,"stdout","-l",options.Languages,"--dpi","300","txt"],RecognitionTimeout,cancellationToken,staging);
            if(result.TimedOut) throw new TimeoutException("OCR exceeded its three-minute limit.");
            if(result.ExitCode!=0) throw new InvalidOperationException("OCR could not read text from this image.");
            // This compares the character count of the captured text with MaximumTextBytes before
            // it is encoded.
            if(result.StandardOutput.Length>MaximumTextBytes) throw new InvalidDataException("OCR text output exceeds the eight megabyte limit.");
            var utf8=StrictUtf8.GetBytes(result.StandardOutput);
            string staged=Path.Combine(staging,Files.RandomSuffix()+".txt");
            await using(var stream=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,FileOptions.Asynchronous))
            {
                await stream.WriteAsync(utf8,cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // On Windows the written data is also pushed to disk before the rename.
                if(OperatingSystem.IsWindows()) Files.ForceFlush(stream);
            }
            // The move that follows must stay on the destination volume.
            if(!PathSafety.SameDevice(staged,physicalParent)) throw new IOException("Staging left the chosen OCR output volume.");
            // Repeated after recognition because the folder or output path may have changed during
            // the three-minute run.
            EnsureDestination(input,output,physicalParent);
            // The move is told not to overwrite; a false result means something claimed the path
            // after the check above.
            if(!await Files.MoveNoReplaceAsync(staged,output,overwrite:false,cancellationToken)) throw new IOException("The OCR output already exists. Choose a new TXT file; OCR never overwrites files.");
            return new(output,result.StandardOutput.Length,options.Languages);
        }
        finally
        {
            // Only IO and access errors are ignored here, because the folder delete below removes
            // the file anyway.
            if(normalized is not null) try { File.Delete(normalized); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
            // A failure here raises IOException, which replaces any exception already leaving the
            // try block.
            try { Directory.Delete(staging,true); } catch(Exception ex) { throw new IOException("Could not clean the private OCR staging folder.",ex); }
        }
    }

    private static void ValidateLanguages(string languages,string tessdata)
    {
        // Each code is three lowercase letters with an optional underscore suffix, joined by '+'.
        // For example "chi_sim+eng" passes, while "Eng" and "eng+" fail.
        if (languages is null || languages.Length>120 || !LanguagesPattern().IsMatch(languages)) throw new ArgumentException("Use installed language codes such as spa+eng, hin, pol or chi_sim.");
        var parts=languages.Split('+',StringSplitOptions.None);
        // Rejects more than eight codes and repeats, so "eng+eng" fails.
        if (parts.Length>8 || parts.Distinct(StringComparer.Ordinal).Count()!=parts.Length) throw new ArgumentException("Choose up to eight different installed OCR languages.");
        foreach (string part in parts) if (!File.Exists(Path.Combine(tessdata,part+".traineddata"))) throw new FileNotFoundException("OCR language data is missing: "+part+".traineddata.");
    }

    [GeneratedRegex("^[a-z]{3}(?:_[a-z0-9]+)?(?:\\+[a-z]{3}(?:_[a-z0-9]+)?)*$",RegexOptions.CultureInvariant)]
    private static partial Regex LanguagesPattern();

    private static string LocalPath(string path)
    {
        if(string.IsNullOrWhiteSpace(path)) throw new ArgumentException("OCR paths cannot be empty.");
        string full=Path.GetFullPath(path);
        // Rejects UNC and device-style prefixes on the full path, then on the path after links are
        // resolved.
        if(full.StartsWith(@"\\",StringComparison.Ordinal) || full.StartsWith("//",StringComparison.Ordinal)) throw new ArgumentException("Choose local files and folders, not network or device paths.");
        string physical=FileSystemPaths.PhysicalPath(full);
        if(physical.StartsWith(@"\\",StringComparison.Ordinal) || physical.StartsWith("//",StringComparison.Ordinal)) throw new ArgumentException("OCR paths must remain on this computer after resolving filesystem links.");
        return full;
    }

    private static void EnsureDestination(string input,string output,string physicalParent)
    {
        string parent=Path.GetDirectoryName(output)!;
        // Fails if the parent now resolves to a different physical folder than the one captured at
        // the start.
        if(!FileSystemPaths.Comparer.Equals(FileSystemPaths.PhysicalPath(parent),physicalParent)) throw new IOException("The output folder changed during recognition.");
        if(FileSystemPaths.SameFile(input,output)) throw new IOException("The OCR output cannot replace its source image or a filesystem alias of it.");
        if(File.Exists(output) || Directory.Exists(output)) throw new IOException("The output already exists. Choose a new TXT file; OCR never overwrites files.");
    }

    private static MagickFormat SourceFormat(string path,ReadOnlySpan<byte> bytes)
    {
        string extension=Path.GetExtension(path).ToLowerInvariant();
        // The extension and the leading signature bytes must both agree; a renamed file of another
        // type is rejected.
        if(extension==".png" && bytes.StartsWith(new byte[]{137,80,78,71,13,10,26,10})) return MagickFormat.Png;
        if((extension is ".jpg" or ".jpeg") && bytes.StartsWith(new byte[]{255,216,255})) return MagickFormat.Jpeg;
        if(extension==".bmp" && bytes.StartsWith("BM"u8)) return MagickFormat.Bmp;
        if((extension is ".tif" or ".tiff") && (bytes.StartsWith("II*\0"u8) || bytes.StartsWith("MM\0*"u8))) return MagickFormat.Tiff;
        throw new InvalidDataException("OCR currently reads static PNG, JPG, BMP or single-page TIFF images only.");
    }

    private static void NormalizeImage(byte[] bytes,MagickFormat format,string output,CancellationToken token)
    {
        var read=new MagickReadSettings{Format=format};
        using var collection=new MagickImageCollection();
        // Ping reads only the header, so frame count and dimensions are checked before any pixels
        // are decoded.
        collection.Ping(bytes,read);
        if(collection.Count!=1 || collection[0].Width is < 1 or >16384 || collection[0].Height is < 1 or >16384 || (long)collection[0].Width*collection[0].Height>MaximumPixels) throw new InvalidDataException("Choose one static image up to 40 megapixels and 16384 pixels per side.");
        if(format==MagickFormat.Png)
        {
            // This is the same path as output, so the raw bytes are written there for the
            // animation check and later overwritten by the normalized image.
            string source=Path.Combine(Path.GetDirectoryName(output)!,"source.png");
            File.WriteAllBytes(source,bytes);
            if(Apng.IsAnimated(source)) throw new InvalidDataException("Animated PNG is not supported by OCR. Export a static image first.");
        }
        token.ThrowIfCancellationRequested();
        // The explicit format in read settings makes decoding use the format chosen by
        // SourceFormat.
        using var image=new MagickImage(bytes,read);
        // AutoOrient applies the stored orientation before Strip removes that metadata.
        image.AutoOrient();
        image.BackgroundColor=MagickColors.White;
        // Transparency is flattened onto the white background set just above.
        image.Alpha(AlphaAction.Remove);
        image.ColorSpace=ColorSpace.sRGB;
        image.Strip();
        image.Density=new Density(300);
        image.Write(output,MagickFormat.Png);
        token.ThrowIfCancellationRequested();
    }

}
