using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Monitors, windows and selections in physical pixels, and their conversion to a monitor's local
/// DIPs. Pure arithmetic, so it is tested without a screen.
/// </summary>
public static class Geometry
{
    /// <summary>The largest side, in pixels, Windows' OCR engine reads (its MaxImageDimension).</summary>
    public const int OcrMaxDimension = 10000;

    /// <summary>Below this DPI screen text is small enough that OCR reads an enlarged copy.</summary>
    public const uint OcrUpscaleBelowDpi = 144;

    /// <summary>How much a low-DPI crop is enlarged before it is read.</summary>
    public const int OcrUpscaleFactor = 2;

    /// <summary>A drag shorter than this on either side, in DIPs, is a click rather than a region.</summary>
    public const double ClickThreshold = 6;

    /// <summary>The monitor showing the point, or null when it is on none of them.</summary>
    public static MonitorInfo? MonitorAt(PixelPoint p, IReadOnlyList<MonitorInfo> monitors) =>
        monitors.FirstOrDefault(m => m.Bounds.Contains(p));

    /// <summary>The monitor a window belongs to: the one it overlaps most, or null when it overlaps
    /// none.</summary>
    public static MonitorInfo? MonitorFor(PixelRect window, IReadOnlyList<MonitorInfo> monitors) =>
        monitors.Where(m => m.Bounds.Intersect(window).Area > 0).MaxBy(m => m.Bounds.Intersect(window).Area);

    /// <summary>The part of a window on the monitor, or null when too little of it is there to
    /// select.</summary>
    public static PixelRect? WindowSelection(PixelRect window, MonitorInfo monitor)
    {
        var clipped = window.Intersect(monitor.Bounds);
        return clipped.IsEmpty || IsTooSmall(clipped, monitor.Scale) ? null : clipped;
    }

    /// <summary>The topmost of the frames (they come in z-order, front first) under the point,
    /// clipped to the monitor; null when no frame is under it.</summary>
    public static PixelRect? WindowSelection(IReadOnlyList<PixelRect> frames, PixelPoint p, MonitorInfo monitor) =>
        frames.Where(f => f.Contains(p)).Select(f => WindowSelection(f, monitor)).FirstOrDefault();

    /// <summary>
    /// The size a crop is read at when it is larger than the OCR engine takes: the same aspect, the
    /// longer side at the limit. Null when it fits as it is.
    /// </summary>
    public static (int Width, int Height)? OcrPixelSize(int width, int height) =>
        Math.Max(width, height) <= OcrMaxDimension ? null : Scaled(width, height, (double)OcrMaxDimension / Math.Max(width, height));

    /// <summary>
    /// The enlarged size a crop from a low-DPI monitor is read at, since small screen text reads
    /// better bigger; never past the engine's limit. Null when the crop is read as it is.
    /// </summary>
    public static (int Width, int Height)? OcrUpscaledSize(int width, int height, uint dpi)
    {
        if (dpi >= OcrUpscaleBelowDpi) return null;
        var factor = Math.Min(OcrUpscaleFactor, (double)OcrMaxDimension / Math.Max(width, height));
        return factor > 1 ? Scaled(width, height, factor) : null;
    }

    private static (int Width, int Height) Scaled(int width, int height, double factor) =>
        (Math.Max(1, (int)(width * factor)), Math.Max(1, (int)(height * factor)));

    /// <summary>A rectangle in physical pixels as DIPs from the monitor's own top-left corner.</summary>
    public static DipRect ToLocalDips(this PixelRect r, MonitorInfo m, double scale) =>
        new((r.X - m.Bounds.X) / scale, (r.Y - m.Bounds.Y) / scale, r.Width / scale, r.Height / scale);

    /// <summary>A point in physical pixels as DIPs from the monitor's own top-left corner.</summary>
    public static DipPoint ToLocalDips(this PixelPoint p, MonitorInfo m, double scale) =>
        new((p.X - m.Bounds.X) / scale, (p.Y - m.Bounds.Y) / scale);

    /// <summary>The inverse of <see cref="ToLocalDips(PixelPoint, MonitorInfo, double)"/>, rounded to
    /// the nearest pixel.</summary>
    public static PixelPoint FromLocalDips(DipPoint p, MonitorInfo m, double scale) =>
        new(m.Bounds.X + (int)Math.Round(p.X * scale), m.Bounds.Y + (int)Math.Round(p.Y * scale));

    /// <summary>A box in the crop's pixels (origin at the selection's corner) as the monitor's local
    /// DIPs.</summary>
    public static DipRect CropBoxToLocalDips(ImageBox box, SelectionResult sel, double scale) =>
        new((sel.RectInStill.X + box.X) / scale, (sel.RectInStill.Y + box.Y) / scale, box.Width / scale, box.Height / scale);

    /// <summary>Whether a drag is a click: narrower or lower than the threshold, counted in DIPs so
    /// the same distance means the same on every display.</summary>
    public static bool IsTooSmall(PixelRect r, double scale) =>
        r.Width < ClickThreshold * scale || r.Height < ClickThreshold * scale;

    /// <summary>The rectangle between two corners given in either order, kept inside the bounds;
    /// null when nothing of it is left.</summary>
    public static PixelRect? SelectionRect(PixelPoint a, PixelPoint b, PixelRect bounds)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var rect = new PixelRect(x, y, Math.Max(a.X, b.X) - x, Math.Max(a.Y, b.Y) - y).Intersect(bounds);
        return rect.IsEmpty ? null : rect;
    }
}
