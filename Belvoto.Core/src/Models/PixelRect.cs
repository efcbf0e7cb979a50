namespace Belvoto.Core.Models;

/// <summary>Axis-aligned rectangle in device pixels with an exclusive right/bottom edge.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Exclusive edge: with X=10 and Width=5, Right is 15 and column 15 lies outside.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    /// <summary>
    /// Integer division rounds down: Width 5 at X=0 gives a centre X of 2.
    /// </summary>
    public PixelPoint Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>
    /// Empty rectangles never contain a point, because Right is then at most X.
    /// </summary>
    public bool Contains(PixelPoint p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;

    public PixelRect Intersect(PixelRect other)
    {
        int x = Math.Max(X, other.X);
        int y = Math.Max(Y, other.Y);
        int r = Math.Min(Right, other.Right);
        int b = Math.Min(Bottom, other.Bottom);
        // Touching or disjoint rectangles give default, which is the empty rectangle at 0,0 with
        // size 0x0.
        return (r > x && b > y) ? new PixelRect(x, y, r - x, b - y) : default;
    }

    /// <summary>Total pixel count, as long so large virtual desktops stay safe.</summary>
    public long Area => IsEmpty ? 0L : (long)Width * Height;

    public override string ToString() => $"[{X},{Y} {Width}x{Height}]";
}
