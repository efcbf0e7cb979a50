using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Makes the OCR engine's boxes fit the crop they were read from before anything is grouped or drawn:
/// a box reaching past an edge is cut back to it, and a line left with no box is dropped.
/// </summary>
public static class BoxNormalizer
{
    public static IReadOnlyList<TextLine> Normalize(StillImage crop, IReadOnlyList<TextLine> lines) =>
        lines
            .Select(l => l with { Box = Clamp(l.Box, crop), Ink = l.Ink is { } ink ? Clamp(ink, crop) : null })
            .Where(l => l.Box is { Width: > 0, Height: > 0 })
            .ToList();

    private static ImageBox Clamp(ImageBox box, StillImage crop)
    {
        var x = Math.Clamp(box.X, 0, crop.Width);
        var y = Math.Clamp(box.Y, 0, crop.Height);
        return new ImageBox(x, y, Math.Clamp(box.MaxX, x, crop.Width) - x, Math.Clamp(box.MaxY, y, crop.Height) - y);
    }
}
