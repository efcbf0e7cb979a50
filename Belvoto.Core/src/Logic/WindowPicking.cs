using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Which window the region handler has to work with when several qualify: the one the user is looking at.
/// </summary>
public static class WindowPicking
{
    /// <summary>
    /// The largest of the windows in the frontmost application, or <c>null</c> when there are none. An app
    /// may stack several windows over itself, and collection has to reason over a single one of them.
    /// </summary>
    public static WindowInfo? FrontWindow(IReadOnlyList<WindowInfo> windows)
    {
        // Area picks between the app's windows; windows of other apps are never chosen, and with
        // none in front the result is null.
        return windows.Where(w => w.IsForegroundApp).MaxBy(w => w.Bounds.Area);
    }
}
