using Belvoto.Core.Models;

namespace Belvoto.Core.Services;

/// What one shortcut registration came back with. A chord may already be taken by other
/// software, so a refusal is reported rather than raised.
public sealed record HotkeyRegistration(ShortcutAction Action, Shortcut? Shortcut, bool Succeeded, int Win32Error = 0)
{
    /// <summary>
    /// An action with no shortcut assigned counts as success with error 0, so it is not reported as
    /// a refusal.
    /// </summary>
    public static HotkeyRegistration None(ShortcutAction action) => new(action, null, true, 0);
}
