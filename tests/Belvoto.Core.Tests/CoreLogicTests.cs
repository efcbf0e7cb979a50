/*
 * Checks the pure rules beneath the capture jobs with fixed numbers, so each assertion doubles as
 * a worked example. Geometry and CornerControls are tested on two monitors side by side: Left, the
 * harness screen at 100%, 1920 px wide, and Right, a 150% monitor starting at x 1920 and reaching
 * 200 px higher. The remaining tests cover box clipping, the near-black check, analytics buckets,
 * language menus, shortcut text, equality and storage, and the modifier keys. No test shares
 * mutable state; the only file written lives in a temporary folder.
 */
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.Tests;

/// <summary>The rules the jobs rest on: geometry, corner controls, box and capture checks, usage
/// buckets, language menus and shortcuts.</summary>
public class CoreLogicTests
{
    private static readonly MonitorInfo Left = Harness.Screen;

    /// <summary>A 150% monitor to the right of the primary one, its top 200 px higher.</summary>
    private static readonly MonitorInfo Right =
        new(@"\\.\DISPLAY2", new PixelRect(1920, -200, 2560, 1440), new PixelRect(1920, -200, 2560, 1400), 144, false);

    private static readonly MonitorInfo[] Both = [Left, Right];

    [Fact]
    public void Geometry_finds_the_monitor_under_a_point_and_the_one_a_window_overlaps_most()
    {
        // Right edges are exclusive: x 1919 is Left's last column and 1920 is Right's first.
        Assert.Equal(Left, Geometry.MonitorAt(new PixelPoint(1919, 500), Both));
        Assert.Equal(Right, Geometry.MonitorAt(new PixelPoint(1920, 500), Both));
        Assert.Equal(Right, Geometry.MonitorAt(new PixelPoint(2000, -150), Both));
        // y -150 lies above Left's top but inside Right's raised area, so at x 100 no monitor
        // holds the point.
        Assert.Null(Geometry.MonitorAt(new PixelPoint(100, -150), Both));

        // From x 1800 to 2200 the rectangle covers 120 px of Left and 280 of Right, so Right wins;
        // shifted to 1700 it covers 220 against 180, and Left wins.
        Assert.Equal(Right, Geometry.MonitorFor(new PixelRect(1800, 100, 400, 300), Both));
        Assert.Equal(Left, Geometry.MonitorFor(new PixelRect(1700, 100, 400, 300), Both));
        Assert.Null(Geometry.MonitorFor(new PixelRect(-500, -500, 100, 100), Both));
    }

    [Fact]
    public void Geometry_window_selection_clips_to_the_monitor_refuses_slivers_and_takes_the_frontmost_frame()
    {
        // Clipping 1800–2200 to Right's left edge at 1920 leaves 280 px.
        Assert.Equal(new PixelRect(1920, 100, 280, 300), Geometry.WindowSelection(new PixelRect(1800, 100, 400, 300), Right));
        // 8 px is a sliver at 150% (the click threshold is 9 px there) but not at 100%.
        Assert.Null(Geometry.WindowSelection(new PixelRect(1912, 100, 16, 300), Right));
        // On Left the same window clips to 1912–1920, 8 px wide, which is kept at 100%.
        Assert.Equal(new PixelRect(1912, 100, 8, 300), Geometry.WindowSelection(new PixelRect(1912, 100, 16, 300), Left));
        Assert.Null(Geometry.WindowSelection(new PixelRect(-500, -500, 100, 100), Left));

        PixelRect[] frames = [new(100, 100, 200, 200), new(0, 0, 1000, 1000)];
        // Frames are ordered front to back: at (150,150) both frames match and the first one is
        // taken; at (500,500) only the big one does.
        Assert.Equal(frames[0], Geometry.WindowSelection(frames, new PixelPoint(150, 150), Left));
        Assert.Equal(frames[1], Geometry.WindowSelection(frames, new PixelPoint(500, 500), Left));
        // A point outside every frame gives null; this overload does not fall back to the monitor.
        Assert.Null(Geometry.WindowSelection(frames, new PixelPoint(1500, 900), Left));
    }

