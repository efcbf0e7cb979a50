namespace Belvoto.Core.Models;

/// <summary>
/// A simple color, without alpha (which you usually don't need when working over a known background).
/// </summary>
public readonly record struct RgbColor(double Red, double Green, double Blue) {

    /// <summary> Perceived luminance in [0, 1] range. </summary>
    public double Luminance {
        get {
            // Channels are expected in 0..1. This is the sRGB-to-linear curve with a 0.03928
            // threshold, and the weights sum to 1, so White gives 1 and Black gives 0.
            static double Linear(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            return 0.2126 * Linear(Red) + 0.7152 * Linear(Green) + 0.0722 * Linear(Blue);
        }
    }

    /// <summary> Creates a new <see cref="RgbColor"/> from bytes. </summary>
    /// <param name="r"> Red channel. </param>
    /// <param name="g"> Green channel. </param>
    /// <param name="b"> Blue channel. </param>
    /// <returns> Newly created <see cref="RgbColor"/>. </returns>
    public static RgbColor FromBytes(byte r, byte g, byte b) =>
        new RgbColor(r / 255.0, g / 255.0, b / 255.0);

    /// <summary> Converts this <see cref="RgbColor"/> back to bytes. </summary>
    /// <returns> Bytes of the color. </returns>
    public (byte R, byte G, byte B) ToBytes() => (
        (byte) Math.Round(Math.Clamp(Red, 0, 1) * 255),
        (byte) Math.Round(Math.Clamp(Green, 0, 1) * 255),
        (byte) Math.Round(Math.Clamp(Blue, 0, 1) * 255)
    );

    /// <summary> Black color. </summary>
    public static readonly RgbColor Black = new RgbColor(0, 0, 0);

    /// <summary> White color. </summary>
    public static readonly RgbColor White = new RgbColor(1, 1, 1);
}
