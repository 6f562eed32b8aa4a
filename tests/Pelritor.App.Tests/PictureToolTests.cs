/*
 * Tests the crop and hide picture tools through their services and view models. The source is a 40
 * × 20 PNG, red on the left half and blue on the right, so the colour at a known pixel shows which
 * part of the source ended up there. Colour reads one pixel as a hex string. Until pumps the
 * Avalonia dispatcher while it polls, because the hide window's preview loads asynchronously.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

/// <summary>The picture tool windows, through the view models and services they run.</summary>
public class PictureToolTests
{
    /// <summary>A 40 × 20 picture: red on the left half, blue on the right.</summary>
    private static string RedBlue(string folder)
    {
        var path = Path.Combine(folder, "pic.png");
        using var image = new MagickImage(MagickColors.Red, 40, 20);
        // Columns 20 to 39 are painted blue, so columns 0 to 19 stay red.
        image.Draw(new ImageMagick.Drawing.Drawables().FillColor(MagickColors.Blue).Rectangle(20, 0, 39, 19));
        image.Write(path, MagickFormat.Png);
        return path;
    }

    private static string Colour(IPixelCollection<byte> pixels, int x, int y) => pixels.GetPixel(x, y).ToColor()!.ToHexString();

    private static async Task Until(Func<bool> done)
    {
        // Up to 200 rounds of 25 ms, about 5 seconds. RunJobs runs queued UI work in each round so
        // posted work can finish, and the final assert fails the test if done is still false.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(done());
    }

    [Fact]
    public async Task A_crop_writes_the_chosen_rectangle()
    {
        var (services, files) = TestApp.StartServices();
        var source = RedBlue(files);
        var tool = new Preset { Name = "Crop", Kind = PresetKind.Tool, Tool = "crop", Output = { Location = OutputLocation.Subfolder, SubfolderName = "out" } };

        // Worked: x 16 with width 10 takes columns 16 to 25. The source is red up to column 19 and
        // blue from 20, so output column 3 is red and column 4 is blue.
        var result = await CropService.CropFileAsync(source, 16, 0, 10, 20, tool,
            services.GetRequiredService<UserDataStore>(), services.GetRequiredService<ILocalizer>());

        Assert.Equal(CropStatus.Success, result.Status);
        // The Subfolder rule places the crop in out, keeping the source's name and format.
        Assert.Equal(Path.Combine(files, "out", "pic.png"), result.OutputPath);
        using var cropped = new MagickImage(result.OutputPath!);
        using var pixels = cropped.GetPixels();
        Assert.Equal((10u, 20u), (cropped.Width, cropped.Height));
        Assert.Equal(MagickColors.Red.ToHexString(), Colour(pixels, 3, 10));
        Assert.Equal(MagickColors.Blue.ToHexString(), Colour(pixels, 4, 10));
    }

    [Fact]
    public async Task A_perspective_crop_straightens_the_quad_to_its_size()
    {
        var (services, files) = TestApp.StartServices();
        var source = RedBlue(files);
        var tool = new Preset { Name = "Crop", Kind = PresetKind.Tool, Tool = "crop" };
        // The right half, its top corners pulled in: a tilted quad over blue only.
        var quad = new CropQuad(new Point(0.6, 0.1), new Point(0.9, 0.2), new Point(1, 1), new Point(0.55, 0.9));

        // The rectangle is the whole picture; the quad's corners, given as fractions of it, choose
        // the area to straighten.
        var result = await CropService.CropFileAsync(source, 0, 0, 40, 20, tool,
            services.GetRequiredService<UserDataStore>(), services.GetRequiredService<ILocalizer>(), corners: quad);

        using var straight = new MagickImage(result.OutputPath!);
        // The quad spans x from 0.55 to 1, which is columns 22 to 40 of 40, all blue, so the
        // centre of the straightened output must be blue.
        Assert.Equal(CropMath.PerspectiveSize(quad, 40, 20), new PixelSize((int)straight.Width, (int)straight.Height));
        using var pixels = straight.GetPixels();
        Assert.Equal(MagickColors.Blue.ToHexString(), Colour(pixels, (int)straight.Width / 2, (int)straight.Height / 2));
    }

    [Fact]
    public void A_corner_moves_only_where_the_quad_stays_convex()
    {
        var quad = CropQuad.Full;

        // On a 100 × 50 picture, moving the top-left to (0.2, 0.1) keeps the quad convex and is
        // accepted. Dragging it to (0.9, 0.9) would cross the shape, so the quad stays unchanged.
        // A point outside 0..1 leaves the top-right at (1, 0).
        var moved = CropMath.MoveCorner(quad, 0, new Point(0.2, 0.1), 100, 50);
        var crossed = CropMath.MoveCorner(quad, 0, new Point(0.9, 0.9), 100, 50);
        var outside = CropMath.MoveCorner(quad, 1, new Point(1.5, -0.5), 100, 50);

        Assert.Equal(new Point(0.2, 0.1), moved.TopLeft);
        Assert.Equal(quad, crossed);
        Assert.Equal(new Point(1, 0), outside.TopRight);
        Assert.Equal(new PixelSize(100, 50), CropMath.PerspectiveSize(quad, 100, 50));
        // Worked: the rectangular quad from (0.2, 0.1) to (1, 1) on 100 × 50 gives x 20, y 5,
        // width 80 and height 45. The moved quad, with one corner shifted, is not a rectangle and
        // gives null.
        Assert.Equal(new PixelRect(20, 5, 80, 45), CropMath.AxisAlignedRect(new CropQuad(new Point(0.2, 0.1), new Point(1, 0.1), new Point(1, 1), new Point(0.2, 1)), 100, 50));
        Assert.Null(CropMath.AxisAlignedRect(moved, 100, 50));
    }

    [AvaloniaFact]
    public async Task Hidden_areas_are_written_boxed_and_blurred()
    {
        var (services, files) = TestApp.StartServices();
        var source = RedBlue(files);
        var tool = new Preset { Name = "Hide", Kind = PresetKind.Tool, Tool = "hide", Output = { Location = OutputLocation.Subfolder, SubfolderName = "out" } };
        Preset? sent = null;
        using var hide = new HideWindowViewModel([source], tool, services.GetRequiredService<ILocalizer>(),
            services.GetRequiredService<UserDataStore>(), _ => "png", (_, conversion) => sent = conversion);
        await Until(() => hide.PreviewImage is not null && !hide.IsBusy);

        // Areas are fractions of the picture: the first quarter (columns 0 to 9) is boxed and the
        // next half (columns 10 to 29) is blurred.
        hide.Areas.Add(new Rect(0, 0, 0.25, 1), HideStyle.Box);
        hide.Areas.Add(new Rect(0.25, 0, 0.5, 1), HideStyle.Blur);
        // Saving hands a preset to the callback rather than writing a file; the test runs that
        // preset through ConversionService to get the output.
        await hide.SaveAsync();
        var job = await services.GetRequiredService<ConversionService>().RunAsync(sent!, [source]);

        using var hidden = new MagickImage(Assert.Single(job.Outputs));
        using var pixels = hidden.GetPixels();
        // Column 5 is boxed to black. Column 19 lies in the blur across the red/blue seam, so it
        // mixes both colours. Column 38 is outside every area and stays blue.
        Assert.Equal(MagickColors.Black.ToHexString(), Colour(pixels, 5, 10));
        var seam = pixels.GetPixel(19, 10).ToColor()!;
        Assert.True(seam.R > 0 && seam.B > 0, "the blur mixes red and blue at the seam");
        Assert.Equal(MagickColors.Blue.ToHexString(), Colour(pixels, 38, 10));
    }

    [AvaloniaFact]
    public void The_preview_covers_pixelate_the_picture_and_leave_it_whole()
    {
        using var preview = new MagickImage(RedBlue(TestApp.StartServices().Files));

        // Pixelates with 8, matching the eight-pixel cell 16..23 checked below.
        using var cover = HideService.Cover(preview, HideStyle.Pixelate, 8);
        // 40 × 20 pixels at 4 bytes each; each row is 40 × 4 bytes.
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(40 * 20 * 4);
        try
        {
            cover.CopyPixels(new PixelRect(0, 0, 40, 20), buffer, 40 * 20 * 4, 40 * 4);
            var bytes = new byte[40 * 20 * 4];
            System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length);
            // BGRA: the cell over the seam (16..23) is one colour, a mix of red and blue.
            var at16 = bytes.AsSpan((10 * 40 + 16) * 4, 4).ToArray();
            // Worked: row 10, column 23 starts at (10 × 40 + 23) × 4 = 1692.
            var at23 = bytes.AsSpan((10 * 40 + 23) * 4, 4).ToArray();
            Assert.Equal(at16, at23);
            // In BGRA, byte 0 is blue and byte 2 is red; both nonzero shows the cell mixes the two
            // halves.
            Assert.True(at16[0] > 0 && at16[2] > 0);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        }
        using var pixels = preview.GetPixels();
        // Column 19 of the preview is still red, so Cover left the pixels of the picture passed to
        // it unchanged.
        Assert.Equal(MagickColors.Red.ToHexString(), Colour(pixels, 19, 10));
    }

    [AvaloniaFact]
    public async Task A_hide_tool_preset_opens_its_window_and_cancel_writes_nothing()
    {
        var (services, files) = TestApp.StartServices();
        var source = RedBlue(files);
        var tool = new Preset { Name = "Hide", Kind = PresetKind.Tool, Tool = "hide" };

        // Open picks the window from the preset's tool; the PNG preset at the end has no tool and
        // gets null.
        var window = Assert.IsType<HideWindow>(PictureToolWindows.Open(tool, [source], services.GetRequiredService<ConversionService>()));
        var hide = (HideWindowViewModel)window.DataContext!;
        await Until(() => hide.PreviewImage is not null && !hide.IsBusy);
        hide.Areas.Add(new Rect(0, 0, 0.5, 0.5));
        // Cancel closes the window even with an area drawn; the folder still holds only pic.png,
        // so nothing was written.
        hide.CancelCommand.Execute(null);

        Assert.False(window.IsVisible);
        Assert.Equal(["pic.png"], Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.Null(PictureToolWindows.Open(new Preset { Name = "PNG", TargetFormat = "png" }, [source], services.GetRequiredService<ConversionService>()));
    }
}
