using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Decides where the translation panel opens. Pure geometry: no window, monitor or drawing involved,
/// so ordinary code tests it exhaustively.
/// </summary>
public static class PanelLayout
{
    /// <summary>The height of the layer pill's strip.</summary>
    public const double PillStrip = 52;

    /// <summary>A layer's work area with the layer pill's strip carved off the top.</summary>
    public static DipRect BelowPill(DipRect workArea) =>
        workArea with { Y = workArea.Y + PillStrip, Height = Math.Max(0, workArea.Height - PillStrip) };

    /// <summary>
    /// Where a panel should open: right of the selection when it fits there horizontally, else left of
    /// it, else below it when it fits vertically, else above it, and right of it when nothing fits.
    ///
    /// <para>Whatever opens is clamped to the monitor, since part of a panel off the edge of the screen
    /// can never be moved.</para>
    /// </summary>
    public static DipRect PanelFrame(double width, double height, DipRect selection, DipRect screen, double spacing = 12)
    {
        // Both sides are checked inclusively, so a panel whose edge lands exactly on the screen's
        // edge still counts as fitting.
        bool FitsHorizontally(DipRect r) => r.X >= screen.X && r.Right <= screen.Right;
        bool FitsVertically(DipRect r) => r.Y >= screen.Y && r.Bottom <= screen.Bottom;

        // Every candidate keeps the selection's top or left edge; only the side it opens on
        // differs, each one spacing away from the selection.
        var right = new DipRect(selection.Right + spacing, selection.Y, width, height);
        var left = new DipRect(selection.X - spacing - width, selection.Y, width, height);
        var below = new DipRect(selection.X, selection.Bottom + spacing, width, height);
        var above = new DipRect(selection.X, selection.Y - spacing - height, width, height);

        // The final fallback is the right-hand spot even though it overflows; ClampInside then
        // pulls it back onto the screen.
        var chosen = FitsHorizontally(right) ? right
                   : FitsHorizontally(left) ? left
                   : FitsVertically(below) ? below
                   : FitsVertically(above) ? above
                   : right;

        // Clamping can shift a panel back over the selection, which is why CalloutFor tests where
        // the frame ended up instead of which candidate won.
        return ClampInside(chosen, screen);
    }

    /// <summary>The edge of a callout that carries its arrow.</summary>
    public enum ArrowEdge { Left, Right, Top, Bottom }

    /// <summary>
    /// A callout panel and the arrow that tips it towards the selection it explains.
    /// Frame is the full footprint, arrow included; Arrow is the edge the arrow sits on, or null
    /// when there is none; ArrowOffset is measured from the frame's left or top edge along that edge.
    /// </summary>
    public sealed record Callout(DipRect Frame, ArrowEdge? Arrow, double ArrowOffset);