    [Fact]
    public void Geometry_OCR_sizes_keep_the_aspect_and_the_engine_limit()
    {
        Assert.Null(Geometry.OcrPixelSize(10000, 8000));
        // 20000×5000 is halved to keep its 4:1 shape with the long side at 10000, and 3000×12000
        // shrinks by the same factor of 5/6 to 2500×10000.
        Assert.Equal((10000, 2500), Geometry.OcrPixelSize(20000, 5000));
        Assert.Equal((2500, 10000), Geometry.OcrPixelSize(3000, 12000));

        // At 96 DPI a 600×300 crop is doubled; at 144 DPI the same crop gets no upscaled size.
        Assert.Equal((1200, 600), Geometry.OcrUpscaledSize(600, 300, 96));
        Assert.Null(Geometry.OcrUpscaledSize(600, 300, 144));
        // The upscale factor stops where the long side reaches 10000: 10000 / 8000 = 1.25, so the
        // height 100 becomes 125.
        Assert.Equal((10000, 125), Geometry.OcrUpscaledSize(8000, 100, 120));
        Assert.Null(Geometry.OcrUpscaledSize(10000, 10, 96));
    }

    [Fact]
    public void Geometry_converts_between_pixels_and_local_DIPs_on_an_offset_scaled_monitor()
    {
        var point = new PixelPoint(2220, 100);
        var dips = point.ToLocalDips(Right, 1.5);
        // (2220,100) lies 300 px right of and 300 px below Right's corner (1920,-200), and 300 /
        // 1.5 gives 200 DIPs each way.
        Assert.Equal(new DipPoint(200, 200), dips);
        Assert.Equal(point, Geometry.FromLocalDips(dips, Right, 1.5));
        // 200.5 × 1.5 = 300.75, so 1920 + 300.75 and -200 + 300.75 round to 2221 and 101.
        Assert.Equal(new PixelPoint(2221, 101), Geometry.FromLocalDips(new DipPoint(200.5, 200.5), Right, 1.5));

        var rect = new PixelRect(2220, 100, 300, 150);
        // The sizes scale the same way: 300×150 px is 200×100 DIPs.
        Assert.Equal(new DipRect(200, 200, 200, 100), rect.ToLocalDips(Right, 1.5));
        // A box in the crop lands at the selection's corner plus its own offset.
        Assert.Equal(new DipRect(220, 210, 40, 20),
            Geometry.CropBoxToLocalDips(new ImageBox(30, 15, 60, 30), new SelectionResult(Right, rect), 1.5));
    }

    [Fact]
    public void Geometry_drag_rectangles_take_either_corner_order_are_clamped_and_small_ones_are_clicks()
    {
        var bounds = Left.Bounds;
        // The three cases give the same rectangle whichever corners the drag starts and ends at.
        Assert.Equal(new PixelRect(100, 50, 200, 150), Geometry.SelectionRect(new(100, 50), new(300, 200), bounds));
        Assert.Equal(new PixelRect(100, 50, 200, 150), Geometry.SelectionRect(new(300, 200), new(100, 50), bounds));
        Assert.Equal(new PixelRect(100, 50, 200, 150), Geometry.SelectionRect(new(100, 200), new(300, 50), bounds));
        // Points outside Left are clamped to its bounds: x stops at 1920, leaving 120 px, and y
        // -40 becomes 0.
        Assert.Equal(new PixelRect(1800, 0, 120, 100), Geometry.SelectionRect(new(2100, -40), new(1800, 100), bounds));
        // Both corners lie right of Left's edge, so nothing remains after clamping and the result
        // is null.
        Assert.Null(Geometry.SelectionRect(new(2000, 100), new(2100, 200), bounds));

        // 8 px counts as too small at 1.5 and 9 px does not; at scale 1 a 5 px height is already
        // too small.
        Assert.True(Geometry.IsTooSmall(new PixelRect(0, 0, 8, 100), 1.5));
        Assert.True(Geometry.IsTooSmall(new PixelRect(0, 0, 100, 5), 1));
        Assert.False(Geometry.IsTooSmall(new PixelRect(0, 0, 9, 9), 1.5));
    }

