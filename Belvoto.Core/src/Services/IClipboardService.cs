/*
 * Clipboard contract whose one method takes text and returns a bool outcome.
 */
namespace Belvoto.Core.Services;

public interface IClipboardService
{
    bool Copy(string text);
}
