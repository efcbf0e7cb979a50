using System.Globalization;
using System.Windows;
using System.Windows.Media;

using Belvoto.Core.Services;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.Services;

/// <summary>
/// Measures translated text as the overlay sets it: the overlay font, with the overlay's extra
/// leading, wrapped at the given width. Sizes are in DIPs.
/// </summary>
internal sealed class WpfTextMeasurer : ITextMeasurer
{
    /// <summary>WPF's own fallback when none of a family list is installed.</summary>
    private const string FallbackFace = "Global User Interface";

    private readonly Typeface _typeface = new(Theme.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>The system DPI, for which glyph metrics are rounded; the sizes themselves are in
    /// DIPs.</summary>
    private readonly double _pixelsPerDip = VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip;

    public (double Width, double Height) Measure(string text, double fontSize, double width)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            _typeface, fontSize, Brushes.Black, _pixelsPerDip)
        {
            LineHeight = LineHeight(fontSize),
        };
        // An infinite width asks for the text's natural, unwrapped size.
        if (double.IsFinite(width))
        {
            formatted.MaxTextWidth = width;
        }

        return (formatted.Width, formatted.Height);
    }

    /// <summary>The overlay's leading, in units of the face's own line height: what the measured and
    /// the drawn text both use, so the text fits the boxes it was fitted to.</summary>
    public static double LineHeight(double fontSize) => fontSize * Theme.Font.LineSpacing * Theme.OverlayLineSpacing;

    /// <summary>The face WPF uses for the overlay font: the first family of the list that is
    /// installed, else WPF's fallback.</summary>
    public static string ResolvedFace()
    {
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in Theme.Font.Source.Split(','))
        {
            if (installed.Contains(name.Trim()))
            {
                return name.Trim();
            }
        }

        return $"{FallbackFace} (none of \"{Theme.Font.Source}\" is installed)";
    }
}