    [Fact]
    public void Corner_peek_button_goes_above_else_below_else_inside_and_stays_on_screen()
    {
        // A 28-DIP button sits at the hole's right edge (300 - 28 = 272), with 6 DIPs between it
        // and the top (100 - 6 - 28 = 66).
        Assert.Equal(new DipRect(272, 66, 28, 28), CornerControls.PeekButton(new DipRect(100, 100, 200, 100), 1920, 1080));
        // Above a hole at y 10 there is no room, so the button goes 6 DIPs below its bottom at
        // 110, at 116.
        Assert.Equal(new DipRect(272, 116, 28, 28), CornerControls.PeekButton(new DipRect(100, 10, 200, 100), 1920, 1080));
        // A full-screen hole leaves no room outside, so the button sits inside the top-right
        // corner, 6 DIPs down.
        Assert.Equal(new DipRect(1892, 6, 28, 28), CornerControls.PeekButton(new DipRect(0, 0, 1920, 1080), 1920, 1080));
        // A hole reaching past the right edge keeps the button on screen.
        Assert.Equal(new DipRect(1892, 466, 28, 28), CornerControls.PeekButton(new DipRect(1900, 500, 100, 100), 1920, 1080));
        // The expand button sits left of the peek button with the given 6-DIP gap: 272 - 6 - 28 =
        // 238.
        Assert.Equal(new DipRect(238, 66, 28, 28), CornerControls.ExpandButton(new DipRect(272, 66, 28, 28), 6));
    }

    [Fact]
    public void Corner_expansion_takes_the_enclosing_window_else_the_monitor_else_nothing()
    {
        // The first frame reaches 100 px past Left's left edge, so the window taken in the first
        // case clips to (0,100,800,600); true marks a window result and false the monitor.
        PixelRect[] frames = [new(-100, 100, 900, 600), new(0, 0, 1920, 1040)];
        // The frontmost window under the selection's centre, clipped to the monitor.
        Assert.Equal((new PixelRect(0, 100, 800, 600), true), CornerControls.ExpandedSelection(new PixelRect(200, 200, 100, 100), frames, Left));
        // The window under the centre does not hold the whole selection: the monitor.
        Assert.Equal((Left.Bounds, false), CornerControls.ExpandedSelection(new PixelRect(700, 600, 200, 200), [frames[0]], Left));
        // The selection already is the window: the monitor.
        Assert.Equal((Left.Bounds, false), CornerControls.ExpandedSelection(new PixelRect(0, 100, 800, 600), [frames[0]], Left));
        // When the selection already covers the whole monitor there is nothing larger to take, so
        // the result is null.
        Assert.Null(CornerControls.ExpandedSelection(Left.Bounds, frames, Left));
    }

    [Fact]
    public void Box_normalizer_cuts_boxes_back_to_the_crop_and_drops_lines_left_without_one()
    {
        // The crop is 100×50, so boxes are cut to x 0–100 and y 0–50.
        var crop = Harness.Still(100, 50, 255);
        TextLine[] lines =
        [
            new("left", new ImageBox(-10, 5, 50, 20), 1f, new ImageBox(95, -5, 10, 10)),
            new("corner", new ImageBox(90, 40, 30, 30), 1f),
            new("outside", new ImageBox(150, 10, 20, 20), 1f),
        ];

        // "left" loses its 10 px beyond x 0 (width 50 becomes 40) and its ink box is cut to 95–100
        // by 0–5; "corner" is cut to 10×10; "outside" starts at x 150 and is dropped.
        var normalized = BoxNormalizer.Normalize(crop, lines);

        Assert.Equal(["left", "corner"], normalized.Select(l => l.Text));
        Assert.Equal(new ImageBox(0, 5, 40, 20), normalized[0].Box);
        Assert.Equal(new ImageBox(95, 0, 5, 5), normalized[0].Ink);
        Assert.Equal(new ImageBox(90, 40, 10, 10), normalized[1].Box);
        Assert.Null(normalized[1].Ink);
    }

    [Fact]
    public void Capture_is_nearly_black_up_to_a_few_bright_pixels_and_ignores_the_fourth_byte()
    {
        // 16 still counts as black in every channel and 17 does not.
        Assert.True(CaptureInspection.IsNearlyBlack(Harness.Still(100, 100, 16)));
        Assert.False(CaptureInspection.IsNearlyBlack(Harness.Still(100, 100, 17)));

        var image = Harness.Still(100, 100, 0);
        // Every fourth byte is set to 255 to show that this byte is not counted.
        for (var i = 3; i < image.Pixels.Length; i += 4) image.Pixels[i] = 255;
        for (var p = 0; p < 50; p++) image.Pixels[p * 4 + 2] = 200; // 0.5% of the pixels have red
        // 50 bright pixels out of 10000 still pass.
        Assert.True(CaptureInspection.IsNearlyBlack(image));
        image.Pixels[50 * 4] = 200; // one more, in blue
        // A 51st bright pixel, this time in byte 0, tips the image past the limit.
        Assert.False(CaptureInspection.IsNearlyBlack(image));
    }

