using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ocr;

/// <summary>
/// A Tesseract language. Its data file isn't in the app: the first time it's needed Pelritor downloads it —
/// one file per language, checked against its digest.
/// </summary>
public sealed record OcrLanguage(string Code, string Culture, long Size)
{
    public string NativeName
    {
        get
        {
            try
            {
                var name=CultureInfo.GetCultureInfo(Culture).NativeName;
                return name.Length>0?char.ToUpper(name[0],CultureInfo.GetCultureInfo(Culture))+name[1..]:Code;
            }
            catch(CultureNotFoundException){return Code;}
        }
    }
}

/// <summary>
/// Tesseract's languages, as listed in the embedded resource — the downloaded data is only ever checked
/// against the digest listed there.
/// </summary>
public static class OcrLanguages
{
    public const string Default="eng";
    const string Version="4.1.0";
    const char Separator='+';

    static readonly (IReadOnlyList<OcrLanguage> All,IReadOnlyDictionary<string,EngineComponent> Components)List=Load();
    static readonly SemaphoreSlim OneAtATime=new(1,1);
    static readonly Lazy<HttpClient>Http=new(()=>EngineInstaller.CreateHttpClient(TimeSpan.FromMinutes(10)));

    /// <summary>Every language Pelritor can read with.</summary>
    public static IReadOnlyList<OcrLanguage>All=>List.All;

    internal static IReadOnlyDictionary<string,EngineComponent>Components=>EngineDownloads.OnServer(List.Components);

    public static string Root=>Path.Combine(EngineEnvironment.DownloadRoot,"ocr-languages");

    public static OcrLanguage? Find(string code)=>All.FirstOrDefault(l=>l.Code==code);

    /// <summary>
    /// A setting's text — "eng+fra" — as the languages themselves, the order kept and the known codes only,
    /// so nothing downstream handles a name Pelritor can't offer.
    /// </summary>
    public static IReadOnlyList<OcrLanguage>Parse(string? codes)
    {
        var known=(codes??"").Split(Separator,StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)
            .Select(Find)
            .OfType<OcrLanguage>()
            .Distinct()
            .ToList();
        return known.Count>0?known:[Find(Default)!];
    }

    public static string Join(IEnumerable<string>codes)=>string.Join(Separator,codes.Distinct());

    /// <summary>
    /// The language's downloaded data file, or null while it isn't installed.
    /// </summary>
    public static string? FileOf(string code)
    {
        var path=EngineEnvironment.FirstExisting(Path.Combine(Root,code,code+".traineddata"));
        return path is not null&&new EngineInstaller(Http.Value,Root,Components).IsInstalled(PackageOf(code))?path:null;
    }

    public static bool IsInstalled(string code)=>FileOf(code)!=null;

    /// <summary>Downloads one language once, however many reads are waiting for it.</summary>
    public static async Task<string>EnsureAsync(string code,CancellationToken cancellationToken)
    {
        if(!Components.ContainsKey(code))throw new ArgumentException("Tesseract has no language '"+code+"' in Pelritor's list.",nameof(code));
        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            if(FileOf(code)is string existing)return existing;
            await new EngineInstaller(Http.Value,Root,Components).InstallAsync(PackageOf(code),progress:null,cancellationToken);
            return FileOf(code)??throw new InvalidDataException("The "+code+" language data is missing after its download.");
        }
        finally{OneAtATime.Release();}
    }

    static EnginePackage PackageOf(string code)=>new("ocr-"+code,[code],Components[code].Size,["tesseract"]);

    static (IReadOnlyList<OcrLanguage>,IReadOnlyDictionary<string,EngineComponent>) Load()
    {
        using var stream=typeof(OcrLanguages).Assembly.GetManifestResourceStream("Pelritor.Engines.ocr-languages.json")
            ??throw new InvalidOperationException("Embedded ocr-languages.json is missing.");
        using var document=JsonDocument.Parse(stream);
        var url=document.RootElement.GetProperty("url").GetString()!;
        var all=new List<OcrLanguage>();
        var components=new Dictionary<string,EngineComponent>();
        foreach(var entry in document.RootElement.GetProperty("languages").EnumerateObject())
        {
            var size=entry.Value.GetProperty("size").GetInt64();
            all.Add(new OcrLanguage(entry.Name,entry.Value.GetProperty("culture").GetString()!,size));
            components[entry.Name]=new EngineComponent(entry.Name,Version,
                string.Format(CultureInfo.InvariantCulture,url,entry.Name),entry.Value.GetProperty("sha256").GetString()!,
                size,"traineddata");
        }
        return (all,components);
    }
}
