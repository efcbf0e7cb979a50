/*
 * Samples a still image's pixels to choose a background colour (median of a thin border ring) and
 * a foreground colour (median of the pixels farthest from that background), guesses the alignment
 * of a block's lines, and fits text into a rectangle. Fitting first tries widening a single line
 * sideways, then shrinks the font in half-point steps, and finally grows the height down to the
 * next block below. The colour helpers all read the image through ColorAt and PixelBounds, and
 * ForegroundColor expects the background that BackgroundColor returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

public static class BlockStyler
{
    public const int RingWidth = 3;
    public const double MinimumForegroundDistance = 0.25;
    public const double FontSizeFactor = 0.78;
    public const double FontSizeStep = 0.5;
    public const double MinimumFontSize = 9;
    public const double NeighbourGap = 6;
    public delegate (double Width, double Height) Measure(string text, double fontSize, double width);

    public static RgbColor BackgroundColor(StillImage image, ImageBox rect)
    {
        var b = PixelBounds(rect, image);
        if (b.Width <= 0 || b.Height <= 0) return RgbColor.White;
        // The ring is at most half the shorter side, so small boxes are not skipped entirely; for
        // a 4x10 box it is min(3, 2) = 2 and every pixel is sampled.
        var ring = Math.Min(RingWidth, Math.Max(1, Math.Min(b.Width, b.Height) / 2));
        var red = new List<double>();
        var green = new List<double>();
        var blue = new List<double>();
        for (var y = b.MinY; y < b.MaxY; y++)
        for (var x = b.MinX; x < b.MaxX; x++)
        {
            // Interior pixels are skipped so only the border ring, which is assumed to show
            // background, feeds the medians.
            if (x >= b.MinX + ring && x < b.MaxX - ring && y >= b.MinY + ring && y < b.MaxY - ring) continue;
            var c = ColorAt(image, x, y);
            red.Add(c.Red);
            green.Add(c.Green);
            blue.Add(c.Blue);
        }
        return new RgbColor(Median(red), Median(green), Median(blue));
    }

    public static RgbColor ForegroundColor(StillImage image, ImageBox rect, RgbColor background)
    {
        var b = PixelBounds(rect, image);
        var sampled = new List<(double Distance, RgbColor Color)>();
        for (var y = b.MinY; y < b.MaxY; y++)
        for (var x = b.MinX; x < b.MaxX; x++)
        {
            var c = ColorAt(image, x, y);
            var d = Distance(c, background);
            if (d >= MinimumForegroundDistance) sampled.Add((d, c));
        }
        // When no pixel differs enough from the background, a black or white chosen for contrast
        // is used instead.
        if (sampled.Count == 0) return ContrastingColor(background);
        // Keeps the most distant twentieth of the candidates, at least one, so 100 candidates give
        // 5 colours, whose per-channel medians become the foreground.
        var deepest = sampled.OrderByDescending(s => s.Distance)
            .Take(Math.Max(1, sampled.Count / 20))
            .Select(s => s.Color)
            .ToList();
        return new RgbColor(
            Median(deepest.Select(c => c.Red)),
            Median(deepest.Select(c => c.Green)),
            Median(deepest.Select(c => c.Blue)));
    }

    public static RgbColor ContrastingColor(RgbColor background)
    {
        var l = background.Luminance;
        // These are contrast ratios of white (luminance 1) and black (luminance 0) against the
        // background, in the form (lighter + 0.05) / (darker + 0.05); for l = 0.2, white gives 4.2
        // and black gives 5, so black is chosen.
        var white = 1.05 / (l + 0.05);
        var black = (l + 0.05) / 0.05;
        return black >= white ? RgbColor.Black : RgbColor.White;
    }

    public static TextAlignmentHint Alignment(IReadOnlyList<TextLine> lines)
    {
        if (lines.Count <= 1) return TextAlignmentHint.Leading;
        var inks = lines.Select(l => l.Ink ?? l.Box).ToList();
        // Edges may differ by half the average ink height, but never by less than 2.
        var tolerance = Math.Max(inks.Average(b => b.Height) * 0.5, 2);
        var centres = inks.Select(b => b.X + b.Width / 2).ToList();
        var lefts = inks.Select(b => b.X).ToList();
        var hasCommonCentre = centres.Max() - centres.Min() <= tolerance;
        var hasCommonLeft = lefts.Max() - lefts.Min() <= tolerance;
        // Lines that share both a left edge and a centre, such as lines of equal width, stay
        // leading.
        return hasCommonCentre && !hasCommonLeft ? TextAlignmentHint.Center : TextAlignmentHint.Leading;
    }

    public static Fit FitText(string text, DipRect rect, double medianLineHeight, IReadOnlyList<DipRect> otherBlocks,
        DipRect bounds, Measure measure, bool isSingleLine = false,
        TextAlignmentHint alignment = TextAlignmentHint.Leading)
    {
        // Rounded down to a half point: a median line height of 20 gives 15.6, then 31.2, floored
        // to 31, so 15.5, never below 9.
        var fontSize = Math.Max(Math.Floor(medianLineHeight * FontSizeFactor * 2) / 2, MinimumFontSize);
        if (isSingleLine)
        {
            var widened = WidenedSingleLine(text, rect, fontSize, alignment, otherBlocks, bounds, measure);
            if (widened is { } r) return new Fit(r, fontSize, false);
        }
        while (fontSize > MinimumFontSize && measure(text, fontSize, rect.Width).Height > rect.Height)
            fontSize = Math.Max(fontSize - FontSizeStep, MinimumFontSize);
        var needed = measure(text, fontSize, rect.Width).Height;
        if (needed <= rect.Height) return new Fit(rect, fontSize, false);
        // The ceiling is the top of the nearest block that starts at or below this rect's bottom
        // and overlaps it horizontally, or the bounds' bottom when there is none.
        var ceiling = otherBlocks
            .Where(b => b.Y >= rect.Bottom - 0.5 && b.Right > rect.X && b.X < rect.Right)
            .Select(b => b.Y)
            .DefaultIfEmpty(bounds.Bottom)
            .Min();
        // The rect never shrinks below its original height.
        var maxHeight = Math.Max(ceiling - rect.Y, rect.Height);
        var height = Math.Min(needed, maxHeight);
        // Truncated only when even the extended height is less than the measured text.
        return new Fit(rect with { Height = height }, fontSize, needed > maxHeight);
    }

    private static DipRect? WidenedSingleLine(string text, DipRect rect, double fontSize,
        TextAlignmentHint alignment, IReadOnlyList<DipRect> otherBlocks, DipRect bounds, Measure measure)
    {
        var natural = measure(text, fontSize, double.PositiveInfinity);
        // Infinite width gives the unwrapped size; if that is over 1.5 times the rect's height,
        // widening is abandoned and FitText falls back to shrinking.
        if (natural.Height > rect.Height * 1.5) return null;
        if (natural.Width <= rect.Width) return rect;
        var rows = otherBlocks.Where(b => b.Bottom > rect.Y && b.Y < rect.Bottom).ToList();
        // Limits come from blocks sharing a vertical band with the rect, kept a gap away; with
        // none, the limit is the bounds edge itself.
        var right = rows.Where(b => b.X >= rect.Right - 0.5).Select(b => b.X).DefaultIfEmpty(bounds.Right + NeighbourGap).Min() - NeighbourGap;
        var left = rows.Where(b => b.Right <= rect.X + 0.5).Select(b => b.Right).DefaultIfEmpty(bounds.X - NeighbourGap).Max() + NeighbourGap;
        var natW = Math.Ceiling(natural.Width);
        if (alignment == TextAlignmentHint.Leading)
            return rect.X + natW <= right ? rect with { Width = natW } : null;
        if (right - left < natW) return null;
        // Centres the natural width on the old centre, clamped to the limits: X 100, width 40,
        // natural 80 and left 90 give 80, raised to 90.
        var x = Math.Min(Math.Max(rect.X + rect.Width / 2 - natW / 2, left), right - natW);
        return rect with { X = x, Width = natW };
    }

    public static RgbColor ColorAt(StillImage image, int x, int y)
    {
        // Pixels are 4 bytes each in rows of Width; bytes +2, +1 and +0 are passed as red, green
        // and blue.
        var index = (y * image.Width + x) * 4;
        return RgbColor.FromBytes(image.Pixels[index + 2], image.Pixels[index + 1], image.Pixels[index]);
    }

    public static double Median(IEnumerable<double> values)
    {
        var ordered = values.Order().ToList();
        if (ordered.Count == 0) return 0;
        var middle = ordered.Count / 2;
        // An even count averages the two middle values, and an empty input gives 0.
        return ordered.Count % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2 : ordered[middle];
    }

    public static double Distance(RgbColor a, RgbColor b)
    {
        var red = a.Red - b.Red;
        var green = a.Green - b.Green;
        var blue = a.Blue - b.Blue;
        return Math.Sqrt(red * red + green * green + blue * blue);
    }

    private readonly record struct Bounds(int MinX, int MinY, int MaxX, int MaxY)
    {
        public int Width => Math.Max(0, MaxX - MinX);
        public int Height => Math.Max(0, MaxY - MinY);
    }

    /// <summary>
    /// Floor and ceiling widen the box to whole pixels, clipped to the image, so Width or Height is
    /// 0 when it lies outside.
    /// </summary>
    private static Bounds PixelBounds(ImageBox rect, StillImage image) =>
        new(
            Math.Max(0, (int)Math.Floor(rect.X)),
            Math.Max(0, (int)Math.Floor(rect.Y)),
            Math.Min(image.Width, (int)Math.Ceiling(rect.X + rect.Width)),
            Math.Min(image.Height, (int)Math.Ceiling(rect.Y + rect.Height)));

    public sealed record Fit(DipRect Rect, double FontSize, bool IsTruncated);
}
