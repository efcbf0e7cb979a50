using Belvoto.Core.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;

namespace Belvoto.Windows.Features.Run;

/// <summary>
/// Remembers the last window of another program that was in the foreground, so that focus can go
/// back to it after a run started while one of the program's own windows (the pill, Settings) was
/// in front. Foreground changes arrive through an out-of-context WinEvent hook on the thread that
/// creates this, which must pump messages (the UI thread).
/// </summary>
internal sealed class ForegroundMemory : IDisposable
{
    /// <summary>
    /// Held in a field: the hook keeps only a native pointer to the delegate, so a collected
    /// delegate would crash the next callback.
    /// </summary>
    private readonly WINEVENTPROC _callback;
    private readonly UnhookWinEventSafeHandle _hook;

    public ForegroundMemory(IAppLog log)
    {
        var now = PInvoke.GetForegroundWindow();
        if (IsUsers(now))
        {
            LastExternal = now;
        }

        _callback = OnForeground;
        _hook = PInvoke.SetWinEventHook(PInvoke.EVENT_SYSTEM_FOREGROUND, PInvoke.EVENT_SYSTEM_FOREGROUND,
            null, _callback, 0, 0, PInvoke.WINEVENT_OUTOFCONTEXT);
        if (_hook.IsInvalid)
        {
            log.Warn("foreground", "SetWinEventHook(EVENT_SYSTEM_FOREGROUND) failed; focus goes back only to a window in front at a run's start");
        }
    }

    /// <summary>The last foreground window owned by another process, or null when none was seen.</summary>
    public HWND LastExternal { get; private set; }

    /// <summary>True for a window that exists and belongs to another process: one of the user's.</summary>
    public static bool IsUsers(HWND hwnd) =>
        !hwnd.IsNull
        && PInvoke.GetWindowThreadProcessId(hwnd, out var process) != 0
        && process != (uint)Environment.ProcessId;

    /// <summary>The window's class name, for the log.</summary>
    public static string ClassName(HWND hwnd)
    {
        Span<char> name = stackalloc char[256];
        var length = PInvoke.GetClassName(hwnd, name);
        return length > 0 ? new string(name[..length]) : "(none)";
    }

    private void OnForeground(HWINEVENTHOOK hook, uint @event, HWND hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime)
    {
        if (IsUsers(hwnd))
        {
            LastExternal = hwnd;
        }
    }

    public void Dispose() => _hook.Dispose();
}
