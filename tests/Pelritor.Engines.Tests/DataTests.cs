/*
 * Runs the data, mail, geo, 3D model, font, subtitle and G-code converters on small files written
 * into a temporary folder, and checks what comes out. Convert wraps an input in a ConversionStep
 * with a bare preset for the target format and requires exactly one output file. Many tests chain
 * steps, each output feeding the next, so values must survive the whole trip. Outline compares
 * fonts by what Skia draws, and the STL tests read the binary layout directly.
 */
using System.Numerics;
using System.Text.Json;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Data;
using Pelritor.Engines.Email;
using Pelritor.Engines.Fonts;
using Pelritor.Engines.Gcode;
using Pelritor.Engines.Geo;
using Pelritor.Engines.Models3D;
using Pelritor.Engines.Subtitles;
using SkiaSharp;

namespace Pelritor.Engines.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-data-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task JsonGoesThroughYamlAndTomlToCsv()
    {
        var json = Write("people.json", """[{"name": "Ada", "age": 36, "box": {"size": 2}}, {"name": "Alan", "age": 41}]""");
        var data = new DataConverter();

        var yaml = await Convert(data, json, "json", "yaml");
        var toml = await Convert(data, yaml, "yaml", "toml");
        var csv = await Convert(data, toml, "toml", "csv");

        // A top-level array of objects becomes a TOML array of tables named items, since TOML
        // needs a table at its root.
        Assert.Contains("[[items]]", File.ReadAllText(toml));
        // The nested box.size becomes a dotted column, Alan's row ends with an empty cell because
        // he has no box, and lines end in CRLF.
        Assert.Equal("name,age,box.size\r\nAda,36,2\r\nAlan,41,\r\n", File.ReadAllText(csv));
    }

    [Fact]
    public async Task ValuesKeepWhatTheyAreBetweenTreeFormats()
    {
        var yaml = Write("values.yaml", "tiny: 1.2345678901234567e-20\nhex: 0x1F\n\"<<\": kept\nbell: \"a\\x01b\"\n");
        var data = new DataConverter();

        var json = await Convert(data, yaml, "yaml", "json");
        var again = await Convert(data, await Convert(data, json, "json", "yaml"), "yaml", "json");
        var toml = File.ReadAllText(await Convert(data, yaml, "yaml", "toml"));
        var xml = File.ReadAllText(await Convert(data, yaml, "yaml", "xml"));

        // The tiny float keeps all 17 significant digits.
        Assert.Contains("1.2345678901234567E-20", File.ReadAllText(json));
        // After JSON, YAML and JSON again, the quoted << is still an ordinary key and not taken as
        // a YAML merge key.
        Assert.Contains("\"<<\": \"kept\"", File.ReadAllText(again));
        // 0x1F is read as a hexadecimal integer and written to TOML as 31.
        Assert.Contains("hex = 31", toml);
        // U+0001 is not allowed in XML 1.0 text, so it is dropped and the element holds ab.
        Assert.Contains(">ab<", xml);
    }

    [Fact]
    public async Task SemicolonCsvIsReadAsATable()
    {
        var csv = Write("table.csv", "name;note\r\nAda;\"one; two\"\r\n");

        var json = await Convert(new DataConverter(), csv, "csv", "json");

        using var document = JsonDocument.Parse(File.ReadAllText(json));
        // The semicolon is taken as the separator, and the one inside quotes stays part of the
        // note.
        Assert.Equal("one; two", document.RootElement[0].GetProperty("note").GetString());
    }

    [Fact]
    public async Task ContactsAndEventsBecomeCsv()
    {
        var vcf = Write("people.vcf", "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ada Lovelace\r\nEMAIL:ada@example.org\r\nEND:VCARD\r\n");
        var ics = Write("events.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:1@test\r\nDTSTART:20240501T100000Z\r\nDTEND:20240501T110000Z\r\nSUMMARY:Standup\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");

        var contacts = File.ReadAllLines(await Convert(new DataConverter(), vcf, "vcf", "csv"));
        var events = File.ReadAllLines(await Convert(new DataConverter(), ics, "ics", "csv"));

        Assert.StartsWith("Ada Lovelace,", contacts[1]);
        Assert.Contains("ada@example.org", contacts[1]);
        // Row 0 is the header; event rows begin with a kind column, then the summary, then the UTC
        // start in ISO form ending in Z.
        Assert.StartsWith("event,Standup,2024-05-01T10:00:00Z,", events[1]);
        var day = Write("day.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:2@test\r\nDTSTART:20240502\r\nSUMMARY:Off\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        // A date-only DTSTART is written as a bare date, with an empty end and true in the column
        // after it.
        Assert.StartsWith("event,Off,2024-05-02,,true,", File.ReadAllLines(await Convert(new DataConverter(), day, "ics", "csv"))[1]);
    }

    [Fact]
    public async Task AWebArchivePictureListedWithCommasIsEmbedded()
    {
        // The picture appears only in srcset, whose candidates are separated by commas, while the
        // data URI itself holds a comma after base64.
        var mht = Write("page.mht", "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"b\"; type=\"text/html\"\r\n\r\n--b\r\n"
            + "Content-Type: text/html\r\n\r\n<img srcset=\"data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7 1x\">\r\n--b--\r\n");

        var html = File.ReadAllText(await Convert(new EmlConverter(), mht, "mhtml", "html"));

        Assert.Contains("src=\"data:image/gif;base64,R0lGOD", html);
    }

    [Fact]
    public async Task ANamelessContactIsNamedAfterItsEmail()
    {
        var csv = Write("people.csv", "Email,Phone\r\nada@example.org (work),+44 1234\r\n");

        var vcf = File.ReadAllText(await Convert(new DataConverter(), csv, "csv", "vcf"));

        // With no name column, FN falls back to the email with its (work) note removed.
        Assert.Contains("FN:ada@example.org\r\n", vcf);
    }

    [Fact]
    public async Task GpxTrackGoesToGeoJsonAndKml()
    {
        var gpx = Write("walk.gpx", """
            <gpx version="1.1" creator="test" xmlns="http://www.topografix.com/GPX/1/1"><trk><name>Walk</name><trkseg>
            <trkpt lat="48.1" lon="11.5"><ele>520</ele></trkpt><trkpt lat="48.2" lon="11.6"><ele>530</ele></trkpt>
            </trkseg></trk></gpx>
            """);
        var geo = new GeoConverter();

        var geojson = await Convert(geo, gpx, "gpx", "geojson");
        var kml = await Convert(geo, geojson, "geojson", "kml");

        using var document = JsonDocument.Parse(File.ReadAllText(geojson));
        var geometry = document.RootElement.GetProperty("features")[0].GetProperty("geometry");
        Assert.Equal("LineString", geometry.GetProperty("type").GetString());
        Assert.Equal(530, geometry.GetProperty("coordinates")[1][2].GetDouble());
        // KML writes longitude,latitude,height triples separated by spaces, the reverse of GPX's
        // lat then lon.
        Assert.Contains("<coordinates>11.5,48.1,520 11.6,48.2,530</coordinates>", File.ReadAllText(kml));
    }

    [Fact]
    public async Task PointsKeepTheirPlaceAndHeight()
    {
        var geojson = Write("spot.geojson", """{"type": "FeatureCollection", "features": [{"type": "Feature", "properties": {"elevation": 5}, "geometry": {"type": "Point", "coordinates": [1, 2, 30]}}]}""");
        var geo = new GeoConverter();

        var csv = await Convert(geo, geojson, "geojson", "csv");
        var back = await Convert(geo, csv, "csv", "geojson");
        // Takes the first output directly, without Convert's check that exactly one file came out.
        var shp = (await geo.ConvertAsync(new ConversionStep(geojson, "geojson", "shp", new Preset { TargetFormat = "shp" },
            new FolderOutput(_folder, "spot"), _folder), new Progress<double>(), CancellationToken.None))[0];
        // Declares the shapefile's numbers to be metres in an Albers projection centred at
        // longitude -96, latitude 23. The stored point, 1 and 2 metres from that centre, must
        // therefore come back reprojected to about -96, 23.
        File.WriteAllText(Path.ChangeExtension(shp, "prj"), """PROJCS["Albers",GEOGCS["GCS_WGS_1984",DATUM["D_WGS_1984",SPHEROID["WGS_1984",6378137,298.257223563]],PRIMEM["Greenwich",0],UNIT["Degree",0.0174532925199433]],PROJECTION["Albers_Conic_Equal_Area"],PARAMETER["standard_parallel_1",29.5],PARAMETER["standard_parallel_2",45.5],PARAMETER["latitude_of_center",23],PARAMETER["longitude_of_center",-96],PARAMETER["false_easting",0],PARAMETER["false_northing",0],UNIT["metre",1]]""");
        var placed = await Convert(geo, shp, "shp", "geojson");

        using var document = JsonDocument.Parse(File.ReadAllText(back));
        Assert.Equal(30, document.RootElement.GetProperty("features")[0].GetProperty("geometry").GetProperty("coordinates")[2].GetDouble());
        using var albers = JsonDocument.Parse(File.ReadAllText(placed));
        var at = albers.RootElement.GetProperty("features")[0].GetProperty("geometry").GetProperty("coordinates");
        Assert.Equal(-96, at[0].GetDouble(), 3);
        Assert.Equal(23, at[1].GetDouble(), 3);
    }

    [Fact]
    public async Task ObjCubeGoesToStlAndGlb()
    {
        var obj = Write("cube.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\n"
            + "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n");
        var models = new ModelConverter();

        var stl = await Convert(models, obj, "obj", "stl");
        var glb = await Convert(models, stl, "stl", "glb");

        // Binary STL: an 84-byte header and count, then 50 bytes per triangle. Six quads split
        // into 12 triangles, giving 684 bytes.
        Assert.Equal(84 + 12 * 50, new FileInfo(stl).Length);
        var scene = SharpGLTF.Schema2.ModelRoot.Load(glb);
        Assert.Equal(12, scene.LogicalMeshes.Sum(m => m.Primitives.Sum(p => p.GetTriangleIndices().Count())));
    }

    [Fact]
    public async Task ConcaveFacesAreClippedNotFanned()
    {
        // An L of three unit squares, listed from a corner that can't see the whole L: a fan
        // from there folds over itself and covers ground outside it.
        var obj = Write("l.obj", "v 0 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nv 1 2 0\nv 0 2 0\nf 3 4 5 6 1 2\n");

        var stl = File.ReadAllBytes(await Convert(new ModelConverter(), obj, "obj", "stl"));

        double area = 0;
        for (int record = 84; record < stl.Length; record += 50)
        {
            /// <summary>
            /// Each record begins with a 12-byte normal, then three corners of three floats each; a
            /// triangle's area is half the length of the cross product.
            /// </summary>
            Vector3 Corner(int i) => new(BitConverter.ToSingle(stl, record + 12 + i * 12), BitConverter.ToSingle(stl, record + 16 + i * 12), BitConverter.ToSingle(stl, record + 20 + i * 12));
            area += Vector3.Cross(Corner(1) - Corner(0), Corner(2) - Corner(0)).Length() / 2;
        }
        // Three unit squares make 3; triangles that overlap or lie outside the L would change the
        // sum.
        Assert.Equal(3, area, 3);
    }

    [Fact]
    public async Task TtfGoesToWoff2AndBack()
    {
        // A system font read from this fixed path, so the test needs it installed on the machine.
        const string source = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        var fonts = new FontConverter();

        var woff2 = await Convert(fonts, source, "ttf", "woff2");
        var ttf = await Convert(fonts, woff2, "woff2", "ttf");

        Assert.True(new FileInfo(woff2).Length < new FileInfo(source).Length / 2);
        Assert.Equal(Outline(source), Outline(ttf));
    }

    [Fact]
    public async Task SrtGoesToVttAndAss()
    {
        var srt = Write("film.srt", "1\r\n00:00:01,000 --> 00:00:02,500\r\n<i>Hello</i> <font color=\"red\">world</font>\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nFish & chips\r\nline two\r\n");
        var subtitles = new SubtitleConverter();

        var vtt = await Convert(subtitles, srt, "srt", "vtt");
        var ass = await Convert(subtitles, vtt, "vtt", "ass");

        Assert.Contains("00:00:01.000 --> 00:00:02.500\n<i>Hello</i> <c.red>world</c>\n", File.ReadAllText(vtt));
        Assert.Contains("Fish &amp; chips\nline two", File.ReadAllText(vtt));
        var events = File.ReadAllText(ass);
        // ASS times have one-digit hours and centiseconds, italics become {\i1} and {\i0}, and red
        // becomes &H0000FF& because ASS writes colours in blue-green-red order.
        Assert.Contains("Dialogue: 0,0:00:01.00,0:00:02.50,Default,,0,0,0,,{\\i1}Hello{\\i0} {\\c&H0000FF&}world{\\c}\r\n", events);
        Assert.Contains(",,Fish & chips\\Nline two\r\n", events);
    }

    [Fact]
    public async Task SccCaptionBecomesSrt()
    {
        // A pop-on caption whose row ends with delete-to-end-of-row, then is shown and cleared.
        var scc = Write("news.scc", "Scenarist_SCC V1.0\n\n00:00:01:00\t1420 1420 142e 1470 4845 4c4c 4f21 1424 142f\n\n00:00:04:00\t142c\n");

        var srt = await Convert(new SubtitleConverter(), scc, "scc", "srt");

        // SCC times are hours:minutes:seconds:frames, so the pattern leaves the milliseconds open
        // and accepts an end at 3 or 4 seconds.
        Assert.Matches(@"00:00:01,\d{3} --> 00:00:0[34],\d{3}\r?\nHELLO!", File.ReadAllText(srt));
    }

    [Fact]
    public async Task GcodeBecomesSvg()
    {
        // Millimetres with absolute moves: a rapid move to the origin, then four feed moves around
        // a 10 by 10 square.
        var gcode = Write("square.gcode", "G21\nG90\nG0 X0 Y0\nG1 X10 Y0 F600\nG1 X10 Y10\nG1 X0 Y10\nG1 X0 Y0\n");

        var svg = await Convert(new GcodeConverter(), gcode, "gcode", "svg");

        var text = File.ReadAllText(svg);
        Assert.Contains("<svg", text);
        Assert.Contains("<path d=\"", text);
    }

    /// <summary>The glyph count and the outline of a few letters, as Skia reads the font.</summary>
    private static string Outline(string path)
    {
        using var typeface = SKTypeface.FromFile(path);
        using var font = new SKFont(typeface, 100);
        using var outline = font.GetTextPath("Ag&ß");
        // Point count and SVG path data together make any change to the letters' contours show up
        // as a different string.
        return $"{typeface.GlyphCount} {outline.PointCount} {outline.ToSvgPathData()}";
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private async Task<string> Convert(IConverter converter, string input, string from, string to)
    {
        // The output is named after the input and its format, so chained steps never overwrite
        // their input: people.json gives people-json, and the next step gives people-json-yaml.
        var step = new ConversionStep(input, from, to, new Preset { TargetFormat = to },
            new FolderOutput(_folder, Path.GetFileNameWithoutExtension(input) + "-" + from), _folder);
        var outputs = await converter.ConvertAsync(step, new Progress<double>(), CancellationToken.None);
        return Assert.Single(outputs);
    }
}
