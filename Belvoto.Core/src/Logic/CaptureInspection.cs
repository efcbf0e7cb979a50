using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>What a captured picture is like before any text is looked for in it.</summary>
public static class CaptureInspection
{
    /// <summary>The brightest a channel may be for the pixel to count as black.</summary>
    public const byte BlackLevel = 16;

    /// <summary>The share of pixels that may be brighter and the picture still count as black.</summary>
    public const double AllowedBrightShare = 0.005;

    /// <summary>
    /// True when all but a few pixels are black: what protected video and some secure windows
    /// capture as.
    /// </summary>
    public static bool IsNearlyBlack(StillImage image)
    {
        var pixels = image.Pixels;
        var allowed = (long)(image.ByteCount / 4 * AllowedBrightShare);
        long bright = 0;
        for (long i = 0; i < image.ByteCount; i += 4)
        {
            // Blue, green and red; the fourth byte is unused.
            if (pixels[i] > BlackLevel || pixels[i + 1] > BlackLevel || pixels[i + 2] > BlackLevel)
            {
                if (++bright > allowed) return false;
            }
        }
        return true;
    }
}
