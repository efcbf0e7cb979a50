using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Belvoto.Windows.Services;

/// <summary>
/// The top-level windows the user can see, front to back, for window mode and the front-window
/// run. Bounds are the frame DWM draws (without the invisible resize borders), in physical pixels.
/// </summary>
internal sealed class LiveWindowListService(IAppLog log) : IWindowListService
{
    public unsafe IReadOnlyList<WindowInfo> VisibleWindows()
    {
        var own = (uint)Environment.ProcessId;
        PInvoke.GetWindowThreadProcessId(PInvoke.GetForegroundWindow(), out var foregroundProcess);
        var windows = new List<WindowInfo>();
        Span<char> name = stackalloc char[256];

        // GetTopWindow(null) is the topmost top-level window; GW_HWNDNEXT walks down the z-order.
        for (var hwnd = PInvoke.GetTopWindow(HWND.Null); !hwnd.IsNull; hwnd = PInvoke.GetWindow(hwnd, GET_WINDOW_CMD.GW_HWNDNEXT))
        {
            if (!PInvoke.IsWindowVisible(hwnd) || PInvoke.IsIconic(hwnd))
            {
                continue;
            }

            // The program's own windows (overlays, pill, hidden service windows) are never targets.
            PInvoke.GetWindowThreadProcessId(hwnd, out var process);
            if (process == own)
            {
                continue;
            }

            // Cloaked windows are "visible" to USER but not drawn: other virtual desktops,
            // suspended store apps.
            uint cloaked = 0;
            if (PInvoke.DwmGetWindowAttribute(hwnd, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, &cloaked, sizeof(uint)).Succeeded && cloaked != 0)
            {
                continue;
            }

            var length = PInvoke.GetClassName(hwnd, name);
            var className = new string(name[..Math.Max(length, 0)]);

            // The desktop (Explorer's Progman and WorkerW) is no window to translate, yet as the
            // largest window of Explorer's process it would win every front-window run over Explorer.
            if (className is "Progman" or "WorkerW")
            {
                continue;
            }

            RECT frame;
            var hr = PInvoke.DwmGetWindowAttribute(hwnd, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, &frame, (uint)sizeof(RECT));
            if (hr.Failed)
            {
                log.Warn("windows", $"no frame bounds for a {className} window (HRESULT 0x{hr.Value:X8}); left out");
                continue;
            }

            var bounds = new PixelRect(frame.left, frame.top, frame.right - frame.left, frame.bottom - frame.top);
            if (bounds.IsEmpty)
            {
                continue;
            }

            windows.Add(new WindowInfo((nint)hwnd.Value, bounds, foregroundProcess != 0 && process == foregroundProcess, className));
        }

        return windows;
    }
}
