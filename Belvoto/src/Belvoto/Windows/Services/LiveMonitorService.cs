using System.Windows.Interop;

using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Belvoto.Windows.Services;

/// <summary>
/// The monitors in physical pixels with their effective DPI, the pointer, and word of display
/// changes and session switches. Display changes arrive as broadcasts on a hidden window owned by
/// the UI thread; session switches come through SystemEvents, which raises them through the
/// subscribing thread's synchronization context, so on the UI thread as well.
/// </summary>
internal sealed class LiveMonitorService : IMonitorService, IDisposable
{
    private readonly IAppLog _log;
    private readonly HwndSource _window;

    public LiveMonitorService(IAppLog log)
    {
        _log = log;
        // A hidden top-level window rather than a message-only one like the hotkeys': broadcasts
        // such as WM_DISPLAYCHANGE and WM_SETTINGCHANGE only reach top-level windows.
        var parameters = new HwndSourceParameters("Belvoto displays")
        {
            WindowStyle = 0,    // WS_OVERLAPPED without WS_VISIBLE: never shown
        };
        _window = new HwndSource(parameters);
        _window.AddHook(Hook);
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    public event Action? DisplaysChanged;

    public event Action<string>? SessionInterrupted;

    public unsafe IReadOnlyList<MonitorInfo> Monitors()
    {
        var monitors = new List<MonitorInfo>();
        PInvoke.EnumDisplayMonitors(default, null, Add, default);
        return monitors;

        BOOL Add(HMONITOR monitor, HDC dc, RECT* clip, LPARAM data)
        {
            // MONITORINFOEXW starts with a MONITORINFO, and cbSize tells GetMonitorInfo that the
            // device name follows it.
            var info = new MONITORINFOEXW();
            info.monitorInfo.cbSize = (uint)sizeof(MONITORINFOEXW);
            if (!PInvoke.GetMonitorInfo(monitor, (MONITORINFO*)&info))
            {
                _log.Warn("monitors", "GetMonitorInfo failed for a monitor; left out");
                return true;
            }

            // The effective DPI includes the user's scale setting for that display.
            var dpi = PInvoke.GetDpiForMonitor(monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out var dpiX, out _);
            if (dpi.Failed)
            {
                _log.Warn("monitors", $"GetDpiForMonitor failed (HRESULT 0x{dpi.Value:X8}); taken as 96");
                dpiX = 96;
            }

            ReadOnlySpan<char> device = info.szDevice;
            monitors.Add(new MonitorInfo(
                device.SliceAtNull().ToString(),
                Rect(info.monitorInfo.rcMonitor),
                Rect(info.monitorInfo.rcWork),
                dpiX,
                (info.monitorInfo.dwFlags & PInvoke.MONITORINFOF_PRIMARY) != 0));
            return true;
        }
    }

    public PixelPoint PointerPosition()
    {
        PInvoke.GetCursorPos(out var point);
        return new PixelPoint(point.X, point.Y);
    }

    private static PixelRect Rect(RECT r) => new(r.left, r.top, r.right - r.left, r.bottom - r.top);

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch ((uint)msg)
        {
            case PInvoke.WM_DISPLAYCHANGE:
                Changed("WM_DISPLAYCHANGE");
                break;
            case PInvoke.WM_DPICHANGED:
                Changed("WM_DPICHANGED");
                break;
            // Of the many settings this message announces, only the work area (a taskbar moved or
            // resized) changes what Monitors() returns.
            case PInvoke.WM_SETTINGCHANGE when wParam == (nint)SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETWORKAREA:
                Changed("work area");
                break;
        }

        return 0;
    }

    private void Changed(string what)
    {
        _log.Info("monitors", $"displays changed ({what})");
        DisplaysChanged?.Invoke();
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e) =>
        SessionInterrupted?.Invoke($"session switch ({e.Reason})");

    public void Dispose()
    {
        // SystemEvents is static and would otherwise keep this service alive and calling.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _window.RemoveHook(Hook);
        _window.Dispose();
    }
}
