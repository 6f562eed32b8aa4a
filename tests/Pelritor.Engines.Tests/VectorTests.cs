/*
 * Tests the vector converter on small files written into a per-test temporary folder: SVG into
 * DXF; HPGL, Gerber and canvas JSON into SVG; and PNG pictures traced into SVG paths. Most tests
 * run one step through Convert, while the text test uses a planned route.
 */
using ACadSharp.Entities;
using ACadSharp.IO;
using ImageMagick;
using ImageMagick.Drawing;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Vector;

namespace Pelritor.Engines.Tests;

public sealed class VectorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-vector-").FullName;
    /// <summary>
    /// Millimetres per CSS pixel at 96 pixels to the inch: 25.4 / 96 ≈ 0.2646, so a 30-pixel side
    /// should be about 7.94 mm.
    /// </summary>
    private const double MillimetresPerPixel = 25.4 / 96;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SvgBecomesDxfWithItsShapes()
    {
        var svg = Write("shapes.svg", """
            <svg xmlns="http://www.w3.org/2000/svg" width="100" height="50">
              <rect x="10" y="10" width="30" height="20" fill="#FF0000"/>
              <circle cx="70" cy="25" r="10" fill="#0000FF"/>
            </svg>
            """);

        var document = DxfReader.Read(await Convert(svg, "svg", "dxf"));

        var square = Assert.Single(document.Entities.OfType<LwPolyline>());
        Assert.True(square.IsClosed);
        Assert.Equal(4, square.Vertices.Count);
        // The width comes from the spread of vertex X values, so it holds wherever the square
        // lands; precision 2 compares to two decimals.
        Assert.Equal(30 * MillimetresPerPixel, square.Vertices.Max(v => v.X) - square.Vertices.Min(v => v.X), 2);
        var circle = Assert.Single(document.Entities.OfType<Circle>());
        Assert.Equal(10 * MillimetresPerPixel, circle.Radius, 2);
        Assert.Equal(new ACadSharp.Color(0, 0, 255), circle.Color);
    }

    [Fact]
    public async Task SvgWithAnEntityNamedOnlyInACommentIsRepaired()
    {
        // The ENTITY text sits inside an XML comment, so it declares nothing and &copy; is
        // undeclared; the rectangle must still come through.
        var svg = Write("named.svg", """
            <svg xmlns="http://www.w3.org/2000/svg" width="100" height="50"><!-- <!ENTITY copy "c"> -->
              <desc>&copy;</desc><rect x="10" y="10" width="30" height="20"/>
            </svg>
            """);

        var document = DxfReader.Read(await Convert(svg, "svg", "dxf"));

        Assert.Single(document.Entities.OfType<LwPolyline>());
    }

    [Fact]
    public async Task HpglPlotBecomesSvg()
    {
        var plt = Write("plot.plt", "IN;SP1;PU0,0;PD400,0,400,400;PU;");

        var svg = File.ReadAllText(await Convert(plt, "plt", "svg"));

        // Per the expected points, X is shifted by 80 and Y is flipped: plotter (0,0) becomes
        // 80,480 and (400,400) becomes 480,80.
        Assert.Contains("<polyline points=\"80,480 480,480 480,80\"", svg);

        // A width set mid-line applies from there on; pen 0 draws no polygon.
        var widths = File.ReadAllText(await Convert(Write("widths.plt", "IN;SP1;PU0,0;PD400,0;PW1;PD400,400;PU;SP0;PM0;PD100,0,100,100;PM2;FP;"), "plt", "svg"));
        // The segment drawn before PW1 is its own polyline ending at 480,480 with the earlier
        // width, so the line splits where the width changes.
        Assert.Contains("<polyline points=\"80,480 480,480\" fill=\"none\" stroke=\"#000000\" stroke-width=\"14\"", widths);
        Assert.DoesNotContain("<polygon", widths);
    }

    [Fact]
    public async Task GerberLayerBecomesSvg()
    {
        // FSLAX26Y26 reads six decimal digits and MOMM sets millimetres, so X10000000 is 10 mm and
        // X5000000Y5000000 is the point (5, 5).
        var gerber = Write("board-F_Cu.gbr", """
            %FSLAX26Y26*%
            %MOMM*%
            %ADD10C,0.5*%
            %ADD11R,2X1*%
            D10*
            X0Y0D02*
            X10000000Y0D01*
            D11*
            X5000000Y5000000D03*
            M02*
            """);

        var svg = File.ReadAllText(await Convert(gerber, "gerber", "svg"));

        Assert.Contains("fill=\"#C83434\"", svg);
        // The D01 draw from (0,0) to (10,0) with the 0.5 circle aperture becomes an unfilled path
        // stroked at the aperture's diameter.
        Assert.Contains("<path d=\"M0 0L10 0\" fill=\"none\" stroke-width=\"0.5\"/>", svg);
        Assert.Contains("<use xlink:href=\"#a11\" transform=\"translate(5 5)\"/>", svg);
    }

    [Fact]
    public async Task CanvasBecomesSvg()
    {
        var canvas = Write("board.canvas", """
            {"nodes": [
              {"id": "a", "type": "text", "x": 0, "y": 0, "width": 200, "height": 80, "text": "First card"},
              {"id": "b", "type": "text", "x": 400, "y": 0, "width": 200, "height": 80, "text": "Second", "color": "1"}
            ], "edges": [{"id": "e", "fromNode": "a", "toNode": "b", "label": "next"}]}
            """);

        var svg = File.ReadAllText(await Convert(canvas, "canvas", "svg"));

        Assert.Contains(">First card</text>", svg);
        Assert.Contains(">next</text>", svg);
        // Card a spans x 0 to 200 and y 0 to 80, so the edge to b starts at its right side's
        // midpoint (200, 40) as a cubic curve.
        Assert.Contains("M200 40 C", svg);
    }

    [Fact]
    public async Task CanvasCodeKeepsItsIndentation()
    {
        var canvas = Write("code.canvas", """
            {"nodes": [{"id": "a", "type": "text", "x": 0, "y": 0, "width": 300, "height": 120, "text": "```\nif x:\n    y  = 1\n```"}]}
            """);

        var svg = File.ReadAllText(await Convert(canvas, "canvas", "svg"));

        // Both the four leading spaces and the doubled space inside the fenced line must survive
        // into the text element.
        Assert.Contains(">    y  = 1</text>", svg);
    }

    [Fact]
    public async Task TwoColourPictureIsTracedToSvg()
    {
        var png = Path.Combine(_folder, "mark.png");
        using (var image = new MagickImage(MagickColors.White, 64, 64))
        {
            // A 32 by 32 black square (16 to 47 inclusive) on a 64 by 64 white field gives two
            // regions, each expected as a filled path.
            new Drawables().FillColor(MagickColors.Black).Rectangle(16, 16, 47, 47).Draw(image);
            image.Write(png);
        }

        var svg = File.ReadAllText(await Convert(png, "png", "svg"));

        Assert.Contains("<path fill=\"#000000\"", svg);
        Assert.Contains("<path fill=\"#ffffff\"", svg);
    }

    [Fact]
    public async Task BlankPictureIsTracedInBlackAndWhite()
    {
        var png = Path.Combine(_folder, "blank.png");
        using (var image = new MagickImage(MagickColors.White, 16, 16))
            image.Write(png);
        var preset = new Preset { TargetFormat = "svg" };
        preset.Trace.Mode = TracingMode.BlackAndWhite;

        var svg = File.ReadAllText(await Convert(png, "png", "svg", preset));

        Assert.DoesNotContain("<path", svg);
    }

    [Fact]
    public async Task LinearRgbPictureIsTracedInItsColour()
    {
        var png = Path.Combine(_folder, "linear.png");
        using (var image = new MagickImage(new MagickColor("#808080"), 16, 16))
        {
            // ColorSpace.RGB is linear RGB in ImageMagick; the grey's #808080 value must still
            // appear unchanged in the path fill.
            image.ColorSpace = ColorSpace.RGB;
            image.Write(png);
        }

        var svg = File.ReadAllText(await Convert(png, "png", "svg"));

        Assert.Contains("<path fill=\"#808080\"", svg);
    }

    [Fact]
    public async Task SvgWithTextBecomesAPngOfItsDrawnSize()
    {
        var svg = Write("label.svg", """
            <svg xmlns="http://www.w3.org/2000/svg" width="160" height="60">
              <rect width="40" height="60" fill="#0000FF"/>
              <text x="50" y="40" font-family="Noto Sans" font-size="30">Tag</text>
            </svg>
            """);
        var preset = new Preset { TargetFormat = "png" };
        preset.Image.Dpi = 72;

        // This goes through PlannedRoute, so converters other than VectorConverter may take part.
        using var png = new MagickImage(await PlannedRoute.ConvertAsync(svg, "svg", preset, _folder));
        using var pixels = png.GetPixels();

        Assert.Equal((160u, 60u), (png.Width, png.Height));
        Assert.Equal(MagickColors.Blue, pixels.GetPixel(20, 30).ToColor());
        // Range(50, 100) scans x 50 to 149 along row 30, where the text is drawn; at least one
        // pixel there must be more than half opaque.
        Assert.Contains(Enumerable.Range(50, 100), x => pixels.GetPixel(x, 30).ToColor()!.A > 128);
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private async Task<string> Convert(string input, string from, string to, Preset? preset = null)
    {
        var converter = new VectorConverter();
        // Fails fast unless VectorConverter itself offers the direct edge, so each test checks
        // that converter alone.
        Assert.Contains(converter.Edges, e => e.From == from && e.To == to);
        // Without a preset, a default targeting the requested format is used; the output is named
        // after the input's stem, and exactly one is required.
        var step = new ConversionStep(input, from, to, preset ?? new Preset { TargetFormat = to },
            new FolderOutput(_folder, Path.GetFileNameWithoutExtension(input)), _folder);
        return Assert.Single(await converter.ConvertAsync(step, null, CancellationToken.None));
    }
}