    [Fact]
    public void Analytics_buckets_give_bare_codes_and_coarse_ranges()
    {
        // Region and script suffixes are dropped, whitespace trimmed and case folded; null or
        // blank gives "none", and anything not recognised gives "other".
        Assert.Equal(["de", "zh", "en", "none", "none", "other", "other"],
            new[] { "de-DE", "zh_Hant", " EN ", null, " ", "x-klingon", "123" }.Select(AnalyticsBuckets.Code));
        Assert.Equal(["0", "1", "2-5", "2-5", "6-20", "6-20", "21+"], new[] { 0, 1, 2, 5, 6, 20, 21 }.Select(AnalyticsBuckets.Blocks));
        // Lower bounds are inclusive: 500 falls in "500-1000" and 5000 in "5000+".
        Assert.Equal(["0-500", "500-1000", "1000-2000", "2000-5000", "5000+"],
            new long[] { 499, 500, 1999, 4999, 5000 }.Select(AnalyticsBuckets.Milliseconds));
    }

    [Fact]
    public void Language_menus_list_each_language_once_by_name_and_leave_out_the_source()
    {
        // "fr" and "fr-FR" give one French entry, and the list is ordered by name, not by code.
        Assert.Equal([new LanguageOption("en", "English"), new LanguageOption("fr", "French"), new LanguageOption("de", "German")],
            LanguageMenu.TargetOptions(["fr", "de", "fr-FR", "en"]));

        // The source "de-AT" drops German by its bare code; the flag is true only for languages in
        // the given set, so English is false and French true.
        Assert.Equal([new LanguageChoice("en", "English", false), new LanguageChoice("fr", "French", true)],
            LanguageMenu.Choices(["fr", "de", "en"], new HashSet<string> { "fr", "de" }, "de-AT"));
    }

    [Fact]
    public void Shortcuts_read_as_keycaps_compare_by_value_and_survive_the_settings_file()
    {
        // The keycap text lists the modifiers in a fixed order, Ctrl, Shift, Alt, Win, whatever
        // order the flags were combined in.
        Assert.Equal("Alt+Win+A", AppSettings.DefaultTranslateRegion.ToString());
        var changed = new Shortcut(ShortcutModifiers.Shift | ShortcutModifiers.Control, 0x74);
        Assert.Equal("Ctrl+Shift+F5", changed.ToString());
        // Virtual-key 0x74 is F5 and 0x63 is numeric keypad 3, shown as "Num 3".
        Assert.Equal("Win+Num 3", new Shortcut(ShortcutModifiers.Win, 0x63).ToString());

        var same = new Shortcut(ShortcutModifiers.Win | ShortcutModifiers.Alt, 'A');
        Assert.Equal(AppSettings.DefaultTranslateRegion, same);
        // Equal values must also hash alike for shortcuts used as keys.
        Assert.Equal(AppSettings.DefaultTranslateRegion.GetHashCode(), same.GetHashCode());
        Assert.NotEqual(AppSettings.DefaultTranslateWindow, same);

        using var folder = new TempFolder();
        var store = new JsonSettingsStore(Path.Combine(folder.Path, "settings.json"), new TestLog());
        // A shortcut saved as null must load as null rather than come back as the default.
        store.Save(new AppSettings { TranslateRegionShortcut = changed, TranslateWindowShortcut = null, TranslateAgainShortcut = same });
        var loaded = store.Load();
        Assert.Equal(changed, loaded.TranslateRegionShortcut);
        Assert.Null(loaded.TranslateWindowShortcut);
        Assert.Equal(same, loaded.TranslateAgainShortcut);
    }

    [Fact]
    public void Key_names_count_only_held_keys_as_modifiers()
    {
        // Generic and left/right Shift, Ctrl and Alt, and both Win keys count as modifiers.
        Assert.All(new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA5 }, k => Assert.True(KeyNames.IsModifier(k)));
        // The neighbours of those codes, such as 0x5D next to the Win keys and 0x9F and 0xA6
        // around 0xA0–0xA5, do not.
        Assert.All(new[] { 0x13, 0x41, 0x5D, 0x9F, 0xA6 }, k => Assert.False(KeyNames.IsModifier(k)));
    }
}
