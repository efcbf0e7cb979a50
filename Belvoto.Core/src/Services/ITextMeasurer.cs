/*
 * Measures text at a font size within a given width, returning width and height.
 */
namespace Belvoto.Core.Services;

public interface ITextMeasurer
{
    (double Width, double Height) Measure(string text, double fontSize, double width);
}
