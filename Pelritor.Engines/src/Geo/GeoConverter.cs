using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Pelritor.Engines.Geo;

/// <summary>Converts geospatial data between GeoJSON, KML, KMZ, GPX and Shapefile.</summary>
/// <remarks>
/// Every reader parses its format into one dataset model of features with a geometry and a
/// property list; every writer renders that model back out. Before writing, each dataset is
/// brought to WGS 84: a coordinate reference system that cannot be placed, or coordinates that
/// fall outside the planet, are refused rather than relabelled.
///
/// Shapefile output is split by geometry kind when a dataset mixes points, lines and polygons,
/// and each component comes with its sidecar files. CSV is read and written alongside.
///
/// FIT and OpenStreetMap XML are read-only. A FIT activity becomes a dataset for the
/// geospatial formats; for CSV its records are written directly.
/// </remarks>
public sealed class GeoConverter : IConverter
{
    /// <summary>The formats that both read and write.</summary>
    public static readonly string[] Formats = ["geojson", "kml", "kmz", "gpx", "shp"];

    /// <summary>Formats accepted on the input side only.</summary>
    public static readonly string[] ReadOnlyFormats = ["fit", "osm"];

    /// <summary>Sidecars of a Shapefile component: index, attributes, CRS and code page.</summary>
    private static readonly string[] SiblingExtensions = ["shx", "dbf", "prj", "cpg"];

    private readonly ILogger _logger;

    /// <param name="logger">Diagnostic logger; null for none.</param>
    public GeoConverter(ILogger? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        var edges = new List<ConversionEdge>();
        edges.AddRange(from source in Formats
                       from target in Formats
                       where source != target
                       select new ConversionEdge(source, target));
        edges.Add(new("shp", "shp"));
        edges.Add(new("geojson", "geojson"));
        edges.AddRange(from format in Formats select new ConversionEdge(format, "csv"));
        edges.AddRange(from format in Formats select new ConversionEdge("csv", format));
        edges.AddRange(from source in ReadOnlyFormats from target in Formats select new ConversionEdge(source, target));
        edges.AddRange(from source in ReadOnlyFormats select new ConversionEdge(source, "csv"));
        Edges = edges;
    }

    /// <inheritdoc />
    public string Id => "geo";

    /// <inheritdoc />
    public string DisplayName => "Geospatial vector data (built-in)";

    /// <inheritdoc />
    public int MaxParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    /// <inheritdoc />
    public IReadOnlyList<ConversionEdge> Edges { get; }

    /// <inheritdoc />
    public EngineStatus GetStatus() => EngineStatus.Available(
        "GeoJSON, KML, KMZ, GPX, Shapefile ↔ each other and CSV; Garmin FIT activities, OpenStreetMap XML → geospatial formats and CSV",
        EngineVersions.BuiltIn);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var notices = new Notices(step.Notice);

            // A FIT activity is read directly: it becomes a dataset, or for CSV its records
            // are written as they are.
            FitActivity? fit = step.From == "fit"
                ? FitFormat.Read(step.InputPath, cancellationToken)
                : null;
            var dataset = fit is not null ? step.To == "csv" ? null : FitFormat.ToDataset(fit, step.InputPath) : Read(step, cancellationToken);
            progress?.Report(0.4);
            if (dataset is not null)
            {
                ToWgs84(dataset, notices);
                if (dataset.Features.Count == 0)
                    throw new Core.Conversion.ConversionRefusedException("error.geo_empty", null);
                _logger.LogDebug("{File}: {Features} features read as {Format}, {Crs}",
                                 step.InputPath, dataset.Features.Count, step.From, dataset.Crs.Name);
                if (dataset.RowsWithoutLocation)
                    notices.Add("notice.geo_rows_without_location");
                if (dataset.PartsMissing)
                    notices.Add("notice.osm_incomplete");
                if (fit is not null && step.To == "gpx" &&
                    dataset.Features[0].Geometry is GeoLineString track && track.Times is null &&
                    dataset.Features[0].FindText("time") is not null)
                    notices.Add("notice.geo_gpx_lossy");
            }
            progress?.Report(0.6);

