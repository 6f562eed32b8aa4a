/*
 * Checks the radial preset menu in three ways. It checks label layout inside ring slices and hit
 * testing of the hole and the slices. It also checks that the flip key swaps the ring between a
 * profile's front and back presets through RadialViewModel. Slice builds the label input for slice
 * i of count, centred at (150, 150), with DonutGeometry's mid angle and span for that slice.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class DonutTests
{
    private static SliceLabelInput Slice(string name, int i, int count) => new(name, null, false, null, LabelShow.Text, LabelDirection.Plane,
        new SliceShape(new Point(150, 150), 57, 150, DonutGeometry.MidAngle(i, count), DonutGeometry.Span(count), 3));

    [AvaloniaFact]
    public void A_name_that_fits_stays_whole_inside_its_slice_and_one_too_long_is_shortened_inside_it()
    {
        var layout = new SliceLabelLayout(new LabelFonts(new Typeface(FontFamily.Default, weight: FontWeight.SemiBold), new Typeface(FontFamily.Default), FlowDirection.LeftToRight));
        const int count = 12;
        // Slice 0 gets a short name that fits. Every other slice gets one long name with no
        // spaces, so it cannot wrap at a space and has to be cut.
        var slices = Enumerable.Range(0, count).Select(i => Slice(i == 0 ? "JPEG" : "Extraordinarilylongpresetnamewithoutspaces", i, count)).ToList();

        var labels = layout.PlanRing(slices, 1, 1, showCaptions: false);

        Assert.Equal(SliceLabelKind.Text, labels[0].Kind);
        Assert.True(labels[0].NameWhole);
        Assert.Equal(["JPEG"], labels[0].Text!.Lines);
        Assert.True(labels[0].Zone.Contains(labels[0].Text!.InkBox));
        // Index 3 is one of the long-named slices. Its last line ends in an ellipsis, and its rows
        // must still stack inside the slice's zone.
        var cut = labels[3].Text!;
        Assert.False(cut.Whole);
        Assert.EndsWith("…", cut.Lines[^1]);
        Assert.True(LabelText.StackInside(labels[3].Zone, cut.InkBox.Center, cut.Rotation, cut.RowWidths!, cut.LineHeights, cut.InkTop, cut.InkBottom));
    }

    [AvaloniaFact]
    public void A_point_hits_the_hole_the_slice_around_it_or_nothing()
    {
        var menu = new DonutMenu
        {
            OuterRadius = 100, HoleRatio = 0.4,
            Items = [.. "abcd".Select(c => new DonutItem { Id = $"{c}", Label = $"{c}" })],
        };
        // Measure and Arrange give the menu 200 × 200 bounds, centred at (100, 100), before
        // HitTest is called.
        menu.Measure(Size.Infinity);
        menu.Arrange(new Rect(0, 0, 200, 200));

        // (110, 95) is about 11 from the centre, inside the hole of radius 40 (100 × 0.4).
        Assert.Equal(DonutHitKind.Center, menu.HitTest(new Point(110, 95)).Kind);
        // Worked: (170, 60) is 70 right and 40 up, about 81 from the centre, between 40 and 100,
        // so it hits a slice (0 at upper right). (195, 195) is about 134 away, beyond the radius
        // of 100, so it hits nothing.
        Assert.Equal(new DonutHit(DonutHitKind.Slice, 0), menu.HitTest(new Point(170, 60)));
        Assert.Equal(new DonutHit(DonutHitKind.Slice, 1), menu.HitTest(new Point(170, 140)));
        Assert.Equal(new DonutHit(DonutHitKind.Slice, 3), menu.HitTest(new Point(40, 40)));
        Assert.Equal(DonutHitKind.None, menu.HitTest(new Point(195, 195)).Kind);
    }

    [AvaloniaFact]
    public void The_flip_key_turns_the_ring_to_the_back_of_the_files_toolbar_and_back()
    {
        var (services, _) = TestApp.StartServices();
        var store = services.GetRequiredService<UserDataStore>();
        var jpeg = new Preset { Name = "JPEG", TargetFormat = "jpg" };
        var webp = new Preset { Name = "WebP", TargetFormat = "webp" };
        store.Presets.AddRange([jpeg, webp]);
        // The fallback profile applies to a.png; its front lists jpeg and its back lists webp.
        store.Profiles.Add(new ToolbarProfile { Name = "Pictures", IsFallback = true, PresetIds = [jpeg.Id], BackPresetIds = [webp.Id] });
        var radial = services.GetRequiredService<RadialViewModel>();
        radial.Load(["/in/a.png"]);
        var menu = new DonutMenu { Items = radial.Items, CanFlip = radial.CanFlip, FlipKey = radial.FlipKey };
        // The menu raises FaceSwapping on the flip key; the handler toggles the view model's face,
        // which changes radial.Items.
        menu.FaceSwapping += (_, _) => radial.ToggleFace();

        Assert.Equal([jpeg.Id], radial.Items.Select(i => i.Id));
        // Tab is handled as the flip key, so HandleKey returns true; a second press returns to the
        // front.
        Assert.True(menu.HandleKey(Key.Tab, KeyModifiers.None));
        Assert.Equal([webp.Id], radial.Items.Select(i => i.Id));
        Assert.True(menu.HandleKey(Key.Tab, KeyModifiers.None));
        Assert.Equal([jpeg.Id], radial.Items.Select(i => i.Id));
    }
}
