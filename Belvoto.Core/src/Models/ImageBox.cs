namespace Belvoto.Core.Models;

/// <summary>
/// Rectangle in image coordinates, typically used for representing OCR text blocks, but
/// other uses are also possible.
/// </summary>
/// <param name="X"> Left edge of the rect, in image coordinates. </param>
/// <param name="Y"> Top edge of the rect, in image coordinates. </param>
/// <param name="Width"> Width of the rect, in pixels. </param>
/// <param name="Height"> Height of the rect, in pixels. </param>
public readonly record struct ImageBox(double X, double Y, double Width, double Height) {

    /// <summary> Leftmost X coordinate. </summary>
    public double MinX => X;

    /// <summary> Topmost Y coordinate. </summary>
    public double MinY => Y;

    /// <summary> Rightmost X coordinate. </summary>
    public double MaxX => X + Width;

    /// <summary> Bottommost Y coordinate. </summary>
    public double MaxY => Y + Height;

    /// <summary> Vertical middle of the rect. </summary>
    public double MidY => Y + Height / 2.0;

    /// <summary>
    /// Returns a new rect that encompasses the current and the other rect.
    /// </summary>
    /// <param name="o"> Other rect. </param>
    /// <returns> A new rect that covers both rects. </returns>
    public ImageBox Union(ImageBox o) {
        // The far edges come from the maxima, so the result covers both boxes. E.g. (0,0,2,2)
        // united with (5,1,1,1) gives (0,0,6,2).
        double minX = Math.Min(X, o.X), minY = Math.Min(Y, o.Y);
        return new ImageBox(minX, minY, Math.Max(MaxX, o.MaxX) - minX, Math.Max(MaxY, o.MaxY) - minY);
    }
}
