using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>Where the corner buttons of a finished selection go, and what expanding it reaches.
/// DIPs of the selection's monitor, except for the expansion, which is in pixels.</summary>
public static class CornerControls
{
    /// <summary>The side of a corner button.</summary>
    public const double ButtonSize = 28;

    /// <summary>The space between a button and the hole.</summary>
    public const double Gap = 6;

    /// <summary>
    /// The peek button: above the hole's top-right corner, else below its bottom-right corner when
    /// there is no room above, else just inside the top-right corner; always on the screen.
    /// </summary>
    public static DipRect PeekButton(DipRect hole, double screenWidthDip, double screenHeightDip)
    {
        var x = Math.Clamp(hole.Right - ButtonSize, 0, Math.Max(0, screenWidthDip - ButtonSize));
        var above = hole.Y - Gap - ButtonSize;
        var below = hole.Bottom + Gap;
        var y = above >= 0 ? above
            : below + ButtonSize <= screenHeightDip ? below
            : Math.Clamp(hole.Y + Gap, 0, Math.Max(0, screenHeightDip - ButtonSize));
        return new DipRect(x, y, ButtonSize, ButtonSize);
    }

    /// <summary>The expand button, the same size as the peek button and gap DIPs left of it.</summary>
    public static DipRect ExpandButton(DipRect peekButton, double gap) =>
        peekButton with { X = peekButton.X - gap - peekButton.Width };

    /// <summary>
    /// What expanding a selection takes in: the topmost window that holds the whole selection and is
    /// larger than it, clipped to the monitor, else the whole monitor; null when the selection
    /// already is the whole monitor.
    /// </summary>
    public static (PixelRect Rect, bool IsWindow)? ExpandedSelection(PixelRect selected,
        IReadOnlyList<PixelRect> windowFrames, MonitorInfo monitor)
    {
        var window = windowFrames
            .Select(f => f.Intersect(monitor.Bounds))
            .FirstOrDefault(f => f.Contains(selected.Center));
        if (!window.IsEmpty && window.Intersect(selected) == selected && window.Area > selected.Area)
            return (window, true);
        return monitor.Bounds.Area > selected.Intersect(monitor.Bounds).Area ? (monitor.Bounds, false) : null;
    }
}
