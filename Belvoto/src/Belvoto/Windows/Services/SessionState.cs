using Windows.Win32;

namespace Belvoto.Windows.Services;

/// <summary>
/// What the shell says about the session, for the log: quiet hours, a full-screen program or
/// presentation mode can each swallow what a shortcut was meant to show.
/// </summary>
internal static class SessionState
{
    /// <summary>The QUNS_* name from SHQueryUserNotificationState, or why it could not be read.</summary>
    public static string NotificationState()
    {
        var hr = PInvoke.SHQueryUserNotificationState(out var state);
        return hr.Succeeded ? state.ToString() : $"unknown (HRESULT 0x{hr.Value:X8})";
    }
}
