using System.Windows;
using System.Windows.Media;

using Media = System.Windows.Media;

namespace Belvoto.Windows.Shared;

/// <summary>
/// Frosted surfaces with saturated, vivid accents — colour used with
/// intention rather than as decoration.
/// </summary>
internal static class Theme
{
    public static readonly Color Blue = Color.FromRgb(0x3D, 0x7B, 0xFF);
    public static readonly Color BlueLight = Color.FromRgb(0x6E, 0xA0, 0xFF);
    public static readonly Color Done = Color.FromRgb(0x3D, 0xDC, 0x97);
    public static readonly Color Attention = Color.FromRgb(0xFF, 0xB2, 0x24);
    public static readonly Color Text = Color.FromRgb(0xEE, 0xF1, 0xF6);
    public static readonly Color TextSecondary = Color.FromRgb(0x9A, 0xA3, 0xB5);
    /// <summary>
    /// Alpha 0xEB is about 92% opaque. GlassLine's 0x1A is about 10% white.
    /// </summary>
    public static readonly Color GlassTint = Color.FromArgb(0xEB, 0x10, 0x12, 0x18);
    public static readonly Color GlassLine = Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF);

    public static readonly Media.FontFamily Font = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Segoe Fluent is the system icon face on Windows 11; Segoe MDL2 the fallback.
    /// </summary>
    public static readonly Media.FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Slight extra leading, in units of the typeface's line height. The type
    /// in this interface is small, and tight leading made the result sheet
    /// read as a wall of text rather than rows of it.
    /// </summary>
    public const double OverlayLineSpacing = 1.2;

    /// <summary>
    /// Frozen brushes are immutable and can be shared across elements and threads. Opacity is fixed
    /// into each brush, so each opacity needs its own brush.
    /// </summary>
    public static SolidColorBrush Brush(this Color c, double opacity = 1)
    {
        var brush = new SolidColorBrush(c) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }
}
