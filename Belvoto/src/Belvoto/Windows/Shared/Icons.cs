/*
 * Builds small icons by parsing path data into WPF shapes on a 24-by-24 canvas, then scaling that
 * canvas to the requested size inside a Viewbox. Each public icon calls Make with its own stroke
 * width and outline data, plus an optional filled shape. Warning and Lock then pass the result
 * through WithInk, which recolors the outline so it contrasts with the fill. ElementExtensions
 * adds Also, which applies a change to any value and returns that same value so a call chain can
 * continue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Belvoto.Windows.Shared;

/// <summary>
/// Small vector glyphs. Segoe Fluent/MDL2 Assets is the system icon sheet, but
/// code points are not guaranteed for every replacement glyph on all Windows
/// builds, so the strokes are drawn directly.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Path data is in 24-unit coordinates, and size only sets the Viewbox, so Check(16, ...) and
    /// Check(48, ...) draw the same shape at different scales.
    /// </summary>
    private static FrameworkElement Make(double size, Color color, double stroke,
        string lines, string? filled = null)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        // The fill is added before the stroke so the outline draws on top of it, and so the
        // outline sits at Children[1], which WithInk relies on.
        if (filled is not null)
        {
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse(filled),
                Fill = Theme.Brush(color),
            });
        }

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse(lines),
            Stroke = Theme.Brush(color),
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });

        // IsHitTestVisible is false so mouse input passes through the icon to whatever control
        // contains it.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = canvas,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// When filled, the pupil circle is drawn twice, once filled and once as part of the stroked
    /// outline.
    /// </summary>
    public static FrameworkElement Eye(double size, Color color, bool filled = false) =>
        Make(size, color, 1.9,
            "M2.5,12 C5.2,7.2 8.4,5 12,5 C15.6,5 18.8,7.2 21.5,12 C18.8,16.8 15.6,19 12,19 C8.4,19 5.2,16.8 2.5,12 Z M12,8.6 A3.4,3.4 0 1 1 11.99,8.6 Z",
            filled ? "M12,8.6 A3.4,3.4 0 1 1 11.99,8.6 Z" : null);

    public static FrameworkElement Expand(double size, Color color) =>
        Make(size, color, 2.0, "M14,4 L20,4 L20,10 M20,4 L13.5,10.5 M10,20 L4,20 L4,14 M4,20 L10.5,13.5");

    public static FrameworkElement Check(double size, Color color) =>
        Make(size, color, 2.4, "M5,12.8 L9.8,17.4 L19,6.8");

    public static FrameworkElement Warning(double size, Color color) =>
        Make(size, color, 2.2,
            "M12,9.5 L12,13.6 M12,17 L12,17.05",
            "M10.3,3.9 C11.1,2.6 12.9,2.6 13.7,3.9 L21.6,17.6 C22.4,18.9 21.4,20.5 19.9,20.5 L4.1,20.5 C2.6,20.5 1.6,18.9 2.4,17.6 Z")
            .WithInk(Colors.Black);

    public static FrameworkElement ChevronDown(double size, Color color) =>
        Make(size, color, 2.4, "M6.5,9.5 L12,15 L17.5,9.5");

    public static FrameworkElement ArrowRight(double size, Color color) =>
        Make(size, color, 2.4, "M4.5,12 L19,12 M13.5,6.5 L19,12 L13.5,17.5");

    public static FrameworkElement Close(double size, Color color) =>
        Make(size, color, 2.6, "M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5");

    public static FrameworkElement Download(double size, Color color) =>
        Make(size, color, 1.8, "M12,3 A9,9 0 1 1 11.99,3 Z M12,7.5 L12,16 M8.2,12.4 L12,16.2 L15.8,12.4");

    public static FrameworkElement Lock(double size, Color color) =>
        Make(size, color, 1.8,
            "M7.5,10.5 L7.5,7.5 C7.5,4.9 9.5,3 12,3 C14.5,3 16.5,4.9 16.5,7.5 L16.5,10.5 M12,14.5 L12,17",
            "M6.2,10.5 L17.8,10.5 C18.9,10.5 19.5,11.1 19.5,12.2 L19.5,19.3 C19.5,20.4 18.9,21 17.8,21 L6.2,21 C5.1,21 4.5,20.4 4.5,19.3 L4.5,12.2 C4.5,11.1 5.1,10.5 6.2,10.5 Z")
            .WithInk(Color.FromRgb(14, 17, 24));

    /// <summary>
    /// Only an icon made with a filled shape has two canvas children, so any other icon is returned
    /// unchanged; the outline brush is 85 percent opaque.
    /// </summary>
    private static FrameworkElement WithInk(this FrameworkElement icon, Color ink)
    {
        if (icon is Viewbox { Child: Canvas { Children.Count: 2 } canvas } &&
            canvas.Children[1] is Path line)
        {
            line.Stroke = Theme.Brush(ink, 0.85);
        }

        return icon;
    }
}

internal static class ElementExtensions
{
    /// <summary>
    /// For example, Icons.Check(16, c).Also(e =&gt; e.Margin = new Thickness(4)) sets the margin
    /// and still yields the icon.
    /// </summary>
    public static T Also<T>(this T element, Action<T> change)
    {
        change(element);
        return element;
    }
}