            var outputs = new List<string>();
            try
            {
                if (dataset is not null)
                    Write(dataset, step, outputs, notices, cancellationToken);
                else if (fit is not null)
                {
                    string? path = step.Output.Allocate("csv", null);
                    if (path is not null)
                    {
                        outputs.Add(path);
                        FitFormat.WriteCsv(fit, path);
                    }
                }
            }
            catch
            {
                foreach (string output in outputs)
                    TryDelete(output);
                throw;
            }

            notices.Report();
            progress?.Report(1.0);
            return (IReadOnlyList<string>)outputs;
        }, cancellationToken);

    private static GeoDataset Read(ConversionStep step, CancellationToken cancellationToken) => step.From switch
    {
        "geojson" => GeoJsonFormat.Read(step.InputPath, cancellationToken),
        "kml" => KmlFormat.Read(step.InputPath, zipped: false, cancellationToken),
        "kmz" => KmlFormat.Read(step.InputPath, zipped: true, cancellationToken),
        "gpx" => GpxFormat.Read(step.InputPath, cancellationToken),
        "shp" => ShapefileFormat.Read(step.InputPath, cancellationToken),
        "csv" => GeoCsvFormat.Read(step.InputPath, cancellationToken),
        "osm" => OsmFormat.Read(step.InputPath, cancellationToken),
        _ => throw new NotSupportedException(step.From + " is not a geospatial format."),
    };

    /// <summary>Projects every feature to WGS 84 and stamps the dataset accordingly.</summary>
    /// <remarks>
    /// <para>A CRS that is only approximately known is presumed close enough to WGS 84 and
    /// warned about.</para>
    /// <para>Coordinates that fall outside the planet after projection mean the declared CRS
    /// disagreed with the data: failing then names the projected CRS the file declared,
    /// otherwise the CRS is reported as unknown.</para>
    /// </remarks>
    internal static void ToWgs84(GeoDataset dataset, Notices notices)
    {
        var crs = dataset.Crs;
        if (crs.IsApproximate)
            notices.Add("notice.geo_datum_assumed");
        var features = dataset.Features;
        for (int i = 0; i < features.Count; i++)
        {
            var geometry = features[i].Geometry;
            if (geometry is null)
                continue;
            var projected = crs.IsIdentity ? geometry : geometry.Map(crs.ToLonLat);
            if (!InRange(projected))
                throw dataset.CrsDeclared && !crs.IsGeographic
                    ? new Core.Conversion.ConversionRefusedException("error.geo_bad_coordinates", crs.Name)
                    : new Core.Conversion.ConversionRefusedException("error.geo_unknown_crs", dataset.CrsDeclared ? crs.Name : null);
            if (!ReferenceEquals(projected, geometry))
                features[i] = new GeoFeature(projected, features[i].Properties);
        }
        dataset.Crs = GeoCrs.Wgs84;
    }

    /// <summary>
    /// True when every coordinate is finite, latitude within ±90° (a small epsilon for
    /// edges that a rounding step nudges over), longitude within ±360°.
    /// </summary>
    private static bool InRange(GeoGeometry geometry)
    {
        foreach (var point in geometry.Coordinates())
            if (!point.IsFinite || point.Y < -90.000001 || point.Y > 90.000001 || point.X < -360 || point.X > 360)
                return false;
        return true;
    }

    private static void Write(GeoDataset dataset, ConversionStep step,
                              List<string> outputs, Notices notices, CancellationToken cancellationToken)
    {
        string? path;
        switch (step.To)
        {
            case "geojson" or "kml" or "kmz" or "gpx" or "csv":
                path = step.Output.Allocate(step.To, null);
                if (path is null)
                    return;
                break;
            case "shp":
                WriteShapefiles(dataset, step, outputs, notices, cancellationToken);
                return;
            default:
                throw new NotSupportedException(step.To + " is not a geospatial format.");
        }
        outputs.Add(path);
        switch (step.To)
        {
            case "geojson":
                GeoJsonFormat.Write(dataset, path, cancellationToken);
                break;
            case "kml":
            case "kmz":
                KmlFormat.Write(dataset, path, zipped: step.To == "kmz", cancellationToken);
                break;
            case "gpx":
                if (GpxFormat.Write(dataset, path, cancellationToken))
                    notices.Add("notice.geo_gpx_lossy");
                break;
            default:
                GeoCsvFormat.Write(dataset, path, cancellationToken);
                break;
        }
    }

    private static void WriteShapefiles(GeoDataset dataset, ConversionStep step,
                                        List<string> outputs, Notices notices, CancellationToken cancellationToken)
    {
        var groups = ShapefileFormat.Plan(dataset);
        if (groups.Count > 1)
            notices.Add("notice.geo_shapefile_split");
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? suffix = groups.Count == 1 ? null : group.Kind switch
            {
                ShapeKind.Point => "_points",
                ShapeKind.Line => "_lines",
                _ => "_polygons",
            };
            string? path = AllocateShapefile(step.Output, suffix);
            if (path is null)
                continue;
            outputs.AddRange([path, .. Siblings(path)]);
            var points = group.Records.SelectMany(record => record.Geometry?.Coordinates() ?? Array.Empty<Coord>());
            // When only some of the layer's points carry a height, the whole layer drops to XY
            // rather than an arbitrary subset keeping one.
            bool zDropped = dataset.SparseHeights
                            && points.Any(point => point.HasZ)
                            && points.Any(point => !point.HasZ);
            var measurement = ShapefileFormat.Write(group, path, cancellationToken, dropHeights: zDropped);
            if (zDropped)
                notices.Add("notice.geo_heights_dropped");
            if (measurement.TextCut)
                notices.Add("notice.geo_text_cut");
            if (measurement.ColumnsDropped)
                notices.Add("notice.geo_columns_dropped");
            if (measurement.NamesChanged)
                notices.Add("notice.geo_field_names");
        }
    }

    private static string[] Siblings(string shp)
    {
        var siblings = new string[SiblingExtensions.Length];
        for (int i = 0; i < siblings.Length; i++)
            siblings[i] = Path.ChangeExtension(shp, SiblingExtensions[i]);
        return siblings;
    }

    /// <summary>The first allocated .shp path whose sibling files are free; up to 100 variants.</summary>
    private static string? AllocateShapefile(Core.Conversion.IOutputAllocator output, string? suffix)
    {
        for (int attempt = 1; attempt <= 100; attempt++)
        {
            string? shp = output.Allocate("shp", attempt == 1 ? suffix : suffix + '_' + attempt);
            if (shp is null)
                return null;
            if (!File.Exists(shp) && Siblings(shp).Any(File.Exists))
                continue;
            return shp;
        }
        throw new IOException("No free name for the shapefile.");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Collects notice keys; <see cref="Report"/> names the first of them in priority order to the job.
    /// </summary>
    /// <remarks>
    /// One step gives the user one line, so only the highest-priority key is reported; the
    /// datum notice comes first. The keys are the UI's i18n keys; this class neither knows nor
    /// cares which translations exist.
    /// </remarks>
    internal sealed class Notices
    {
        private static readonly string[] Priority =
        [
            "notice.geo_datum_assumed",
            "notice.osm_incomplete",
            "notice.geo_gpx_lossy",
            "notice.geo_heights_dropped",
            "notice.geo_text_cut",
            "notice.geo_columns_dropped",
            "notice.geo_rows_without_location",
            "notice.geo_field_names",
            "notice.geo_shapefile_split",
        ];

        private readonly Action<string>? _sink;
        private readonly HashSet<string> _keys = [];

        public Notices(Action<string>? sink) => _sink = sink;

        public void Add(string key) => _keys.Add(key);

        /// <summary>The keys recorded so far, in no particular order.</summary>
        public IReadOnlyCollection<string> Keys => _keys;

        public void Report()
        {
            if (_sink is null)
                return;
            string? key = Priority.FirstOrDefault(_keys.Contains);
            if (key is not null)
                _sink(key);
        }
    }
}
