namespace Belvoto.Core.Models;

/// <summary>
/// A point in device-independent pixels. This type lives in Core rather than
/// reusing <c>System.Windows.Point</c> so that the Core project does not carry a
/// WPF dependency; platform and UI layers convert at their boundary.
/// </summary>
public readonly record struct DipPoint(double X, double Y);

/// <summary>
/// An axis-aligned rectangle in device-independent pixels, origin top-left.
/// See <see cref="DipPoint"/> for why this duplicates the WPF equivalent.
/// </summary>
public readonly record struct DipRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Exclusive edge: a rectangle at X 10 with Width 5 has Right 15, one past its last covered
    /// coordinate.
    /// </summary>
    public double Right => X + Width;
    /// <summary>
    /// Exclusive like Right, so adjacent rectangles share an edge value without overlapping.
    /// </summary>
    public double Bottom => Y + Height;

    /// <summary>
    /// True when <paramref name="r"/> is fully contained within this rectangle.
    /// The small epsilon tolerates floating point noise introduced by the
    /// DIP-to-physical coordinate conversion.
    /// </summary>
    public bool Contains(DipRect r) =>
        r.X >= X - 1e-9 && r.Y >= Y - 1e-9 && r.Right <= Right + 1e-9 && r.Bottom <= Bottom + 1e-9;
}