    /// <summary>
    /// Where a callout panel should open and which edge to tip at the selection. The panel is placed
    /// like PanelFrame and then grows by the arrow's depth on the side facing the selection.
    ///
    /// <para>The arrow tip aims at the middle of the part of the selection beside the panel and always
    /// stays at least the corner radius plus the arrow's half-width away from the panel's corners.
    /// When the panel is too short along the arrow's edge for those margins, the tip sits at its
    /// centre. A panel overlapping the selection gets no arrow.</para>
    /// </summary>
    public static Callout CalloutFor(double width, double height, DipRect selection, DipRect screen,
        double spacing = 12, double arrowDepth = 8, double arrowHalfWidth = 9, double cornerRadius = 10)
    {
        var frame = PanelFrame(width, height, selection, screen, spacing);
        // With the defaults the margin is 10 + 9 = 19, so the arrow's edge must be longer than 38
        // before the tip can move off centre.
        var margin = cornerRadius + arrowHalfWidth;

        // Tip position on the arrow's own axis, computed from the panel's footprint *before* the
        // arrow strip is added, then kept a margin away from either end of the body.
        double Target(double bodyMin, double bodyMax, double selectionMin, double selectionMax)
        {
            var lo = Math.Max(bodyMin, selectionMin);
            var hi = Math.Min(bodyMax, selectionMax);
            // When the selection does not reach the panel's span along this axis, the tip aims at
            // the selection's own middle and the clamp below pulls it onto the body.
            var tip = lo <= hi ? (lo + hi) / 2 : (selectionMin + selectionMax) / 2;
            return bodyMax - bodyMin <= 2 * margin ? (bodyMin + bodyMax) / 2   // no room - dead-centre
                : Math.Min(Math.Max(tip, bodyMin + margin), bodyMax - margin);
        }

        // The half-pixel tolerance absorbs rounding after clamping, so a frame that starts exactly
        // at the selection's right edge still reads as lying to its right.
        if (frame.X >= selection.Right - 0.5)
        {
            // Opening right of the selection, arrow pointing left back at it
            var placed = frame with { X = frame.X - arrowDepth, Width = frame.Width + arrowDepth };
            // The offset is taken from placed.Y, and on a left or right edge that equals frame.Y,
            // because only X and Width change there.
            return new(placed, ArrowEdge.Left, Target(frame.Y, frame.Bottom, selection.Y, selection.Bottom) - placed.Y);
        }
        if (frame.Right <= selection.X + 0.5)
        {
            // Opening left of the selection, arrow pointing right back at it
            var placed = frame with { Width = frame.Width + arrowDepth };
            return new(placed, ArrowEdge.Right, Target(frame.Y, frame.Bottom, selection.Y, selection.Bottom) - placed.Y);
        }
        if (frame.Y >= selection.Bottom - 0.5)
        {
            // Opening below the selection, arrow pointing up
            var placed = frame with { Y = frame.Y - arrowDepth, Height = frame.Height + arrowDepth };
            // The body moves down by nothing; the strip is added above it, so the offset is
            // measured from placed.X, which is the same as frame.X.
            return new(placed, ArrowEdge.Top, Target(frame.X, frame.Right, selection.X, selection.Right) - placed.X);
        }
        if (frame.Bottom <= selection.Y + 0.5)
        {
            // Opening above the selection, arrow pointing down
            var placed = frame with { Height = frame.Height + arrowDepth };
            return new(placed, ArrowEdge.Bottom, Target(frame.X, frame.Right, selection.X, selection.Right) - placed.X);
        }
        return new(frame, null, 0);   // overlapping the selection entirely - no sensible single edge to tip
    }

    /// <summary>
    /// Where the inline language bar goes: above the block it belongs to, so the two read as one, when
    /// the bar fits beside the reserved width on the right within the block's width and stays on screen.
    /// Otherwise it goes below the block, at the same spacing.
    /// </summary>
    public static DipRect LanguageBarFrame(double width, double height, DipRect selection, DipRect screen,
        double reservedRightWidth, double spacing = 6)
    {
        // The bar may only go above when it fits together with the reserved right-hand width
        // inside the selection's own width. For example, 200 + 6 + 80 needs a selection at least
        // 286 wide.
        var fitsAbove = width + spacing + reservedRightWidth <= selection.Width;
        var above = new DipRect(selection.X, selection.Y - spacing - height, width, height);
        var below = new DipRect(selection.X, selection.Bottom + spacing, width, height);
        // Going above also needs the bar's top to stay on screen; if it would not, the bar goes
        // below and is clamped instead.
        return ClampInside(fitsAbove && above.Y >= screen.Y ? above : below, screen);
    }

    /// <summary>Moves a rectangle, and shrinks it only as much as needed, to sit wholly inside bounds.</summary>
    public static DipRect ClampInside(DipRect rect, DipRect bounds)
    {
        // Shrinking comes first, so a rectangle larger than the bounds ends up exactly the bounds'
        // size and the position limits below stay valid.
        var width = Math.Min(rect.Width, bounds.Width);
        var height = Math.Min(rect.Height, bounds.Height);
        // If the bounds have negative width, bounds.Right - width can fall below bounds.X; Min is
        // applied last, so it wins.
        var x = Math.Min(Math.Max(rect.X, bounds.X), bounds.Right - width);
        var y = Math.Min(Math.Max(rect.Y, bounds.Y), bounds.Bottom - height);
        return new(x, y, width, height);
    }
}
